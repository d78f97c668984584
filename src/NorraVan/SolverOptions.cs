/*
 * Groups solver settings in an immutable record whose init-only properties carry defaults. Callers
 * override only what they need, with object initializers or with-expressions.
 */
namespace NorraVan;

public sealed record SolverOptions
{
    public TransformationMode TransformationMode { get; init; } = TransformationMode.DiagNewton;

    public double Gamma { get; init; } = 1.0e-4;

    /// <summary>
    /// Eta and both force-bound pairs default to null.
    /// </summary>
    public double? Eta { get; init; }

    public (double Upper, double Lower)? TensionForceBounds { get; init; }

    public (double Upper, double Lower)? CompressionForceBounds { get; init; }

    public double HarmonizationTolerance { get; init; } = 1.0e-3;

    public double EndTolerance { get; init; } = 1.0e-4;

    public int MaxIterations { get; init; } = 100;

    public bool StoreHistory { get; init; }

    public bool Normalize { get; init; } = true;

    public double PointTolerance { get; init; } = 1.0e-4;

    /// <summary>
    /// Both lists default to empty arrays rather than null, so consumers can enumerate them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<IDesignLoss> DesignLosses { get; init; } = Array.Empty<IDesignLoss>();

    public IReadOnlyList<IDesignConstraint> DesignConstraints { get; init; } = Array.Empty<IDesignConstraint>();

    public bool IfLog { get; init; }
}
