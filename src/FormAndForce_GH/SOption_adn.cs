/*
 * Builds a configured BJF_NewtonSolver from panel-edited settings and optional penalty fragments,
 * and outputs it for Solve.Iterative. SolveInstance collapses the penalty inputs to one value,
 * normalizes the settings, copies them into NewtonSolverOptions and emits a new solver. The
 * Settings object is shared with the embedded panel attributes created in CreateAttributes. Panel
 * edits come back through SettingsChanged, which normalizes the settings and recomputes only on
 * commit. Write and Read persist the settings ahead of the base component state.
 */
using System;
using System.Collections.Generic;
using ADNewtonR.Solvers;
using ADNewtonR_API;
using FAF_display;
using FAF_kernel;
using Grasshopper.Kernel;

namespace FormAndForce_GH;

/// <summary>
/// Configures and creates the AD Newton solver used by Solve.Iterative.
/// </summary>
public sealed class SOption_adn : GH_Component
{
    /// <summary>
    /// Created once per component, and never replaced, so the panel attributes and SolveInstance
    /// always work on the same instance.
    /// </summary>
    public AdNewtonSolverSettings Settings { get; } = new();

    public SOption_adn()
        : base("Solver_ADN", "Solver_ADN",
            "Configure an AD Newton IProblemSolver. Connect it to Solve.Iterative; Solve.Initial only invokes the solver's no-op Initialize().",
            "FAF", Sys.CategoryName(Sys.Category.Algorithms))
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter(
            "Penalties",
            "P",
            "Optional NewtonPenaltyOptions fragments from ADN constraint components. Multiple fragments are merged by constraint type.",
            GH_ParamAccess.list);
        // Optional lets the component solve with nothing connected; the solver then gets null
        // Penalties.
        pManager[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
        pManager.AddGenericParameter(
            "AD Newton Solver",
            "S",
            "Configured IProblemSolver<BarJointFrame> for Solve.Iterative.",
            GH_ParamAccess.item);

    public override void CreateAttributes() => m_attributes = new AdNewtonSolverOptionAttributes(this);

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var rawPenalties = new List<NewtonPenaltyOptions>();
        DA.GetDataList(0, rawPenalties);
        NewtonPenaltyOptions? penalties;
        try
        {
            // Zero fragments give null, one is passed through unmerged, and two or more are merged
            // by Combine. An InvalidOperationException from Combine becomes an error message, and
            // no solver is output for that solution.
            penalties = rawPenalties.Count switch
            {
                0 => null,
                1 => rawPenalties[0],
                _ => AdnPenaltyComponentHelper.Combine(rawPenalties)
            };
        }
        catch (InvalidOperationException ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            return;
        }
        // Normalizing here clamps values that were set without the panel, for example read from a
        // file or assigned in code, before they reach the solver.
        Settings.Normalize();

        var options = new NewtonSolverOptions
        {
            Iterations = Settings.Iterations,
            StepSize = Settings.StepSize,
            Activate_Tol = Settings.ActivateTol,
            Gamma = Settings.Gamma,
            AllowForceChange = Settings.AllowForceChange,
            Tolerance = Settings.Tolerance,
            Normalize = Settings.NormalizeForces,
            Penalties = penalties
        };

        // A fresh solver is built on every solution, so downstream components get a new instance
        // whenever the inputs or settings change.
        var adn = new BJF_NewtonSolver(options, process: null);
        DA.SetData(0, adn);
    }

    internal void SettingsChanged(PanelChangeKind changeKind)
    {
        // Preview changes neither normalize nor notify. Other kinds mark the object changed, and
        // only Commit expires the solution, so intermediate edits do not re-solve.
        if (changeKind == PanelChangeKind.Preview) return;
        Settings.Normalize();
        OnObjectChanged(GH_ObjectEventType.Options);
        if (changeKind == PanelChangeKind.Commit) ExpireSolution(true);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Settings go before the base state, the same order Read uses.
        Settings.Write(writer);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        Settings.Read(reader);
        return base.Read(reader);
    }

    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(9);
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    public override Guid ComponentGuid => new("0B4C7C88-A115-4838-ACED-8BD707FB53DB");
}
