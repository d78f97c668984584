// Plain stand-in for Grasshopper's canvas (Grasshopper.GUI and Grasshopper.Kernel.Attributes, the
// host editor's drawing surface): the canvas draws each component's attributes onto a bitmap and
// hands mouse events at a canvas point to the attributes under it.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    public static class GH_FontServer
    {
        public static Font StandardAdjusted { get; } = new(FontFamily.GenericSansSerif, 8.0f);
        public static Font LargeAdjusted { get; } = new(FontFamily.GenericSansSerif, 10.0f);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : IGH_Attributes
    {
        private const float RowHeight = 20.0f;
        private const float BodyWidth = 24.0f;
        private bool _layoutExpired = true;

        public GH_ComponentAttributes(GH_Component owner) { Owner = owner; }

        public GH_Component Owner { get; }
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }

        /// <summary>The component box as the base layout left it, before any attributes grow it.</summary>
        public RectangleF ContentBox { get; private set; }

        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            if (!_layoutExpired) return;
            _layoutExpired = false;
            Layout();
        }

        /// <summary>Inputs in a column on the left, outputs on the right, the name between.</summary>
        protected virtual void Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            float inWidth = ColumnWidth(inputs), outWidth = ColumnWidth(outputs);
            float height = Math.Max(Math.Max(1, Math.Max(inputs.Count, outputs.Count)) * RowHeight,
                TextRenderer.MeasureText(Owner.NickName, GH_FontServer.StandardAdjusted).Width + 8.0f);
            Bounds = ContentBox = new RectangleF(Pivot.X, Pivot.Y, inWidth + BodyWidth + outWidth, height);
            PlaceColumn(inputs, Pivot.X, inWidth, height);
            PlaceColumn(outputs, Pivot.X + inWidth + BodyWidth, outWidth, height);
        }

        private static float ColumnWidth(List<IGH_Param> parameters) =>
            parameters.Count == 0 ? 6.0f : parameters.Max(p => TextRenderer.MeasureText(p.NickName, GH_FontServer.StandardAdjusted).Width) + 8.0f;

        private void PlaceColumn(List<IGH_Param> parameters, float left, float width, float height)
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                float rowHeight = height / parameters.Count;
                parameters[i].Attributes.Bounds = new RectangleF(left, Pivot.Y + i * rowHeight, width, rowHeight);
                parameters[i].Attributes.Pivot = new PointF(left + width / 2, Pivot.Y + (i + 0.5f) * rowHeight);
            }
        }

        /// <summary>Wires on their channel; the capsule with grips and name on Objects.</summary>
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires)
            {
                using var wire = new Pen(Color.FromArgb(120, 40, 40, 40), 2.0f);
                foreach (var input in Owner.Params.Input)
                {
                    foreach (var source in input.Sources)
                    {
                        var from = new PointF(source.Attributes.Bounds.Right, source.Attributes.Pivot.Y);
                        var to = new PointF(input.Attributes.Bounds.Left, input.Attributes.Pivot.Y);
                        float bend = Math.Max(30.0f, Math.Abs(to.X - from.X) / 2);
                        graphics.DrawBezier(wire, from, new PointF(from.X + bend, from.Y), new PointF(to.X - bend, to.Y), to);
                    }
                }
                return;
            }
            if (channel != GH_CanvasChannel.Objects) return;

            var fill = Owner.RuntimeMessageLevel switch
            {
                GH_RuntimeMessageLevel.Error => Color.FromArgb(200, 60, 50),
                GH_RuntimeMessageLevel.Warning => Color.FromArgb(240, 150, 50),
                _ => Color.FromArgb(200, 200, 200),
            };
            using (var path = RoundedRectangle(Bounds, 6.0f))
            using (var brush = new SolidBrush(fill))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(Pens.Black, path);
            }
            var body = new RectangleF(Owner.Params.Input.Count == 0 ? ContentBox.Left : Owner.Params.Input[0].Attributes.Bounds.Right,
                ContentBox.Top, BodyWidth, ContentBox.Height);
            graphics.FillRectangle(Brushes.DimGray, body);
            var state = graphics.Save();
            graphics.TranslateTransform(body.Left + body.Width / 2, body.Top + body.Height / 2);
            graphics.RotateTransform(-90);
            using (var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(Owner.NickName, GH_FontServer.StandardAdjusted, Brushes.White, PointF.Empty, centered);
            graphics.Restore(state);
            using var near = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            using var far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            foreach (var input in Owner.Params.Input)
                graphics.DrawString(input.NickName, GH_FontServer.StandardAdjusted, Brushes.Black, input.Attributes.Bounds, near);
            foreach (var output in Owner.Params.Output)
                graphics.DrawString(output.NickName, GH_FontServer.StandardAdjusted, Brushes.Black, output.Attributes.Bounds, far);
        }

        private static GraphicsPath RoundedRectangle(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, 2 * radius, 2 * radius, 180, 90);
            path.AddArc(r.Right - 2 * radius, r.Top, 2 * radius, 2 * radius, 270, 90);
            path.AddArc(r.Right - 2 * radius, r.Bottom - 2 * radius, 2 * radius, 2 * radius, 0, 90);
            path.AddArc(r.Left, r.Bottom - 2 * radius, 2 * radius, 2 * radius, 90, 90);
            path.CloseFigure();
            return path;
        }

        internal void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            PerformLayout();
            Render(canvas, canvas.Graphics, channel);
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Wires, Objects, Overlay }

    /// <summary>Canvas to screen mapping; this canvas is drawn at zoom 1 with no pan.</summary>
    public sealed class GH_Viewport
    {
        public float Zoom => 1.0f;
        public RectangleF ProjectRectangle(RectangleF rectangle) => rectangle;
    }

    public class GH_Canvas
    {
        private GH_ComponentAttributes? _captured;

        public GH_Canvas(Kernel.GH_Document document, int width, int height)
        {
            Document = document;
            Bitmap = new Bitmap(width, height);
            Graphics = Graphics.FromImage(Bitmap);
        }

        public Kernel.GH_Document Document { get; }
        public Bitmap Bitmap { get; }
        public Graphics Graphics { get; }
        public GH_Viewport Viewport { get; } = new();

        /// <summary>The text box an attribute opened on this canvas, if any.</summary>
        public Base.GH_TextBoxInputBase? ActiveTextInput { get; internal set; }

        private IEnumerable<GH_ComponentAttributes> AllAttributes =>
            Document.Objects.Select(c => c.Attributes).OfType<GH_ComponentAttributes>();

        public void Refresh()
        {
            Graphics.Clear(Color.FromArgb(212, 208, 200));
            foreach (var channel in new[] { GH_CanvasChannel.Wires, GH_CanvasChannel.Objects, GH_CanvasChannel.Overlay })
                foreach (var attributes in AllAttributes) attributes.RenderToCanvas(this, channel);
        }

        public GH_ObjectResponse MouseDown(PointF location, MouseButtons button = MouseButtons.Left) =>
            Dispatch(location, button, (a, e) => a.RespondToMouseDown(this, e));

        public GH_ObjectResponse MouseMove(PointF location, MouseButtons button = MouseButtons.Left) =>
            Dispatch(location, button, (a, e) => a.RespondToMouseMove(this, e));

        public GH_ObjectResponse MouseUp(PointF location, MouseButtons button = MouseButtons.Left) =>
            Dispatch(location, button, (a, e) => a.RespondToMouseUp(this, e));

        public GH_ObjectResponse DoubleClick(PointF location) =>
            Dispatch(location, MouseButtons.Left, (a, e) => a.RespondToMouseDoubleClick(this, e));

        public GH_ObjectResponse Click(PointF location, MouseButtons button = MouseButtons.Left)
        {
            var response = MouseDown(location, button);
            MouseUp(location, button);
            return response;
        }

        /// <summary>Captured attributes get every event until they release; else the topmost hit.</summary>
        private GH_ObjectResponse Dispatch(PointF location, MouseButtons button,
            Func<GH_ComponentAttributes, GH_CanvasMouseEvent, GH_ObjectResponse> respond)
        {
            foreach (var attributes in AllAttributes) attributes.PerformLayout();
            var target = _captured ?? AllAttributes.LastOrDefault(a => a.Bounds.Contains(location));
            if (target == null) return GH_ObjectResponse.Ignore;
            var response = respond(target, new GH_CanvasMouseEvent(location, button));
            if (response == GH_ObjectResponse.Capture) _captured = target;
            else if (response == GH_ObjectResponse.Release) _captured = null;
            return response;
        }
    }
}

