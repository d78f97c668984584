/*
 * Checks a case's vertices, supports, edges, forces, edge mask and loads, then builds the solver
 * state in an internal numbering where free vertices come first and supports follow. The vertex
 * permutation and its inverse are built first, because edge endpoints, loads and the edge-activity
 * test all depend on them. Edges are kept only if enabled and touching at least one free vertex,
 * and forces are filtered to those same edges. Loads on free vertices decide the self-stress flag,
 * and the incidence matrices are built from the reordered vertices and active edges.
 */
using DALBENEX_Alg_Geometry;
using NorraVan;
using VelvoTor;

namespace DALBENEX_Alg_Preparation;

/// <summary>
/// Validates the case inputs and prepares the state used by the solver.
/// </summary>
internal static class SolvePreparer
{
    /// <summary>Validates an DALBENEX case and prepares the solver state.</summary>
    public static SolverState Create(DalbenexCase dalbenexCase, SolverOptions options)
    {
        // Forces are accepted if they give one value per edge, or one value per enabled edge when
        // a mask is given; any other count is rejected here.
        if (dalbenexCase.Edges.Count != dalbenexCase.Forces.Count
            && (dalbenexCase.EdgeMask is null || dalbenexCase.EdgeMask.Count(enabled => enabled) != dalbenexCase.Forces.Count))
        {
            throw new ArgumentException("Forces must have the same length as all edges or active edges.");
        }

        var vertices = dalbenexCase.Vertices.ToArray();
        // Duplicate supports are removed and the rest sorted, so the same vertex is never fixed
        // twice.
        var supports = dalbenexCase.Supports.Distinct().OrderBy(i => i).ToArray();
        ValidateIndices(supports, vertices.Length, nameof(supports));
        var fixedSet = supports.ToHashSet();
        var free = Enumerable.Range(0, vertices.Length).Where(i => !fixedSet.Contains(i)).ToArray();
        // With 4 vertices and supports {2, 0}, free is [1, 3], order is [1, 3, 0, 2] and
        // inverseOrder is [2, 0, 3, 1], mapping original index to internal index.
        var order = free.Concat(supports).ToArray();
        var inverseOrder = new int[order.Length];
        for (var i = 0; i < order.Length; i++)
        {
            inverseOrder[order[i]] = i;
        }

        var freeCount = free.Length;
        var orderedVertices = order.Select(i => vertices[i]).ToArray();

        // Edge endpoints are checked, then rewritten to internal indices, so every later edge test
        // compares against freeCount.
        ValidateEdges(dalbenexCase.Edges, vertices.Length);
        var edges = dalbenexCase.Edges.Select(e => (Start: inverseOrder[e.From], End: inverseOrder[e.To])).ToArray();
        // With no mask, every edge counts as enabled.
        var mask = (dalbenexCase.EdgeMask ?? Enumerable.Repeat(true, edges.Length).ToArray()).ToArray();
        if (mask.Length != edges.Length)
        {
            throw new ArgumentException("EdgeMask must have the same length as Edges.");
        }

        var activeMask = new bool[edges.Length];
        for (var i = 0; i < edges.Length; i++)
        {
            // Internal indices below freeCount are free, so an edge joining two supports is
            // inactive even when enabled.
            activeMask[i] = mask[i] && (edges[i].Start < freeCount || edges[i].End < freeCount);
        }

        var activeEdges = edges.Where((_, i) => activeMask[i]).ToArray();
        // activeMap[k] is the original index of the k-th active edge, later inverted into
        // OriginalEdgeToInternal.
        var activeMap = Enumerable.Range(0, edges.Length).Where(i => activeMask[i]).ToArray();
        var forcesArray = dalbenexCase.Forces.ToArray();
        // A per-edge list, or a per-enabled-edge list, is filtered down to the active edges.
        var enabled = Enumerable.Range(0, edges.Length).Where(i => mask[i]).ToArray();
        var forces = forcesArray.Length == edges.Length
            ? forcesArray.Where((_, i) => activeMask[i]).ToArray()
            : forcesArray.Where((_, i) => activeMask[enabled[i]]).ToArray();

        if (forces.Length != activeEdges.Length)
        {
            throw new ArgumentException("Forces must match active edge count.");
        }

        var loads = BuildLoads(dalbenexCase.Loads, order, vertices.Length);
        // Only free vertices have equilibrium rows, so support loads are kept only in FullLoads.
        var equilibriumLoads = loads.Take(freeCount).ToArray();
        // The case is self-stress when the norm of the free-vertex loads falls below
        // PointTolerance, e.g. one load (0.001, 0, 0) against a tolerance of 0.01.
        var isSelfStress = Math.Sqrt(equilibriumLoads.Sum(v => v.Dot(v))) < options.PointTolerance;
        var (c, cf) = GeometryKernels.BuildIncidence(orderedVertices, activeEdges, freeCount);
        // Each force keeps only its sign, with zero counted as positive: -3 gives -1.0 and 0 gives
        // 1.0.
        var forceSigns = forces.Select(Math.Sign).Select(v => v == 0 ? 1.0 : v).ToArray();

        return new SolverState
        {
            Vertices = orderedVertices,
            FixedVertices = orderedVertices.Skip(freeCount).ToArray(),
            FreeCount = freeCount,
            EquilibriumCount = freeCount,
            Loads = equilibriumLoads,
            FullLoads = loads,
            Edges = activeEdges,
            Forces = forces,
            ForceSigns = forceSigns,
            C = c,
            Cf = cf,
            IsSelfStress = isSelfStress,
            OriginalToInternal = inverseOrder,
            OriginalEdgeToInternal = Enumerable.Select(
                    activeMap,
                    (original, internalIndex) => (original, internalIndex))
                .ToDictionary(pair => pair.original, pair => pair.internalIndex),
            DesignLosses = options.DesignLosses.ToArray(),
            DesignConstraints = options.DesignConstraints.ToArray()
        };
    }

    /// <summary>
    /// Returns loads in internal order; an empty list means a zero load on every vertex.
    /// </summary>
    private static Vector3d[] BuildLoads(IReadOnlyList<Vector3d> loads, IReadOnlyList<int> order, int vertexCount)
    {
        if (loads.Count == 0)
        {
            return Enumerable.Repeat(Vector3d.Zero, vertexCount).ToArray();
        }

        if (loads.Count != vertexCount)
        {
            throw new ArgumentException("Loads must be empty or have one vector per vertex.");
        }

        // Entry k is the load of original vertex order[k], so free-vertex loads come first.
        return order.Select(originalIdx => loads[originalIdx]).ToArray();
    }

    /// <summary>
    /// Throws on the first index outside [0, count - 1], naming the argument in the exception.
    /// </summary>
    private static void ValidateIndices(IEnumerable<int> indices, int count, string name)
    {
        foreach (var value in indices)
        {
            if (value < 0 || value >= count)
            {
                throw new ArgumentOutOfRangeException(name, $"Index {value} is outside [0, {count - 1}].");
            }
        }
    }

    /// <summary>
    /// Rejects any edge whose start or end lies outside [0, vertexCount - 1].
    /// </summary>
    private static void ValidateEdges(IEnumerable<(int Start, int End)> edges, int vertexCount)
    {
        foreach (var (start, end) in edges)
        {
            if (start < 0 || start >= vertexCount || end < 0 || end >= vertexCount)
            {
                throw new ArgumentException("At least one edge endpoint is outside the vertex list.");
            }
        }
    }
}
