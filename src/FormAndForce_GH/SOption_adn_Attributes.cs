/*
 * Holds the persisted state of the Newton solver panel and declares the panel controls that edit
 * it. AdNewtonSolverSettings stores the values, writes and reads them under a shared key prefix
 * through the base-class helpers, and clamps them in Normalize. AdNewtonSolverOptionAttributes
 * binds toggles and sliders to those properties through getter and setter lambdas, and passes
 * change notifications to the owner's SettingsChanged. The slider ids given to the settings base
 * are the same strings the sliders use.
 */
using System.Collections.Generic;
using FAF_display;

namespace FormAndForce_GH;

/// <summary>
/// Persisted Newton solver parameters owned by SOption_adn.
/// </summary>
public sealed class AdNewtonSolverSettings : PersistentPanelSettings
{
    private const string Prefix = "FAF.AdNewtonSolver.";
    /// <summary>
    /// These five ids match the ids in CreateSliders. They are handed to the base so
    /// WriteSliderRanges and ReadSliderRanges cover those controls.
    /// </summary>
    private static readonly string[] SliderControlIds =
        ["iterations", "step_size", "activate_tolerance", "gamma", "tolerance"];

    public AdNewtonSolverSettings()
        : base(Prefix, SliderControlIds)
    {
    }

    public bool PanelExpanded { get; set; } = true;
    public bool AllowForceChange { get; set; }
    /// <summary>
    /// Defaults: one iteration, step size 1, Gamma 100. The booleans start false and both
    /// tolerances at zero.
    /// </summary>
    public int Iterations { get; set; } = 1;
    public int StepSize { get; set; } = 1;
    public bool NormalizeForces { get; set; }
    public double ActivateTol { get; set; }
    public double Gamma { get; set; } = 100.0;
    public double Tolerance { get; set; }

    public void Normalize()
    {
        // Iterations is clamped against 0 and StepSize against 1, the lower ends of their integer
        // sliders.
        Iterations = ClampInteger(Iterations, 0);
        StepSize = ClampInteger(StepSize, 1);
        ActivateTol = NonNegativeFinite(ActivateTol, 0.0);
        // Gamma only has NaN or infinity replaced. Negative values are kept because the slider
        // goes down to -1 and its label marks values below zero as dynamic.
        Gamma = FiniteOrDefault(Gamma, 100.0);
        Tolerance = NonNegativeFinite(Tolerance, 0.0);
    }

    public void Write(GH_IO.Serialization.GH_IWriter writer)
    {
        WriteBoolean(writer, nameof(PanelExpanded), PanelExpanded);
        WriteBoolean(writer, nameof(AllowForceChange), AllowForceChange);
        WriteBoolean(writer, nameof(NormalizeForces), NormalizeForces);
        WriteInteger(writer, nameof(Iterations), Iterations);
        WriteInteger(writer, nameof(StepSize), StepSize);
        WriteDouble(writer, nameof(ActivateTol), ActivateTol);
        WriteDouble(writer, nameof(Gamma), Gamma);
        WriteDouble(writer, nameof(Tolerance), Tolerance);
        // Slider ranges are saved after the values, and Read restores them in the same position.
        WriteSliderRanges(writer);
    }

    public void Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Each read passes the current value as its fallback. A key that is missing from an older
        // file therefore leaves the default in place.
        PanelExpanded = ReadBoolean(reader, nameof(PanelExpanded), PanelExpanded);
        AllowForceChange = ReadBoolean(reader, nameof(AllowForceChange), AllowForceChange);
        NormalizeForces = ReadBoolean(reader, nameof(NormalizeForces), NormalizeForces);
        Iterations = ReadInteger(reader, nameof(Iterations), Iterations);
        StepSize = ReadInteger(reader, nameof(StepSize), StepSize);
        ActivateTol = ReadDouble(reader, nameof(ActivateTol), ActivateTol);
        Gamma = ReadDouble(reader, nameof(Gamma), Gamma);
        Tolerance = ReadDouble(reader, nameof(Tolerance), Tolerance);
        ReadSliderRanges(reader);
        // Stored values are clamped after loading, so out-of-range or non-finite numbers in a file
        // never reach the solver.
        Normalize();
    }

    /// <summary>
    /// Example: NaN with fallback 100 returns 100, and -5 stays -5.
    /// </summary>
    private static double FiniteOrDefault(double value, double fallback) =>
        double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
}

/// <summary>
/// Embedded attributes for SOption_adn with range-aware numeric sliders.
/// </summary>
public sealed class AdNewtonSolverOptionAttributes : EmbeddedPanelAttributes<AdNewtonSolverSettings>
{
    /// <summary>
    /// The owner's Settings instance is passed in, so slider and toggle edits mutate the object
    /// SolveInstance reads. owner.SettingsChanged is the change callback.
    /// </summary>
    public AdNewtonSolverOptionAttributes(SOption_adn owner)
        : base(
            owner,
            owner.Settings,
            "Solver_ADN",
            CreateToggles(),
            CreateSliders(),
            owner.SettingsChanged)
    {
    }

    /// <summary>
    /// Stored in the settings rather than in the attributes, so the expanded or collapsed state is
    /// saved with the document.
    /// </summary>
    protected override bool IsPanelExpanded
    {
        get => State.PanelExpanded;
        set => State.PanelExpanded = value;
    }

    /// <summary>
    /// The normalize_forces toggle is labelled "Normalize" and drives NormalizeForces, which
    /// SolveInstance passes as the solver's Normalize option.
    /// </summary>
    private static IEnumerable<PanelToggle<AdNewtonSolverSettings>> CreateToggles() =>
    [
        new("allow_force_change", nameof(AdNewtonSolverSettings.AllowForceChange),
            state => state.AllowForceChange,
            (state, value) => state.AllowForceChange = value),
        new("normalize_forces", "Normalize",
            state => state.NormalizeForces,
            (state, value) => state.NormalizeForces = value)
    ];

    /// <summary>
    /// Ranges: iterations 0 to 100, step size 1 to 50, activate tolerance 0 to 2, gamma -1 to 200,
    /// and tolerance 0 to 1e-3.
    /// </summary>
    private static IEnumerable<PanelSlider<AdNewtonSolverSettings>> CreateSliders() =>
    [
        PanelControlFactory.CreateIntegerSlider<AdNewtonSolverSettings>(
            "iterations", nameof(AdNewtonSolverSettings.Iterations), 0, 100, 0,
            state => state.Iterations,
            (state, value) => state.Iterations = value),
        PanelControlFactory.CreateIntegerSlider<AdNewtonSolverSettings>(
            "step_size", nameof(AdNewtonSolverSettings.StepSize), 1, 50, 1,
            state => state.StepSize,
            (state, value) => state.StepSize = value),
        PanelControlFactory.CreateNonNegativeSlider<AdNewtonSolverSettings>(
            "activate_tolerance", "Activate_Tol", 0.0, 2.0, "0.###",
            0.0,
            state => state.ActivateTol,
            (state, value) => state.ActivateTol = value),
        PanelControlFactory.CreateSlider<AdNewtonSolverSettings>(
            "gamma", "Gamma (<0: dynamic)", -1.0, 200.0, "0.###e+0",
            state => state.Gamma,
            (state, value) => state.Gamma = value),
        PanelControlFactory.CreateNonNegativeSlider<AdNewtonSolverSettings>(
            "tolerance", nameof(AdNewtonSolverSettings.Tolerance), 0.0, 1.0e-3, "0.###e+0",
            0.0,
            state => state.Tolerance,
            (state, value) => state.Tolerance = value)
    ];
}
