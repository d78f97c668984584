/*
 * Holds the display options for a panel-backed component and saves and restores them through
 * Grasshopper's GH_IWriter and GH_IReader, using the typed helpers of the base class. The property
 * initializers supply the starting values. Write stores each value under a fixed key, stores arrow
 * placements as integers, and ends with the slider ranges. Read loads the booleans and slider
 * ranges first, then the numbers, and only then clamps the numbers. That order lets each clamp use
 * the slider ranges just restored.
 */
using System;
using GH_IO.Serialization;

namespace FAF_display
{
  public sealed class DisplaySettings : PersistentPanelSettings
  {
    /// <summary>
    /// Passed to the base constructor together with the slider ids; nothing else in this class uses
    /// it.
    /// </summary>
    private const string Prefix = "FAF.Display.";

    public bool ShowVertexIds { get; set; } = true;
    public bool ShowEdgeIds { get; set; } = true;
    public bool ShowLoadIds { get; set; } = true;
    public bool ShowSupportIds { get; set; } = true;
    public bool ShowResidualForces { get; set; } = true;
    public bool PanelExpanded { get; set; } = true;
    public double FontSize { get; set; } = 14.0;
    public double NodeScale { get; set; } = 1.0;
    public double LoadScale { get; set; } = 1.0;
    public double SupportScale { get; set; } = 1.0;
    public ArrowPlacementMode LoadArrowPlacement { get; set; } = ArrowPlacementMode.EndAtActionPoint;
    public ArrowPlacementMode SupportArrowPlacement { get; set; } = ArrowPlacementMode.EndAtActionPoint;
    public double ResidualScale { get; set; } = 1.0;
    public double LineWidthScale { get; set; } = 1.0;
    public double LineWidthMinimum { get; set; } = 2.0;
    public double LineWidthMaximum { get; set; } = 8.0;
    public double ForceRangeExponent { get; set; } = 0.5;
    public double DepthOpacityNear { get; set; } = 1.0;
    public double DepthOpacityFar { get; set; } = 0.5;
    public double DepthOpacityExponent { get; set; } = 1.0;

    /// <summary>
    /// SliderControlIds is static, so it is already initialized when this constructor hands it to
    /// the base class, even though it is declared further down.
    /// </summary>
    public DisplaySettings() : base(Prefix, SliderControlIds) { }

    public void Write(GH_IWriter writer)
    {
      WriteBoolean(writer, "ShowVertexIds", ShowVertexIds);
      WriteBoolean(writer, "ShowEdgeIds", ShowEdgeIds);
      WriteBoolean(writer, "ShowLoadIds", ShowLoadIds);
      WriteBoolean(writer, "ShowSupportIds", ShowSupportIds);
      WriteBoolean(writer, "ShowResidualForces", ShowResidualForces);
      WriteBoolean(writer, "PanelExpanded", PanelExpanded);
      WriteDouble(writer, "FontSize", FontSize);
      WriteDouble(writer, "NodeScale", NodeScale);
      WriteDouble(writer, "LoadScale", LoadScale);
      WriteDouble(writer, "SupportScale", SupportScale);
      // Enum values are written as their underlying integers; ReadArrowPlacement reverses this and
      // checks the number.
      WriteInteger(writer, "LoadArrowPlacement", (int)LoadArrowPlacement);
      WriteInteger(writer, "SupportArrowPlacement", (int)SupportArrowPlacement);
      WriteDouble(writer, "ResidualScale", ResidualScale);
      WriteDouble(writer, "LineWidthScale", LineWidthScale);
      WriteDouble(writer, "LineWidthMinimum", LineWidthMinimum);
      WriteDouble(writer, "LineWidthMaximum", LineWidthMaximum);
      WriteDouble(writer, "ForceRangeExponent", ForceRangeExponent);
      WriteDouble(writer, "DepthOpacityNear", DepthOpacityNear);
      WriteDouble(writer, "DepthOpacityFar", DepthOpacityFar);
      WriteDouble(writer, "DepthOpacityExponent", DepthOpacityExponent);
      WriteSliderRanges(writer);
    }

