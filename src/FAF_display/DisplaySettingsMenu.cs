/*
 * Adds a "Display parameters" submenu to a context menu whose items read and change a
 * DisplaySettings object through lambdas. Arrow placement entries switch an enum value directly,
 * while the numeric entries open a modal dialog built by TryPromptParameters and parsed by
 * TryParseFiniteDouble. Every accepted change follows the same order: call recordUndo with a
 * description, write the settings, then call changed. A cancelled dialog or a click on the already
 * selected mode changes nothing and calls neither callback.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace FAF_display {
public static class DisplaySettingsMenu {
  public static void Append(
    ToolStripDropDown menu,
    DisplaySettings settings,
    Action<string> recordUndo,
    Action changed) {
    // All four arguments are checked up front, because the click handlers built below capture them
    // and would otherwise fail only when the user clicks.
    if (menu == null) throw new ArgumentNullException(nameof(menu));
    if (settings == null) throw new ArgumentNullException(nameof(settings));
    if (recordUndo == null) throw new ArgumentNullException(nameof(recordUndo));
    if (changed == null) throw new ArgumentNullException(nameof(changed));

    menu.Items.Add(new ToolStripSeparator());
    var root = new ToolStripMenuItem("Display parameters");
    root.DropDownItems.Add(CreateArrowPlacementItem(
      "Load arrows",
      () => settings.LoadArrowPlacement,
      value => settings.LoadArrowPlacement = value,
      recordUndo,
      changed));
    root.DropDownItems.Add(CreateArrowPlacementItem(
      "Support reactions",
      () => settings.SupportArrowPlacement,
      value => settings.SupportArrowPlacement = value,
      recordUndo,
      changed));
    root.DropDownItems.Add(new ToolStripSeparator());
    root.DropDownItems.Add(CreateLineWidthItem(settings, recordUndo, changed));
    root.DropDownItems.Add(CreateForceRangeItem(settings, recordUndo, changed));
    root.DropDownItems.Add(CreateOpacityItem(settings, recordUndo, changed));
    menu.Items.Add(root);
  }

  /// <summary>
  /// Builds one submenu holding the three placement modes; getValue and setValue let the same code
  /// serve both the load and the support properties.
  /// </summary>
  private static ToolStripItem CreateArrowPlacementItem(
    string name,
    Func<ArrowPlacementMode> getValue,
    Action<ArrowPlacementMode> setValue,
    Action<string> recordUndo,
    Action changed) {
    var parent = new ToolStripMenuItem(name);
    AddArrowPlacementMenuItem(
      parent,
      "End at action point",
      ArrowPlacementMode.EndAtActionPoint);
    AddArrowPlacementMenuItem(
      parent,
      "Start at action point",
      ArrowPlacementMode.StartAtActionPoint);
    AddArrowPlacementMenuItem(
      parent,
      "Adaptive",
      ArrowPlacementMode.Adaptive);
    return parent;

    void AddArrowPlacementMenuItem(
      ToolStripMenuItem parent,
      string text,
      ArrowPlacementMode value) {
      // Checked reflects the value at the moment the item is built; the item is not updated later.
      var item = new ToolStripMenuItem(text) {
        Checked = getValue() == value
      };
      item.Click += (sender, args) => {
        // Re-selecting the current mode returns here, so no empty undo step is recorded and no
        // change is signalled.
        if (getValue() == value)
          return;
        // For example, the name "Load arrows" gives the undo text "Set load arrows placement".
        recordUndo($"Set {name.ToLowerInvariant()} placement");
        // The undo call runs before the setter, while the old value is still in place.
        setValue(value);
        changed();
      };
      parent.DropDownItems.Add(item);
    }
  }

  private static ToolStripItem CreateLineWidthItem(
    DisplaySettings settings,
    Action<string> recordUndo,
    Action changed) {
    var item = new ToolStripMenuItem("Line width range...");
    item.Click += (sender, args) => {
      // The lambda accepts only 0.5 <= minimum <= maximum <= 30; for example 2 and 1 fail because
      // the maximum is below the minimum, and the dialog is shown again.
      if (!TryPromptParameters(
        "Line width range",
        new[] { "Minimum (px)", "Maximum (px)" },
        new[] {
          settings.LineWidthMinimum,
          settings.LineWidthMaximum
        },
        values => values[0] >= 0.5 && values[1] >= values[0] && values[1] <= 30.0,
        "Use 0.5 <= Minimum <= Maximum <= 30.",
        out var values)) {
        return;
      }
      recordUndo("Set line width range");
      // Both values are written only after they have been validated together, so the pair always
      // stays ordered.
      settings.LineWidthMinimum = values[0];
      settings.LineWidthMaximum = values[1];
      changed();
    };
    return item;
  }

  private static ToolStripItem CreateForceRangeItem(
    DisplaySettings settings,
    Action<string> recordUndo,
    Action changed) {
    var item = new ToolStripMenuItem("Force range compression...");
    item.Click += (sender, args) => {
      // The exponent must lie between 0.05 and 4 inclusive; the same bounds apply to the opacity
      // exponent below.
      if (!TryPromptParameters(
        "Force range compression",
        new[] { "Exponent" },
        new[] { settings.ForceRangeExponent },
        values => values[0] >= 0.05 && values[0] <= 4.0,
        "Use an exponent between 0.05 and 4. Values below 1 compress the width range.",
        out var values)) {
        return;
      }
      recordUndo("Set force range compression");
      settings.ForceRangeExponent = values[0];
      changed();
    };
    return item;
  }

  private static ToolStripItem CreateOpacityItem(
    DisplaySettings settings,
    Action<string> recordUndo,
    Action changed) {
    var item = new ToolStripMenuItem("Opacity gradient...");
    item.Click += (sender, args) => {
      if (!TryPromptParameters(
        "Opacity gradient",
        new[] { "Near opacity", "Far opacity", "Exponent" },
        new[] {
          settings.DepthOpacityNear,
          settings.DepthOpacityFar,
          settings.DepthOpacityExponent
        },
        values => values[0] >= 0.0 && values[0] <= 1.0
          && values[1] >= 0.0 && values[1] <= 1.0
          && values[2] >= 0.05 && values[2] <= 4.0,
        "Opacity must be between 0 and 1; exponent must be between 0.05 and 4.",
        out var values)) {
        return;
      }
      recordUndo("Set opacity gradient");
      settings.DepthOpacityNear = values[0];
      settings.DepthOpacityFar = values[1];
      settings.DepthOpacityExponent = values[2];
      changed();
    };
    return item;
  }

  /// <summary>
  /// Shows a modal form with one label and text box per entry in labels, prefilled from
  /// initialValues at the same index, so initialValues needs at least as many entries as labels.
  /// Returns true with one parsed value per label only once every box parses and validate accepts
  /// the array; OK with bad input shows validationMessage and reopens the same form, keeping what
  /// was typed. Cancel or closing the form returns false with an empty array.
  /// </summary>
  public static bool TryPromptParameters(
    string title,
    string[] labels,
    double[] initialValues,
    Func<double[], bool> validate,
    string validationMessage,
    out double[] values) {

    // The out value is set first so it is an empty array on every false return.
    values = Array.Empty<double>();
    using var form = new Form();
    form.Text = title;
    form.Font = GH_FontServer.StandardAdjusted;
    form.AutoScaleMode = AutoScaleMode.Font;
    form.FormBorderStyle = FormBorderStyle.FixedDialog;
    form.StartPosition = FormStartPosition.CenterScreen;
    // The height grows by 32 px per row: two labels give 54 + 64 = 118 px.
    form.ClientSize = new System.Drawing.Size(
      380, 54 + 32 * labels.Length);
    form.MinimizeBox = false;
    form.MaximizeBox = false;
    form.ShowInTaskbar = false;

    var inputs = new TextBox[labels.Length];
    for (int i = 0; i < labels.Length; ++i) {
      var label = new Label {
        Text = labels[i]
      };
      label.SetBounds(12, 14 + 32 * i, 145, 24);
      inputs[i] = new TextBox {
        Text = initialValues[i].ToString(
          "G15", CultureInfo.CurrentCulture)
      };
      inputs[i].SetBounds(161, 12 + 32 * i, 207, 24);
      form.Controls.Add(label);
      form.Controls.Add(inputs[i]);
    }

    // The buttons sit under the last row; with two rows buttonY is 82, and a 26 px button ends at
    // 108, leaving 10 px in a 118 px client area.
    int buttonY = 18 + 32 * labels.Length;
    var okButton = new Button {
      Text = "OK",
      DialogResult = DialogResult.OK
    };
    okButton.SetBounds(212, buttonY, 75, 26);
    var cancelButton = new Button {
      Text = "Cancel",
      DialogResult = DialogResult.Cancel
    };
    cancelButton.SetBounds(293, buttonY, 75, 26);
    form.Controls.Add(okButton);
    form.Controls.Add(cancelButton);
    form.AcceptButton = okButton;
    form.CancelButton = cancelButton;

    while (form.ShowDialog() == DialogResult.OK) {
      var parsed = new double[inputs.Length];
      bool valid = true;
      for (int i = 0; i < inputs.Length; ++i) {
        // The &= operator does not short-circuit, so every box is parsed even after one has
        // failed.
        valid &= TryParseFiniteDouble(
          inputs[i].Text, out parsed[i]);
      }
      // validate runs only when every value parsed as a finite number, so the lambdas never see
      // NaN or infinity.
      if (valid && validate(parsed)) {
        values = parsed;
        return true;
      }
      MessageBox.Show(
        form,
        validationMessage,
        title,
        MessageBoxButtons.OK,
        MessageBoxIcon.Warning);
      // Resetting DialogResult and refocusing the first box prepares the form for the next
      // ShowDialog call in the loop.
      form.DialogResult = DialogResult.None;
      inputs[0].SelectAll();
      inputs[0].Focus();
    }
    return false;
  }

  /// <summary>
  /// Tries the current culture first and then the invariant one, so in a culture that uses a comma
  /// as its decimal separator both "0,5" and "0.5" are read as 0.5. "NaN", "Infinity" and similar
  /// text are rejected even if they parse.
  /// </summary>
  public static bool TryParseFiniteDouble(string text, out double value) {
    bool parsed =
      double.TryParse(
        text,
        System.Globalization.NumberStyles.Float,
        CultureInfo.CurrentCulture,
        out value)
      || double.TryParse(
        text,
        System.Globalization.NumberStyles.Float,
        CultureInfo.InvariantCulture,
        out value);
    return parsed && !double.IsNaN(value) && !double.IsInfinity(value);
  }
}
}
