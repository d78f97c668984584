/*
 * Builds a line chart over the course of one solution: each SolveInstance call, one per branch of
 * Values, appends one series and rebuilds the chart definition from every series so far together
 * with the other inputs of that call. BeforeSolveInstance empties both first, so every solution
 * starts over. DrawViewportWires and ClippingBox use the last definition built, with the panel's
 * Settings. The canvas attributes edit those settings and report changes through SettingsChanged,
 * and Write and Read store them with the component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FAF_display;
using FAF_kernel;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace FormAndForce_GH
{
    /// <summary>
    /// Draws number series, such as a Solver's Residual Log, as a line chart in the viewport, with
    /// its "Chart settings" panel on the canvas. Each branch of Values is one series.
    /// </summary>
    public sealed class Res_LineChart : GH_Component
    {
        /// <summary>
        /// Colors cycle by series index, so a fifth series takes the first color again.
        /// </summary>
        private static readonly Color[] Palette = { Color.FromArgb(200, 40, 40), Color.FromArgb(40, 80, 200), Color.FromArgb(20, 150, 60), Color.FromArgb(230, 130, 0) };
        /// <summary>
        /// Grows across the SolveInstance calls of one solution, one entry per call that has
        /// values.
        /// </summary>
        private readonly List<LineChartSeries> _series = new List<LineChartSeries>();
        private LineChartDefinition _chart;

        public LineChartSettings Settings { get; } = new LineChartSettings();

        public Res_LineChart()
            : base("Line Chart", "Chart", "Draw number series, such as a Solver's Residual Log, as a line chart in the viewport.", "FAF", Sys.CategoryName(Sys.Category.Result))
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Values", "V", "One number series per branch.", GH_ParamAccess.list);
            pManager.AddTextParameter("Names", "N", "Optional series name, one per branch.", GH_ParamAccess.item);
            pManager.AddPointParameter("Anchor", "A", "Chart origin in model space.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "Optional fixed chart plane; otherwise the chart faces the camera at the anchor.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Screen", "S", "Keep the chart at the viewport's lower-left corner.", GH_ParamAccess.item, true);
            pManager.AddTextParameter("Title", "T", "Chart title.", GH_ParamAccess.item);
            pManager.AddTextParameter("X Unit", "X", "X-axis label.", GH_ParamAccess.item);
            pManager.AddTextParameter("Y Unit", "Y", "Y-axis label.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Y Range", "R", "Optional minimum and maximum; automatic from the values otherwise.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Iterations", "I", "Optional X-axis length; automatic from the longest series otherwise.", GH_ParamAccess.item);
            // Starting at 1 leaves Values as the only required input.
            for (int i = 1; i < pManager.ParamCount; i++) pManager[i].Optional = true;
        }

        /// <summary>
        /// Nothing is output; the chart exists only as a viewport drawing.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        public override void CreateAttributes()
        {
            // The attributes share this Settings instance and call back on each panel change.
            m_attributes = new LineChartAttributes(this, Settings, SettingsChanged);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            _series.Clear();
            _chart = null;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var values = new List<double>();
            // A branch with no values adds no series and keeps the chart built by earlier calls.
            if (!DA.GetDataList(0, values)) return;
            // Uses the count before adding, so the first series defaults to "Series 1" unless
            // Names supplies a name.
            string name = "Series " + (_series.Count + 1);
            DA.GetData(1, ref name);
            _series.Add(new LineChartSeries(values, name, Palette[_series.Count % Palette.Length], 2.0));

            Point3d anchor = Point3d.Origin;
            Plane plane = Plane.Unset;
            bool screenAnchored = true;
            string title = null, xUnit = null, yUnit = null;
            var range = new List<double>();
            int iterations = 0;
            DA.GetData(2, ref anchor);
            // The plane is passed on only when one was supplied; otherwise null lets the chart
            // face the camera.
            bool fixedPlane = DA.GetData(3, ref plane);
            DA.GetData(4, ref screenAnchored);
            DA.GetData(5, ref title);
            DA.GetData(6, ref xUnit);
            DA.GetData(7, ref yUnit);
            DA.GetDataList(8, range);
            // Without two range values or an iteration count, both follow every series so far.
            double minimum, maximum;
            // Exactly two values set the range; any other count falls back to the automatic range.
            if (range.Count == 2) (minimum, maximum) = (range[0], range[1]);
            else Res_Graph.TryGetAutomaticRange(_series, null, out minimum, out maximum);
            if (!DA.GetData(9, ref iterations))
                iterations = Res_Graph.GetAutomaticIterations(_series.Max(series => series.Values.Count), null);
            // Each call replaces the definition, so the one from the last branch, covering all
            // series, is what gets drawn.
            _chart = new LineChartDefinition(_series, anchor, fixedPlane ? plane : null, screenAnchored, title, xUnit, yUnit, minimum, maximum, iterations);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            Res_Graph.Draw(_chart, Settings, args);
        }

        /// <summary>
        /// Before any series is collected, the box is empty.
        /// </summary>
        public override BoundingBox ClippingBox => _chart == null ? BoundingBox.Empty : Res_Graph.GetClippingBox(_chart, Settings);

        /// <summary>
        /// Every panel change redraws the chart; a final change is also recorded by the document.
        /// </summary>
        private void SettingsChanged(bool finalChange)
        {
            if (finalChange) OnObjectChanged(GH_ObjectEventType.Attributes);
            ExpirePreview(true);
        }

        public override bool Write(GH_IWriter writer)
        {
            // Settings are written before the base data, and Read takes them in the same order.
            Settings.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            Settings.Read(reader);
            return base.Read(reader);
        }

        protected override Bitmap Icon => FAFIcons.Get(26);
        public override Guid ComponentGuid => new Guid("6D3F2C1A-8B4E-4F7A-9C2D-5E1B7A3F9C04");
    }
}
