/*
 * Grasshopper components here turn lists of lines, points, vectors and flags into FAF kernel Bar,
 * Load and Supp objects, and the Model component assembles those generic outputs into a kernel
 * Model. The Model component also keeps a tolerance and display settings, saves both through
 * Write/Read, and keeps a preview store. That store is cleared before each solve and receives only
 * models that pass validation. A static helper turns index/value lists into target dictionaries
 * and merges Newton penalty option fragments category by category. ConsensusCellInput records a
 * model revision when it is built, and Validate later checks that a set of cells still matches
 * that model and splits its vertices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FAF.DataStructure;
using FAF_display;
using FAF_display.Visual;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using QuotientGraph;
using Rhino.Geometry;
using Sys = FAF_kernel.Sys;
using Helper = FAF_kernel.Helper;

namespace FormAndForce_GH
{
    /// <summary>
    /// Makes one FAF Bar per input line; optional lists are checked against the line count and then
    /// read per index with fallback values.
    /// </summary>
    public class Bar : GH_Component
    {
        public Bar() : base("Bar", "Bar", "Create FAF Bar objects from line geometry.", "FAF", Sys.CategoryName(Sys.Category.Model)) { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("Lines", "E", "Bar line geometry.", GH_ParamAccess.list);
            pManager.AddTextParameter("Ids", "Id", "Optional Bar ids. One id is used as a prefix, such as B -> B0, B1, ...", GH_ParamAccess.list);
            pManager.AddTextParameter("Classes", "C", "Optional Bar class labels.", GH_ParamAccess.list);
            // Because this input has a persistent default of 0.0, an unconnected Forces input
            // still delivers a one-item list rather than an empty one.
            pManager.AddNumberParameter("Forces", "F", "Optional Bar force values.", GH_ParamAccess.list, 0.0);
            // Only Lines is required, so the component can solve with nothing else wired.
            pManager[1].Optional = true; pManager[2].Optional = true; pManager[3].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { pManager.AddGenericParameter("Bars", "B", "FAF Bar object list.", GH_ParamAccess.list); }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Line> lines = new List<Line>();
            // With no lines the solve stops here and the output stays empty.
            if (!DA.GetDataList(0, lines)) return;
            List<string> ids = new List<string>(), classes = new List<string>();
            List<double> forces = new List<double>();
            // The return values of these optional reads are ignored; whatever count results, empty
            // included, is judged by the count checks below.
            DA.GetDataList(1, ids); DA.GetDataList(2, classes); DA.GetDataList(3, forces);
            // The checks short-circuit, so the first false result ends the solve before any Bar is
            // built; each check receives the component so it can report against it.
            if (!Helper.CheckOptionalCount(this, "Ids", ids.Count, "Lines", lines.Count)
                || !Helper.CheckOptionalCount(this, "Classes", classes.Count, "Lines", lines.Count)
                || !Helper.CheckOptionalCount(this, "Forces", forces.Count, "Lines", lines.Count)) return;
            List<FAF_kernel.Bar> bars = new List<FAF_kernel.Bar>();
            for (int i = 0; i < lines.Count; i++)
            {
                Line line = lines[i];
                string id = Helper.GetId(ids, i);
                // A missing class falls back to an empty string and a missing force to 0.0.
                string barClass = Helper.GetValue(classes, i, string.Empty);
                double force = Helper.GetValue(forces, i, 0.0);
                // The line's From and To points become the bar's two end points, in that order.
                bars.Add(new FAF_kernel.Bar(id, barClass, line.From, line.To, force));
            }
            DA.SetDataList(0, bars);
        }
        protected override Bitmap Icon => FAFIcons.Get(FAFIcons.Kind.Bar);
        /// <summary>
        /// This GUID identifies the component in saved documents, so changing it stops existing
        /// files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("28B4CFB5-0B74-438A-A436-A4760CFCCF8B");
    }
    /// <summary>
    /// Makes one FAF Load per acting point, pairing each point with the direction at the same
    /// index.
    /// </summary>
    public class Load : GH_Component
    {
        public Load() : base("Load", "Load", "Create FAF Load objects from acting points, directions, and force values.", "FAF", Sys.CategoryName(Sys.Category.Model)) { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Load acting points.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Directions", "D", "Load directions. Vectors are unitized by FAF Load.", GH_ParamAccess.list);
            pManager.AddTextParameter("Ids", "Id", "Optional Load ids. One id is used as a prefix, such as L -> L0, L1, ...", GH_ParamAccess.list);
            pManager.AddTextParameter("Classes", "C", "Optional Load class labels.", GH_ParamAccess.list);
            // This input has no default value, so it is empty when unconnected; Helper.GetForce
            // receives the direction so it can supply the fallback described here.
            pManager.AddNumberParameter("Forces", "F", "Optional Load force values. If empty, Direction vector length is used.", GH_ParamAccess.list);
            pManager[2].Optional = true; pManager[3].Optional = true; pManager[4].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { pManager.AddGenericParameter("Loads", "L", "FAF Load object list.", GH_ParamAccess.list); }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> points = new List<Point3d>();
            List<Vector3d> directions = new List<Vector3d>();
            // Points and Directions are both required, and missing either one stops the solve.
            if (!DA.GetDataList(0, points) || !DA.GetDataList(1, directions)) return;
            List<string> ids = new List<string>(), classes = new List<string>();
            List<double> forces = new List<double>();
            DA.GetDataList(2, ids); DA.GetDataList(3, classes); DA.GetDataList(4, forces);
            // Directions goes through CheckRequiredCount, while the optional lists go through
            // CheckOptionalCount.
            if (!Helper.CheckRequiredCount(this, "Directions", directions.Count, "Points", points.Count)
                || !Helper.CheckOptionalCount(this, "Ids", ids.Count, "Points", points.Count)
                || !Helper.CheckOptionalCount(this, "Classes", classes.Count, "Points", points.Count)
                || !Helper.CheckOptionalCount(this, "Forces", forces.Count, "Points", points.Count)) return;
            List<FAF_kernel.Load> loads = new List<FAF_kernel.Load>();
            for (int i = 0; i < points.Count; i++)
            {
                string id = Helper.GetId(ids, i);
                string loadClass = Helper.GetValue(classes, i, string.Empty);
                // Vector3d.Unset is used only if the helper has no direction to return for this
                // index.
                Vector3d direction = Helper.GetValue(directions, i, Vector3d.Unset);
                double force = Helper.GetForce(forces, i, direction);
                loads.Add(new FAF_kernel.Load(id, loadClass, points[i], direction, force));
            }
            DA.SetDataList(0, loads);
        }
        protected override Bitmap Icon => FAFIcons.Get(FAFIcons.Kind.Load);
        public override Guid ComponentGuid => new Guid("239D8FA1-22F0-4852-A869-5E9BE172132A");
    }
    /// <summary>
    /// Builds and validates a kernel Model from Bar, Load and Supp lists using the component's own
    /// tolerance, and draws valid models in the viewport.
    /// </summary>
    public class ModelConst : GH_Component
    {
        /// <summary>
        /// This key names the tolerance entry in saved documents; renaming it makes previously
        /// saved tolerances load as the default.
        /// </summary>
        const string ToleranceKey = "FAF.Model.Tolerance";
        /// <summary>
        /// Used at construction, when a saved file lacks the key, and when a stored value fails
        /// IsValidTolerance.
        /// </summary>
        const double DefaultTolerance = 1E-4;
        /// <summary>
        /// Owned by this component and disposed when the component is removed from the document.
        /// </summary>
        readonly PreviewStore _preview = new PreviewStore();
        public DisplaySettings Display { get; } = new DisplaySettings();
        public double Tolerance { get; private set; } = DefaultTolerance;
        public ModelConst() : base("Model", "Model", "Assemble FAF Bars, Loads, and Supports into a validated model.", "FAF", Sys.CategoryName(Sys.Category.Model)) { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "B", "FAF Bar object list.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Loads", "L", "Optional FAF Load object list.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Supports", "S", "Optional FAF Support object list.", GH_ParamAccess.list);
            pManager[1].Optional = true; pManager[2].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { pManager.AddGenericParameter("Model", "M", "Assembled and validated FAF Model.", GH_ParamAccess.item); }
        public override void CreateAttributes()
        {
            // The attributes receive the same Display instance and report edits back through
            // DisplaySettingsChanged.
            m_attributes = new ModelDisplayAttributes(this, Display,
                changed => DisplaySettingsChanged(changed), "preview setting");
        }
        protected override void BeforeSolveInstance()
        { base.BeforeSolveInstance(); _preview.Clear(); }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<FAF_kernel.Bar> bars = new List<FAF_kernel.Bar>();
            if (!DA.GetDataList(0, bars)) return;
            List<FAF_kernel.Load> loads = new List<FAF_kernel.Load>();
            List<FAF_kernel.Supp> supports = new List<FAF_kernel.Supp>();
            DA.GetDataList(1, loads);
            DA.GetDataList(2, supports);
            // The current Tolerance is passed into the model, which is why SetTolerance expires
            // the solution.
            FAF_kernel.Model model = new FAF_kernel.Model(bars, loads, supports, Tolerance);
            // An invalid model reports its errors, sets no output and is not added to the preview.
            if (!model.IsValid) { model.ReportErrorsTo(this); return; }
            _preview.Add(model);
            DA.SetData(0, model);
        }
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // The undo event is recorded through RecordUndoEvent before an edit, and the
            // completion callback passes true so an attribute change event is raised.
            DisplaySettingsMenu.Append(menu, Display, name => RecordUndoEvent(name), () => DisplaySettingsChanged(true));
            // The tolerance menu reads the value through the getter and writes it back through
            // SetTolerance, which rejects invalid values.
            ModelSettingsMenu.AppendTolerance(menu, () => Tolerance,
                SetTolerance, name => RecordUndoEvent(name));
        }
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // Stored models are drawn with the current display settings, so display edits only
            // need a redraw.
            _preview.Draw(Display, args);
        }
        /// <summary>
        /// The clipping box comes from the same store and settings, so the viewport bounds follow
        /// what is drawn.
        /// </summary>
        public override BoundingBox ClippingBox => _preview.GetClippingBox(Display);
        
        public void DisplaySettingsChanged(bool finalChange = false)
        {
            // Only a final change raises the attribute event; intermediate changes redraw without
            // it.
            if (finalChange)
            {
                OnObjectChanged(GH_ObjectEventType.Attributes);
            }
            // Only the preview is expired, not the solution, so display edits never rebuild the
            // model.
            ExpirePreview(true);
        }
        public override bool Write(GH_IWriter writer)
        {
            // Display settings are written first, then the tolerance, then the base component
            // data.
            Display.Write(writer); writer.SetDouble(ToleranceKey, Tolerance);
            return base.Write(writer);
        }
        public override bool Read(GH_IReader reader)
        {
            Display.Read(reader);
            // Files without the key, and stored values that are zero, negative, NaN or infinite,
            // both fall back to the default.
            if (reader.ItemExists(ToleranceKey))
            {
                double tolerance = reader.GetDouble(ToleranceKey);
                Tolerance = IsValidTolerance(tolerance) ? tolerance : DefaultTolerance;
            }
            else Tolerance = DefaultTolerance;
            return base.Read(reader);
        }
        public override void RemovedFromDocument(GH_Document document)
        {
            _preview.Dispose();
            base.RemovedFromDocument(document);
        }
        /// <summary>
        /// Throws instead of clamping. On success it raises an attribute change and expires the
        /// solution so the model is rebuilt with the new tolerance.
        /// </summary>
        void SetTolerance(double tolerance)
        {
            if (!IsValidTolerance(tolerance))
                throw new ArgumentOutOfRangeException(nameof(tolerance));
            Tolerance = tolerance;
            OnObjectChanged(GH_ObjectEventType.Attributes);
            ExpireSolution(true);
        }
        static bool IsValidTolerance(double tolerance)
        { return tolerance > 0 && !double.IsNaN(tolerance) && !double.IsInfinity(tolerance); }
        protected override Bitmap Icon => FAFIcons.Get(FAFIcons.Kind.Model);
        public override Guid ComponentGuid => new Guid("ACF50389-BBF2-472D-91EE-F8EA69B6E77E");

    }
    /// <summary>
    /// Makes one FAF support per point, with three translation flags taken from the inputs.
    /// </summary>
    public class Support : GH_Component
    {
        public Support() : base("Support", "Supp", "Create FAF support objects from acting points and translation DOF flags.", "FAF", Sys.CategoryName(Sys.Category.Model)) { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Support acting points.", GH_ParamAccess.list);
            pManager.AddTextParameter("Ids", "Id", "Optional support ids. One id is used as a prefix, such as S -> S0, S1, ...", GH_ParamAccess.list);
            // Each fix flag defaults to true, so unconnected flag inputs yield a support fixed in
            // all three translations.
            pManager.AddBooleanParameter("FixX", "X", "Fix translation X.", GH_ParamAccess.list, true);
            pManager.AddBooleanParameter("FixY", "Y", "Fix translation Y.", GH_ParamAccess.list, true);
            pManager.AddBooleanParameter("FixZ", "Z", "Fix translation Z.", GH_ParamAccess.list, true);
            // Marks every input after Points optional, covering indices 1 to 4.
            for (int i = 1; i < pManager.ParamCount; i++) pManager[i].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { pManager.AddGenericParameter("Supports", "S", "FAF support object list.", GH_ParamAccess.list); }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> points = new List<Point3d>();
            if (!DA.GetDataList(0, points)) return;
            List<string> ids = new List<string>();
            List<bool> fixX = new List<bool>(), fixY = new List<bool>(), fixZ = new List<bool>();
            DA.GetDataList(1, ids); DA.GetDataList(2, fixX); DA.GetDataList(3, fixY); DA.GetDataList(4, fixZ);
            if (!Helper.CheckOptionalCount(this, "Ids", ids.Count, "Points", points.Count)
                || !Helper.CheckOptionalCount(this, "FixX", fixX.Count, "Points", points.Count)
                || !Helper.CheckOptionalCount(this, "FixY", fixY.Count, "Points", points.Count)
                || !Helper.CheckOptionalCount(this, "FixZ", fixZ.Count, "Points", points.Count)) return;
            List<FAF_kernel.Supp> supports = new List<FAF_kernel.Supp>();
            for (int i = 0; i < points.Count; i++)
            {
                string id = Helper.GetId(ids, i);
                // The first three flags come from the X, Y and Z inputs with true as the fallback;
                // the last three entries are set to true unconditionally.
                bool[] flags = {
                    Helper.GetValue(fixX, i, true),
                    Helper.GetValue(fixY, i, true),
                    Helper.GetValue(fixZ, i, true),
                    true, true, true
                };
                supports.Add(new FAF_kernel.Supp(id, points[i], flags));
            }
            DA.SetDataList(0, supports);
        }
        protected override Bitmap Icon => FAFIcons.Get(FAFIcons.Kind.Support);
        public override Guid ComponentGuid => new Guid("4D94FB40-EE17-4213-B888-C873BE8CA3CB");
    }
    static class AdnPenaltyComponentHelper
    {
        /// <summary>
        /// Turns parallel index and value lists into an index-to-value dictionary, reporting the
        /// first problem as an error message and returning false.
        /// </summary>
        internal static bool TryBuildTargets<T>(GH_Component owner,
            IReadOnlyList<int> indices, IReadOnlyList<T> values, string name,
            Func<T, bool> isValid, out Dictionary<int, T> targets)
        {
            targets = new Dictionary<int, T>();
            // Two empty lists mean no targets: the call succeeds with an empty dictionary.
            if (indices.Count == 0 && values.Count == 0) return true;
            if (indices.Count == 0 || values.Count == 0)
            {
                owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, name + " requires both indices and target values.");
                return false;
            }
            // A single value is shared by every index. For example, indices [2, 5, 7] with values
            // [1.5] give {2: 1.5, 5: 1.5, 7: 1.5}, while two values for three indices are
            // rejected.
            if (values.Count != 1 && values.Count != indices.Count)
            {
                owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    name + " target count must be 1 or match the index count.");
                return false;
            }
            for (int i = 0; i < indices.Count; i++)
            {
                int index = indices[i];
                T value = values.Count == 1 ? values[0] : values[i];
                // Checks run in this order per entry and stop at the first failure, so on false
                // the dictionary may already hold earlier entries.
                if (index < 0) { owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} index {index} must be non-negative."); return false; }
                if (!isValid(value)) { owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} target at list position {i} is invalid."); return false; }
                if (targets.ContainsKey(index)) { owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} contains duplicate index {index}."); return false; }
                targets[index] = value;
            }
            return true;
        }

        /// <summary>
        /// Zero is accepted, and positive values must be finite.
        /// </summary>
        internal static bool ValidateWeight(GH_Component owner, double weight, string name)
        {
            if (IsFinite(weight) && weight >= 0) return true;
            owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, name + " must be finite and non-negative.");
            return false;
        }
        /// <summary>
        /// Gathers one penalty kind across fragments, keeping a single weight and either implicit
        /// targets or a merged set of explicit ones.
        /// </summary>
        sealed class Category<T>
        {
            readonly string _name;
            bool _active, _implicitTargets;
            readonly Dictionary<int, T> _targets = new Dictionary<int, T>();

            internal Category(string name) { _name = name; }
            internal double Weight { get; private set; }
            /// <summary>
            /// Null when no fragment activated this kind or when its targets were implicit;
            /// otherwise the merged explicit targets.
            /// </summary>
            internal IReadOnlyDictionary<int, T> ResultTargets => _active && !_implicitTargets ? _targets : null;
            internal void Add(double weight, IReadOnlyDictionary<int, T> targets)
            {
                // A zero or negative weight skips the fragment entirely, including any targets it
                // carries.
                if (weight <= 0) return;
                // Weights are compared exactly, so 10 and 10.0000001 from two fragments raise an
                // exception.
                if (_active && Weight != weight)
                    throw new InvalidOperationException("Multiple " + _name + " penalties use different weights.");
                _active = true; Weight = weight;
                // A null target dictionary marks implicit targets, and a kind may not mix implicit
                // and explicit targets across fragments.
                if (targets == null)
                {
                    if (_targets.Count > 0)
                        throw new InvalidOperationException("Cannot mix implicit and explicit " + _name + " targets.");
                    _implicitTargets = true; return;
                }
                if (_implicitTargets)
                    throw new InvalidOperationException("Cannot mix implicit and explicit " + _name + " targets.");
                foreach (var item in targets)
                {
                    // The same index supplied by two fragments raises an exception instead of one
                    // overwriting the other.
                    if (_targets.ContainsKey(item.Key))
                        throw new InvalidOperationException($"Duplicate {_name} target index {item.Key}.");
                    _targets[item.Key] = item.Value;
                }
            }
        }
        /// <summary>
        /// Merges fragments per penalty kind. For example, two fragments with EdgeLengthWeight 10
        /// and targets {0: 2.0} and {3: 1.5} combine into weight 10 with {0: 2.0, 3: 1.5}, while
        /// weights 10 and 5 throw.
        /// </summary>
        internal static ADNewtonR.Solvers.NewtonPenaltyOptions Combine(
            IReadOnlyList<ADNewtonR.Solvers.NewtonPenaltyOptions> fragments)
        {
            var position = new Category<Point3d>("node position");
            var plane = new Category<Plane>("node plane");
            var edgeLength = new Category<double>("edge length");
            var edgeDirection = new Category<Vector3d>("edge direction");
            var force = new Category<double>("edge force");
            var supportDirection = new Category<Vector3d>("support reaction direction");
            var supportMagnitude = new Category<double>("support reaction magnitude");
            foreach (var item in fragments)
            {
                position.Add(item.NodeConstraintWeight, item.NodePositionTargets);
                plane.Add(item.NodePlaneWeight, item.NodePlaneTargets);
                edgeLength.Add(item.EdgeLengthWeight, item.EdgeLengthTargets);
                edgeDirection.Add(item.EdgeDirectionWeight, item.EdgeDirectionTargets);
                force.Add(item.ForceWeight, item.ForceTargets);
                supportDirection.Add(item.SupportReactionDirectionWeight, item.SupportReactionDirectionTargets);
                supportMagnitude.Add(item.SupportReactionMagnitudeWeight, item.SupportReactionMagnitudeTargets);
            }
            // A kind never activated keeps weight 0 and null targets in the result.
            return new ADNewtonR.Solvers.NewtonPenaltyOptions {
                NodeConstraintWeight = position.Weight, NodePositionTargets = position.ResultTargets,
                NodePlaneWeight = plane.Weight, NodePlaneTargets = plane.ResultTargets,
                EdgeLengthWeight = edgeLength.Weight, EdgeLengthTargets = edgeLength.ResultTargets,
                EdgeDirectionWeight = edgeDirection.Weight, EdgeDirectionTargets = edgeDirection.ResultTargets,
                ForceWeight = force.Weight, ForceTargets = force.ResultTargets,
                SupportReactionDirectionWeight = supportDirection.Weight, SupportReactionDirectionTargets = supportDirection.ResultTargets,
                SupportReactionMagnitudeWeight = supportMagnitude.Weight, SupportReactionMagnitudeTargets = supportMagnitude.ResultTargets
            };
        }
        internal static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        internal static bool IsFinite(Point3d point)
        { return IsFinite(point.X) && IsFinite(point.Y) && IsFinite(point.Z); }
        internal static bool IsFinite(Plane plane)
        {
            var n = plane.Normal;
            // The normal must be finite with squared length above 1e-20, that is, length above
            // 1e-10.
            return IsFinite(plane.Origin) && IsFinite(n.X) && IsFinite(n.Y) && IsFinite(n.Z) && n.SquareLength > 1e-20;
        }
        internal static bool IsFiniteNonZero(Vector3d vector)
        { return IsFinite(vector.X) && IsFinite(vector.Y) && IsFinite(vector.Z) && vector.SquareLength > 1e-20; }
        internal static bool IsFiniteNonNegative(double value) { return IsFinite(value) && value >= 0; }
    }
    

    /// <summary>
    /// ADMM Cell input. Create a topological subset of a source Model vertices.
    /// </summary>
    public sealed class ConsensusCellInput
    {
        /// <summary>
        /// Source model whose current aligned frame defines this Cell.
        /// </summary>
        public FAF_kernel.Model Model { get; }

        /// <summary>
        /// Source-model partition owner.
        /// </summary>
        public Cell<BarJointFrame> SourceCell { get; }

        /// <summary>
        /// Source-model revision used to create this Cell.
        /// </summary>
        public long Revision { get; }

        /// <summary>
        /// Source-model vertex indices in this Cell.
        /// </summary>
        public IReadOnlyList<int> Vertices { get; }

        /// <summary>
        /// Per-Cell QuotientGraph solver instance.
        /// </summary>
        public IProblemSolver<BarJointFrame> Solver { get; }

        /// <summary>
        /// Creates and validates one Cell configuration from a valid source Model.
        /// </summary>
        public ConsensusCellInput(
            FAF_kernel.Model model, IEnumerable<int> vertices,
            IProblemSolver<BarJointFrame> solver)
        {
            // Cell, Frame and validity are required because the source cell, revision and vertex
            // bounds are taken from them.
            if (model == null || !model.IsValid || model.Cell == null || model.Frame == null)
                throw new ArgumentException("Provide a valid source Model.", nameof(model));
            // The revision is captured now so that Validate can detect a model that has changed
            // since this cell was made.
            Model = model; SourceCell = model.Cell; Revision = model.Revision;
            Solver = solver ?? throw new ArgumentNullException(nameof(solver));
            // The vertices are materialized once, so the stored list is unaffected by later
            // changes to the source sequence.
            int[] ids = (vertices ?? throw new ArgumentNullException(nameof(vertices))).ToArray();
            // Each index must lie in [0, V_all.Count).
            if (ids.Length == 0 || ids.Any(index => index < 0 ||
                index >= model.Frame.V_all.Count))
                throw new ArgumentException("Cell vertices must be non-empty and within the source Model.", nameof(vertices));
            if (ids.Distinct().Count() != ids.Length)
                throw new ArgumentException("A Cell cannot contain duplicate vertex indices.", nameof(vertices));
            Vertices = Array.AsReadOnly(ids);
        }

        /// <summary>
        /// Validates two or more ADMM Cell configurations without modifying the source model.
        /// </summary>
        public static FAF_kernel.Model Validate(IReadOnlyList<ConsensusCellInput> cells)
        {
            // Fewer than two cells, or any null entry, is rejected before the model is read.
            if (cells.Count < 2 || cells.Any(cell => cell == null))
                throw new ArgumentException("Provide at least two ADMM Cell configurations.", nameof(cells));
            FAF_kernel.Model model = cells[0].Model;
            // Models and source cells are compared by reference, and every recorded revision must
            // equal the model's current one.
            if (!model.IsValid || model.Frame == null ||
                cells.Any(cell => !ReferenceEquals(cell.Model, model) ||
                    !ReferenceEquals(cell.SourceCell, model.Cell) ||
                    cell.Revision != model.Revision))
                throw new ArgumentException("All ADMM Cells must use the same source Model and current revision. Recompute stale Cell configurations.", nameof(cells));
            int[] owned = cells.SelectMany(cell => cell.Vertices).ToArray();
            // The cells must partition the vertices. With five vertices, {0, 1, 2} and {3, 4}
            // pass; {0, 1} and {1, 2, 3, 4} fail as a duplicate; {0, 1} and {3, 4} fail on count.
            if (owned.Any(index => index < 0 || index >= model.Frame.V_all.Count) ||
                owned.Distinct().Count() != owned.Length || owned.Length != model.Frame.V_all.Count)
                throw new ArgumentException("ADMM Cells must partition every source Model vertex exactly once.", nameof(cells));
            // Solvers are compared by reference, so two cells holding the same instance fail even
            // if other checks pass.
            if (cells.Select(cell => cell.Solver).Distinct(ReferenceEqualityComparer.Instance).Count() != cells.Count)
                throw new ArgumentException("A Cell Solver instance can serve only one Cell.", nameof(cells));
            // Returns the shared source model; neither the model nor the cells are changed.
            return model;
        }

        /// <summary>
        /// Displays the vertex count, solver type and revision for Grasshopper panels and errors.
        /// </summary>
        public override string ToString()
        { return $"ADMM Cell: {Vertices.Count} vertices, {Solver.GetType().Name}, revision {Revision}"; }
    }
}
