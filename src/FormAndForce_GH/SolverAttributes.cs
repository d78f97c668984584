/*
 * Draws a solver component with a row of four buttons and a status box under the standard
 * Grasshopper body, and passes button clicks to an ISolverController. Layout widens the body to at
 * least MinimumWidth and places the buttons and the status box below it. It sizes the box from the
 * controller's status, grows Bounds to enclose everything, and moves the output grips by the
 * amount the body widened. Render paints the overlay on the Objects channel, and
 * RespondToMouseDown turns button hits into reset, preheat, run or pause requests. The box height
 * depends on the status contents, so InvalidateStatusLayout must be called when the trigger count
 * or DetailLine4 changes, or the box keeps its old height.
 */
using System;
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace FormAndForce_GH;

/// <summary>
/// Custom Grasshopper attributes for SolverBase. It keeps the default wire presentation
/// and overlays an instructional status box plus button-style controls.
/// </summary>
internal sealed class SolverAttributes : GH_ComponentAttributes
{
    private const float MinimumWidth = 260.0f;
    private const float ButtonHeight = 24.0f;
    private const float BaseStatusHeight = 106.0f;
    private const float TriggerLineHeight = 18.0f;
    private const float TriggerIndicatorSize = 8.0f;
    private const float Gap = 4.0f;

    private readonly GH_Component _component;
    private readonly ISolverController _controller;
    /// <summary>
    /// Index order is Reset, Preheat, Run, Pause. Layout, DrawButtons and RespondToMouseDown all
    /// rely on this order.
    /// </summary>
    private readonly RectangleF[] _buttonBounds = new RectangleF[4];
    private RectangleF _statusBounds;

    public SolverAttributes(GH_Component owner, ISolverController controller)
        : base(owner)
    {
        _component = owner ?? throw new ArgumentNullException(nameof(owner));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
    }

    protected override void Layout()
    {
        // The base layout runs first so Bounds holds the default body, including parameter grips,
        // before it is extended.
        base.Layout();

        var originalBounds = Bounds;
        var customBounds = originalBounds;
        // Example: a default width of 120 becomes 260, giving deltaX 140. A body already wider
        // than 260 gives deltaX 0.
        customBounds.Width = Math.Max(customBounds.Width, MinimumWidth);
        var deltaX = customBounds.Width - originalBounds.Width;

        var buttonTop = customBounds.Bottom + Gap;
        // Four buttons and five gaps fill the width. At 260 each button is (260 - 20) / 4 = 60
        // wide, at offsets Left + 4, 68, 132 and 196.
        var buttonWidth = (customBounds.Width - 5.0f * Gap) / 4.0f;
        for (var i = 0; i < _buttonBounds.Length; i++)
            _buttonBounds[i] = new RectangleF(
                customBounds.Left + Gap + i * (buttonWidth + Gap),
                buttonTop,
                buttonWidth,
                ButtonHeight);

        // The base 106 fits exactly what DrawStatus draws with no triggers and no fourth detail
        // line. Example: two triggers plus DetailLine4 give 106 + 36 + 18 = 160.
        var statusHeight = BaseStatusHeight
            + _controller.Status.SolverTriggers.Count * TriggerLineHeight
            + (_controller.Status.DetailLine4 is null ? 0.0f : TriggerLineHeight);
        _statusBounds = new RectangleF(
            customBounds.Left + Gap,
            buttonTop + ButtonHeight + Gap,
            customBounds.Width - 2.0f * Gap,
            statusHeight);

        // The height runs from the top of the original body to one gap below the status box.
        customBounds.Height = _statusBounds.Bottom - customBounds.Top + Gap;
        Bounds = customBounds;
        // The base layout put the output grips at the original right edge, so they must move to
        // the widened edge.
        ShiftOutputs(deltaX);
    }

    protected override void Render(
        GH_Canvas canvas,
        Graphics graphics,
        GH_CanvasChannel channel)
    {
        // The default body and wires are drawn first so the overlay sits on top. The overlay
        // itself is drawn only on the Objects channel.
        base.Render(canvas, graphics, channel);
        if (channel != GH_CanvasChannel.Objects)
            return;

        var oldSmoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        try
        {
            DrawButtons(graphics);
            DrawStatus(graphics);
        }
        finally
        {
            // Restored in finally because the Graphics object is shared with the rest of the
            // canvas drawing.
            graphics.SmoothingMode = oldSmoothing;
        }
    }

