/*
 * Collects three optional groups of edge penalties for the AD Newton solver (length, direction and
 * axial force), each given as an index list, a target list and a weight, and turns them into one
 * NewtonPenaltyOptions value. SolveInstance reads the nine inputs in registration order and checks
 * all three weights. It then builds an index-to-target dictionary for each group through
 * AdnPenaltyComponentHelper. A failed check in either stage ends the solve before any output is
 * set, and a group that ends up with no targets gets weight 0 in the result.
 */
using System;
using System.Collections.Generic;
using ADNewtonR.Solvers;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace FormAndForce_GH
{
    /// <summary>
    /// Grasshopper component – Edge penalty constraints for AD Newton.
    /// </summary>
    public sealed class Constraint_adn_edge : GH_Component
    {
        public Constraint_adn_edge()
            : base(
                "ADN Edge Constraints",
                "ADN Edge P",
                "Create AD Newton edge-length, edge-direction, and axial-force penalty constraints. Indices refer to the Edges order from Deconstruct Model.",
                "FAF", FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Algorithms)) { }

        /// <summary>Specifies the input parameters.</summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Each call adds exactly three parameters (indices, targets, weight), so the groups
            // sit at inputs 0–2, 3–5 and 6–8. SolveInstance and the loop below both depend on
            // these positions.
            AddTargetInputs(pManager, "Length", "L", "target lengths");
            AddTargetInputs(pManager, "Direction", "D", "target A-to-B directions");
            AddTargetInputs(pManager, "Force", "F", "target signed axial forces");

            // Makes every index and target input optional but leaves the weights required; the
            // weights land where i % 3 == 2, i.e. inputs 2, 5 and 8, and each has a default of
            // 1.0.
            for (int i = 0; i < pManager.ParamCount; ++i)
                if (i % 3 != 2)
                    pManager[i].Optional = true;
        }

        private static void AddTargetInputs(GH_InputParamManager pManager, string name, string nickname, string description)
        {
            pManager.AddIntegerParameter(name + " Edge Indices", nickname + "I", "Edge indices for " + description + ".", GH_ParamAccess.list);
            // Only the direction group takes vectors; length and force targets are plain numbers.
            if (name == "Direction")
                pManager.AddVectorParameter("Target " + name + "s", nickname, "One value for all " + nickname + "I values, or one value per index.", GH_ParamAccess.list);
            else
                pManager.AddNumberParameter("Target " + name + "s", nickname, "One value for all " + nickname + "I values, or one value per index.", GH_ParamAccess.list);

            pManager.AddNumberParameter(name + " Weight", nickname + "W", "Non-negative " + name.ToLowerInvariant() + " penalty weight.", GH_ParamAccess.item, 1.0);
        }

        /// <summary>Specifies the output parameters.</summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("ADN Penalties", "P", "NewtonPenaltyOptions fragment for SOption ADNewton.P.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var indices = new List<int>();
            var targets = new List<double>();
            var directionIndices = new List<int>();
            var directions = new List<Vector3d>();
            var forceIndices = new List<int>();
            var forces = new List<double>();
            var lengthWeight = 1.0;
            var directionWeight = 1.0;
            var forceWeight = 1.0;

            // Input indices here must match the registration order; an unconnected optional list
            // leaves its list empty.
            DA.GetDataList(0, indices);
            DA.GetDataList(1, targets);
            DA.GetData(2, ref lengthWeight);
            DA.GetDataList(3, directionIndices);
            DA.GetDataList(4, directions);
            DA.GetData(5, ref directionWeight);
            DA.GetDataList(6, forceIndices);
            DA.GetDataList(7, forces);
            DA.GetData(8, ref forceWeight);

            // The || chain stops at the first weight that fails, so any later weights go unchecked
            // once one is rejected.
            if (!AdnPenaltyComponentHelper.ValidateWeight(this, lengthWeight, "Length Weight")
                || !AdnPenaltyComponentHelper.ValidateWeight(this, directionWeight, "Direction Weight")
                || !AdnPenaltyComponentHelper.ValidateWeight(this, forceWeight, "Force Weight"))
                return;

            // Each group is checked with its own predicate: lengths with IsFiniteNonNegative,
            // directions with IsFiniteNonZero, and forces with IsFinite, so signed force values
            // pass.
            if (!AdnPenaltyComponentHelper.TryBuildTargets(this, indices, targets, "Length constraints", AdnPenaltyComponentHelper.IsFiniteNonNegative, out Dictionary<int, double> lengthTargets)
                || !AdnPenaltyComponentHelper.TryBuildTargets(this, directionIndices, directions, "Direction constraints", AdnPenaltyComponentHelper.IsFiniteNonZero, out Dictionary<int, Vector3d> directionTargets)
                || !AdnPenaltyComponentHelper.TryBuildTargets(this, forceIndices, forces, "Force constraints", AdnPenaltyComponentHelper.IsFinite, out Dictionary<int, double> forceTargets))
                return;

            // A group with no targets gets weight 0 instead of the user's weight; for example,
            // with no length indices EdgeLengthWeight is 0.0 even if LW is 5.
            var options = new NewtonPenaltyOptions
            {
                EdgeLengthWeight = lengthTargets.Count > 0 ? lengthWeight : 0.0,
                EdgeLengthTargets = lengthTargets,
                EdgeDirectionWeight = directionTargets.Count > 0 ? directionWeight : 0.0,
                EdgeDirectionTargets = directionTargets,
                ForceWeight = forceTargets.Count > 0 ? forceWeight : 0.0,
                ForceTargets = forceTargets,
            };
            DA.SetData(0, options);
        }

        /// <inheritdoc />
        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(13);

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so it must not
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E25E247C-74F6-4D77-A2E8-7029DD7E06D4");
    }
}
