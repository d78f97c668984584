/*
 * Builds the embedded "Display" panel for a model view: five toggles for id labels and residual
 * forces, and six sliders for font size, scales and line width. Each control is bound to one
 * DisplaySettings property by a getter and setter lambda. Change kinds are turned into a bool
 * callback for the owner in the same way as in the chart panel.
 */
using System;
using System.Collections.Generic;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace FAF_display {
public sealed class ModelDisplayAttributes : EmbeddedPanelAttributes<DisplaySettings> {
  public ModelDisplayAttributes(
    GH_Component owner,
    DisplaySettings display,
    Action<bool> settingsChanged,
    string title = "Display")
    : base(
        owner,
        display,
        title,
        CreateToggles(),
        CreateSliders(),
        kind => settingsChanged(kind != PanelChangeKind.Preview)) {
  }

  /// <summary>
  /// The panel's open state is kept in the settings' PanelExpanded property.
  /// </summary>
  protected override bool IsPanelExpanded {
    get => State.PanelExpanded;
    set => State.PanelExpanded = value;
  }

  private static IEnumerable<PanelToggle<DisplaySettings>> CreateToggles() {
    return new[] {
      new PanelToggle<DisplaySettings>(
        "node_ids",
        "Node IDs",
        s => s.ShowVertexIds,
        (s, v) => s.ShowVertexIds = v),
      new PanelToggle<DisplaySettings>(
        "edge_ids",
        "Edge IDs",
        s => s.ShowEdgeIds,
        (s, v) => s.ShowEdgeIds = v),
      new PanelToggle<DisplaySettings>(
        "load_ids",
        "Load IDs",
        s => s.ShowLoadIds,
        (s, v) => s.ShowLoadIds = v),
      new PanelToggle<DisplaySettings>(
        "support_ids",
        "Support IDs",
        s => s.ShowSupportIds,
        (s, v) => s.ShowSupportIds = v),
      new PanelToggle<DisplaySettings>(
        "residual_forces",
        "Residual Forces",
        s => s.ShowResidualForces,
        (s, v) => s.ShowResidualForces = v)
    };
  }

  /// <summary>
  /// The load, support and residual scales may go down to 0, while the node scale and line width
  /// stop at 0.25. The "0.00" format shows two decimals, and font size uses "0", which shows whole
  /// numbers.
  /// </summary>
  private static IEnumerable<PanelSlider<DisplaySettings>> CreateSliders() {
    return new[] {
      CreateSlider(
        "font_size",
        "Font size",
        8.0,
        30.0,
        "0",
        s => s.FontSize,
        (s, v) => s.FontSize = v),
      CreateSlider(
        "node_scale",
        "Node scale",
        0.25,
        3.0,
        "0.00",
        s => s.NodeScale,
        (s, v) => s.NodeScale = v),
      CreateSlider(
        "load_scale",
        "Load scale",
        0.0,
        5.0,
        "0.00",
        s => s.LoadScale,
        (s, v) => s.LoadScale = v),
      CreateSlider(
        "support_scale",
        "Support scale",
        0.0,
        5.0,
        "0.00",
        s => s.SupportScale,
        (s, v) => s.SupportScale = v),
      CreateSlider(
        "residual_scale",
        "Residual scale",
        0.0,
        5.0,
        "0.00",
        s => s.ResidualScale,
        (s, v) => s.ResidualScale = v),
      CreateSlider(
        "line_width",
        "Line width",
        0.25,
        3.0,
        "0.00",
        s => s.LineWidthScale,
        (s, v) => s.LineWidthScale = v)
    };
  }

  /// <summary>
  /// Fixes the settings type so the slider list can call the generic factory without type
  /// arguments.
  /// </summary>
  private static PanelSlider<DisplaySettings> CreateSlider(
    string id,
    string name,
    double minimum,
    double maximum,
    string format,
    Func<DisplaySettings, double> getValue,
    Action<DisplaySettings, double> setValue) {
    return PanelControlFactory.CreateSlider(
      id,
      name,
      minimum,
      maximum,
      format,
      getValue,
      setValue);
  }
}
}