    public override GH_ObjectResponse RespondToMouseDown(
        GH_Canvas sender,
        GH_CanvasMouseEvent e)
    {
        // Non-left clicks fall through to the default component handling.
        if (e.Button != System.Windows.Forms.MouseButtons.Left)
            return base.RespondToMouseDown(sender, e);

        for (var i = 0; i < _buttonBounds.Length; i++)
        {
            if (!_buttonBounds[i].Contains(e.CanvasLocation)) continue;
            switch (i)
            {
                case 0: _controller.RequestReset(); break;
                case 1: _controller.RequestPreheat(); break;
                case 2: _controller.RequestRun(); break;
                default: _controller.RequestPause(); break;
            }

            // Refresh shows the new state straight away. Returning Handled keeps the click from
            // reaching the default component handling.
            sender.Refresh();
            return GH_ObjectResponse.Handled;
        }
        return base.RespondToMouseDown(sender, e);
    }

    /// <summary>
    /// ExpireLayout makes Grasshopper run Layout again, which recomputes the status height from the
    /// current status.
    /// </summary>
    internal void InvalidateStatusLayout() => ExpireLayout();

    private void DrawButtons(Graphics graphics)
    {
        string[] labels = { "Reset", "Preheat", "Run", "Pause" };
        for (var i = 0; i < _buttonBounds.Length; i++)
        {
            // Run is highlighted while Running and Pause while Paused. Reset and Preheat are never
            // highlighted.
            var active =
                (i == 2 && _controller.Status.State == SolverRunState.Running)
                || (i == 3 && _controller.Status.State == SolverRunState.Paused);
            var background = active ? Color.FromArgb(90, 145, 95) : Color.FromArgb(92, 92, 92);
            using var fill = new SolidBrush(background);
            using var border = new Pen(Color.FromArgb(45, 45, 45), 1.0f);
            using var format = CreateTextFormat(StringAlignment.Center);
            graphics.FillRectangle(fill, _buttonBounds[i]);
            graphics.DrawRectangle(border, Rectangle.Round(_buttonBounds[i]));
            graphics.DrawString(labels[i], GH_FontServer.StandardAdjusted, Brushes.White, _buttonBounds[i], format);
        }
    }

    private void DrawStatus(Graphics graphics)
    {
        var stateColor = GetStateColor(_controller.Status.State);
        using var background = new SolidBrush(Color.FromArgb(238, 238, 238));
        using var accent = new SolidBrush(stateColor);
        using var border = new Pen(Color.FromArgb(100, 100, 100), 1.0f);
        using var format = CreateTextFormat(StringAlignment.Near);

        graphics.FillRectangle(background, _statusBounds);
        graphics.DrawRectangle(border, Rectangle.Round(_statusBounds));

        var indicator = new RectangleF(_statusBounds.Left + 7.0f, _statusBounds.Top + 8.0f, 9.0f, 9.0f);
        graphics.FillEllipse(accent, indicator);

        var y = _statusBounds.Top + 4.0f;
        var status = _controller.Status;
        // Invariant formatting keeps the decimal separator and exponent format independent of the
        // user's culture.
        var line1 = FormattableString.Invariant(
            $"{status.State}   iteration {status.Iteration}");
        var line2 = FormattableString.Invariant(
            $"free residual sum {status.Residual.SumResidual:0.###E+0}   max {status.Residual.MaxResidual:0.###E+0}");
        var line3 = FormattableString.Invariant(
            $"rms {status.Residual.RmsResidual:0.###E+0}   ratio {status.Residual.R_reductionRate:0.###E+0}");
        var line4 = FormattableString.Invariant(
            $"solvers  Initial {status.InitialSolverCount}   Iterative {status.IterativeSolverCount}");
        line2 = status.DetailLine1 ?? line2;
        line3 = status.DetailLine2 ?? line3;
        line4 = status.DetailLine3 ?? line4;
        var line5 = status.DetailLine4;
        // The first row is indented to 22 to clear the state dot at Left + 7 with width 9. Later
        // rows start at Left + 7.
        var textBounds = new RectangleF(_statusBounds.Left + 22.0f, y, _statusBounds.Width - 28.0f, 20.0f);
        graphics.DrawString(line1, GH_FontServer.StandardAdjusted, Brushes.Black, textBounds, format);
        textBounds.Y += 20.0f;
        textBounds.X = _statusBounds.Left + 7.0f;
        textBounds.Width = _statusBounds.Width - 14.0f;
        graphics.DrawString(line2, GH_FontServer.StandardAdjusted, Brushes.Black, textBounds, format);
        textBounds.Y += TriggerLineHeight;
        graphics.DrawString(line3, GH_FontServer.StandardAdjusted, Brushes.Black, textBounds, format);
        textBounds.Y += TriggerLineHeight;
        graphics.DrawString(line4, GH_FontServer.StandardAdjusted, Brushes.Black, textBounds, format);
        if (line5 is not null)
        {
            textBounds.Y += TriggerLineHeight;
            graphics.DrawString(line5, GH_FontServer.StandardAdjusted, Brushes.Black, textBounds, format);
        }

        // Trace with no triggers: rows start at Top + 4, 24, 42 and 60, so the last row ends at
        // Top + 80. The separator lands at Top + 83, and the message spans Top + 86 to 106, the
        // base height.
        var separatorY = textBounds.Bottom + 3.0f;
        using (var separator = new Pen(Color.FromArgb(145, 145, 145), 1.0f))
            graphics.DrawLine(separator, _statusBounds.Left + 7.0f, separatorY, _statusBounds.Right - 7.0f, separatorY);

        textBounds.Y = separatorY + 3.0f;
        foreach (var trigger in status.SolverTriggers)
        {
            var indicatorColor = GetTriggerIndicatorColor(trigger);
            // Centers the 8-unit dot in the 20-unit row, an offset of (20 - 8) / 2 = 6.
            var indicatorBounds = new RectangleF(
                _statusBounds.Left + 8.0f,
                textBounds.Top + (textBounds.Height - TriggerIndicatorSize) * 0.5f,
                TriggerIndicatorSize,
                TriggerIndicatorSize);
            using var triggerIndicator = new SolidBrush(indicatorColor);
            graphics.FillEllipse(triggerIndicator, indicatorBounds);

            var triggerBounds = new RectangleF(
                _statusBounds.Left + 22.0f,
                textBounds.Top,
                _statusBounds.Width - 29.0f,
                textBounds.Height);
            // The trigger text uses the same brush as its dot, so text and dot share one color.
            graphics.DrawString(
                trigger,
                GH_FontServer.StandardAdjusted,
                triggerIndicator,
                triggerBounds,
                format);
            textBounds.Y += TriggerLineHeight;
        }

        // The message follows the last trigger, and each trigger row pushes it down by 18, which
        // the per-trigger height in Layout allows for.
        graphics.DrawString(status.Message, GH_FontServer.StandardAdjusted, Brushes.DimGray, textBounds, format);
    }