namespace Grasshopper.GUI
{
    public sealed class GH_CanvasMouseEvent(PointF canvasLocation, MouseButtons button)
    {
        public PointF CanvasLocation { get; } = canvasLocation;
        public MouseButtons Button { get; } = button;
    }

    /// <summary>
    /// The host's exact-value dialog for a slider: fields for the value and its limits, OK and
    /// Cancel. OK sets the limits, then the value, from the fields; with LimitValue the value
    /// stays within the limits.
    /// </summary>
    public class GH_ControlKnobOptionsForm : Form
    {
        private readonly TextBox _value = new() { Name = "Value" };
        private readonly TextBox _minimum = new() { Name = "Minimum" };
        private readonly TextBox _maximum = new() { Name = "Maximum" };
        private decimal _exact;

        public GH_ControlKnobOptionsForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(220, 130);
            var fields = new[] { _value, _minimum, _maximum };
            for (int i = 0; i < fields.Length; i++)
            {
                Controls.Add(new Label { Text = fields[i].Name, Bounds = new Rectangle(8, 11 + i * 28, 64, 20) });
                fields[i].Bounds = new Rectangle(76, 8 + i * 28, 136, 20);
                Controls.Add(fields[i]);
            }
            var ok = new Button { Text = "OK", Bounds = new Rectangle(56, 96, 75, 26) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(137, 96, 75, 26) };
            ok.Click += (_, _) => Accept();
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string KnobName { get => Text; set => Text = value; }
        public string DisplayFormat { get; set; } = string.Empty;
        public int Decimals { get; set; }
        public bool LimitValue { get; set; }
        public decimal MinimumValue { get; set; }
        public decimal MaximumValue { get; set; }

