/*
 * Moves the free vertices one transformation step so that the merit, equilibrium plus the
 * transformation-stage design terms, goes down. A linear system is built once from the current
 * state, then solved with increasing damping; each solution goes through a backtracking line
 * search that writes trial positions straight into the shared state. The first damping level whose
 * line search lowers the merit is kept; otherwise the original free vertices are put back. Counts
 * of linear solves and backtracks are returned together with the residual at the final positions.
 */
using DALBENEX_Alg_Geometry;
using DALBENEX_Alg_Math;
using NorraVan;
using DALBENEX_Alg_Constraints;

namespace VelvoTor;

/// <summary>Solves the force-diagram transformation stage.</summary>
internal static class TransformationSolver
{
    /// <summary>
    /// Damping levels tried in turn, multiplying gamma: 1, 10, then 100 times.
    /// </summary>
    private static readonly double[] DampingMultipliers = [1.0, 10.0, 100.0];
    private const double Backtrack = 0.5;
    /// <summary>
    /// 0.0625, so trial alphas run 1, 0.5, 0.25, 0.125, 0.0625; after the fifth failure alpha
    /// reaches 0.03125 and the search stops with five backtracks.
    /// </summary>
    private const double MinStep = 0.5 * 0.5 * 0.5 * 0.5;
    private const int MaxBacktrack = 5;

    public static TransformationStats Solve(
        SolverState state,
        TransformationMode mode,
        double gamma,
        double residualBefore,
        double stepScale)
    {
        var originalFree = state.Vertices.Take(state.FreeCount).ToArray();
        var best = originalFree.ToArray();
        var meritBest = DesignTermEvaluator.Merit(state, DesignStage.Transformation);
        var stats = new TransformationStats(residualBefore, 0, 0);
        // The linearization comes from the starting state only and is reused for every damping
        // level.
        var (v, b, h, e) = PrepareLinearization(state, mode);

        foreach (var multiplier in DampingMultipliers)
        {
            var delta = DenseLinearAlgebra.SolveEqualityKkt(v, b, h, e, gamma * multiplier);
            var (ok, meritNew, bt) = TransformLineSearch(state, originalFree, delta, meritBest, stepScale);
            stats = stats with { LinearSolves = stats.LinearSolves + 1, Backtracks = stats.Backtracks + bt };
            if (ok && meritNew < meritBest)
            {
                meritBest = meritNew;
                best = state.Vertices.Take(state.FreeCount).ToArray();
                break;
            }
            // Puts back the starting free vertices so the next damping level tries from the same
            // point.
            RestoreFreeVertices(state, originalFree);
        }

        // After a success this writes back the improved positions; when no level succeeded it
        // writes back the starting ones.
        RestoreFreeVertices(state, best);
        return stats with { Residual = GeometryKernels.ResidualNorm(state) };
    }

    private static (double[,] LhsV, double[] BVector, double[,] HardA, double[] HardBDelta) PrepareLinearization(
        SolverState state,
        TransformationMode mode)
    {
        var free = state.Vertices.Take(state.FreeCount).ToArray();
        // FullNewton uses the full Jacobian with respect to the vertices; the other modes build an
        // axis-wise block matrix.
        var equilibriumMatrix = mode == TransformationMode.FullNewton
            ? GeometryKernels.JacV(state)
            : BlockMatrix(state, mode, free);
        var residual = GeometryKernels.Residual(state);
        var assembly = DesignTermEvaluator.Assemble(state, DesignStage.Transformation);

        // With no transformation terms and a square system, the step solves J·δ = −r directly.
        if (!state.HasTransformationTerms && state.EquilibriumCount == state.FreeCount)
        {
            return (equilibriumMatrix, residual.Select(value => -value).ToArray(), assembly.HardA, assembly.HardBDelta);
        }

        // Otherwise Gauss-Newton normal equations are formed: JᵀJ plus the design Hessian on the
        // left, −Jᵀr minus the design gradient on the right.
        var lhs = DenseLinearAlgebra.MultiplyTranspose(equilibriumMatrix, equilibriumMatrix);
        AddInPlace(lhs, assembly.Hessian);
        var rhs = DenseLinearAlgebra.MultiplyTransposeVector(equilibriumMatrix, residual);
        for (var index = 0; index < rhs.Length; index++)
        {
            rhs[index] = -rhs[index] - assembly.Gradient[index];
        }

        return (lhs, rhs, assembly.HardA, assembly.HardBDelta);
    }