    public void Read(GH_IReader reader)
    {
      // Each read passes the property's current value as the default argument, so a fresh instance
      // offers its initializer values.
      ShowVertexIds = ReadBoolean(reader, "ShowVertexIds", ShowVertexIds);
      ShowEdgeIds = ReadBoolean(reader, "ShowEdgeIds", ShowEdgeIds);
      ShowLoadIds = ReadBoolean(reader, "ShowLoadIds", ShowLoadIds);
      ShowSupportIds = ReadBoolean(reader, "ShowSupportIds", ShowSupportIds);
      ShowResidualForces = ReadBoolean(reader, "ShowResidualForces", ShowResidualForces);
      PanelExpanded = ReadBoolean(reader, "PanelExpanded", PanelExpanded);
      // The clamps below look up slider ranges by id, so the ranges must be read first; moving
      // this call after them would clamp against the ranges the object held before reading.
      ReadSliderRanges(reader);
      FontSize = ReadDouble(reader, "FontSize", FontSize);
      NodeScale = ReadDouble(reader, "NodeScale", NodeScale);
      LoadScale = ReadDouble(reader, "LoadScale", LoadScale);
      SupportScale = ReadDouble(reader, "SupportScale", SupportScale);
      LoadArrowPlacement = ReadArrowPlacement(reader, "LoadArrowPlacement", LoadArrowPlacement);
      SupportArrowPlacement = ReadArrowPlacement(reader, "SupportArrowPlacement", SupportArrowPlacement);
      ResidualScale = ReadDouble(reader, "ResidualScale", ResidualScale);
      LineWidthScale = ReadDouble(reader, "LineWidthScale", LineWidthScale);
      LineWidthMinimum = ReadDouble(reader, "LineWidthMinimum", LineWidthMinimum);
      LineWidthMaximum = ReadDouble(reader, "LineWidthMaximum", LineWidthMaximum);
      ForceRangeExponent = ReadDouble(reader, "ForceRangeExponent", ForceRangeExponent);
      DepthOpacityNear = ReadDouble(reader, "DepthOpacityNear", DepthOpacityNear);
      DepthOpacityFar = ReadDouble(reader, "DepthOpacityFar", DepthOpacityFar);
      DepthOpacityExponent = ReadDouble(reader, "DepthOpacityExponent", DepthOpacityExponent);
      // Each id here must match an entry in SliderControlIds. The two numbers are passed on as the
      // fallback arguments of GetSliderMinimum and GetSliderMaximum.
      FontSize = ClampToSliderRange("font_size", FontSize, 8.0, 30.0);
      NodeScale = ClampToSliderRange("node_scale", NodeScale, 0.25, 3.0);
      LoadScale = ClampToSliderRange("load_scale", LoadScale, 0.0, 5.0);
      SupportScale = ClampToSliderRange("support_scale", SupportScale, 0.0, 5.0);
      ResidualScale = ClampToSliderRange("residual_scale", ResidualScale, 0.0, 5.0);
      LineWidthScale = ClampToSliderRange("line_width", LineWidthScale, 0.25, 3.0);
      LineWidthMinimum = Clamp(LineWidthMinimum, 0.5, 30.0);
      // The lower bound is the minimum clamped just above, which keeps maximum at or above
      // minimum: a stored minimum of 40 becomes 30, and a stored maximum of 10 then also becomes
      // 30.
      LineWidthMaximum = Clamp(LineWidthMaximum, LineWidthMinimum, 30.0);
      ForceRangeExponent = Clamp(ForceRangeExponent, 0.05, 4.0);
      DepthOpacityNear = Clamp(DepthOpacityNear, 0.0, 1.0);
      DepthOpacityFar = Clamp(DepthOpacityFar, 0.0, 1.0);
      DepthOpacityExponent = Clamp(DepthOpacityExponent, 0.05, 4.0);
    }

    /// <summary>
    /// Accepts the stored integer only if it names a defined ArrowPlacementMode member; an integer
    /// that matches no member yields the fallback instead of an undefined enum value.
    /// </summary>
    private ArrowPlacementMode ReadArrowPlacement(GH_IReader reader, string name, ArrowPlacementMode fallback)
    {
      int raw = ReadInteger(reader, name, (int)fallback);
      return Enum.IsDefined(typeof(ArrowPlacementMode), raw) ? (ArrowPlacementMode)raw : fallback;
    }

    /// <summary>
    /// Clamps value into the range currently held for the slider id, passing the given bounds as
    /// the fallbacks of the two range lookups.
    /// </summary>
    private double ClampToSliderRange(string id, double value, double fallbackMinimum, double fallbackMaximum)
    {
      return Clamp(
        value,
        GetSliderMinimum(id, fallbackMinimum),
        GetSliderMaximum(id, fallbackMaximum));
    }

    /// <summary>
    /// Ids handed to the base class; each one is also used by a ClampToSliderRange call in Read, so
    /// adding a slider means updating both places.
    /// </summary>
    private static readonly string[] SliderControlIds = new[]
    {
      "font_size",
      "node_scale",
      "load_scale",
      "support_scale",
      "residual_scale",
      "line_width"
    };
  }
}
