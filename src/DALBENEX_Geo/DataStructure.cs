/*
 * Immutable records holding the solver's tuning settings and a cached topology of a bar-joint
 * frame: vertex-to-vertex and vertex-to-edge adjacency lists and a three-dimensional integer edge
 * table.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using QuotientGraph;
using FAF.DataStructure;
using KangarooSolver;
namespace DALBENEX_Geo
{
    /// <summary>
    /// Record equality compares ExtraGoals by reference, because it is a sequence and not a value.
    /// </summary>
    public sealed record Geo_Solver_Option(
        int MaxIter_Main =1,
        int MaxIter_Harmonize=10,
        int MaxIter_InitHarmonize = 10,
        int MaxIter_Kangaroo = 1,
        int StepSize  = 1,
        double Activate_Tol = default,
        int Window_Main  = 10,
        int Window_Harmonize  = 2,
        double Ratio = 0.01,
        double StopTol_Harmonize = 0.00001,
        double StopTol_Main = 0,
        IEnumerable<IGoal> ExtraGoals = null,
        FormDiagramUpdateMethod UpdateMethod = FormDiagramUpdateMethod.Ising
        )
    {
        /// <summary>
        /// Repeats the constructor defaults explicitly: ExtraGoals stays null and Activate_Tol is
        /// zero.
        /// </summary>
        public static Geo_Solver_Option Default=>new Geo_Solver_Option(1,10,10,1,1,0,10,2,0.01,0.00001,0,default,FormDiagramUpdateMethod.Ising);
    }

    public sealed record Geo_TopologyCache(
       FAF.DataStructure.BarJointFrame Problem,
        long TopologyStamp,
        int VertexCount,
        int EdgeCount,
        double Tolerance,
        List<List<int>> V_Adj_V,
        List<List<int>> V_Adj_E,
        int[,,] E_Adj_Ij)
    {
        /// <summary>
        /// Each access returns a new instance with no Problem, stamp and counts of -1, NaN
        /// tolerance and empty collections.
        /// </summary>
        public static Geo_TopologyCache Empty => new Geo_TopologyCache(null, -1, -1, -1, double.NaN, new List<List<int>>(), new List<List<int>>(), new int[0, 0, 0]);
    }
}
