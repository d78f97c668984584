/*
 * Builds the embedded settings panel for a line chart: three toggles and four sliders, each bound
 * to one LineChartSettings property through a getter and setter lambda. The slider ids and limits
 * here match the ids and fallback bounds that LineChartSettings uses when it clamps values it
 * reads back.
 */
using System;
using System.Collections.Generic;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace FAF_display {
public sealed class LineChartAttributes : EmbeddedPanelAttributes<LineChartSettings> {
  public LineChartAttributes(
    GH_Component owner,
    LineChartSettings settings,
    Action<bool> settingsChanged)
    : base(
        owner,
        settings,
        "Chart settings",
        CreateToggles(),
        CreateSliders(),
        kind => settingsChanged(kind != PanelChangeKind.Preview)) {
  }

  /// <summary>
  /// The expanded or collapsed state is kept in PanelExpanded, which LineChartSettings writes and
  /// reads.
  /// </summary>
  protected override bool IsPanelExpanded {
    get => State.PanelExpanded;
    set => State.PanelExpanded = value;
  }

  private static IEnumerable<PanelToggle<LineChartSettings>> CreateToggles() {
    return new[] {
      new PanelToggle<LineChartSettings>(
        "grid",
        "Grid",
        s => s.ShowGrid,
        (s, v) => s.ShowGrid = v),
      new PanelToggle<LineChartSettings>(
        "legend",
        "Legend",
        s => s.ShowLegend,
        (s, v) => s.ShowLegend = v),
      new PanelToggle<LineChartSettings>(
        "log",
        "Log scale",
        s => s.UseLogScale,
        (s, v) => s.UseLogScale = v)
    };
  }

  private static IEnumerable<PanelSlider<LineChartSettings>> CreateSliders() {
    return new[] {
      CreateSlider(
        "chart_width",
        "Chart width",
        20.0,
        500.0,
        "0.0",
        s => s.ChartWidth,
        (s, v) => s.ChartWidth = v),
      CreateSlider(
        "chart_height",
        "Chart height",
        10.0,
        300.0,
        "0.0",
        s => s.ChartHeight,
        (s, v) => s.ChartHeight = v),
      CreateSlider(
        "font_size",
        "Font pixels",
        8.0,
        48.0,
        "0",
        s => s.FontSize,
        (s, v) => s.FontSize = v),
      CreateSlider(
        "log_strength",
        "Log strength",
        0.0,
        100.0,
        "0.0",
        s => s.LogStrength,
        (s, v) => s.LogStrength = v)
    };
  }

  /// <summary>
  /// Fixes the settings type so the slider list above can call the generic factory without type
  /// arguments.
  /// </summary>
  private static PanelSlider<LineChartSettings> CreateSlider(
    string id,
    string name,
    double minimum,
    double maximum,
    string format,
    Func<LineChartSettings, double> getValue,
    Action<LineChartSettings, double> setValue) {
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
