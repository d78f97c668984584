/*
 * Adds a "Model parameters" submenu with one entry that prompts for the model tolerance, reusing
 * the dialog from DisplaySettingsMenu. An accepted value is recorded for undo and then passed to
 * setTolerance; no separate change callback is called.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace FAF_display {
public static class ModelSettingsMenu {
  public static void AppendTolerance(
    ToolStripDropDown menu,
    Func<double> getTolerance,
    Action<double> setTolerance,
    Action<string> recordUndo) {
    if (menu == null) throw new ArgumentNullException(nameof(menu));
    if (getTolerance == null)
      throw new ArgumentNullException(nameof(getTolerance));
    if (setTolerance == null)
      throw new ArgumentNullException(nameof(setTolerance));
    if (recordUndo == null)
      throw new ArgumentNullException(nameof(recordUndo));

    var root = new ToolStripMenuItem("Model parameters");
    // The label shows the tolerance when the menu is built, with six significant digits; the
    // prompt reads it again when clicked.
    var item = new ToolStripMenuItem(
      "Tolerance... (" + getTolerance().ToString(
        "G6", CultureInfo.CurrentCulture) + ")");
    item.Click += (sender, args) => {
      if (!DisplaySettingsMenu.TryPromptParameters(
        "Model tolerance",
        new[] { "Tolerance" },
        new[] { getTolerance() },
        values => values[0] > 0.0,
        "Tolerance must be a finite number greater than 0.",
        out var values)) {
        return;
      }
      recordUndo("Set model tolerance");
      setTolerance(values[0]);
    };
    root.DropDownItems.Add(item);
    menu.Items.Add(root);
  }
}
}
