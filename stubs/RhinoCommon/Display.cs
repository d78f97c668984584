// Plain stand-in for RhinoCommon's Rhino.Display and Rhino.DocObjects (the Rhino CAD host's
// viewport drawing). A viewport here is a fixed parallel view; the pipeline draws what it is asked
// onto a System.Drawing bitmap so a preview can be saved and looked at.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum TextHorizontalAlignment { Left, Center, Right }

    public enum TextVerticalAlignment { Top, Middle, Bottom }
}

namespace Rhino.Display
{
    public enum PointStyle { Simple, RoundSimple }

    /// <summary>A parallel view along a fixed camera direction, framed with ZoomExtents.</summary>
    public class RhinoViewport
    {
        private Point3d _center = Point3d.Origin;
        private double _pixelsPerUnit = 50;

        public RhinoViewport(Rectangle bounds, Vector3d cameraX, Vector3d cameraY)
        {
            Bounds = bounds;
            var plane = new Plane(Point3d.Origin, cameraX, cameraY);
            CameraX = plane.XAxis;
            CameraY = plane.YAxis;
            CameraDirection = -plane.ZAxis;
        }

        public Rectangle Bounds { get; }
        public Vector3d CameraX { get; }
        public Vector3d CameraY { get; }
        public Vector3d CameraDirection { get; }

        /// <summary>Centres the box and scales it to fill 80 % of the view.</summary>
        public void ZoomExtents(BoundingBox box)
        {
            if (!box.IsValid) return;
            _center = box.Center;
            var corners = new[] { box.Min, box.Max, new Point3d(box.Min.X, box.Max.Y, box.Min.Z), new Point3d(box.Max.X, box.Min.Y, box.Max.Z),
                new Point3d(box.Min.X, box.Min.Y, box.Max.Z), new Point3d(box.Max.X, box.Max.Y, box.Min.Z), new Point3d(box.Min.X, box.Max.Y, box.Max.Z), new Point3d(box.Max.X, box.Min.Y, box.Min.Z) };
            double w = corners.Max(p => Math.Abs((p - _center) * CameraX)) * 2;
            double h = corners.Max(p => Math.Abs((p - _center) * CameraY)) * 2;
            _pixelsPerUnit = 0.8 * Math.Min(Bounds.Width / Math.Max(w, 1e-9), Bounds.Height / Math.Max(h, 1e-9));
        }

        public PointF WorldToScreen(Point3d point)
        {
            var d = point - _center;
            return new PointF((float)(Bounds.Left + Bounds.Width / 2.0 + d * CameraX * _pixelsPerUnit),
                (float)(Bounds.Top + Bounds.Height / 2.0 - d * CameraY * _pixelsPerUnit));
        }

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = _pixelsPerUnit;
            return true;
        }

        /// <summary>The view ray through a screen pixel, from near to far.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            var p = _center + CameraX * ((screenX - Bounds.Left - Bounds.Width / 2.0) / _pixelsPerUnit)
                + CameraY * ((Bounds.Top + Bounds.Height / 2.0 - screenY) / _pixelsPerUnit);
            double reach = Math.Max(Bounds.Width, Bounds.Height) / _pixelsPerUnit;
            worldLine = new Line(p - CameraDirection * reach, p + CameraDirection * reach);
            return true;
        }
    }

    public class DisplayPipeline
    {
        private readonly Graphics _graphics;

        public DisplayPipeline(Graphics graphics, RhinoViewport viewport)
        {
            _graphics = graphics;
            _graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Viewport = viewport;
        }

        public RhinoViewport Viewport { get; }

        // Everything is drawn flat in call order, so depth testing and writing change nothing.
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }
        public void PushDepthWriting(bool enable) { }
        public void PopDepthWriting() { }

        public void DrawLine(Line line, Color color, int thickness)
        {
            using var pen = new Pen(color, thickness);
            _graphics.DrawLine(pen, Viewport.WorldToScreen(line.From), Viewport.WorldToScreen(line.To));
        }

        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness)
        {
            foreach (var line in lines) DrawLine(line, color, thickness);
        }

        public void DrawArrow(Line line, Color color)
        {
            using var pen = new Pen(color, 2) { CustomEndCap = new AdjustableArrowCap(4, 5) };
            _graphics.DrawLine(pen, Viewport.WorldToScreen(line.From), Viewport.WorldToScreen(line.To));
        }

        /// <summary>
        /// Every style is drawn here as a filled circle of the given pixel radius; in RhinoCommon,
        /// PointStyle.Simple draws a square and RoundSimple a round dot.
        /// </summary>
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
        {
            var p = Viewport.WorldToScreen(point);
            using var brush = new SolidBrush(color);
            _graphics.FillEllipse(brush, p.X - radius, p.Y - radius, 2 * radius, 2 * radius);
        }

        public void DrawPolygon(IEnumerable<Point3d> points, Color color, bool filled)
        {
            var screen = points.Select(Viewport.WorldToScreen).ToArray();
            using var brush = new SolidBrush(color);
            using var pen = new Pen(color);
            if (filled) _graphics.FillPolygon(brush, screen);
            else _graphics.DrawPolygon(pen, screen);
        }

        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified, int height)
        {
            var p = Viewport.WorldToScreen(worldPosition);
            using var font = new Font(FontFamily.GenericSansSerif, height, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            using var format = new StringFormat { Alignment = middleJustified ? StringAlignment.Center : StringAlignment.Near, LineAlignment = middleJustified ? StringAlignment.Center : StringAlignment.Near };
            _graphics.DrawString(text, font, brush, p, format);
        }

        /// <summary>Text lying in the plane, sized in world units and turned with its X axis.</summary>
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic,
            TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment)
        {
            if (string.IsNullOrEmpty(text)) return;
            Viewport.GetWorldToScreenScale(textPlane.Origin, out double scale);
            var origin = Viewport.WorldToScreen(textPlane.Origin);
            var xEnd = Viewport.WorldToScreen(textPlane.Origin + textPlane.XAxis);
            float angle = (float)(Math.Atan2(xEnd.Y - origin.Y, xEnd.X - origin.X) * 180 / Math.PI);
            var style = (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular);
            using var font = new Font(fontface, (float)Math.Max(1, height * scale), style, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            using var format = new StringFormat
            {
                Alignment = (StringAlignment)horizontalAlignment,
                LineAlignment = (StringAlignment)verticalAlignment
            };
            // The text is only rotated on screen to follow the projected X axis, so it always
            // faces the viewer. RhinoCommon draws it lying in the text plane, where a plane tilted
            // away from the view would look foreshortened.
            var state = _graphics.Save();
            _graphics.TranslateTransform(origin.X, origin.Y);
            _graphics.RotateTransform(angle);
            _graphics.DrawString(text, font, brush, PointF.Empty, format);
            _graphics.Restore(state);
        }
    }
}
