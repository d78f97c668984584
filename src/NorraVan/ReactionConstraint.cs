/*
 * Constrains the reaction at a support vertex using only the edge forces as variables, so every
 * row has one column per entry of context.Forces. It checks the vertex and targets, then computes
 * the reaction and its force Jacobian. It then stacks up to three equality rows: two perpendicular
 * components when a direction is given, followed by one magnitude row when a magnitude is given.
 */
using System;
using System.Collections.Generic;
using DALBENEX_Alg_Geometry;

namespace NorraVan;

/// <summary>
/// Controls reaction direction and/or magnitude solely through solver force assignments.
/// </summary>
public sealed record ReactionConstraint(
    int VertexId,
    Vector3d? TargetDirection = null,
    double? TargetMagnitude = null,
    ConstraintStrength Strength = ConstraintStrength.Soft,
    double Weight = 1.0,
    WeightMode WeightMode = WeightMode.Relative) : IDesignConstraint
{
    /// <inheritdoc />
    public string Name => "Reaction constraint";

    /// <inheritdoc />
    public DesignStage Stages => DesignStage.Harmonization;

    /// <inheritdoc />
    public DesignQuantity Quantity => DesignQuantity.Force;

    /// <inheritdoc />
    public DesignConstraintLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        int vertex = context.VertexIndex(VertexId, requireFree: false);
        // Supports are the vertices at or above FreeVertexCount.
        if (vertex < context.FreeVertexCount)
            throw new ArgumentException($"Vertex {VertexId} is not a support.", nameof(VertexId));
        if (TargetDirection is null && TargetMagnitude is null)
            throw new ArgumentException("Reaction constraint requires a direction or magnitude target.");
        if (TargetMagnitude is < 0.0)
            throw new ArgumentOutOfRangeException(nameof(TargetMagnitude), "Reaction magnitude must be non-negative.");

        var (reaction, reactionJacobian) = DesignTermMath.Reaction(context, vertex);
        var values = new List<double>();
        var lower = new List<double>();
        var upper = new List<double>();
        var rows = new List<double[]>();

        // Adds the reaction's component along normal, held at zero, with its force derivative
        // formed by projecting the Jacobian column by column.
        void addResidual(Vector3d normal)
        {
            var row = new double[context.Forces.Count];
            for (int force = 0; force < context.Forces.Count; force++)
                row[force] = normal.X * reactionJacobian[0, force] + normal.Y * reactionJacobian[1, force] + normal.Z * reactionJacobian[2, force];
            values.Add(normal.Dot(reaction));
            lower.Add(0.0);
            upper.Add(0.0);
            rows.Add(row);
        }

        // Zeroing both components perpendicular to the target leaves the reaction parallel to it,
        // in either sense.
        if (TargetDirection is Vector3d targetDirection)
        {
            var (first, second) = DesignTermMath.NormalBasis(targetDirection);
            addResidual(first);
            addResidual(second);
        }

        if (TargetMagnitude is double targetMagnitude)
        {
            double actual = reaction.Norm();
            // The magnitude's derivative is the unit reaction times the Jacobian. A zero reaction
            // has no direction, so the target direction stands in; without a target direction,
            // linearization throws.
            Vector3d actualDirection = actual > 1.0e-12
                ? reaction.Scale(1.0 / actual)
                : TargetDirection is Vector3d fixedTarget
                    ? DesignTermMath.Unit(fixedTarget, "Reaction direction")
                    : throw new InvalidOperationException($"Reaction at vertex {VertexId} has zero magnitude and cannot be linearized.");
            var magnitudeRow = new double[context.Forces.Count];
            for (int force = 0; force < context.Forces.Count; force++)
            {
                magnitudeRow[force] = actualDirection.X * reactionJacobian[0, force]
                    + actualDirection.Y * reactionJacobian[1, force]
                    + actualDirection.Z * reactionJacobian[2, force];
            }
            values.Add(actual);
            // The target passes through ToSolverForce and becomes both bounds, which makes the row
            // an equality.
            double limit = context.ToSolverForce(targetMagnitude);
            lower.Add(limit);
            upper.Add(limit);
            rows.Add(magnitudeRow);
        }

        // With both targets set there are three rows; with magnitude only there is one.
        var jacobian = new double[rows.Count, context.Forces.Count];
        for (int row = 0; row < rows.Count; row++)
            for (int force = 0; force < context.Forces.Count; force++)
                jacobian[row, force] = rows[row][force];
        return new DesignConstraintLinearization(values.ToArray(), jacobian, lower.ToArray(), upper.ToArray());
    }
}
