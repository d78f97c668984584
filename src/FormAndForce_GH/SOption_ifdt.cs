/*
 * Builds a Grasshopper component that outputs a new Ifdt_Solver each time it solves. The solver is
 * configured from panel-edited Settings plus two optional wired lists, one of design losses and
 * one of design constraints. It follows the same pattern as the geo solver option. SettingsChanged
 * normalizes after panel edits and recomputes on commit, Write/Read keep Settings with the
 * document, and Normalize runs again before the options are built.
 */
using System;
using System.Collections.Generic;
using DALBENEX_Alg_API;
using NorraVan;
using FAF_display;
using Grasshopper.Kernel;
using GH_IO.Serialization;

namespace FormAndForce_GH
{
    public sealed class SOption_ifdt : GH_Component
    {
        public IfdtSolverSettings Settings { get; } = new IfdtSolverSettings();

        public SOption_ifdt()
            : base(
                "Solver_DALBENEX_ifdt",
                "Solver_DALBENEX_ifdt",
                "Configure an IFDT IProblemSolver for Solve.Initial and/or Solve.Iterative.",
                "FAF",
                FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Algorithms))
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Design Losses", "Loss", "Optional IFDT IDesignLoss objects.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Design Constraints", "Constraint", "Optional IFDT IDesignConstraint objects.", GH_ParamAccess.list);
            // Both list inputs are made optional, so the component still solves with neither
            // connected and passes on empty lists.
            for (int i = 0; i < 2; i++)
            {
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "IFDT Solver",
                "S",
                "Configured IProblemSolver<BarJointFrame> for Solve.Initial and/or Solve.Iterative.",
                GH_ParamAccess.item);
        }

        public override void CreateAttributes()
        {
            m_attributes = new IfdtSolverOptionAttributes(this);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var losses = new List<IDesignLoss>();
            var constraints = new List<IDesignConstraint>();
            DA.GetDataList(0, losses);
            DA.GetDataList(1, constraints);
            Settings.Normalize();

            // Unlike the geo component, empty lists are passed on as they are rather than replaced
            // by null. Arguments are positional and must follow Ifdt_Solver_Option's order; the
            // tension and compression limits go in as (minimum, maximum) tuples.
            var options = new Ifdt_Solver_Option(
                Settings.TransformationMode,
                Settings.Gamma,
                Settings.Eta,
                (Settings.TensionMinimum, Settings.TensionMaximum),
                (Settings.CompressionMinimum, Settings.CompressionMaximum),
                Settings.StopTolHarmonize,
                Settings.StopTolMain,
                Settings.MaxIterMain,
                Settings.StepSize,
                Settings.ActivateTol,
                Settings.StoreHistory,
                Settings.NormalizeForces,
                Settings.PointTolerance,
                losses,
                constraints,
                Settings.LogEnabled);
            var solver = new Ifdt_Solver(options);
            DA.SetData(0, solver);
        }

        /// <summary>
        /// Same protocol as SOption_geo.SettingsChanged: Preview is ignored, other kinds normalize
        /// and raise an Options event, and Commit also expires the solution to produce a new
        /// solver.
        /// </summary>
        internal void SettingsChanged(PanelChangeKind changeKind)
        {
            if (changeKind == PanelChangeKind.Preview)
            {
                return;
            }

            Settings.Normalize();
            OnObjectChanged(GH_ObjectEventType.Options);
            if (changeKind == PanelChangeKind.Commit)
            {
                ExpireSolution(true);
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            Settings.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            Settings.Read(reader);
            return base.Read(reader);
        }

        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(11);

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        /// <summary>
        /// Fixed id that Grasshopper uses to match saved components to this class.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AA748320-B0C9-44B9-99C6-FC05A0EA6B37");
    }
}