    /// <summary>
    /// Builds a block-diagonal matrix of 3·EquilibriumCount rows by 3·FreeCount columns, one block
    /// per axis; with 2 equilibrium and 2 free vertices the y block fills rows 2–3 and columns 2–3
    /// of a 6×6 matrix.
    /// </summary>
    private static double[,] BlockMatrix(SolverState state, TransformationMode mode, IReadOnlyList<Vector3d> verticesFree)
    {
        var (vx, vy, vz, ell) = GeometryKernels.EdgeComponentVectors(
            state.C, verticesFree, state.Cf, state.FixedVertices, 1e-12);
        var vectors = new[] { vx, vy, vz };
        for (var axis = 0; axis < 3; axis++)
        {
            for (var edge = 0; edge < ell.Length; edge++)
            {
                // Each edge's axis components are multiplied by its ell value before being used in
                // the (1 − v²) factor.
                vectors[axis][edge] *= ell[edge];
            }
        }

        var blocks = new double[3 * state.EquilibriumCount, 3 * state.FreeCount];
        for (var axis = 0; axis < 3; axis++)
        {
            var scaledForces = new double[state.Forces.Length];
            for (var edge = 0; edge < scaledForces.Length; edge++)
            {
                var value = state.Forces[edge] * ell[edge];
                // Kq keeps force times ell unchanged. The other block mode also
                // multiplies by (1 − v²) for the current axis component.
                scaledForces[edge] = mode == TransformationMode.Kq
                    ? value
                    : value * (1.0 - vectors[axis][edge] * vectors[axis][edge]);
            }

            var block = GeometryKernels.AxisMatrix(state.C, scaledForces);
            for (var row = 0; row < state.EquilibriumCount; row++)
            {
                for (var column = 0; column < state.FreeCount; column++)
                {
                    blocks[axis * state.EquilibriumCount + row, axis * state.FreeCount + column] = block[row, column];
                }
            }
        }

        return blocks;
    }

    private static (bool Success, double Merit, int BackTrackSteps) TransformLineSearch(
        SolverState state,
        IReadOnlyList<Vector3d> vertices0,
        IReadOnlyList<double> delta,
        double meritBefore,
        double stepScale)
    {
        // The flat step is unpacked into one vector per free vertex and scaled by stepScale.
        var step = ArrayMath.UnpackFreeVertices(delta, state.FreeCount)
            .Select(vector => vector.Scale(stepScale)).ToArray();
        var alpha = 1.0;
        var count = 0;
        for (var iteration = 0; iteration <= MaxBacktrack; iteration++)
        {
            for (var index = 0; index < state.FreeCount; index++)
            {
                // Every trial starts from vertices0, so backtracks scale the whole step instead of
                // adding up.
                state.Vertices[index] = vertices0[index] + alpha * step[index];
            }

            var merit = DesignTermEvaluator.Merit(state, DesignStage.Transformation);
            // A NaN or infinite merit counts as a failed trial, the same as no decrease.
            if (double.IsFinite(merit) && merit < meritBefore)
            {
                return (true, merit, count);
            }

            count++;
            alpha *= Backtrack;
            if (alpha < MinStep)
            {
                break;
            }
        }

        // On failure the starting vertices are written back, and the merit returned is the
        // unchanged starting value.
        RestoreFreeVertices(state, vertices0);
        return (false, meritBefore, count);
    }

    private static void AddInPlace(double[,] target, double[,] source)
    {
        for (var row = 0; row < target.GetLength(0); row++)
        {
            for (var column = 0; column < target.GetLength(1); column++)
            {
                target[row, column] += source[row, column];
            }
        }
    }

    private static void RestoreFreeVertices(SolverState state, IReadOnlyList<Vector3d> vertices)
    {
        for (var index = 0; index < state.FreeCount; index++)
        {
            state.Vertices[index] = vertices[index];
        }
    }
}

/// <summary>Transformation DALBENEX iteration statistics.</summary>
internal sealed record TransformationStats(double Residual, int LinearSolves, int Backtracks);