        public decimal Value
        {
            get => _exact;
            set => _exact = LimitValue ? Math.Min(Math.Max(value, MinimumValue), MaximumValue) : value;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _value.Text = Value.ToString(CultureInfo.InvariantCulture);
            _minimum.Text = MinimumValue.ToString(CultureInfo.InvariantCulture);
            _maximum.Text = MaximumValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A field that holds no number keeps the dialog open.</summary>
        private void Accept()
        {
            if (!Parse(_minimum, out var minimum) || !Parse(_maximum, out var maximum) || !Parse(_value, out var value)) return;
            MinimumValue = minimum;
            MaximumValue = maximum;
            Value = value;
            DialogResult = DialogResult.OK;
        }

        private static bool Parse(TextBox field, out decimal number) =>
            decimal.TryParse(field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    public static class GH_WindowsFormUtil
    {
        /// <summary>
        /// The limitToScreen flag is ignored here: the form is only kept from going left of or
        /// above zero, whereas Grasshopper's version, when the flag is true, keeps the whole form
        /// on the screen.
        /// </summary>
        public static void CenterFormOnCursor(Form form, bool limitToScreen)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(Math.Max(0, Cursor.Position.X - form.Width / 2), Math.Max(0, Cursor.Position.Y - form.Height / 2));
        }
    }
}

namespace Grasshopper.GUI.Base
{
    /// <summary>A text box opened over a canvas region; Enter accepts the text.</summary>
    public abstract class GH_TextBoxInputBase
    {
        private InputTextBox? m_inputTextBox;

        public abstract Rectangle Bounds { get; set; }
        public abstract Font Font { get; set; }

        protected abstract void HandleTextInputAccepted(string text);

        /// <summary>
        /// The selectContent and limitToBoundary arguments are ignored here, and the box is never
        /// added to any control or shown. Grasshopper places the box over the canvas and selects
        /// its content when asked; in this stub, text reaches the box only through Type.
        /// </summary>
        public void ShowTextInputBox(GH_Canvas canvas, string content, bool selectContent, bool limitToBoundary)
        {
            m_inputTextBox = new InputTextBox { Text = content, Bounds = Bounds, Font = Font };
            m_inputTextBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) HandleTextInputAccepted(m_inputTextBox.Text);
            };
            canvas.ActiveTextInput = this;
        }

        public void HideTextInputBox()
        {
            m_inputTextBox?.Dispose();
            m_inputTextBox = null;
        }

        /// <summary>Types the text into the open box and presses the key, as a user would.</summary>
        public void Type(string text, Keys key)
        {
            if (m_inputTextBox == null) return;
            m_inputTextBox.Text = text;
            m_inputTextBox.Press(key);
        }

        private sealed class InputTextBox : TextBox
        {
            public void Press(Keys key) => OnKeyDown(new KeyEventArgs(key));
        }
    }
}
