/*
 * Grasshopper-independent helpers used by the solver components to detect model changes, validate
 * solver lists, bind solvers to a cell and summarize residuals. SynchronizeAndCache unbinds
 * attached solvers that are no longer requested and binds each requested one. It then makes sure
 * each solver asked to cache reports a cache. CalculateIterState reduces the resultants of free
 * nodes to a maximum, RMS, sum and reduction ratio. Solvers are compared by reference throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FAF;
using FAF.DataStructure;
using FAF_kernel;
using QuotientGraph;

namespace FormAndForce_GH;

/// <summary>
/// GH-free helpers for modified models and solver lifecycle synchronization.
/// </summary>
internal static class SolverLifecycle
{
    public static bool ModelChanged(
        Model? previousModel,
        Cell<BarJointFrame>? previousCell,
        long previousRevision,
        Model currentModel,
        Cell<BarJointFrame> currentCell)
    {
        // Replacing the model or cell counts as a change, and so does an in-place edit that
        // changes Revision.
        return !ReferenceEquals(previousModel, currentModel)
            || !ReferenceEquals(previousCell, currentCell)
            || previousRevision != currentModel.Revision;
    }

    public static void ValidateSolvers(
        IEnumerable<IProblemSolver<BarJointFrame>> solvers,
        string inputName)
    {
        var index = 0;
        foreach (var solver in solvers)
        {
            if (solver is null)
                throw new ArgumentException(inputName + " contains a null solver at index " + index + ".");
            index++;
        }
    }

    public static void SynchronizeAndCache(
        Cell<BarJointFrame> cell,
        IEnumerable<IProblemSolver<BarJointFrame>> solvers,
        IEnumerable<IProblemSolver<BarJointFrame>> solversToCache)
    {
        var requested = DistinctByReference(solvers);
        var cachedRequests = DistinctByReference(solversToCache);
        // A snapshot is taken so the loop runs over the solvers as they were before any Unbind
        // call.
        var attached = cell.Solvers.ToArray();

        foreach (var solver in attached)
        {
            if (requested.Any(candidate => ReferenceEquals(candidate, solver)))
                continue;
            solver.Unbind(cell);
        }

        // Bind is called on every requested solver, including ones that were already attached.
        foreach (var solver in requested)
            solver.Bind(cell);

        foreach (var solver in cachedRequests)
        {
            // Cache runs only when no cache exists. The second check throws if the solver still
            // reports none afterwards.
            if (!solver.HasCache())
                solver.Cache(cell.CellProblem);
            if (!solver.HasCache())
                throw new InvalidOperationException(
                    solver.GetType().Name + " did not report a valid cache after Cache().");
        }
    }

    public static SolverIterState CalculateIterState(
        BarJointFrame frame,
        int iteration,
        double? initialResidual)
    {
        var nodeCount = frame.V_all.Count;
        // The count is capped at the node count, and only the first freeCount resultants are
        // summed.
        var freeCount = Math.Min(frame.V_free.Count, nodeCount);
        if (freeCount == 0)
            return new SolverIterState(iteration, 0.0, 0.0, 0.0, CalculateReductionRate(0.0, initialResidual));

        var resultants = FrameMechanics.CalculateNodeResultants(frame);
        var max = 0.0;
        var sumOfSquares = 0.0;
        var sum = 0.0;
        for (var i = 0; i < freeCount; i++)
        {
            var length = resultants[i].Length;
            max = Math.Max(max, length);
            sumOfSquares += length * length;
            sum += length;
        }

        // Example: resultant lengths 3 and 4 give max 4, RMS sqrt(25 / 2) ≈ 3.536 and sum 7. With
        // an initial residual of 14 the ratio is 0.5.
        return new SolverIterState(
            iteration,
            max,
            Math.Sqrt(sumOfSquares / freeCount),
            sum,
            CalculateReductionRate(sum, initialResidual));
    }

    /// <summary>
    /// With no initial residual the ratio is 1 for a positive current residual and 0 otherwise. A
    /// zero initial with a positive current gives infinity.
    /// </summary>
    private static double CalculateReductionRate(double currentResidual, double? initialResidual)
    {
        if (!initialResidual.HasValue)
            return currentResidual > 0.0 ? 1.0 : 0.0;
        if (initialResidual.Value > 0.0)
            return currentResidual / initialResidual.Value;
        return currentResidual > 0.0 ? double.PositiveInfinity : 0.0;
    }

    /// <summary>
    /// Keeps the first occurrence of each solver in input order. The reference checks ignore any
    /// Equals override, at O(n²) cost.
    /// </summary>
    private static List<IProblemSolver<BarJointFrame>> DistinctByReference(
        IEnumerable<IProblemSolver<BarJointFrame>> solvers)
    {
        var result = new List<IProblemSolver<BarJointFrame>>();
        foreach (var solver in solvers)
        {
            if (!result.Any(existing => ReferenceEquals(existing, solver)))
                result.Add(solver);
        }
        return result;
    }
}