    /// <summary>
    /// Tags are matched as case-insensitive substrings, and the checks run in order. A string
    /// holding both "[run]" and "[converged]" is therefore blue. "[converge]" does not match
    /// "[converged]" because of the closing bracket, which is why both are listed.
    /// </summary>
    private static Color GetTriggerIndicatorColor(string trigger)
    {
        if (trigger.IndexOf("[converge]", StringComparison.OrdinalIgnoreCase) >= 0
            || trigger.IndexOf("[converged]", StringComparison.OrdinalIgnoreCase) >= 0
            || trigger.IndexOf("[triggered]", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Color.FromArgb(45, 105, 190);
        }

        if (trigger.IndexOf("[run]", StringComparison.OrdinalIgnoreCase) >= 0)
            return Color.FromArgb(55, 145, 70);

        if (trigger.IndexOf("[wait]", StringComparison.OrdinalIgnoreCase) >= 0
            || trigger.IndexOf("[bound]", StringComparison.OrdinalIgnoreCase) >= 0
            || trigger.IndexOf("[option updated]", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Color.FromArgb(125, 125, 125);
        }

        return Color.Gray;
    }

    private void ShiftOutputs(float deltaX)
    {
        // Nothing to move when the body kept its width.
        if (Math.Abs(deltaX) <= float.Epsilon) return;
        foreach (var output in _component.Params.Output)
        {
            if (output.Attributes is null) continue;
            // Pivot and Bounds are structs, so each is copied, shifted and assigned back. Changing
            // the copies alone would have no effect.
            var pivot = output.Attributes.Pivot;
            pivot.X += deltaX;
            output.Attributes.Pivot = pivot;
            var bounds = output.Attributes.Bounds;
            bounds.X += deltaX;
            output.Attributes.Bounds = bounds;
        }
    }

    /// <summary>
    /// NoWrap with ellipsis trimming keeps every status line to a single row inside its rectangle.
    /// </summary>
    private static StringFormat CreateTextFormat(StringAlignment alignment) => new StringFormat
    {
        Alignment = alignment,
        LineAlignment = StringAlignment.Center,
        Trimming = StringTrimming.EllipsisCharacter,
        FormatFlags = StringFormatFlags.NoWrap,
    };

    /// <summary>
    /// Any state not listed falls back to gray.
    /// </summary>
    private static Color GetStateColor(SolverRunState state) => state switch
    {
        SolverRunState.Running => Color.FromArgb(45, 150, 55),
        SolverRunState.Completed => Color.FromArgb(30, 125, 105),
        SolverRunState.Faulted => Color.FromArgb(200, 55, 45),
        SolverRunState.Paused => Color.FromArgb(220, 145, 25),
        SolverRunState.Preheated => Color.FromArgb(55, 115, 195),
        SolverRunState.Ready => Color.FromArgb(75, 135, 155),
        _ => Color.Gray,
    };
}
