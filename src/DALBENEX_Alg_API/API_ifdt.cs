/*
 * Holds topology data for the Ifdt solver in an immutable record: supports, a vertex order with
 * its original-to-internal index map, free and equilibrium counts, active edges with their ids,
 * and the matrices C and Cf. An Empty instance stands in for no cached data, and a static factory
 * builds the solver.
 */
#nullable enable
#pragma warning disable
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;


using Rhino;
using Rhino.Geometry;

using QuotientGraph;
using FAF.DataStructure;


namespace DALBENEX_Alg_API
{
    /// <summary>
    /// Cached topology data for the Ifdt solver.
    /// </summary>
    public sealed record Ifdt_TopologyCache(
        BarJointFrame? Problem,
        long TopologyStamp,
        int VertexCount,
        int EdgeCount,
        double Tolerance,
        int[] Supports,
        int[] Order,
        int[] OriginalToInternal,
        int FreeCount,
        int EquilibriumCount,
        int[] ActiveEdgeIds,
        (int u, int v)[] ActiveEdges,
        double[,] C,
        double[,] Cf
    )
    {
        /// <summary>
        /// Stamp, counts and tolerance are set to -1 and NaN, which a real topology does not yield,
        /// while arrays are empty rather than null.
        /// </summary>
        public static Ifdt_TopologyCache Empty { get; } = new Ifdt_TopologyCache(
            Problem: null,
            TopologyStamp: -1,
            VertexCount: -1,
            EdgeCount: -1,
            Tolerance: double.NaN,
            Supports: Array.Empty<int>(),
            Order: Array.Empty<int>(),
            OriginalToInternal: Array.Empty<int>(),
            FreeCount: -1,
            EquilibriumCount: -1,
            ActiveEdgeIds: Array.Empty<int>(),
            ActiveEdges: Array.Empty<(int, int)>(),
            C: new double[0, 0],
            Cf: new double[0, 0]
        );
    }
    public static class API_ifdt
    {
        /// <summary>
        /// Passes its arguments straight to the Ifdt_Solver constructor, and option and process
        /// default to null.
        /// </summary>
        public static Ifdt_Solver CreateSolver(
            Cell<BarJointFrame> cell,
            Ifdt_Solver_Option? option = null,
            Func<BarJointFrame, BarJointFrame>? process = null) => new(cell, option, process);
    }
}
#pragma warning restore
#nullable disable
