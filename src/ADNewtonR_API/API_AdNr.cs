/*
 * Holds counts and flags describing a frame's topology and builds a Newton solver by passing a
 * cell, optional options and an optional frame-mapping function to its constructor.
 */
using FAF.DataStructure;
using QuotientGraph;

namespace ADNewtonR_API
{
    public sealed record BJF_NewtonTopologyCache(
        BarJointFrame? Problem,
        long TopologyStamp,
        int VertexCount,
        int EdgeCount,
        int EdgeForceCount,
        int FreeCount,
        string SupportSignature,
        bool AllowForceChange)
    {
        /// <summary>
        /// Marks the unset state with -1 for the stamp and every count; each access builds a new
        /// instance, yet record equality makes them compare equal.
        /// </summary>
        public static BJF_NewtonTopologyCache Empty
            => new(
                Problem: null,
                TopologyStamp: -1,
                VertexCount: -1,
                EdgeCount: -1,
                EdgeForceCount: -1,
                FreeCount: -1,
                SupportSignature: string.Empty,
                AllowForceChange: false);
    }

    public static class API_AdNr
    {
        /// <summary>
        /// Passes option and process through as given, null included.
        /// </summary>
        public static BJF_NewtonSolver CreateSolver(Cell<BarJointFrame> cell, NewtonSolverOptions? option = null, Func<BarJointFrame, BarJointFrame>? process = null)
        {
            return new BJF_NewtonSolver(cell, option, process);
        }
    }
}
