/*
 * Immutable records that carry solver geometry, forces and per-iteration statistics, with no logic
 * of their own.
 */
using DALBENEX_Alg_Geometry;
using System.Collections.Generic;

namespace NorraVan
{
    /// <summary>
    /// Record equality compares these lists by reference, so snapshots with equal contents in
    /// separate lists are unequal.
    /// </summary>
    public sealed record SolverSnapshot(
        IReadOnlyList<Vector3d> Vertices,
        IReadOnlyList<EdgeLine> Edges,
        IReadOnlyList<double> Forces,
        IReadOnlyList<Vector3d> Loads);

    public sealed record IterationMetrics(
        int OuterIteration,
        TransformationMode Mode,
        double EpsTrue,
        double EpsNorm,
        double HarmonizationMilliseconds,
        double TransformationMilliseconds,
        int LinearSolves,
        int Backtracks);

    /// <summary>
    /// LinearSolves and Backtracks default to zero when omitted.
    /// </summary>
    public sealed record SolverStepResult(
        IReadOnlyList<Vector3d> Vertices,
        IReadOnlyList<int> Supports,
        IReadOnlyList<Vector3d> Loads,
        IReadOnlyList<EdgeLine> Edges,
        IReadOnlyList<double> Forces,
        double Residual,
        int LinearSolves = 0,
        int Backtracks = 0);

    /// <summary>
    /// Hessian defaults to null, so callers must handle a value-and-gradient-only linearization.
    /// </summary>
    public sealed record DesignLossLinearization(double Value, double[] Gradient, double[,]? Hessian = null);
}
