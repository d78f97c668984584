/*
 * Describes the controls a component-owned panel can show as generic descriptors that read and
 * write a caller-supplied state object only through delegates: toggles, tab selectors, disclosure
 * sections, sliders and min/max range inputs. Each constructor checks ids, names and delegates and
 * throws on bad input. The internal rectangles are left for code in this assembly to set.
 * PanelRangeTextInput wraps Grasshopper's text box input to edit a value in place and reports the
 * accepted text through a callback. PanelControlFactory builds sliders whose ranges live in
 * PersistentPanelSettings under the slider id, with wrappers that coerce integer and non-negative
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;

namespace FAF_display
{
  /// <summary>
  /// Defines a clickable boolean control rendered inside a component-owned panel.
  /// </summary>
  /// <typeparam name="TState">The panel state model read and changed by the control.</typeparam>
  public sealed class PanelToggle<TState> where TState : class
  {
    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace id or name, and
    /// ArgumentNullException for a missing delegate.
    /// </summary>
    public PanelToggle(
      string id,
      string name,
      Func<TState, bool> getValue,
      Action<TState, bool> setValue)
    {
      Id = RequireText(id, "id");
      Name = RequireText(name, "name");
      GetValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
      SetValue = setValue ?? throw new ArgumentNullException(nameof(setValue));
    }

    public string Id { get; }
    public string Name { get; }
    public Func<TState, bool> GetValue { get; }
    public Action<TState, bool> SetValue { get; }

    /// <summary>
    /// Only code in this assembly can set this rectangle; until then it is an empty RectangleF.
    /// </summary>
    internal RectangleF Bounds { get; set; }

    /// <summary>
    /// Returns the value unchanged so the check can be used inline in an assignment.
    /// </summary>
    private static string RequireText(string value, string parameterName)
    {
      return string.IsNullOrWhiteSpace(value)
        ? throw new ArgumentException("Value cannot be empty.", parameterName)
        : value;
    }
  }

  /// <summary>
  /// Defines a panel-local, mutually exclusive selection surface with tab visuals.
  /// </summary>
  /// <typeparam name="TState">The panel state model read and changed by the selector.</typeparam>
  public sealed class PanelTabSelector<TState> where TState : class
  {
    public PanelTabSelector(
      string id,
      IEnumerable<string> labels,
      Func<TState, int> getSelectedIndex,
      Action<TState, int> setSelectedIndex)
    {
      Id = string.IsNullOrWhiteSpace(id) ? throw new ArgumentException("Value cannot be empty.", nameof(id)) : id;
      // The labels are copied into a new list, so later changes to the caller's collection do not
      // reach the selector.
      Labels = labels == null ? throw new ArgumentNullException(nameof(labels)) : new System.Collections.Generic.List<string>(labels);
      // A choice needs at least two labels; a null label also fails here because
      // IsNullOrWhiteSpace treats null as empty.
      if (Labels.Count < 2 || Labels.Exists(string.IsNullOrWhiteSpace))
      {
        throw new ArgumentException(
          "A tab selector requires at least two non-empty labels.",
          nameof(labels));
      }
      GetSelectedIndex = getSelectedIndex ?? throw new ArgumentNullException(nameof(getSelectedIndex));
      SetSelectedIndex = setSelectedIndex ?? throw new ArgumentNullException(nameof(setSelectedIndex));
    }

    public string Id { get; }
    public System.Collections.Generic.List<string> Labels { get; }
    public Func<TState, int> GetSelectedIndex { get; }
    public Action<TState, int> SetSelectedIndex { get; }
    internal RectangleF Bounds { get; set; }
  }

  /// <summary>
  /// Defines a disclosure header that can optionally expose panel actions.
  /// </summary>
  /// <typeparam name="TState">The panel state model read by the disclosure header.</typeparam>
  public sealed class PanelSection<TState> where TState : class
  {
    /// <summary>
    /// Checks the same rules as PanelToggle: text arguments must be non-blank and both delegates
    /// non-null.
    /// </summary>
    public PanelSection(
      string id,
      string name,
      Func<TState, bool> getIsExpanded,
      Action<TState, bool> setIsExpanded)
    {
      Id = RequireText(id, "id");
      Name = RequireText(name, "name");
      GetIsExpanded = getIsExpanded ?? throw new ArgumentNullException(nameof(getIsExpanded));
      SetIsExpanded = setIsExpanded ?? throw new ArgumentNullException(nameof(setIsExpanded));
    }

    public string Id { get; }
    public string Name { get; }
    public Func<TState, bool> GetIsExpanded { get; }
    public Action<TState, bool> SetIsExpanded { get; }

    internal RectangleF Bounds { get; set; }

    private static string RequireText(string value, string parameterName)
    {
      return string.IsNullOrWhiteSpace(value)
        ? throw new ArgumentException("Value cannot be empty.", parameterName)
        : value;
    }
  }

  /// <summary>
  /// Defines a compact numeric slider rendered inside a component-owned panel.
  /// </summary>
  /// <typeparam name="TState">The panel state model read and changed by the slider.</typeparam>
  public sealed class PanelSlider<TState> where TState : class
  {
    /// <summary>
    /// Optional per-state range delegates; when they are null, GetMinimum and GetMaximum fall back
    /// to the Minimum and Maximum properties.
    /// </summary>
    private readonly Func<TState, double> _getMinimum;
    private readonly Func<TState, double> _getMaximum;
    private readonly Action<TState, double, double> _setRange;

    public PanelSlider(
      string id,
      string name,
      double minimum,
      double maximum,
      string format,
      Func<TState, double> getValue,
      Action<TState, double> setValue,
      Func<TState, double> getMinimum = null,
      Func<TState, double> getMaximum = null,
      Action<TState, double, double> setRange = null,
      string sectionId = null)
    {
      if (string.IsNullOrWhiteSpace(id))
      {
        throw new ArgumentException("Value cannot be empty.", nameof(id));
      }

      if (string.IsNullOrWhiteSpace(name))
      {
        throw new ArgumentException("Value cannot be empty.", nameof(name));
      }

      // Rejects NaN or infinite bounds and any empty or inverted range; for example, minimum 1
      // with maximum 1 throws because the maximum must be strictly greater.
      if (!IsFinite(minimum) || !IsFinite(maximum) || maximum <= minimum)
      {
        throw new ArgumentException("Slider maximum must be greater than its minimum.");
      }

      Id = id;
      Name = name;
      Minimum = minimum;
      Maximum = maximum;
      // A blank format falls back to "0.##", which shows at most two decimals, so 1.5 renders as
      // 1.5 and 2.0 as 2.
      Format = string.IsNullOrWhiteSpace(format) ? "0.##" : format;
      GetValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
      SetValue = setValue ?? throw new ArgumentNullException(nameof(setValue));
      // Blank section ids are stored as null, so a test against null alone is enough.
      SectionId = string.IsNullOrWhiteSpace(sectionId) ? null : sectionId;
      _getMinimum = getMinimum;
      _getMaximum = getMaximum;
      _setRange = setRange;
    }

    public string Id { get; }
    public string Name { get; }
    public double Minimum { get; private set; }
    public double Maximum { get; private set; }
    public string Format { get; }
    public Func<TState, double> GetValue { get; }
    public Action<TState, double> SetValue { get; }
    public string SectionId { get; }

    /// <summary>
    /// Returns the per-state minimum when a delegate was supplied; otherwise it returns the
    /// constructor value or the value last set by SetRange.
    /// </summary>
    public double GetMinimum(TState state)
    {
      return _getMinimum == null ? Minimum : _getMinimum(state);
    }

    public double GetMaximum(TState state)
    {
      return _getMaximum == null ? Maximum : _getMaximum(state);
    }

    /// <summary>
    /// Checks the range the same way the constructor does, updates this instance's bounds, then
    /// forwards to the optional delegate. When getter delegates exist, GetMinimum and GetMaximum
    /// report their values rather than these properties.
    /// </summary>
    public void SetRange(TState state, double minimum, double maximum)
    {
      if (!IsFinite(minimum) || !IsFinite(maximum) || maximum <= minimum)
      {
        throw new ArgumentException("Slider maximum must be greater than its minimum.");
      }

      Minimum = minimum;
      Maximum = maximum;
      _setRange?.Invoke(state, minimum, maximum);
    }

    internal RectangleF Bounds { get; set; }
    internal RectangleF Rail { get; set; }

    private static bool IsFinite(double value)
    {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }
  }

  /// <summary>
  /// Describes a pair of editable minimum and maximum values. Unlike PanelSlider, all three
  /// delegates are required and no range check is made here, so setRange receives whatever values
  /// the caller passes.
  /// </summary>
  public sealed class PanelRangeInput<TState> where TState : class
  {
    public PanelRangeInput(
      string id,
      string name,
      Func<TState, double> getMinimum,
      Func<TState, double> getMaximum,
      Action<TState, double, double> setRange,
      string sectionId = null)
    {
      Id = RequireText(id, "id");
      Name = RequireText(name, "name");
      GetMinimum = getMinimum ?? throw new ArgumentNullException(nameof(getMinimum));
      GetMaximum = getMaximum ?? throw new ArgumentNullException(nameof(getMaximum));
      SetRange = setRange ?? throw new ArgumentNullException(nameof(setRange));
      SectionId = string.IsNullOrWhiteSpace(sectionId) ? null : sectionId;
    }

    public string Id { get; }
    public string Name { get; }
    public Func<TState, double> GetMinimum { get; }
    public Func<TState, double> GetMaximum { get; }
    public Action<TState, double, double> SetRange { get; }
    public string SectionId { get; }
    internal RectangleF Bounds { get; set; }
    /// <summary>
    /// Separate rectangles for the two values, kept apart from the overall Bounds.
    /// </summary>
    internal RectangleF MinimumBounds { get; set; }
    internal RectangleF MaximumBounds { get; set; }

    private static string RequireText(string value, string parameterName)
    {
      return string.IsNullOrWhiteSpace(value)
        ? throw new ArgumentException("Value cannot be empty.", parameterName)
        : value;
    }
  }

  internal sealed class PanelRangeTextInput : GH_TextBoxInputBase
  {
    /// <summary>
    /// Reaches the base class's private text box field through reflection; if GetField finds no
    /// such field it returns null, and BeginTextInput then throws.
    /// </summary>
    private static readonly FieldInfo InputTextBoxField = typeof(GH_TextBoxInputBase).GetField(
      "m_inputTextBox",
      BindingFlags.NonPublic | BindingFlags.Instance);
    private readonly Action<string> _onAccepted;
    private Rectangle _bounds;
    private Font _font;
    private TextBox _textBox;
    /// <summary>
    /// _cancelled is set by Escape and _completed stops a second report; neither is reset, so an
    /// instance serves one edit.
    /// </summary>
    private bool _cancelled;
    private bool _completed;

    public PanelRangeTextInput(Rectangle bounds, Font font, Action<string> onAccepted)
    {
      _bounds = bounds;
      _font = font ?? throw new ArgumentNullException(nameof(font));
      _onAccepted = onAccepted ?? throw new ArgumentNullException(nameof(onAccepted));
    }

    public override Rectangle Bounds
    {
      get => _bounds;
      set => _bounds = value;
    }

    public override Font Font
    {
      get => _font;
      set => _font = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// The field is read only after ShowTextInputBox returns, and the method throws if the field
    /// still holds no TextBox.
    /// </summary>
    public void BeginTextInput(GH_Canvas canvas, string content)
    {
      ShowTextInputBox(canvas, content, false, true);
      _textBox = InputTextBoxField?.GetValue(this) as TextBox;
      if (_textBox == null)
      {
        throw new InvalidOperationException("Unable to initialize the Grasshopper text input.");
      }

      // These handlers let Escape cancel the edit and let loss of focus commit the current text.
      _textBox.KeyDown += TextBoxKeyDown;
      _textBox.LostFocus += TextBoxLostFocus;
    }

    protected override void HandleTextInputAccepted(string text)
    {
      Complete(text);
    }

    /// <summary>
    /// Escape only marks the edit as cancelled; Complete then suppresses the callback, whichever
    /// path ends the edit.
    /// </summary>
    private void TextBoxKeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Escape)
      {
        _cancelled = true;
      }
    }

    private void TextBoxLostFocus(object sender, EventArgs e)
    {
      if (_textBox != null)
      {
        Complete(_textBox.Text);
      }
    }

    /// <summary>
    /// Both the accept override and the focus-loss handler end here. The _completed flag turns the
    /// second arrival into a no-op, so onAccepted runs at most once, and the handlers are detached
    /// so the text box stops calling back.
    /// </summary>
    private void Complete(string text)
    {
      if (_completed)
      {
        return;
      }

      _completed = true;
      if (_textBox != null)
      {
        _textBox.KeyDown -= TextBoxKeyDown;
        _textBox.LostFocus -= TextBoxLostFocus;
      }

      if (!_cancelled)
      {
        _onAccepted(text);
      }
    }
  }

  /// <summary>
  /// Creates panel controls that read and write component settings without exposing
  /// component-specific state shapes to the shared panel code.
  /// </summary>
  public static class PanelControlFactory
  {
    /// <summary>
    /// Upper cap that ToInteger applies before casting to int.
    /// </summary>
    private const int MaximumSafeInteger = 1000000;

    /// <summary>
    /// The range delegates capture id and the constructor bounds, so the state's stored range for
    /// this id is read and written, with minimum and maximum passed as the lookup fallbacks.
    /// </summary>
    public static PanelSlider<TState> CreateSlider<TState>(
      string id,
      string name,
      double minimum,
      double maximum,
      string format,
      Func<TState, double> getValue,
      Action<TState, double> setValue,
      string sectionId = null)
      where TState : PersistentPanelSettings
    {
      return new PanelSlider<TState>(
        id,
        name,
        minimum,
        maximum,
        format,
        getValue,
        setValue,
        state => state.GetSliderMinimum(id, minimum),
        state => state.GetSliderMaximum(id, maximum),
        (state, nextMinimum, nextMaximum) => state.SetSliderRange(id, nextMinimum, nextMaximum),
        sectionId);
    }

    /// <summary>
    /// Builds on CreateSlider with format "0" and converts between the int state value and the
    /// slider's double value; written values go through ToInteger.
    /// </summary>
    public static PanelSlider<TState> CreateIntegerSlider<TState>(
      string id,
      string name,
      double minimum,
      double maximum,
      int valueMinimum,
      Func<TState, int> getValue,
      Action<TState, int> setValue,
      string sectionId = null)
      where TState : PersistentPanelSettings
    {
      return CreateSlider<TState>(
        id,
        name,
        minimum,
        maximum,
        "0",
        state => getValue(state),
        (state, value) => setValue(state, ToInteger(value, valueMinimum)),
        sectionId);
    }

    /// <summary>
    /// Replaces NaN, infinity and negative values with fallback before calling setValue: -0.5
    /// stores fallback while 0 passes through. The fallback itself is not checked.
    /// </summary>
    public static PanelSlider<TState> CreateNonNegativeSlider<TState>(
      string id,
      string name,
      double minimum,
      double maximum,
      string format,
      double fallback,
      Func<TState, double> getValue,
      Action<TState, double> setValue,
      string sectionId = null)
      where TState : PersistentPanelSettings
    {
      return CreateSlider(
        id,
        name,
        minimum,
        maximum,
        format,
        getValue,
        (state, value) => setValue(state, IsFinite(value) && value >= 0.0 ? value : fallback),
        sectionId);
    }

    /// <summary>
    /// Rounds half away from zero, so 2.5 becomes 3 rather than the default banker's 2, then limits
    /// the result to minimum..MaximumSafeInteger. With minimum 1, 0.4 rounds to 0 and becomes 1,
    /// 2e9 becomes 1000000, and NaN or infinity returns the minimum.
    /// </summary>
    private static int ToInteger(double value, int minimum)
    {
      if (!IsFinite(value))
      {
        return minimum;
      }

      double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
      return (int)Math.Max(minimum, Math.Min(MaximumSafeInteger, rounded));
    }

    /// <summary>
    /// Duplicates PanelSlider's check, which is private to that class and not reachable here.
    /// </summary>
    private static bool IsFinite(double value)
    {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }
  }
}
