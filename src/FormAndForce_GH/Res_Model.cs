/*
 * Turns the current point-and-edge state of a validated Model into fifteen aligned output lists of
 * points, IDs, edges, forces, loads, reactions, residuals and lines. WriteModelState maps each
 * local index in the Cell to a global index through cell.V_glo or cell.E_glo, and looks up IDs in
 * the model's global ID tables. It flattens the per-point loads and uses FrameMechanics to compute
 * nodal resultants, then support reactions, then residuals. Each consistency check throws
 * InvalidOperationException before any output is set, and SolveInstance turns that exception into
 * an error message.
 */
using System;
using System.Collections.Generic;
using FAF.DataStructure;
using FAF_kernel;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace FormAndForce_GH
{
    /// <summary>
    /// Deconstructs the current point-edge analysis state of a built FAF Model.
    /// </summary>
    public sealed class Res_Model : GH_Component
    {
        public Res_Model()
            : base(
                "Deconstruct Model",
                "DeModel",
                "Deconstruct the current state of a FAF Model into points, edges, loads, " +
                "support reactions, point residuals, and aligned IDs.",
                "FAF",
                Sys.CategoryName(Sys.Category.Result))
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Model",
                "M",
                "Validated FAF Model whose current CellProblem will be deconstructed.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Outputs 0 to 14 get their indices from this registration order, and WriteModelState
        /// writes them by number, so a change of order here must be made at both places.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter(
                "Points",
                "P",
                "Current model points. Point IDs use the same list order.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Point IDs",
                "PId",
                "Identifiers aligned with Points and Residuals.",
                GH_ParamAccess.list);
            pManager.AddPointParameter(
                "Free Points",
                "Pl",
                "Free-point subset of Points in the current CellProblem.",
                GH_ParamAccess.list);
            pManager.AddPointParameter(
                "Fixed Points",
                "Pf",
                "Fixed-point subset of Points in the current CellProblem.",
                GH_ParamAccess.list);
            pManager.AddLineParameter(
                "Edges",
                "E",
                "Current model edges. Edge IDs use the same list order.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Edge IDs",
                "EId",
                "Identifiers aligned with Edges.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter(
                "Edge Forces",
                "F",
                "Current axial forces aligned with Edges. Positive and negative signs follow the FAF force convention.",
                GH_ParamAccess.list);
            pManager.AddVectorParameter(
                "Loads",
                "L",
                "Load vectors flattened by point order and then by load slot. Load IDs use the same list order.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Load IDs",
                "LId",
                "Identifiers aligned with Loads.",
                GH_ParamAccess.list);
            pManager.AddVectorParameter(
                "Support Reactions",
                "R",
                "Current support reaction vectors in supported-point order. Reaction IDs use the same list order.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Reaction IDs",
                "RId",
                "Support identifiers aligned with Support Reactions.",
                GH_ParamAccess.list);
            pManager.AddVectorParameter(
                "Residuals",
                "Res",
                "Current force residual at every point after applying support reactions.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Residual IDs",
                "ResId",
                "Point identifiers aligned with Residuals.",
                GH_ParamAccess.list);
            pManager.AddLineParameter(
                "Load Lines",
                "Lln",
                "Load lines from each acting point to acting point plus load vector. " +
                "Aligned with Loads and Load IDs.",
                GH_ParamAccess.list);
            pManager.AddLineParameter(
                "Reaction Lines",
                "Rln",
                "Reaction lines from each support point to support point plus reaction vector. " +
                "Aligned with Support Reactions and Reaction IDs.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Replaces the default component attributes with ResModelAttributes.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new ResModelAttributes(this);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Model model = null;
            if (!DA.GetData(0, ref model) || model == null)
            {
                return;
            }

            // Unlike the Display Model component, this one also needs model.Frame, because every
            // output is read from it.
            if (!model.IsValid || model.Cell == null || model.Frame == null)
            {
                model.ReportErrorsTo(this);
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "A valid FAF Model with an analysis Cell is required.");
                return;
            }

            try
            {
                // Only InvalidOperationException is caught; that covers the alignment checks in
                // this class, and any other exception goes on to Grasshopper.
                WriteModelState(DA, model, model.Cell, model.Frame);
            }
            catch (InvalidOperationException exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
            }
        }

        /// <summary>
        /// Worked example of the load step: if local point 0 has two loads and point 1 has one,
        /// Loads becomes [a0, b0, a1]. The first two load lines start at V_all[0] and the third at
        /// V_all[1], and the Load IDs follow the same order.
        /// </summary>
        private static void WriteModelState(
            IGH_DataAccess DA,
            Model model,
            QuotientGraph.Cell<BarJointFrame> cell,
            BarJointFrame frame)
        {
            // Gives one ID for each local point: with V_glo = [4, 7] and two points, the result is
            // VIds[4] and VIds[7].
            List<string> pointIds = GetMappedIds(cell.V_glo, frame.V_all.Count, model.VIds, "point");
            List<string> edgeIds = GetMappedIds(cell.E_glo, frame.EdgeLns.Count, model.EdgeIds, "edge");
            // Outputs 4, 5 and 6 are read as parallel lists, so each edge force must pair with one
            // edge line.
            if (frame.EdgeFs.Count != frame.EdgeLns.Count)
            {
                throw new InvalidOperationException("Current edge forces do not align with current model edges.");
            }

            var loadVectors = new List<Vector3d>();
            var loadLines = new List<Line>();
            var loadIds = new List<string>();
            // LoadVecs is indexed by local point, and each of its entries is the list of loads
            // acting at that point.
            for (int localPointIndex = 0; localPointIndex < frame.LoadVecs.Count; localPointIndex++)
            {
                int globalPointIndex = GetGlobalIndex(cell.V_glo, localPointIndex, "load point");
                // model.LoadIds is indexed by global point and holds one list of load IDs per
                // point, so the mapped index must fall inside it.
                if (globalPointIndex < 0 || globalPointIndex >= model.LoadIds.Count)
                {
                    throw new InvalidOperationException(
                        $"Load point {localPointIndex} maps to invalid global point {globalPointIndex}.");
                }

                List<Vector3d> pointLoads = frame.LoadVecs[localPointIndex];
                List<string> pointLoadIds = model.LoadIds[globalPointIndex];
                // Each load vector is paired with the ID in the same slot, so a count mismatch at
                // any point stops the whole output.
                if (pointLoads.Count != pointLoadIds.Count)
                {
                    throw new InvalidOperationException(
                        $"Loads and Load IDs do not align at global point {globalPointIndex}.");
                }

                Point3d actingPoint = frame.V_all[localPointIndex];
                for (int loadIndex = 0; loadIndex < pointLoads.Count; loadIndex++)
                {
                    Vector3d load = pointLoads[loadIndex];
                    loadVectors.Add(load);
                    // The line runs from the acting point to the point plus the load, so its
                    // length equals the load's magnitude in model units.
                    loadLines.Add(new Line(actingPoint, actingPoint + load));
                    loadIds.Add(pointLoadIds[loadIndex]);
                }
            }

            // Reactions are computed from the nodal resultants, and residuals come from applying
            // those reactions to the resultants, so the three calls must stay in this order.
            var nodalResultants = FAF_kernel.FrameMechanics.CalculateNodeResultants(frame);
            var supportReactions = FAF_kernel.FrameMechanics.CalculateSupportReactions(frame, nodalResultants);
            var residuals = FAF_kernel.FrameMechanics.ApplySupportReactions(nodalResultants, supportReactions);

            var reactionVectors = new List<Vector3d>();
            var reactionLines = new List<Line>();
            var reactionIds = new List<string>();
            // Walking the points in local order gives reactions in supported-point order; a point
            // with no entry in the reaction dictionary is skipped.
            for (int localPointIndex = 0; localPointIndex < frame.V_all.Count; localPointIndex++)
            {
                // supportReactions is keyed by local point index, while model.SupportIds below is
                // keyed by global index.
                if (!supportReactions.TryGetValue(localPointIndex, out Vector3d reaction))
                {
                    continue;
                }

                int globalPointIndex = GetGlobalIndex(cell.V_glo, localPointIndex, "support point");
                // A reaction at a point that has no Support ID is an error rather than a silent
                // gap, so Support Reactions and Reaction IDs stay aligned.
                if (!model.SupportIds.TryGetValue(globalPointIndex, out string supportId))
                {
                    throw new InvalidOperationException(
                        $"No Support ID exists for global point {globalPointIndex}.");
                }

                reactionVectors.Add(reaction);
                Point3d supportPoint = frame.V_all[localPointIndex];
                reactionLines.Add(new Line(supportPoint, supportPoint + reaction));
                reactionIds.Add(supportId);
            }
            // Nothing is written until every check above has passed, so a failed check leaves
            // every output empty.
            DA.SetDataList(0, frame.V_all);
            DA.SetDataList(1, pointIds);
            DA.SetDataList(2, frame.V_free);
            DA.SetDataList(3, frame.V_fixed);
            DA.SetDataList(4, frame.EdgeLns);
            DA.SetDataList(5, edgeIds);
            DA.SetDataList(6, frame.EdgeFs);
            DA.SetDataList(7, loadVectors);
            DA.SetDataList(8, loadIds);
            DA.SetDataList(9, reactionVectors);
            DA.SetDataList(10, reactionIds);
            DA.SetDataList(11, residuals);
            // Residual IDs reuse the point ID list, so residuals are paired with points in local
            // point order.
            DA.SetDataList(12, pointIds);
            DA.SetDataList(13, loadLines);
            DA.SetDataList(14, reactionLines);
        }

        /// <summary>
        /// Builds exactly localCount IDs in local order, and a localCount of zero gives an empty
        /// list. It throws if the mapping is shorter than localCount, or if a mapped index falls
        /// outside globalIds.
        /// </summary>
        private static List<string> GetMappedIds(
            IReadOnlyList<int> localToGlobal,
            int localCount,
            IReadOnlyList<string> globalIds,
            string itemName)
        {
            var ids = new List<string>(localCount);
            for (int localIndex = 0; localIndex < localCount; localIndex++)
            {
                int globalIndex = GetGlobalIndex(localToGlobal, localIndex, itemName);
                if (globalIndex < 0 || globalIndex >= globalIds.Count)
                {
                    throw new InvalidOperationException(
                        $"Local {itemName} {localIndex} maps to invalid global index {globalIndex}.");
                }

                ids.Add(globalIds[globalIndex]);
            }

            return ids;
        }

        /// <summary>
        /// Turns a missing local-to-global entry into an InvalidOperationException named after the
        /// item, so SolveInstance can report it. The returned global index is not checked here;
        /// each caller checks it against its own table.
        /// </summary>
        private static int GetGlobalIndex(
            IReadOnlyList<int> localToGlobal,
            int localIndex,
            string itemName)
        {
            if (localIndex < 0 || localIndex >= localToGlobal.Count)
            {
                throw new InvalidOperationException(
                    $"The Cell has no global mapping for local {itemName} {localIndex}.");
            }

            return localToGlobal[localIndex];
        }

        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(24);
        public override Guid ComponentGuid => new Guid("A0B29882-C7E3-425B-A859-038765447AF8");
    }
}
