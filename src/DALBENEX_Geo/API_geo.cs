/*
 * Static entry point that builds a Geo_Solver from a quotient-graph cell, solver options and an
 * optional frame transform.
 */
using System;

namespace DALBENEX_Geo
{
    public static class API_geo
    {
        #region main api

        /// <summary>
        /// Passes process through unchanged, so leaving it null is allowed here.
        /// </summary>
        public static Geo_Solver CreateSolver(QuotientGraph.Cell<FAF.DataStructure.BarJointFrame> cell, Geo_Solver_Option option, Func<FAF.DataStructure.BarJointFrame, FAF.DataStructure.BarJointFrame> process=null)
        {
            return new Geo_Solver(cell,option,process);
        }

        #endregion

    }
}
