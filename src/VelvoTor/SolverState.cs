/*
 * Holds the solve state shared across solver stages, plus a run record that wraps it. Forces is
 * the only required member with a setter, and HarmonizationSolver swaps it temporarily while
 * scoring. The Has… properties report which stages carry active design terms. IfdtRun adds scales
 * to a state and accumulates counters, snapshots and histories.
 */
using DALBENEX_Alg_Geometry;
using NorraVan;

namespace VelvoTor;

internal sealed class SolverState
{
    public required Vector3d[] Vertices { get; init; }
    public required Vector3d[] FixedVertices { get; init; }
    public required int FreeCount { get; init; }
    public required int EquilibriumCount { get; init; }
    public required Vector3d[] Loads { get; init; }
    public required Vector3d[] FullLoads { get; init; }
    public required (int Start, int End)[] Edges { get; init; }
    public required double[] Forces { get; set; }
    public required double[] ForceSigns { get; init; }
    public required double[,] C { get; init; }
    public required double[,] Cf { get; init; }
    public required bool IsSelfStress { get; init; }
    public required IDesignLoss[] DesignLosses { get; init; }
    public required IDesignConstraint[] DesignConstraints { get; init; }
    public required int[] OriginalToInternal { get; init; }
    public required IReadOnlyDictionary<int, int> OriginalEdgeToInternal
    {
        get;
        init;
    }
    public double PositionRho { get; set; }
    public double ForceRho { get; set; }
    public bool Normalized { get; set; }
    public double[] LossMultipliers { get; set; } = [];
    public double[] ConstraintMultipliers { get; set; } = [];
    public Dictionary<int, Vector3d> PositionProximalTargets
    {
        get;
        init;
    } = new();
    public Dictionary<int, double> ForceProximalTargets
    {
        get;
        init;
    } = new();
    public double LengthScale { get; set; } = 1d;
    public double ForceScale { get; set; } = 1d;

    /// <summary>
    /// Returns a new array holding the elements of Vertices, so assigning slots in the result
    /// leaves Vertices unchanged.
    /// </summary>
    public Vector3d[] FullVertices()
    {
        var result = new Vector3d[Vertices.Length];
        Array.Copy(Vertices, result, Vertices.Length);
        return result;
    }

    /// <summary>
    /// Losses count only with positive weight, but hard constraints count even at zero weight. Any
    /// position proximal target alone makes this true.
    /// </summary>
    public bool HasTransformationTerms
    {
        get
        {
            return PositionProximalTargets.Count > 0 ||
                DesignLosses.Any(term => term.Weight > 0d &&
                    term.Stages.HasFlag(DesignStage.Transformation)) ||
                DesignConstraints.Any(term =>
                    (term.Strength == ConstraintStrength.Hard ||
                     term.Weight > 0d) &&
                    term.Stages.HasFlag(DesignStage.Transformation));
        }
    }

    /// <summary>
    /// Only hard constraints count here; weight plays no part.
    /// </summary>
    public bool HasHardHarmonizationConstraints =>
        DesignConstraints.Any(term =>
            term.Strength == ConstraintStrength.Hard &&
            term.Stages.HasFlag(DesignStage.Harmonization));

    public bool HasHardTransformationConstraints =>
        DesignConstraints.Any(term =>
            term.Strength == ConstraintStrength.Hard &&
            term.Stages.HasFlag(DesignStage.Transformation));
}

internal sealed class IfdtRun
{
    public required SolverState State { get; init; }
    public required Vector3d[] VerticesOriginal { get; init; }
    public required Vector3d[] LoadsOriginal { get; init; }
    public required int[] Supports { get; init; }
    public required double LengthScale { get; init; }
    public required double ForceScale { get; init; }
    public required double ResidualScale { get; init; }
    public required double MinForce { get; init; }
    public required double HScale { get; init; }
    public required double TScale { get; init; }
    public required double HTolFactor { get; init; }
    public required double GammaTFactor { get; init; }
    /// <summary>
    /// These results and counters stay settable after creation, unlike the init-only configuration
    /// above.
    /// </summary>
    public int Iteration { get; set; }
    public int LinearSolves { get; set; }
    public int Backtracks { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public double EpsTrue { get; set; }
    public double EpsNorm { get; set; }
    public bool Converged { get; set; }
    /// <summary>
    /// The lists are get-only and start empty, so callers can append to them but cannot replace
    /// them.
    /// </summary>
    public List<double> EpsHistory { get; } = [];
    public List<double> EpsByIteration { get; } = [];
    public List<SolverSnapshot> History { get; } = [];
    public List<IterationMetrics> Metrics { get; } = [];
}
