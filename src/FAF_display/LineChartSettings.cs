/*
 * Holds the line chart display options and persists them through a Grasshopper writer and reader.
 * The base class is given a key prefix and the four slider ids. Read restores the flags, then the
 * slider ranges, then the numbers, passing each number through ClampToSliderRange.
 */
using GH_IO.Serialization;

namespace FAF_display {
public sealed class LineChartSettings : PersistentPanelSettings {
  /// <summary>
  /// These ids must match the slider ids in LineChartAttributes, since they key the ranges looked
  /// up in ClampToSliderRange.
  /// </summary>
  private static readonly string[] SliderControlIds = {
    "chart_width",
    "chart_height",
    "font_size",
    "log_strength"
  };

  private const string Prefix = "FAF.LineChart.";

  public LineChartSettings()
    : base(Prefix, SliderControlIds) {
  }

  public bool PanelExpanded { get; set; } = true;
  public bool ShowGrid { get; set; } = true;
  public bool ShowLegend { get; set; } = true;
  public bool UseLogScale { get; set; } = false;
  public double ChartWidth { get; set; } = 120.0;
  public double ChartHeight { get; set; } = 70.0;
  public double FontSize { get; set; } = 16.0;
  public double LogStrength { get; set; } = 9.0;

  /// <summary>
  /// WriteSliderRanges comes after the values, and Read calls ReadSliderRanges before the numeric
  /// values that are limited by those ranges.
  /// </summary>
  public void Write(GH_IWriter writer) {
    WriteBoolean(writer, "PanelExpanded", PanelExpanded);
    WriteBoolean(writer, "ShowGrid", ShowGrid);
    WriteBoolean(writer, "ShowLegend", ShowLegend);
    WriteBoolean(writer, "UseLogScale", UseLogScale);
    WriteDouble(writer, "ChartWidth", ChartWidth);
    WriteDouble(writer, "ChartHeight", ChartHeight);
    WriteDouble(writer, "FontSize", FontSize);
    WriteDouble(writer, "LogStrength", LogStrength);
    WriteSliderRanges(writer);
  }

  public void Read(GH_IReader reader) {
    PanelExpanded = ReadBoolean(reader, "PanelExpanded", PanelExpanded);
    ShowGrid = ReadBoolean(reader, "ShowGrid", ShowGrid);
    ShowLegend = ReadBoolean(reader, "ShowLegend", ShowLegend);
    UseLogScale = ReadBoolean(reader, "UseLogScale", UseLogScale);
    // The ranges are read before the four numbers below, so the limits looked up by
    // ClampToSliderRange come from the same reader.
    ReadSliderRanges(reader);
    // Each number gets the same fallback bounds as its slider in LineChartAttributes, for example
    // 20 to 500 for the chart width.
    ChartWidth = ClampToSliderRange(
      "chart_width",
      ReadDouble(reader, "ChartWidth", ChartWidth),
      20.0,
      500.0);
    ChartHeight = ClampToSliderRange(
      "chart_height",
      ReadDouble(reader, "ChartHeight", ChartHeight),
      10.0,
      300.0);
    FontSize = ClampToSliderRange(
      "font_size",
      ReadDouble(reader, "FontSize", FontSize),
      8.0,
      48.0);
    LogStrength = ClampToSliderRange(
      "log_strength",
      ReadDouble(reader, "LogStrength", LogStrength),
      0.0,
      100.0);
  }

  /// <summary>
  /// Gets the lower and upper bounds for the id from GetSliderMinimum and GetSliderMaximum, each
  /// given its fallback bound, and hands value and bounds to Clamp.
  /// </summary>
  private double ClampToSliderRange(
    string id,
    double value,
    double fallbackMinimum,
    double fallbackMaximum) {

    return Clamp(
      value,
      GetSliderMinimum(id, fallbackMinimum),
      GetSliderMaximum(id, fallbackMaximum));
  }
}
}
