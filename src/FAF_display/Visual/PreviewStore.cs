/*
 * Keeps a list of models filled through Add and emptied by Clear or Dispose, and draws every model
 * whose IsValid is true in the viewport. Each model is drawn from its Frame (the geometry, forces
 * and loads) and its Cell (maps from local to global indices, which pick the id labels). Load,
 * reaction and residual arrows come from the frame's nodal equilibrium in FrameMechanics, and
 * GetClippingBox builds the same arrow list, so the clipping box reaches the arrow tips as well as
 * the nodes. Colors are faded by depth along the camera direction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FAF_kernel;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace FAF_display.Visual
{
    /// <summary>
    /// Holds the models a component previews and draws their current Cell state as the
    /// DisplaySettings ask: bars widened by force, nodes, ids, load and reaction arrows and
    /// residual forces.
    /// </summary>
    public sealed class PreviewStore : IDisposable
    {
        private static readonly Color TensionColor = Color.FromArgb(200, 40, 40);
        private static readonly Color CompressionColor = Color.FromArgb(40, 80, 200);
        private static readonly Color NeutralColor = Color.FromArgb(120, 120, 120);
        private static readonly Color LoadColor = Color.FromArgb(230, 130, 0);
        private static readonly Color ReactionColor = Color.FromArgb(20, 150, 60);
        private static readonly Color ResidualColor = Color.FromArgb(200, 0, 200);
        private static readonly Color TextColor = Color.Black;

        private readonly List<Model> _models = new List<Model>();

        public void Clear() => _models.Clear();

        public void Add(Model model) => _models.Add(model);

        public void Dispose() => _models.Clear();

        public BoundingBox GetClippingBox(DisplaySettings settings)
        {
            // Grows by Union from empty, so with no valid model the box stays empty.
            var box = BoundingBox.Empty;
            foreach (Model model in _models)
            {
                if (!model.IsValid) continue;
                foreach (Point3d point in model.Frame.V_all) box.Union(point);
                // Arrows are built with the same settings as drawing uses, so a larger LoadScale
                // or SupportScale widens the box too.
                foreach (Arrow arrow in Arrows(model, settings))
                {
                    box.Union(arrow.Line.From);
                    box.Union(arrow.Line.To);
                }
            }
            return box;
        }

        public void Draw(DisplaySettings settings, IGH_PreviewArgs args)
        {
            foreach (Model model in _models)
            {
                if (model.IsValid) Draw(model, settings, args);
            }
        }

        private static void Draw(Model model, DisplaySettings settings, IGH_PreviewArgs args)
        {
            var frame = model.Frame;
            var cell = model.Cell;
            DisplayPipeline display = args.Display;
            int fontSize = (int)Math.Round(settings.FontSize);
            // The depth range is taken once per model from all its points, then applied to every
            // bar, node and arrow drawn below.
            Func<Point3d, Color, Color> fade = DepthFade(frame.V_all, settings, args.Viewport.CameraDirection);

            // Widths grow from LineWidthMinimum to LineWidthMaximum over the force range, shaped by
            // ForceRangeExponent and scaled by LineWidthScale.
            double minForce = frame.EdgeFs.Count == 0 ? 0.0 : frame.EdgeFs.Min(Math.Abs);
            double maxForce = frame.EdgeFs.Count == 0 ? 0.0 : frame.EdgeFs.Max(Math.Abs);
            foreach (var edge in frame.Edges.Values)
            {
                double force = frame.EdgeFs[edge.Id];
                // With absolute forces 2, 4 and 6 and exponent 1, the force 4 gives t = (4 - 2) /
                // (6 - 2) = 0.5, halfway between the minimum and maximum width; when all
                // magnitudes are equal, t is 0 and every bar gets the minimum width instead of
                // dividing by zero.
                double t = maxForce > minForce ? Math.Pow((Math.Abs(force) - minForce) / (maxForce - minForce), settings.ForceRangeExponent) : 0.0;
                double width = settings.LineWidthScale * (settings.LineWidthMinimum + t * (settings.LineWidthMaximum - settings.LineWidthMinimum));
                var line = new Line(frame.V_all[edge.A], frame.V_all[edge.B]);
                Color color = force > 0 ? TensionColor : force < 0 ? CompressionColor : NeutralColor;
                // Width is rounded to whole pixels and never below 1; the color fades by the depth
                // of the bar's midpoint.
                display.DrawLine(line, fade(line.PointAt(0.5), color), Math.Max(1, (int)Math.Round(width)));
                // Edge ids are stored by global index, so the frame's local edge id is mapped
                // through E_glo first.
                if (settings.ShowEdgeIds)
                    display.Draw2dText(model.EdgeIds[cell.E_glo[edge.Id]], TextColor, line.PointAt(0.5), true, fontSize);
            }

            for (int i = 0; i < frame.V_all.Count; i++)
            {
                Point3d point = frame.V_all[i];
                // Node size is 3 pixels times NodeScale, rounded, at least 1.
                display.DrawPoint(point, PointStyle.RoundSimple, Math.Max(1, (int)Math.Round(3.0 * settings.NodeScale)), fade(point, TextColor));
                // Labels come from VIds through the V_glo map from local point to global vertex.
                if (settings.ShowVertexIds)
                    display.Draw2dText(model.VIds[cell.V_glo[i]], TextColor, point, false, fontSize);
            }

            foreach (Arrow arrow in Arrows(model, settings))
            {
                display.DrawArrow(arrow.Line, fade(arrow.Line.From, arrow.Color));
                // Labels sit at the arrow's tail, the end away from the acting point.
                if (arrow.Label != null)
                    display.Draw2dText(arrow.Label, arrow.Color, arrow.Tail, true, fontSize);
            }
        }

        /// <summary>
        /// Loads, support reactions and residual forces of the current state. One force reference
        /// (the largest load or reaction) sets their length, so a quarter of the model's size
        /// stands for that force at scale 1.
        /// </summary>
        private static List<Arrow> Arrows(Model model, DisplaySettings settings)
        {
            var frame = model.Frame;
            var cell = model.Cell;
            // Resultants sum bar forces and loads per point; reactions cancel them on fixed axes;
            // residuals are what is left.
            var resultants = FrameMechanics.CalculateNodeResultants(frame);
            var reactions = FrameMechanics.CalculateSupportReactions(frame, resultants);
            var residuals = FrameMechanics.ApplySupportReactions(resultants, reactions);

            var modelBox = new BoundingBox(frame.V_all);
            Point3d center = modelBox.Center;
            // The reference is the largest magnitude over all loads and all reactions, and 0 when
            // there are none.
            double reference = frame.LoadVecs.SelectMany(row => row).Concat(reactions.Values)
                .Select(v => v.Length).DefaultIfEmpty(0.0).Max();
            // For a model diagonal of 5 and a reference of 10, unit is 0.025, so a force of 10 at
            // scale 1 is 1.25 long. A reference of 0 makes every arrow zero length, and those are
            // dropped below.
            double unit = reference > 0 ? 0.25 * Math.Max(modelBox.Diagonal.Length, 1e-9) / reference : 0.0;

            var arrows = new List<Arrow>();
            for (int i = 0; i < frame.LoadVecs.Count; i++)
            {
                // LoadIds is indexed by global vertex, then by load slot at that point.
                int global = cell.V_glo[i];
                for (int slot = 0; slot < frame.LoadVecs[i].Count; slot++)
                {
                    arrows.Add(Place(frame.V_all[i], frame.LoadVecs[i][slot] * (unit * settings.LoadScale), settings.LoadArrowPlacement, center,
                        LoadColor, settings.ShowLoadIds ? model.LoadIds[global][slot] : null));
                }
            }

            foreach (var (point, reaction) in reactions)
            {
                // A reaction is labelled only when the flag is on and that global vertex has a
                // support id.
                string label = settings.ShowSupportIds && model.SupportIds.TryGetValue(cell.V_glo[point], out string id) ? id : null;
                arrows.Add(Place(frame.V_all[point], reaction * (unit * settings.SupportScale), settings.SupportArrowPlacement, center, ReactionColor, label));
            }

            if (settings.ShowResidualForces)
            {
                for (int i = 0; i < residuals.Length; i++)
                {
                    // Imbalances below a relative tolerance (1e-9 of the reference, never less
                    // than 1e-9) are treated as equilibrium and not drawn.
                    if (residuals[i].Length <= 1e-9 * Math.Max(reference, 1.0)) continue;
                    arrows.Add(Place(frame.V_all[i], residuals[i] * (unit * settings.ResidualScale), ArrowPlacementMode.StartAtActionPoint, center, ResidualColor, null));
                }
            }

            // Drops zero-length arrows, such as a reaction on a point whose fixed axes carry
            // nothing.
            return arrows.Where(arrow => arrow.Line.Length > 0).ToList();
        }

        /// <summary>
        /// Adaptive keeps the arrow outside the model: a vector pointing inward ends at the point,
        /// one pointing outward starts there.
        /// </summary>
        private static Arrow Place(Point3d point, Vector3d vector, ArrowPlacementMode mode, Point3d center, Color color, string label)
        {
            // For a point one unit above the center, a downward vector gives (0, 0, 1) * (0, 0,
            // -1) = -1 < 0, so the arrow ends at the point and its tail lies above, outside the
            // model.
            bool endAtPoint = mode == ArrowPlacementMode.EndAtActionPoint
                || (mode == ArrowPlacementMode.Adaptive && (point - center) * vector < 0);
            var line = endAtPoint ? new Line(point - vector, point) : new Line(point, point + vector);
            return new Arrow(line, color, label, endAtPoint ? line.From : line.To);
        }

        /// <summary>
        /// Opacity runs from DepthOpacityNear at the point nearest the camera to DepthOpacityFar at
        /// the farthest, shaped by DepthOpacityExponent.
        /// </summary>
        private static Func<Point3d, Color, Color> DepthFade(List<Point3d> points, DisplaySettings settings, Vector3d cameraDirection)
        {
            double Depth(Point3d p) => new Vector3d(p) * cameraDirection;
            double near = points.Count == 0 ? 0.0 : points.Min(Depth);
            double far = points.Count == 0 ? 0.0 : points.Max(Depth);
            return (point, color) =>
            {
                // With depths from 0 to 10, a point at depth 5 and exponent 1 gives t = 0.5, so
                // opacity is midway between near and far; when all points share one depth, the
                // near opacity applies everywhere.
                double t = far > near ? Math.Pow((Depth(point) - near) / (far - near), settings.DepthOpacityExponent) : 0.0;
                double opacity = settings.DepthOpacityNear + t * (settings.DepthOpacityFar - settings.DepthOpacityNear);
                // Opacity is clamped to 0 to 1 before scaling to an alpha of 0 to 255.
                return Color.FromArgb((int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, opacity))), color);
            };
        }

        private sealed record Arrow(Line Line, Color Color, string Label, Point3d Tail);
    }
}
