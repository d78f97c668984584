/*
 * Produces AD Newton penalty options for support reactions, with a direction target group and a
 * magnitude target group that can be used independently. SolveInstance reads both
 * index/target/weight triples and runs the weight checks and target dictionary builds in one
 * short-circuit chain. It outputs one NewtonPenaltyOptions only if every step succeeds, and a
 * group without targets is given weight 0.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace FormAndForce_GH
{
    public sealed class Constraint_adn_reaction : GH_Component
    {

        /// <summary>
        /// Registers under the FAF tab, in the category FAF_kernel names for algorithms.
        /// </summary>
        public Constraint_adn_reaction()
            : base(
                "ADN Reaction Constraints",
                "ADN Reaction Constraints",
                "Create independent AD Newton support-reaction direction and magnitude penalties. Indices refer to support-node positions in Deconstruct Model.Points.",
                "FAF", FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Algorithms)) { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Directions occupy inputs 0–2 and magnitudes 3–5, the positions SolveInstance reads
            // from.
            pManager.AddIntegerParameter("Direction Node Indices", "DI", "V_all support-node indices for reaction-direction targets.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Target Directions", "D", "One non-zero direction for all DI values, or one per DI.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Direction Weight", "DW", "Non-negative reaction-direction penalty weight.", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Magnitude Node Indices", "MI", "V_all support-node indices for reaction-magnitude targets.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Target Magnitudes", "M", "One non-negative magnitude for all MI values, or one per MI.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Magnitude Weight", "MW", "Non-negative reaction-magnitude penalty weight.", GH_ParamAccess.item, 1.0);

            // The weights at inputs 2 and 5 stay required and keep their 1.0 defaults; only the
            // index and target lists may be omitted.
            pManager[0].Optional = true; pManager[1].Optional = true;
            pManager[3].Optional = true; pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("ADN Penalties", "P", "NewtonPenaltyOptions fragment for SOption ADNewton.P.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var directionIndices = new List<int>(); var directions = new List<Vector3d>();
            var magnitudeIndices = new List<int>(); var magnitudes = new List<double>();
            var directionWeight = 1.0; var magnitudeWeight = 1.0;
            DA.GetDataList(0, directionIndices); DA.GetDataList(1, directions); DA.GetData(2, ref directionWeight);
            DA.GetDataList(3, magnitudeIndices); DA.GetDataList(4, magnitudes); DA.GetData(5, ref magnitudeWeight);
            // Order matters: both weights are checked first, then directions (finite and
            // non-zero), then magnitudes (finite and non-negative). The first failure skips the
            // rest and leaves the output unset.
            if (!AdnPenaltyComponentHelper.ValidateWeight(this, directionWeight, "Direction Weight")
                || !AdnPenaltyComponentHelper.ValidateWeight(this, magnitudeWeight, "Magnitude Weight")
                || !AdnPenaltyComponentHelper.TryBuildTargets(this, directionIndices, directions, "Reaction direction constraints", AdnPenaltyComponentHelper.IsFiniteNonZero, out var directionTargets)
                || !AdnPenaltyComponentHelper.TryBuildTargets(this, magnitudeIndices, magnitudes, "Reaction magnitude constraints", AdnPenaltyComponentHelper.IsFiniteNonNegative, out var magnitudeTargets)) return;
            // Each weight drops to 0 when its dictionary is empty; e.g. giving only magnitude
            // indices yields SupportReactionDirectionWeight 0 while the magnitude weight is
            // unchanged.
            DA.SetData(0, new ADNewtonR.Solvers.NewtonPenaltyOptions
            {
                SupportReactionDirectionWeight = directionTargets.Count > 0 ? directionWeight : 0,
                SupportReactionDirectionTargets = directionTargets,
                SupportReactionMagnitudeWeight = magnitudeTargets.Count > 0 ? magnitudeWeight : 0,
                SupportReactionMagnitudeTargets = magnitudeTargets,
            });
        }

        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(14);

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Fixed identity of the component in saved Grasshopper files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A194CB8A-B6DC-4093-BB37-9E73E7A05827");
    }
}
