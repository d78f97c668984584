/*
 * Draws a collapsible header and settings panel under a Grasshopper component and turns canvas
 * mouse input into edits on a shared state object. Layout widens the component, stacks tab
 * selectors, toggles, then sliders and range inputs (grouped under foldable sections when any
 * exist) and stores each control's bounds. Render draws from those stored bounds, and the mouse
 * handlers hit-test them. Each edit records an undo event, writes through the control's accessors
 * on the state, and reports a PanelChangeKind to the callback: Layout when the panel or a section
 * folds, Preview while a slider is dragged, and Commit when a value settles. Range limits are
 * typed into a floating text box, and exact slider values are entered in a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace FAF_display
{
    /// <summary>
    /// Canvas attributes that draw dependency-free controls inside a component.
    /// The panel widens the component to at least <see cref="MinimumPanelWidth" />
    /// and shifts the output parameter attributes by the added width.
    /// </summary>
    public abstract class EmbeddedPanelAttributes<TState> : GH_ComponentAttributes where TState : class
    {
        /// <summary>
        /// A component body narrower than 220 units is widened to this width, unless a subclass
        /// overrides MinimumPanelWidth.
        /// </summary>
        private const float DefaultPanelWidth = 220.0f;
        /// <summary>
        /// Row heights in canvas units, which Layout sums to size the panel. HeaderHeight is also
        /// the width DrawToggle reserves on the right for the checkbox.
        /// </summary>
        private const float HeaderHeight = 24.0f;
        private const float TabSelectorHeight = 30.0f;
        private const float ToggleHeight = 23.0f;
        /// <summary>
        /// A slider row holds its name and value text in the top 20 units and its rail 14 units
        /// above the row bottom.
        /// </summary>
        private const float SliderHeight = 43.0f;
        /// <summary>
        /// A range row has "min"/"max" captions in the top 16 units and fields from 17 to 35 units
        /// down.
        /// </summary>
        private const float RangeInputHeight = 38.0f;
        private const float SectionHeaderHeight = 25.0f;
        /// <summary>
        /// Padding insets every row from the panel's left and right edges, and the first row from
        /// the panel top.
        /// </summary>
        private const float Padding = 7.0f;
        /// <summary>
        /// The knob radius sets the rail inset, the drawn knob size and both slider hit areas.
        /// </summary>
        private const float KnobRadius = 6.0f;
        /// <summary>
        /// This is the width of a slider's value text, and also the width of the label column in
        /// range rows.
        /// </summary>
        private const float SliderValueWidth = 58.0f;
        private const float TabGap = 2.0f;

        /// <summary>
        /// Brushes and pens are static, so every panel instance shares them.
        /// </summary>
        private static readonly SolidBrush PanelFill = new SolidBrush(Color.FromArgb(242, 232, 232, 232));
        private static readonly SolidBrush ToggleMarkFill = new SolidBrush(Color.FromArgb(75, 75, 75));
        private static readonly Pen HeaderBorder = new Pen(Color.Black, 1.5f);
        private static readonly Pen PanelBorder = new Pen(Color.FromArgb(95, 95, 95), 1.5f);
        private static readonly Pen SliderRail = new Pen(Color.FromArgb(130, 105, 105, 105), 2.0f);
        private static readonly Pen SliderOutline = new Pen(Color.Black, 2.0f);
        private static readonly Pen SectionDivider = new Pen(Color.FromArgb(145, 105, 105, 105), 1.0f);
        private static readonly Pen SectionGlyph = new Pen(Color.FromArgb(75, 75, 75), 2.0f);
        private static readonly Pen ExpansionGlyph = new Pen(Color.White, 1.5f);
        /// <summary>
        /// These formats center text vertically and still allow wrapping.
        /// </summary>
        private static readonly StringFormat CenteredText = CreateTextFormat(StringAlignment.Center);
        private static readonly StringFormat LeftText = CreateTextFormat(StringAlignment.Near);
        private static readonly StringFormat RightText = CreateTextFormat(StringAlignment.Far);
        // Labels and reported limits are kept to one line, vertically centered
        // and trimmed with an ellipsis.
        private static readonly StringFormat CenteredSingleLineText = CreateSingleLineTextFormat(StringAlignment.Center);
        private static readonly StringFormat SliderNameText = CreateSingleLineTextFormat(StringAlignment.Near);
        private static readonly StringFormat SliderValueText = CreateSingleLineTextFormat(StringAlignment.Far);

        private readonly GH_Component _component;
        private readonly TState _state;
        private readonly string _title;
        private readonly Action<PanelChangeKind> _onChanged;
        /// <summary>
        /// Copied from the constructor arguments. List order is row order, drawing order and
        /// hit-test order. Nothing adds or removes items after construction, so stored indices stay
        /// valid.
        /// </summary>
        private readonly List<PanelTabSelector<TState>> _tabSelectors;
        private readonly List<PanelToggle<TState>> _toggles;
        private readonly List<PanelSlider<TState>> _sliders;
        private readonly List<PanelRangeInput<TState>> _rangeInputs;
        private readonly List<PanelSection<TState>> _sections;
        /// <summary>
        /// Filled by ValidateControlIds. Section ids are checked in their own set, so a section may
        /// reuse a control's id.
        /// </summary>
        private readonly HashSet<string> _sectionIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Whether this component's collapsible model-display settings panel is expanded.
        /// Components may persist this value independently of the component's primary behavior.
        /// </summary>
        protected virtual bool IsPanelExpanded { get; set; } = true;

        /// <summary>
        /// Set by Layout in canvas coordinates. _panelBounds is Empty while the panel is folded.
        /// </summary>
        private RectangleF _headerBounds;
        private RectangleF _panelBounds;
        /// <summary>
        /// Index into _sliders of the slider being dragged, or -1 when none is. It is set on mouse
        /// down and cleared on mouse up, on any fold, and on a double-click.
        /// </summary>
        private int _activeSlider = -1;
        /// <summary>
        /// The open text box for a range field, or null. Only one is open at a time.
        /// </summary>
        private PanelRangeTextInput _activeRangeTextInput;

        /// <summary>
        /// The shorter constructors forward null for the control kinds they omit. The full
        /// constructor turns each null into an empty list.
        /// </summary>
        protected EmbeddedPanelAttributes(
            GH_Component owner,
            TState state,
            string title,
            IEnumerable<PanelToggle<TState>> toggles,
            IEnumerable<PanelSlider<TState>> sliders,
            Action<PanelChangeKind> onChanged)
            : this(owner, state, title, null, toggles, sliders, null, onChanged)
        {
        }

        protected EmbeddedPanelAttributes(
            GH_Component owner,
            TState state,
            string title,
            IEnumerable<PanelTabSelector<TState>> tabSelectors,
            IEnumerable<PanelToggle<TState>> toggles,
            IEnumerable<PanelSlider<TState>> sliders,
            Action<PanelChangeKind> onChanged)
            : this(owner, state, title, tabSelectors, toggles, sliders, null, onChanged)
        {
        }

        protected EmbeddedPanelAttributes(
            GH_Component owner,
            TState state,
            string title,
            IEnumerable<PanelTabSelector<TState>> tabSelectors,
            IEnumerable<PanelToggle<TState>> toggles,
            IEnumerable<PanelSlider<TState>> sliders,
            IEnumerable<PanelSection<TState>> sections,
            Action<PanelChangeKind> onChanged)
            : this(owner, state, title, tabSelectors, toggles, sliders, sections, null, onChanged)
        {
        }

        /// <summary>
        /// Owner, state and callback are required and throw ArgumentNullException when null. A null
        /// control sequence means none of that kind. Duplicate ids and bad section references throw
        /// ArgumentException from ValidateControlIds.
        /// </summary>
        protected EmbeddedPanelAttributes(
            GH_Component owner,
            TState state,
            string title,
            IEnumerable<PanelTabSelector<TState>> tabSelectors,
            IEnumerable<PanelToggle<TState>> toggles,
            IEnumerable<PanelSlider<TState>> sliders,
            IEnumerable<PanelSection<TState>> sections,
            IEnumerable<PanelRangeInput<TState>> rangeInputs,
            Action<PanelChangeKind> onChanged)
            : base(owner)
        {
            _component = owner ?? throw new ArgumentNullException(nameof(owner));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            // A null, empty or whitespace title falls back to the component's nickname.
            _title = String.IsNullOrWhiteSpace(title) ? owner.NickName : title;
            _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
            _tabSelectors = tabSelectors == null
                ? new List<PanelTabSelector<TState>>()
                : new List<PanelTabSelector<TState>>(tabSelectors);
            _toggles = toggles == null ? new List<PanelToggle<TState>>() : new List<PanelToggle<TState>>(toggles);
            _sliders = sliders == null ? new List<PanelSlider<TState>>() : new List<PanelSlider<TState>>(sliders);
            _rangeInputs = rangeInputs == null
                ? new List<PanelRangeInput<TState>>()
                : new List<PanelRangeInput<TState>>(rangeInputs);
            _sections = sections == null ? new List<PanelSection<TState>>() : new List<PanelSection<TState>>(sections);
            // Runs last because it reads all five lists.
            ValidateControlIds();
        }

        protected TState State => _state;
        /// <summary>
        /// Subclasses may raise or lower the width that Layout widens the component to.
        /// </summary>
        protected virtual float MinimumPanelWidth => DefaultPanelWidth;

        /// <summary>
        /// Tab selectors, toggles, sliders and range inputs share one ordinal, case-sensitive id
        /// set, so a toggle "a" and a slider "a" throw. Sections use a separate set.
        /// </summary>
        private void ValidateControlIds()
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (PanelTabSelector<TState> selector in _tabSelectors)
            {
                if (!ids.Add(selector.Id))
                    throw new ArgumentException("Duplicate panel control id: " + selector.Id);
            }
            foreach (PanelToggle<TState> toggle in _toggles)
            {
                if (!ids.Add(toggle.Id))
                    throw new ArgumentException("Duplicate panel control id: " + toggle.Id);
            }
            foreach (PanelSlider<TState> slider in _sliders)
            {
                if (!ids.Add(slider.Id))
                    throw new ArgumentException("Duplicate panel control id: " + slider.Id);
            }
            foreach (PanelRangeInput<TState> rangeInput in _rangeInputs)
            {
                if (!ids.Add(rangeInput.Id))
                    throw new ArgumentException("Duplicate panel control id: " + rangeInput.Id);
            }
            foreach (PanelSection<TState> section in _sections)
            {
                if (!_sectionIds.Add(section.Id))
                    throw new ArgumentException("Duplicate panel section id: " + section.Id);
            }
            // When any section exists, every slider and range input must name an existing one.
            // When none exist, any non-null SectionId throws "Unknown", because _sectionIds is
            // then empty.
            foreach (PanelSlider<TState> slider in _sliders)
            {
                if (_sections.Count > 0 && slider.SectionId == null)
                    throw new ArgumentException("Panel sliders must belong to a section.");
                if (slider.SectionId != null && !_sectionIds.Contains(slider.SectionId))
                    throw new ArgumentException("Unknown panel slider section: " + slider.SectionId);
            }
            foreach (PanelRangeInput<TState> rangeInput in _rangeInputs)
            {
                if (_sections.Count > 0 && rangeInput.SectionId == null)
                    throw new ArgumentException("Panel range inputs must belong to a section.");
                if (rangeInput.SectionId != null && !_sectionIds.Contains(rangeInput.SectionId))
                    throw new ArgumentException("Unknown panel range-input section: " + rangeInput.SectionId);
            }
        }

        private void NotifyChanged(PanelChangeKind kind)
        {
            _onChanged(kind);
        }

        /// <summary>
        /// base.Layout sizes the component body first. This method then grows Bounds downward to
        /// enclose the header and, when expanded, the panel, and it stores every control's bounds
        /// for Render and the mouse handlers. Example: a body 150 wide becomes 220 wide, and each
        /// output moves 70 to the right.
        /// </summary>
        protected override void Layout()
        {
            base.Layout();

            RectangleF original = Bounds;
            RectangleF expanded = original;
            expanded.Width = Math.Max(expanded.Width, MinimumPanelWidth);
            float widthDelta = expanded.Width - original.Width;

            // The header starts 4 units below the body and is inset 2 on each side, so it is 216
            // wide in a 220-wide component.
            float y = expanded.Bottom + 4.0f;
            _headerBounds = new RectangleF(expanded.Left + 2.0f, y, expanded.Width - 4.0f, HeaderHeight);
            y = _headerBounds.Bottom + 3.0f;
            // Folded: only the header is shown. Bounds end 3 units below the header, and all
            // control bounds are emptied.
            if (!IsPanelExpanded)
            {
                _panelBounds = RectangleF.Empty;
                // Range fields are hit-tested before the expanded check in RespondToMouseDown.
                // Emptying their bounds here is what keeps hidden fields from opening a text box.
                ClearControlBounds();
                expanded.Height = _headerBounds.Bottom - expanded.Top + 3.0f;
                Bounds = expanded;
                // Outputs still move when folded, because the width grows either way.
                ShiftOutputAttributes(widthDelta);
                return;
            }

            // The 14 is Padding above the first row plus Padding below the last. Example without
            // sections: 1 tab selector, 2 toggles and 3 sliders give 14 + 30 + 46 + 129 = 219.
            float panelHeight = 14.0f + _tabSelectors.Count * TabSelectorHeight
                + _toggles.Count * ToggleHeight + GetContentHeight();
            _panelBounds = new RectangleF(
                expanded.Left + 2.0f,
                y,
                expanded.Width - 4.0f,
                panelHeight);
            float rowY = _panelBounds.Top + Padding;
            foreach (PanelTabSelector<TState> selector in _tabSelectors)
            {
                selector.Bounds = new RectangleF(
                    _panelBounds.Left + Padding,
                    rowY,
                    _panelBounds.Width - 2.0f * Padding,
                    TabSelectorHeight);
                rowY += TabSelectorHeight;
            }
            foreach (PanelToggle<TState> toggle in _toggles)
            {
                toggle.Bounds = new RectangleF(
                    _panelBounds.Left + Padding,
                    rowY,
                    _panelBounds.Width - 2.0f * Padding,
                    ToggleHeight);
                rowY += ToggleHeight;
            }
            // Sliders, range inputs and section headers continue from rowY after the toggles.
            LayoutContent(ref rowY);
            // Bounds end 3 units below the panel so the panel border lies inside the component.
            expanded.Height = _panelBounds.Bottom - expanded.Top + 3.0f;
            Bounds = expanded;
            ShiftOutputAttributes(widthDelta);
        }

        /// <summary>
        /// This must apply the same row heights and expanded rule as LayoutContent, or rows overrun
        /// the panel or leave a gap. Example: section A expanded with 2 sliders and 1 range input,
        /// plus section B folded, gives 25 + 86 + 38 + 25 = 174.
        /// </summary>
        private float GetContentHeight()
        {
            if (_sections.Count == 0)
                return _sliders.Count * SliderHeight + _rangeInputs.Count * RangeInputHeight;
            float height = 0.0f;
            foreach (PanelSection<TState> section in _sections)
            {
                height += SectionHeaderHeight;
                if (section.GetIsExpanded(_state))
                {
                    height += CountSectionSliders(section.Id) * SliderHeight
                        + CountSectionRangeInputs(section.Id) * RangeInputHeight;
                }
            }
            return height;
        }

        /// <summary>
        /// All content bounds are emptied first, so controls in folded sections keep empty bounds.
        /// DrawPanel skips those controls, and the slider handlers skip empty rails.
        /// </summary>
        private void LayoutContent(ref float rowY)
        {
            foreach (PanelSection<TState> section in _sections)
                section.Bounds = RectangleF.Empty;
            foreach (PanelSlider<TState> slider in _sliders)
            {
                slider.Bounds = RectangleF.Empty;
                slider.Rail = RectangleF.Empty;
            }
            foreach (PanelRangeInput<TState> rangeInput in _rangeInputs)
            {
                rangeInput.Bounds = RectangleF.Empty;
                rangeInput.MinimumBounds = RectangleF.Empty;
                rangeInput.MaximumBounds = RectangleF.Empty;
            }

            // Without sections, all sliders come first in list order, then all range inputs.
            if (_sections.Count == 0)
            {
                foreach (PanelSlider<TState> slider in _sliders)
                    LayoutSlider(slider, ref rowY);
                foreach (PanelRangeInput<TState> rangeInput in _rangeInputs)
                    LayoutRangeInput(rangeInput, ref rowY);
                return;
            }

            // With sections, rows follow section order. Within an expanded section, its sliders
            // come before its range inputs.
            foreach (PanelSection<TState> section in _sections)
            {
                section.Bounds = new RectangleF(
                    _panelBounds.Left + Padding,
                    rowY,
                    _panelBounds.Width - 2.0f * Padding,
                    SectionHeaderHeight);
                rowY += SectionHeaderHeight;
                if (!section.GetIsExpanded(_state)) continue;

                foreach (PanelSlider<TState> slider in _sliders)
                {
                    if (slider.SectionId != section.Id) continue;
                    LayoutSlider(slider, ref rowY);
                }
                foreach (PanelRangeInput<TState> rangeInput in _rangeInputs)
                {
                    if (rangeInput.SectionId != section.Id) continue;
                    LayoutRangeInput(rangeInput, ref rowY);
                }
            }
        }

        /// <summary>
        /// The rail is 2 units tall and inset KnobRadius - 1 from each side, so the knob stays
        /// inside the row at either end. Example: a 202-wide row gives a rail starting 5 units in
        /// and 192 wide.
        /// </summary>
        private void LayoutSlider(PanelSlider<TState> slider, ref float rowY)
        {
            slider.Bounds = new RectangleF(
                _panelBounds.Left + Padding,
                rowY,
                _panelBounds.Width - 2.0f * Padding,
                SliderHeight);
            slider.Rail = new RectangleF(
                slider.Bounds.Left + KnobRadius - 1.0f,
                slider.Bounds.Bottom - 14.0f,
                slider.Bounds.Width - 2.0f * KnobRadius + 2.0f,
                2.0f);
            rowY += SliderHeight;
        }

        /// <summary>
        /// A label column of SliderValueWidth + 4 comes first, then two equal fields separated by a
        /// 5-unit gap. Example: in a 202-wide row, fields start 62 units in and are (202 - 62 - 5)
        /// / 2 = 67.5 wide.
        /// </summary>
        private void LayoutRangeInput(PanelRangeInput<TState> input, ref float rowY)
        {
            input.Bounds = new RectangleF(
                _panelBounds.Left + Padding,
                rowY,
                _panelBounds.Width - 2.0f * Padding,
                RangeInputHeight);
            float fieldLeft = input.Bounds.Left + SliderValueWidth + 4.0f;
            const float gap = 5.0f;
            float width = (input.Bounds.Right - fieldLeft - gap) * 0.5f;
            input.MinimumBounds = new RectangleF(fieldLeft, input.Bounds.Top + 17.0f, width, 18.0f);
            input.MaximumBounds = new RectangleF(
                input.MinimumBounds.Right + gap,
                input.MinimumBounds.Top,
                width,
                input.MinimumBounds.Height);
            rowY += RangeInputHeight;
        }

        /// <summary>
        /// A linear scan that GetContentHeight uses to size an expanded section.
        /// </summary>
        private int CountSectionSliders(string sectionId)
        {
            int count = 0;
            foreach (PanelSlider<TState> slider in _sliders)
            {
                if (slider.SectionId == sectionId) count++;
            }
            return count;
        }

        private int CountSectionRangeInputs(string sectionId)
        {
            int count = 0;
            foreach (PanelRangeInput<TState> input in _rangeInputs)
            {
                if (input.SectionId == sectionId) count++;
            }
            return count;
        }

        /// <summary>
        /// Moves each output's pivot and bounds right by the width the panel added, so outputs
        /// follow the widened right edge. Delta is never negative because Layout takes the larger
        /// width. Zero means nothing moves.
        /// </summary>
        private void ShiftOutputAttributes(float deltaX)
        {
            if (Math.Abs(deltaX) <= float.Epsilon) return;
            foreach (IGH_Param output in _component.Params.Output)
            {
                if (output.Attributes == null) continue;
                PointF pivot = output.Attributes.Pivot;
                pivot.X += deltaX;
                output.Attributes.Pivot = pivot;
                RectangleF bounds = output.Attributes.Bounds;
                bounds.X += deltaX;
                output.Attributes.Bounds = bounds;
            }
        }

        /// <summary>
        /// Used when the panel folds, so no control keeps bounds that could be drawn or hit.
        /// </summary>
        private void ClearControlBounds()
        {
            foreach (PanelTabSelector<TState> selector in _tabSelectors)
                selector.Bounds = RectangleF.Empty;
            foreach (PanelToggle<TState> toggle in _toggles)
                toggle.Bounds = RectangleF.Empty;
            foreach (PanelSlider<TState> slider in _sliders)
            {
                slider.Bounds = RectangleF.Empty;
                slider.Rail = RectangleF.Empty;
            }
            foreach (PanelRangeInput<TState> input in _rangeInputs)
            {
                input.Bounds = RectangleF.Empty;
                input.MinimumBounds = RectangleF.Empty;
                input.MaximumBounds = RectangleF.Empty;
            }
            foreach (PanelSection<TState> section in _sections)
                section.Bounds = RectangleF.Empty;
        }

        /// <summary>
        /// The panel is drawn only in the Objects channel, on top of the base component. The
        /// caller's smoothing mode is restored in finally, even if drawing throws.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            SmoothingMode originalMode = graphics.SmoothingMode;
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DrawHeader(graphics, GH_FontServer.LargeAdjusted);
                if (IsPanelExpanded)
                    DrawPanel(graphics, GH_FontServer.StandardAdjusted);
            }
            finally
            {
                graphics.SmoothingMode = originalMode;
            }
        }

        /// <summary>
        /// Left clicks are tested in a fixed order: header, range fields, tab selectors, toggles,
        /// section headers, then slider rails. The first hit handles the click. Other buttons and
        /// misses go to the base class.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != MouseButtons.Left)
                return base.RespondToMouseDown(sender, e);

            // The header works whether the panel is folded or expanded.
            if (_headerBounds.Contains(e.CanvasLocation))
            {
                // An open text box is closed before folding, because its field is about to move or
                // disappear.
                EndRangeInput();
                _component.RecordUndoEvent("Toggle " + _title + " panel");
                _activeSlider = -1;
                IsPanelExpanded = !IsPanelExpanded;
                // Forces a fresh Layout so Bounds shrink or grow to match the new state.
                ExpireLayout();
                NotifyChanged(PanelChangeKind.Layout);
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            // This runs before the expanded check. It relies on folded range fields having empty
            // bounds, which never contain a point.
            foreach (PanelRangeInput<TState> input in _rangeInputs)
            {
                if (!input.MinimumBounds.Contains(e.CanvasLocation)
                    && !input.MaximumBounds.Contains(e.CanvasLocation)) continue;
                // True opens the minimum field. A hit only in the maximum field opens that one.
                BeginRangeInput(sender, input, input.MinimumBounds.Contains(e.CanvasLocation));
                return GH_ObjectResponse.Handled;
            }

            if (!IsPanelExpanded)
                return base.RespondToMouseDown(sender, e);

            foreach (PanelTabSelector<TState> selector in _tabSelectors)
            {
                if (!selector.Bounds.Contains(e.CanvasLocation)) continue;
                // The segment is found from the offset into equal-width segments, clamped to a
                // valid label index. Example: width 202 with 3 labels gives 67.33 per segment, so
                // a click 150 units in selects index 2.
                float segmentWidth = selector.Bounds.Width / selector.Labels.Count;
                int clicked = Math.Min(selector.Labels.Count - 1,
                    Math.Max(0, (int)((e.CanvasLocation.X - selector.Bounds.Left) / segmentWidth)));
                // Clicking the tab that is already selected records no undo and sends no
                // notification. It only refreshes.
                if (clicked != selector.GetSelectedIndex(_state))
                {
                    _component.RecordUndoEvent("Select " + selector.Labels[clicked]);
                    selector.SetSelectedIndex(_state, clicked);
                    NotifyChanged(PanelChangeKind.Commit);
                }
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            for (int i = 0; i < _toggles.Count; i++)
            {
                PanelToggle<TState> toggle = _toggles[i];
                if (!toggle.Bounds.Contains(e.CanvasLocation)) continue;
                _component.RecordUndoEvent("Toggle " + toggle.Name);
                // A toggle flips on every click and commits at once.
                bool value = !toggle.GetValue(_state);
                toggle.SetValue(_state, value);
                NotifyChanged(PanelChangeKind.Commit);
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            foreach (PanelSection<TState> section in _sections)
            {
                if (!section.Bounds.Contains(e.CanvasLocation)) continue;
                _component.RecordUndoEvent("Toggle " + section.Name);
                // Folding a section changes the panel height, so the layout is expired and a
                // Layout change is reported.
                section.SetIsExpanded(_state, !section.GetIsExpanded(_state));
                _activeSlider = -1;
                ExpireLayout();
                NotifyChanged(PanelChangeKind.Layout);
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            for (int i = 0; i < _sliders.Count; i++)
            {
                PanelSlider<TState> slider = _sliders[i];
                RectangleF hit = slider.Rail;
                // The hit band reaches 9 units past each rail end and 10 above and below the
                // 2-unit rail. Pressing anywhere in it jumps the value to that point.
                hit.Inflate(KnobRadius + 3.0f, 10.0f);
                // A slider in a collapsed section has an empty rail and is not hit.
                if (slider.Rail.IsEmpty || !hit.Contains(e.CanvasLocation)) continue;

                // Undo is recorded once, when the drag starts. Moves send Preview, and the
                // mouse-up sends Commit. Capture keeps the move and up events coming to this
                // object.
                _component.RecordUndoEvent("Adjust " + slider.Name);
                _activeSlider = i;
                SetSliderFromCanvasX(slider, e.CanvasLocation.X);
                NotifyChanged(PanelChangeKind.Preview);
                sender.Refresh();
                return GH_ObjectResponse.Capture;
            }

            return base.RespondToMouseDown(sender, e);
        }

        /// <summary>
        /// Moves only act during a drag. The index check guards against a stale value.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_activeSlider < 0 || _activeSlider >= _sliders.Count)
                return base.RespondToMouseMove(sender, e);
            SetSliderFromCanvasX(_sliders[_activeSlider], e.CanvasLocation.X);
            NotifyChanged(PanelChangeKind.Preview);
            sender.Refresh();
            return GH_ObjectResponse.Capture;
        }

        /// <summary>
        /// Applies the release position, ends the drag and commits once. Release hands the mouse
        /// back to the canvas.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_activeSlider < 0)
                return base.RespondToMouseUp(sender, e);
            if (_activeSlider < _sliders.Count)
                SetSliderFromCanvasX(_sliders[_activeSlider], e.CanvasLocation.X);
            _activeSlider = -1;
            NotifyChanged(PanelChangeKind.Commit);
            sender.Refresh();
            return GH_ObjectResponse.Release;
        }

        /// <summary>
        /// A double-click on a visible knob opens a dialog for exact value and limits. A cancelled
        /// dialog or a rejected result returns Handled and changes nothing.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!IsPanelExpanded)
                return base.RespondToMouseDoubleClick(sender, e);

            for (int i = 0; i < _sliders.Count; i++)
            {
                PanelSlider<TState> slider = _sliders[i];
                if (slider.Rail.IsEmpty || !GetKnobBounds(slider).Contains(e.CanvasLocation)) continue;

                // Any drag is cleared, so moves after the dialog closes do not keep changing the
                // slider.
                _activeSlider = -1;
                double currentValue = slider.GetValue(_state);
                double minimum;
                double maximum;
                double value;
                if (!TryPromptExactValue(slider, currentValue, out value, out minimum, out maximum))
                    return GH_ObjectResponse.Handled;

                _component.RecordUndoEvent("Set " + slider.Name);
                // The range is written before the value, so the value is stored against the new
                // limits.
                slider.SetRange(_state, minimum, maximum);
                slider.SetValue(_state, value);
                NotifyChanged(PanelChangeKind.Commit);
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            return base.RespondToMouseDoubleClick(sender, e);
        }

        /// <summary>
        /// The gradient brush depends on the current header bounds, so it is created on each draw
        /// and disposed afterwards.
        /// </summary>
        private void DrawHeader(Graphics graphics, Font font)
        {
            using (var headerFill = new LinearGradientBrush(
                _headerBounds,
                Color.FromArgb(80, 80, 80),
                Color.FromArgb(32, 32, 32),
                LinearGradientMode.Vertical))
            {
                graphics.FillRectangle(headerFill, _headerBounds);
                graphics.DrawRectangle(HeaderBorder, Rectangle.Round(_headerBounds));
            }
            graphics.DrawString(_title, font, Brushes.White, _headerBounds, CenteredText);
            DrawExpansionGlyph(graphics);
        }

        /// <summary>
        /// Draws a chevron 12 units in from the header's right end. It points down while the panel
        /// is expanded and right while it is folded.
        /// </summary>
        private void DrawExpansionGlyph(Graphics graphics)
        {
            float x = _headerBounds.Right - 12.0f;
            float mid = _headerBounds.Top + _headerBounds.Height * 0.5f;
            if (IsPanelExpanded)
            {
                graphics.DrawLine(ExpansionGlyph, x - 4.0f, mid - 2.0f, x, mid + 3.0f);
                graphics.DrawLine(ExpansionGlyph, x, mid + 3.0f, x + 4.0f, mid - 2.0f);
            }
            else
            {
                graphics.DrawLine(ExpansionGlyph, x - 2.0f, mid - 4.0f, x + 3.0f, mid);
                graphics.DrawLine(ExpansionGlyph, x + 3.0f, mid, x - 2.0f, mid + 4.0f);
            }
        }

        /// <summary>
        /// Draws rows in layout order. Sections, sliders and range inputs with empty bounds, which
        /// is those in folded sections, are skipped. The bold section font is created per draw and
        /// disposed.
        /// </summary>
        private void DrawPanel(Graphics graphics, Font font)
        {
            graphics.FillRectangle(PanelFill, _panelBounds);
            graphics.DrawRectangle(PanelBorder, Rectangle.Round(_panelBounds));

            foreach (PanelTabSelector<TState> selector in _tabSelectors)
                DrawTabSelector(graphics, selector, font);

            foreach (PanelToggle<TState> toggle in _toggles)
                DrawToggle(graphics, toggle, font);

            using (var sectionFont = new Font(font, FontStyle.Bold))
            {
                foreach (PanelSection<TState> section in _sections)
                {
                    if (!section.Bounds.IsEmpty)
                        DrawSection(graphics, section, sectionFont);
                }
                foreach (PanelSlider<TState> slider in _sliders)
                {
                    if (!slider.Bounds.IsEmpty)
                        DrawSlider(graphics, slider, font);
                }
                foreach (PanelRangeInput<TState> rangeInput in _rangeInputs)
                {
                    if (!rangeInput.Bounds.IsEmpty)
                        DrawRangeInput(graphics, rangeInput, font);
                }
            }
        }

        /// <summary>
        /// The label width is measured and capped so it cannot run into the glyph. The divider runs
        /// from Padding past the label to 17 units from the right edge. A long label shrinks the
        /// divider to zero length. The glyph is a caret pointing up when the section is expanded
        /// and down when it is folded.
        /// </summary>
        private void DrawSection(Graphics graphics, PanelSection<TState> section, Font sectionFont)
        {
            SizeF labelSize = graphics.MeasureString(section.Name, sectionFont);
            RectangleF labelBounds = section.Bounds;
            labelBounds.Width = Math.Min(section.Bounds.Width - 2.0f * Padding - KnobRadius,
                labelSize.Width + 2.0f);
            graphics.DrawString(section.Name, sectionFont, Brushes.Black, labelBounds, LeftText);

            float lineLeft = Math.Min(section.Bounds.Right - 17.0f,
                labelBounds.Right + Padding);
            float lineY = section.Bounds.Top + section.Bounds.Height * 0.5f;
            graphics.DrawLine(SectionDivider, lineLeft, lineY, section.Bounds.Right - 17.0f, lineY);

            float glyphX = section.Bounds.Right - 8.0f;
            float glyphY = lineY;
            if (section.GetIsExpanded(_state))
            {
                graphics.DrawLine(SectionGlyph, glyphX - 4.0f, glyphY + 2.0f, glyphX, glyphY - 2.0f);
                graphics.DrawLine(SectionGlyph, glyphX, glyphY - 2.0f, glyphX + 4.0f, glyphY + 2.0f);
            }
            else
            {
                graphics.DrawLine(SectionGlyph, glyphX - 4.0f, glyphY - 2.0f, glyphX, glyphY + 2.0f);
                graphics.DrawLine(SectionGlyph, glyphX, glyphY + 2.0f, glyphX + 4.0f, glyphY - 2.0f);
            }
        }

        /// <summary>
        /// Each label gets an equal share of the width with a 2-unit gap between neighbours, while
        /// the first and last segments stay flush with the outer edges. Example: width 202 with 3
        /// labels gives segments 66.33, 65.33 and 66.33 wide, the last ending at 202. The selected
        /// segment is filled dark with white text.
        /// </summary>
        private void DrawTabSelector(Graphics graphics, PanelTabSelector<TState> selector, Font font)
        {
            int selected = selector.GetSelectedIndex(_state);
            float segmentWidth = selector.Bounds.Width / selector.Labels.Count;
            for (int i = 0; i < selector.Labels.Count; i++)
            {
                RectangleF segment = new RectangleF(
                    selector.Bounds.Left + i * segmentWidth + (i == 0 ? 0.0f : TabGap * 0.5f),
                    selector.Bounds.Top + 3.0f,
                    segmentWidth - (i == 0 || i == selector.Labels.Count - 1
                        ? TabGap * 0.5f : TabGap),
                    selector.Bounds.Height - 8.0f);
                graphics.FillRectangle(i == selected ? ToggleMarkFill : Brushes.White, segment);
                graphics.DrawRectangle(Pens.Black, Rectangle.Round(segment));
                graphics.DrawString(selector.Labels[i], font,
                    i == selected ? Brushes.White : Brushes.Black, segment, CenteredSingleLineText);
            }
        }

        /// <summary>
        /// The label gives up HeaderHeight units on the right for a 14-unit box placed 4 units from
        /// the edge. A true value fills an 8-unit inner square.
        /// </summary>
        private void DrawToggle(Graphics graphics, PanelToggle<TState> toggle, Font font)
        {
            RectangleF labelBounds = toggle.Bounds;
            labelBounds.Width -= HeaderHeight;
            graphics.DrawString(toggle.Name, font, Brushes.Black, labelBounds, LeftText);

            const float boxSize = 14.0f;
            RectangleF box = new RectangleF(
                toggle.Bounds.Right - boxSize - 4.0f,
                toggle.Bounds.Top + 3.0f,
                boxSize,
                boxSize);
            graphics.FillRectangle(Brushes.White, box);
            graphics.DrawRectangle(Pens.Black, Rectangle.Round(box));
            if (toggle.GetValue(_state))
            {
                RectangleF inner = box;
                inner.Inflate(-3.0f, -3.0f);
                graphics.FillRectangle(ToggleMarkFill, inner);
            }
        }

        /// <summary>
        /// When the value is exactly zero and the format contains a lowercase 'e', the text is "0"
        /// rather than an exponential form of zero.
        /// </summary>
        private void DrawSlider(Graphics graphics, PanelSlider<TState> slider, Font font)
        {
            double value = slider.GetValue(_state);
            string valueText = (value == 0.0 && slider.Format.IndexOf('e') >= 0)
                ? "0"
                : value.ToString(slider.Format, System.Globalization.CultureInfo.CurrentCulture);

            // The name takes the row width minus the value box and a 6-unit gap, and never goes
            // below zero. The value text is right-aligned.
            RectangleF name = new RectangleF(
                slider.Bounds.Left,
                slider.Bounds.Top,
                Math.Max(0.0f, slider.Bounds.Width - SliderValueWidth - 6.0f),
                20.0f);
            RectangleF valueRect = new RectangleF(
                name.Right + 6.0f,
                slider.Bounds.Top,
                SliderValueWidth,
                20.0f);
            graphics.DrawString(slider.Name, font, Brushes.Black, name, SliderNameText);
            graphics.DrawString(valueText, font, Brushes.Black, valueRect, SliderValueText);
            graphics.DrawLine(SliderRail, slider.Rail.Left, slider.Rail.Top, slider.Rail.Right, slider.Rail.Top);

            // The knob is a 12-unit circle centred on the rail at the value's position.
            PointF knob = GetKnobCenter(slider);
            RectangleF knobRect = new RectangleF(
                knob.X - KnobRadius,
                knob.Y - KnobRadius,
                KnobRadius * 2.0f,
                KnobRadius * 2.0f);
            graphics.FillEllipse(Brushes.White, knobRect);
            graphics.DrawEllipse(SliderOutline, knobRect);
        }

        /// <summary>
        /// The name sits in the left label column. "min" and "max" captions sit above their fields.
        /// Values are shown as G6 in the current culture, the same text a text box starts with.
        /// </summary>
        private void DrawRangeInput(Graphics graphics, PanelRangeInput<TState> input, Font font)
        {
            RectangleF label = new RectangleF(input.Bounds.Left, input.Bounds.Top,
                SliderValueWidth, input.Bounds.Height);
            graphics.DrawString(input.Name, font, Brushes.Black, label, SliderNameText);

            RectangleF minimumLabel = input.MinimumBounds;
            minimumLabel.Y = input.Bounds.Top;
            minimumLabel.Height = 16.0f;
            RectangleF maximumLabel = input.MaximumBounds;
            maximumLabel.Y = input.Bounds.Top;
            maximumLabel.Height = 16.0f;
            graphics.DrawString("min", font, Brushes.Black, minimumLabel, CenteredSingleLineText);
            graphics.DrawString("max", font, Brushes.Black, maximumLabel, CenteredSingleLineText);

            graphics.FillRectangle(Brushes.White, input.MinimumBounds);
            graphics.FillRectangle(Brushes.White, input.MaximumBounds);
            graphics.DrawRectangle(Pens.Black, Rectangle.Round(input.MinimumBounds));
            graphics.DrawRectangle(Pens.Black, Rectangle.Round(input.MaximumBounds));
            graphics.DrawString(input.GetMinimum(_state).ToString("G6",
                System.Globalization.CultureInfo.CurrentCulture), font, Brushes.Black,
                input.MinimumBounds, SliderValueText);
            graphics.DrawString(input.GetMaximum(_state).ToString("G6",
                System.Globalization.CultureInfo.CurrentCulture), font, Brushes.Black,
                input.MaximumBounds, SliderValueText);
        }

        /// <summary>
        /// Any open box is closed first. The field's canvas rectangle is projected into viewport
        /// coordinates for the text box. The commit callback is bound to this input and side, and
        /// the box starts with the current value.
        /// </summary>
        private void BeginRangeInput(GH_Canvas canvas, PanelRangeInput<TState> input, bool isMinimum)
        {
            EndRangeInput();
            Rectangle viewportBounds = Rectangle.Round(canvas.Viewport.ProjectRectangle(
                isMinimum ? input.MinimumBounds : input.MaximumBounds));
            var prompt = new PanelRangeTextInput(viewportBounds, CreateRangeInputFont(canvas),
                text => CommitRangeInput(input, isMinimum, text));
            _activeRangeTextInput = prompt;
            prompt.BeginTextInput(canvas, (isMinimum ? input.GetMinimum(_state)
                : input.GetMaximum(_state)).ToString("G6",
                System.Globalization.CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// The text scales with canvas zoom but never below 0.75. Example: zoom 0.5 gives 0.75 of
        /// the standard size, and zoom 2 gives twice the size.
        /// </summary>
        private static Font CreateRangeInputFont(GH_Canvas canvas)
        {
            Font baseFont = GH_FontServer.StandardAdjusted;
            float scale = Math.Max(0.75f, canvas.Viewport.Zoom);
            return new Font(baseFont.FontFamily, baseFont.Size * scale, baseFont.Style, baseFont.Unit);
        }

        /// <summary>
        /// Does nothing when no box is open. The field is cleared before the box is hidden.
        /// </summary>
        private void EndRangeInput()
        {
            PanelRangeTextInput prompt = _activeRangeTextInput;
            if (prompt == null) return;
            _activeRangeTextInput = null;
            prompt.HideTextInputBox();
        }

        /// <summary>
        /// Only the edited side of the range is replaced. Text the parse helper rejects, or a
        /// result with maximum below minimum, leaves the range unchanged and records no undo.
        /// Example: with range 0..10, typing 12 as the minimum is ignored, while typing 10 gives
        /// 10..10.
        /// </summary>
        private void CommitRangeInput(PanelRangeInput<TState> input, bool isMinimum, string text)
        {
            _activeRangeTextInput = null;
            double value;
            if (!DisplaySettingsMenu.TryParseFiniteDouble(text, out value)) return;
            double minimum = isMinimum ? value : input.GetMinimum(_state);
            double maximum = isMinimum ? input.GetMaximum(_state) : value;
            if (maximum < minimum)
                return;
            _component.RecordUndoEvent("Set " + input.Name + " bounds");
            input.SetRange(_state, minimum, maximum);
            NotifyChanged(PanelChangeKind.Commit);
        }

        /// <summary>
        /// Maps the canvas X linearly from rail to range, clamped to the ends. The rail width is
        /// floored at 1 to avoid dividing by zero. Example: a rail at X 100 that is 192 wide, with
        /// range 0..10, turns X 196 into 5, and any X beyond the rail into 10.
        /// </summary>
        private void SetSliderFromCanvasX(PanelSlider<TState> slider, float canvasX)
        {
            double minimum = slider.GetMinimum(_state);
            double maximum = slider.GetMaximum(_state);
            double normalized = (canvasX - slider.Rail.Left) / Math.Max(slider.Rail.Width, 1.0f);
            normalized = Math.Max(0.0, Math.Min(1.0, normalized));
            double value = minimum + normalized * (maximum - minimum);
            slider.SetValue(_state, value);
        }

        /// <summary>
        /// The inverse of SetSliderFromCanvasX. A value outside the limits pins the knob to the
        /// nearer rail end.
        /// </summary>
        private PointF GetKnobCenter(PanelSlider<TState> slider)
        {
            double value = slider.GetValue(_state);
            double minimum = slider.GetMinimum(_state);
            double maximum = slider.GetMaximum(_state);
            double normalized = (value - minimum) / (maximum - minimum);
            normalized = Math.Max(0.0, Math.Min(1.0, normalized));
            return new PointF(slider.Rail.Left + (float)(normalized * slider.Rail.Width), slider.Rail.Top);
        }

        /// <summary>
        /// The knob square grows 3 units on each side, giving an 18-unit square that is hit-tested
        /// for double-clicks.
        /// </summary>
        private RectangleF GetKnobBounds(PanelSlider<TState> slider)
        {
            PointF knob = GetKnobCenter(slider);
            RectangleF bounds = new RectangleF(
                knob.X - KnobRadius,
                knob.Y - KnobRadius,
                KnobRadius * 2.0f,
                KnobRadius * 2.0f);
            bounds.Inflate(3.0f, 3.0f);
            return bounds;
        }

        /// <summary>
        /// The out values start as the current ones. A value or limit that Convert.ToDecimal cannot
        /// represent, including NaN and infinities, throws OverflowException, and the prompt is
        /// then skipped. A result is accepted only when maximum is strictly above minimum and the
        /// value lies within them inclusive, unlike range inputs, which accept equal limits.
        /// </summary>
        private bool TryPromptExactValue(PanelSlider<TState> slider, double current, out double value,
            out double minimum, out double maximum)
        {
            value = current;
            minimum = slider.GetMinimum(_state);
            maximum = slider.GetMaximum(_state);
            using (var form = new GH_ControlKnobOptionsForm())
            {
                try
                {
                    form.KnobName = slider.Name;
                    form.DisplayFormat = slider.Format;
                    form.Decimals = GetDisplayDecimalCount(slider.Format);
                    form.LimitValue = false;
                    form.MinimumValue = Convert.ToDecimal(minimum);
                    form.MaximumValue = Convert.ToDecimal(maximum);
                    form.Value = Convert.ToDecimal(current);
                    form.LimitValue = true;
                }
                catch (OverflowException)
                {
                    return false;
                }

                GH_WindowsFormUtil.CenterFormOnCursor(form, true);
                // ShowDialog is modal, so canvas interaction waits until the dialog closes.
                if (form.ShowDialog() != DialogResult.OK) return false;

                value = Convert.ToDouble(form.Value);
                minimum = Convert.ToDouble(form.MinimumValue);
                maximum = Convert.ToDouble(form.MaximumValue);
                return maximum > minimum && value >= minimum && value <= maximum;
            }
        }

        /// <summary>
        /// Counts the characters between the first '.' and the first following 'e' or 'E', clamped
        /// to 0..12. Example: "0.000" gives 3, "0.00e+0" gives 2 and "0" gives 0. A null, empty or
        /// whitespace format gives 6.
        /// </summary>
        private static int GetDisplayDecimalCount(string format)
        {
            if (String.IsNullOrWhiteSpace(format)) return 6;
            int decimalPoint = format.IndexOf('.');
            if (decimalPoint < 0) return 0;
            int exponent = format.IndexOfAny(new char[] { 'e', 'E' }, decimalPoint + 1);
            int end = exponent < 0 ? format.Length : exponent;
            return Math.Max(0, Math.Min(12, end - decimalPoint - 1));
        }

        private static StringFormat CreateTextFormat(StringAlignment alignment)
        {
            return new StringFormat
            {
                Alignment = alignment,
                LineAlignment = StringAlignment.Center
            };
        }

        /// <summary>
        /// Keeps text on one line, centres it vertically and trims overflow with an ellipsis.
        /// </summary>
        private static StringFormat CreateSingleLineTextFormat(StringAlignment alignment)
        {
            return new StringFormat
            {
                Alignment = alignment,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            };
        }
    }
}
