/*
 * Builds AD Newton penalty options that pull chosen nodes toward target points or onto target
 * planes. Inputs come in two triples of indices, targets and weight. SolveInstance validates both
 * weights, turns each index/target pair into a dictionary through AdnPenaltyComponentHelper and
 * emits a single NewtonPenaltyOptions. Any failed check returns before the output is set, and a
 * triple with no resulting targets is emitted with weight 0.
 */
using System;
using System.Collections.Generic;
using ADNewtonR.Solvers;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace FormAndForce_GH
{
    /// <summary>
    /// Grasshopper component – Point penalty constraints for AD Newton.
    /// </summary>
    public sealed class Constraint_adn_point : GH_Component
    {
        public Constraint_adn_point()
            : base(
                "ADN Point Constraints",
                "ADN Point P",
                "Create AD Newton node-position and node-on-plane penalty constraints. Indices refer to the Points order from Deconstruct Model.",
                "FAF", FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Algorithms)) { }

        /// <summary>Specifies the input parameters.</summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs 0–2 form the position triple and 3–5 the plane triple; SolveInstance reads
            // them by these positions.
            pManager.AddIntegerParameter("Position Node Indices", "PI", "V_all indices constrained to target positions.", GH_ParamAccess.list);
            pManager.AddPointParameter("Target Positions", "P", "One target point for all PI values, or one point per PI.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Position Weight", "PW", "Non-negative node-position penalty weight.", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Plane Node Indices", "PlI", "V_all indices constrained to lie on target planes.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Target Planes", "Pl", "One plane for all PlI values, or one plane per PlI.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Plane Weight", "PlW", "Non-negative point-to-plane distance penalty weight.", GH_ParamAccess.item, 1.0);

            // Only the index and target lists are optional; the two weights at inputs 2 and 5 stay
            // required and fall back to their 1.0 defaults.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        /// <summary>Specifies the output parameters.</summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("ADN Penalties", "P", "NewtonPenaltyOptions fragment for SOption ADNewton.P.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var positionIndices = new List<int>();
            var positionTargets = new List<Point3d>();
            var planeIndices = new List<int>();
            var planes = new List<Plane>();
            var positionWeight = 1.0;
            var planeWeight = 1.0;

            DA.GetDataList(0, positionIndices);
            DA.GetDataList(1, positionTargets);
            DA.GetData(2, ref positionWeight);
            DA.GetDataList(3, planeIndices);
            DA.GetDataList(4, planes);
            DA.GetData(5, ref planeWeight);

            // Both weights are checked before any target is built, and the chain stops at the
            // first one rejected.
            if (!AdnPenaltyComponentHelper.ValidateWeight(this, positionWeight, "Position Weight")
                || !AdnPenaltyComponentHelper.ValidateWeight(this, planeWeight, "Plane Weight"))
                return;

            // Points and planes each go through the IsFinite overload for their type; the plane
            // dictionary is only built when the position dictionary succeeds.
            if (!AdnPenaltyComponentHelper.TryBuildTargets(this, positionIndices, positionTargets, "Position constraints", AdnPenaltyComponentHelper.IsFinite, out Dictionary<int, Point3d> positions)
                || !AdnPenaltyComponentHelper.TryBuildTargets(this, planeIndices, planes, "Plane constraints", AdnPenaltyComponentHelper.IsFinite, out Dictionary<int, Plane> planeTargets))
                return;

            // The position weight is stored as NodeConstraintWeight. Each weight becomes 0.0 when
            // its dictionary is empty, e.g. no PI indices gives NodeConstraintWeight 0.0
            // regardless of PW.
            var options = new NewtonPenaltyOptions
            {
                NodeConstraintWeight = positions.Count > 0 ? positionWeight : 0.0,
                NodePositionTargets = positions,
                NodePlaneWeight = planeTargets.Count > 0 ? planeWeight : 0.0,
                NodePlaneTargets = planeTargets,
            };
            DA.SetData(0, options);
        }

        /// <inheritdoc />
        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(12);

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Keeps saved Grasshopper documents linked to this component, so the value must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("86AF9834-544A-452F-B784-97C63545B5D2");
    }
}
