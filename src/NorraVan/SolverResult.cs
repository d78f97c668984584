using System.Collections.Generic;
using DALBENEX_Alg_Geometry;

namespace NorraVan;

/// <summary>
///     Результат работы решателя
/// </summary>
public sealed record SolverResult
(
    IReadOnlyList<Vector3d> VerticesOriginal,
    IReadOnlyList<Vector3d> Vertices,
    IReadOnlyList<int> Supports,
    IReadOnlyList<Vector3d> Loads,
    IReadOnlyList<EdgeLine> Edges,
    IReadOnlyList<double> Forces,
    IReadOnlyList<double> EpsHistory,
    IReadOnlyList<SolverSnapshot> History,
    string Log,
    IReadOnlyList<IterationMetrics> MetricsHistory,
    bool Converged
);
