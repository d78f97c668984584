/*
 * Turns design losses and constraints into a local quadratic model for one solver stage, forces in
 * harmonization and positions otherwise. AttachScales fixes one multiplier per term in arrays
 * aligned index by index with DesignLosses and DesignConstraints, so it must run before Assemble,
 * Merit or HardViolation. Assemble linearizes each active term, sums weighted losses and soft
 * penalties into a value, gradient and Hessian, turns hard equalities into linear rows and hard
 * inequalities into per-variable bounds, then adds proximal terms. Merit and HardViolation call
 * Assemble to score a state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALBENEX_Alg_Geometry;
using DALBENEX_Alg_Math;
using NorraVan;
using VelvoTor;

namespace DALBENEX_Alg_Constraints;

internal static class DesignTermEvaluator
{
    /// <summary>
    /// Lower limit for the equilibrium energy, and the threshold below which a reference energy
    /// counts as absent, so relative weights never divide by zero.
    /// </summary>
    private const double ScaleFloor = 1e-12;

    /// <summary>
    /// Overwrites both multiplier arrays from the current state, so the multipliers reflect the
    /// state at the time of this call.
    /// </summary>
    public static void AttachScales(SolverState state)
    {
        var context = Context(state);
        // Equilibrium energy is half the squared residual norm; a state already in equilibrium
        // gets 1e-12 instead of zero.
        var equilibrium = Math.Max(0.5 * Math.Pow(GeometryKernels.ResidualNorm(state), 2), ScaleFloor);
        // Each term is measured once, at its first stage, even if it also applies to another; a
        // loss's reference is the absolute value of its loss.
        state.LossMultipliers = state.DesignLosses.Select(term =>
            Multiplier(state, term, Math.Abs(term.Linearize(context, FirstStage(term.Stages)).Value), equilibrium, false)).ToArray();
        state.ConstraintMultipliers = state.DesignConstraints.Select(term =>
        {
            var linearization = term.Linearize(context, FirstStage(term.Stages));
            // Constraints are validated here because ConstraintEnergy indexes both bound arrays by
            // row.
            Validate(linearization, context.VariableCount(FirstStage(term.Stages)), term.Name);
            return Multiplier(state, term, ConstraintEnergy(linearization), equilibrium, true);
        }).ToArray();
    }

    public static DesignAssembly Assemble(SolverState state, DesignStage stage)
    {
        var context = Context(state);
        // Every gradient, Hessian and Jacobian column count must equal this stage variable count.
        var size = context.VariableCount(stage);
        var gradient = new double[size];
        var hessian = new double[size, size];
        var rows = new List<double[]>();
        var rhs = new List<double>();
        var lower = Enumerable.Repeat(double.NegativeInfinity, size).ToArray();
        var upper = Enumerable.Repeat(double.PositiveInfinity, size).ToArray();
        var value = 0.0;
        var violation = 0.0;
        for (var i = 0; i < state.DesignLosses.Length; i++)
        {
            var term = state.DesignLosses[i];
            // A zero or negative weight drops the loss entirely, whatever its multiplier.
            if (term.Weight <= 0.0 || !term.Stages.HasFlag(stage)) continue;
            var lin = term.Linearize(context, stage);
            Validate(lin, size, term.Name);
            var multiplier = state.LossMultipliers[i];
            value += multiplier * lin.Value;
            AddScaled(gradient, lin.Gradient, multiplier);
            if (lin.Hessian != null) AddScaled(hessian, lin.Hessian, multiplier);
        }
        for (var i = 0; i < state.DesignConstraints.Length; i++)
        {
            var term = state.DesignConstraints[i];
            // Hard constraints stay even at zero weight; only soft ones are dropped by weight.
            if (!term.Stages.HasFlag(stage) || term.Strength == ConstraintStrength.Soft && term.Weight <= 0.0) continue;
            var lin = term.Linearize(context, stage);
            Validate(lin, size, term.Name);
            var multiplier = state.ConstraintMultipliers[i];
            for (var row = 0; row < lin.Values.Length; row++)
            {
                var current = lin.Values[row];
                var min = lin.LowerBounds[row];
                var max = lin.UpperBounds[row];
                // Signed distance outside [min, max], zero inside: bounds 0 and 3 give 2 for value
                // 5 and -1 for value -1.
                var residual = current < min ? current - min : current > max ? current - max : 0.0;
                if (term.Strength == ConstraintStrength.Soft)
                {
                    // A soft row inside its bounds adds nothing, not even curvature.
                    if (residual == 0.0) continue;
                    value += 0.5 * multiplier * residual * residual;
                    AddConstraintGradientAndHessian(gradient, hessian, lin.Jacobian, row, residual, multiplier);
                    continue;
                }
                // Hard rows ignore the multiplier; they feed violation, the largest absolute
                // residual over all hard rows.
                violation = Math.Max(violation, Math.Abs(residual));
                // Equal bounds make an equality row J·step = min - current, a correction measured
                // from the current point.
                if (min == max)
                {
                    rows.Add(GetRow(lin.Jacobian, row));
                    rhs.Add(min - current);
                    continue;
                }
                // Other hard rows become bounds on one variable; only harmonization passes the
                // forces, so any other stage throws in AddVariableBound.
                AddVariableBound(term.Name, lin.Jacobian, row, current, min, max, stage == DesignStage.Harmonization ? state.Forces : null, lower, upper);
            }
        }
        // Proximal terms come after all design terms and are not scaled by any multiplier.
        AddProximal(state, stage, ref value, gradient, hessian);
        return new DesignAssembly(value, gradient, hessian, ToMatrix(rows, size), rhs.ToArray(), lower, upper, violation);
    }

    private static void AddProximal(SolverState state, DesignStage stage, ref double value, double[] gradient, double[,] hessian)
    {
        // In harmonization the variables are forces indexed by edge, so each target adds
        // 0.5·ForceRho·delta² on its own diagonal.
        if (stage == DesignStage.Harmonization)
        {
            foreach (var (edge, target) in state.ForceProximalTargets)
            {
                var delta = state.Forces[edge] - target;
                value += 0.5 * state.ForceRho * delta * delta;
                gradient[edge] += state.ForceRho * delta;
                hessian[edge, edge] += state.ForceRho;
            }
            return;
        }
        foreach (var (vertex, target) in state.PositionProximalTargets)
        {
            var delta = state.Vertices[vertex] - target;
            for (var axis = 0; axis < 3; axis++)
            {
                // Position variables run axis by axis: all x, then all y, then all z. With
                // FreeCount 10, vertex 3 on axis 2 sits at index 23.
                var index = axis * state.FreeCount + vertex;
                value += 0.5 * state.PositionRho * delta[axis] * delta[axis];
                gradient[index] += state.PositionRho * delta[axis];
                hessian[index, index] += state.PositionRho;
            }
        }
    }

    public static double Merit(SolverState state, DesignStage stage)
    {
        var design = Assemble(state, stage);
        var residual = GeometryKernels.Residual(state);
        // Half the squared equilibrium residual plus the design value plus 1000 times the squared
        // worst hard violation; each call builds a full assembly.
        return 0.5 * ArrayMath.Dot(residual, residual) + design.Value + 1000.0 * design.HardViolation * design.HardViolation;
    }

    public static double HardViolation(SolverState state)
    {
        var harmonization = 0.0;
        // Only stages holding a hard constraint are assembled; with none the result is 0. The
        // variable keeps the larger of both stages.
        if (state.DesignConstraints.Any(term => term.Strength == ConstraintStrength.Hard && term.Stages.HasFlag(DesignStage.Harmonization)))
            harmonization = Math.Max(harmonization, Assemble(state, DesignStage.Harmonization).HardViolation);
        if (state.DesignConstraints.Any(term => term.Strength == ConstraintStrength.Hard && term.Stages.HasFlag(DesignStage.Transformation)))
            harmonization = Math.Max(harmonization, Assemble(state, DesignStage.Transformation).HardViolation);
        return harmonization;
    }

    private static DesignEvaluationContext Context(SolverState state) => new(
        state.Vertices, state.FreeCount, state.FullLoads, state.Edges, state.Forces,
        state.OriginalToInternal, state.OriginalEdgeToInternal,
        state.LengthScale, state.ForceScale, state.Normalized, state.EquilibriumCount);

    /// <summary>
    /// Terms flagged for neither stage fall to Transformation.
    /// </summary>
    private static DesignStage FirstStage(DesignStage stages) => stages.HasFlag(DesignStage.Harmonization) ? DesignStage.Harmonization : DesignStage.Transformation;

    private static double Multiplier(SolverState state, IDesignTerm term, double reference, double equilibrium, bool squaredResidual)
    {
        // Relative mode makes a term start at Weight times the equilibrium energy. With weight 1,
        // equilibrium 2 and reference 4, the multiplier is 0.5. A term with no reference energy,
        // such as a constraint already met, takes the absolute multiplier below.
        if (term.WeightMode == WeightMode.Relative && reference > ScaleFloor) return term.Weight * equilibrium / reference;
        // Without normalization the absolute multiplier is the raw weight.
        if (!state.Normalized) return term.Weight;
        var scale = term.Quantity switch
        {
            DesignQuantity.Length => state.LengthScale,
            DesignQuantity.Force => state.ForceScale,
            DesignQuantity.LengthSquared => state.LengthScale * state.LengthScale,
            DesignQuantity.ForceLength => state.ForceScale * state.LengthScale,
            _ => 1.0
        };
        // Constraint energy is half a squared residual, so its unit scale is squared; losses keep
        // it linear. For a Length term with LengthScale 2, ForceScale 4 and weight 1, a loss gets
        // 2/16 = 0.125 and a constraint 4/16 = 0.25.
        if (squaredResidual) scale *= scale;
        return term.Weight * scale / (state.ForceScale * state.ForceScale);
    }

    /// <summary>
    /// Half the sum of squared bound violations, using the residual rule of Assemble; a met
    /// constraint gives 0, which sends Multiplier to the absolute weight.
    /// </summary>
    private static double ConstraintEnergy(DesignConstraintLinearization value)
    {
        var result = 0.0;
        for (var i = 0; i < value.Values.Length; i++)
        {
            var v = value.Values[i];
            var residual = v < value.LowerBounds[i] ? v - value.LowerBounds[i] : v > value.UpperBounds[i] ? v - value.UpperBounds[i] : 0.0;
            result += 0.5 * residual * residual;
        }
        return result;
    }

    /// <summary>
    /// Gauss-Newton derivatives of one penalty row: gradient scale·Jᵢ·r and Hessian scale·Jᵢ·Jⱼ,
    /// skipping zero Jacobian entries. Row (0, 2) with residual 1 and scale 1 adds 2 to gradient[1]
    /// and 4 to hessian[1,1].
    /// </summary>
    private static void AddConstraintGradientAndHessian(double[] gradient, double[,] hessian, double[,] jacobian, int row, double residual, double scale)
    {
        for (var i = 0; i < gradient.Length; i++)
        {
            var ji = jacobian[row, i];
            if (ji == 0.0) continue;
            gradient[i] += scale * ji * residual;
            for (var j = 0; j < gradient.Length; j++)
            {
                var jj = jacobian[row, j];
                if (jj != 0.0) hessian[i, j] += scale * ji * jj;
            }
        }
    }

    /// <summary>
    /// Turns the linear model current + c·(x − x₀) ∈ [min, max] into absolute bounds on the one
    /// force x it touches.
    /// </summary>
    private static void AddVariableBound(string name, double[,] jacobian, int row, double current, double minimum, double maximum, IReadOnlyList<double> variables, double[] lower, double[] upper)
    {
        if (variables == null)
            throw new NotSupportedException("Hard inequality '" + name + "' is only supported in the force stage.");
        var variable = -1;
        var coefficient = 0.0;
        for (var i = 0; i < variables.Count; i++)
        {
            // Entries of size at most 1e-14 count as zero; a second nonzero entry throws.
            if (Math.Abs(jacobian[row, i]) <= 1e-14) continue;
            if (variable >= 0) throw new NotSupportedException("Hard inequality '" + name + "' must address one force variable.");
            variable = i;
            coefficient = jacobian[row, i];
        }
        if (variable < 0) throw new InvalidOperationException("Hard inequality '" + name + "' has no active variable.");
        // a and b are the values where the row reaches min and max. Force 5, current 10, c 2,
        // bounds 0 and 14 give [0, 7]; c −2 gives a 10 and b 3, and Min and Max restore [3, 10].
        var a = variables[variable] + (minimum - current) / coefficient;
        var b = variables[variable] + (maximum - current) / coefficient;
        // Bounds from several rows on one variable are intersected; an infinite min or max leaves
        // that side open.
        lower[variable] = Math.Max(lower[variable], Math.Min(a, b));
        upper[variable] = Math.Min(upper[variable], Math.Max(a, b));
        if (lower[variable] > upper[variable]) throw new InvalidOperationException("Hard inequality '" + name + "' has empty bounds.");
    }

    private static double[] GetRow(double[,] matrix, int row)
    {
        var result = new double[matrix.GetLength(1)];
        for (var i = 0; i < result.Length; i++) result[i] = matrix[row, i];
        return result;
    }

    /// <summary>
    /// With no equality rows the result is a 0 by columns matrix.
    /// </summary>
    private static double[,] ToMatrix(IReadOnlyList<double[]> rows, int columns)
    {
        var result = new double[rows.Count, columns];
        for (var i = 0; i < rows.Count; i++)
            for (var j = 0; j < columns; j++) result[i, j] = rows[i][j];
        return result;
    }

    /// <summary>
    /// Loops over the target length, so source must be at least as long; Validate checks equal
    /// lengths before this is called.
    /// </summary>
    private static void AddScaled(double[] target, IReadOnlyList<double> source, double scale)
    {
        for (var i = 0; i < target.Length; i++) target[i] += scale * source[i];
    }

    private static void AddScaled(double[,] target, double[,] source, double scale)
    {
        for (var r = 0; r < target.GetLength(0); r++)
            for (var c = 0; c < target.GetLength(1); c++) target[r, c] += scale * source[r, c];
    }

    /// <summary>
    /// The Hessian is optional; when present it must be size by size and finite.
    /// </summary>
    private static void Validate(DesignLossLinearization value, int size, string name)
    {
        if (!double.IsFinite(value.Value) || value.Gradient.Length != size || value.Gradient.Any(v => !double.IsFinite(v))
            || value.Hessian != null && (value.Hessian.GetLength(0) != size || value.Hessian.GetLength(1) != size || !AllFinite(value.Hessian)))
            throw new InvalidOperationException("Loss '" + name + "' returned an invalid linearization.");
    }

    private static void Validate(DesignConstraintLinearization value, int size, string name)
    {
        var r = value.Values.Length;
        // Bounds may be infinite but must not cross; equal bounds are allowed and mark an
        // equality. A constraint with no rows passes.
        if (value.Jacobian.GetLength(0) != r || value.Jacobian.GetLength(1) != size || value.LowerBounds.Length != r || value.UpperBounds.Length != r
            || value.Values.Any(v => !double.IsFinite(v)) || !AllFinite(value.Jacobian)
            || value.LowerBounds.Zip(value.UpperBounds).Any(pair => pair.First > pair.Second))
            throw new InvalidOperationException("Constraint '" + name + "' returned an invalid linearization.");
    }

    private static bool AllFinite(double[,] matrix)
    {
        // NaN and both infinities count as not finite.
        foreach (var value in matrix) if (!double.IsFinite(value)) return false;
        return true;
    }
}
