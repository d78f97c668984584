/*
 * Defines four design constraints that each turn the current solver state into a linearization
 * made of residual values, a Jacobian over the stage's variables, and bounds. The two geometric
 * constraints act in the transformation stage on vertex positions: one pulls a vertex onto a
 * curve, the other pulls a set of vertices onto their best-fit plane. The two force constraints
 * act in the harmonization stage on a single edge force, fixing it to a target or keeping it
 * within a range. Model-unit inputs are converted through the context before they become bounds.
 */
using DALBENEX_Alg_Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorraVan
{
    public sealed record VertexOnCurveConstraint(
        int VertexId,
        ICurveProjection3d Curve,
        ConstraintStrength Strength = ConstraintStrength.Soft,
        double Weight = 1.0,
        WeightMode WeightMode = WeightMode.Relative)
        : IDesignConstraint
    {
        public string Name => "Vertex on curve";
        public DesignStage Stages => DesignStage.Transformation;
        public DesignQuantity Quantity => DesignQuantity.Length;

        public DesignConstraintLinearization Linearize(
            DesignEvaluationContext context,
            DesignStage stage)
        {
            // Fixed vertices are accepted here too (requireFree: false), not only free ones.
            int vertex = context.VertexIndex(VertexId, requireFree: false);
            // The projection runs in model coordinates, so the closest point is converted back to
            // solver coordinates below to keep the difference in solver space.
            if (!Curve.TryClosestPoint(context.ToModelPoint(context.Vertices[vertex]), out Vector3d closest, out Vector3d tangent))
            {
                throw new InvalidOperationException($"Curve projection failed for vertex {VertexId}.");
            }

            (Vector3d first, Vector3d second) = DesignTermMath.NormalBasis(tangent);
            // Only the two components normal to the tangent become residuals, so the vertex may
            // still slide along the curve without cost.
            Vector3d difference = context.Vertices[vertex] - context.ToSolverPoint(closest);
            return DesignTermMath.Equality(
                [first.Dot(difference), second.Dot(difference)],
                DesignTermMath.VertexRows(context, vertex, [first, second]));
        }
    }

    public sealed record CoplanarPointsConstraint(
        IReadOnlyList<int> VertexIds,
        ConstraintStrength Strength = ConstraintStrength.Soft,
        double Weight = 1.0,
        WeightMode WeightMode = WeightMode.Relative)
        : IDesignConstraint
    {
        public string Name => "Coplanar points";
        public DesignStage Stages => DesignStage.Transformation;
        public DesignQuantity Quantity => DesignQuantity.Length;

        public DesignConstraintLinearization Linearize(
            DesignEvaluationContext context,
            DesignStage stage)
        {
            if (Strength == ConstraintStrength.Hard)
            {
                throw new NotSupportedException("Coplanar points currently supports soft constraints only.");
            }

            // Repeated ids are dropped before counting, so ids {4, 4, 7} leave two vertices and
            // throw below.
            int[] indices = VertexIds
                .Distinct()
                .Select(id => context.VertexIndex(id, requireFree: false))
                .ToArray();
            if (indices.Length < 3) throw new ArgumentException("Coplanar points requires at least three distinct vertices.", nameof(VertexIds));

            // The centroid is the plain average of the current solver positions.
            Vector3d centroid = indices.Aggregate(Vector3d.Zero, (sum, index) => sum + context.Vertices[index]).Scale(1.0 / indices.Length);
            // The normal is held fixed for this linearization, and each vertex gets one row
            // holding its signed distance from the plane through the centroid.
            Vector3d normal = DesignTermMath.BestFitPlaneNormal(indices.Select(index => context.Vertices[index]), centroid);
            double[] values = new double[indices.Length];
            double[,] jacobian = new double[indices.Length, context.VariableCount(stage)];
            for (int row = 0; row < indices.Length; row++)
            {
                int vertex = indices[row];
                values[row] = normal.Dot(context.Vertices[vertex] - centroid);
                // Vertices at or beyond FreeVertexCount still add a residual but get no Jacobian
                // entries, since they have no variables.
                if (vertex >= context.FreeVertexCount) continue;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Columns are laid out axis-major: every free vertex's x, then every y, then
                    // every z. With 10 free vertices, vertex 3's y column is 1 * 10 + 3 = 13. The
                    // derivative ignores how the centroid and normal move.
                    jacobian[row, axis * context.FreeVertexCount + vertex] = normal[axis];
                }
            }

            return DesignTermMath.Equality(values, jacobian);
        }
    }

    public sealed record MemberForceTargetConstraint(
        int EdgeId,
        double Target,
        ConstraintStrength Strength = ConstraintStrength.Soft,
        double Weight = 1.0,
        WeightMode WeightMode = WeightMode.Relative)
        : IDesignConstraint
    {
        public string Name => "Member force target";
        public DesignStage Stages => DesignStage.Harmonization;
        public DesignQuantity Quantity => DesignQuantity.Force;

        public DesignConstraintLinearization Linearize(
            DesignEvaluationContext context,
            DesignStage stage)
        {
            int edge = context.EdgeIndex(EdgeId);
            double[,] jacobian = new double[1, context.VariableCount(stage)];
            // In this stage each edge's force is a variable at the edge's index, so the row has a
            // single 1 there.
            jacobian[0, edge] = 1.0;
            double solverTarget = context.ToSolverForce(Target);
            // A zero force counts as tension here, so a hard negative target on an edge at zero
            // force also throws. A zero target fits either sign.
            if (Strength == ConstraintStrength.Hard && solverTarget != 0.0
                && Math.Sign(solverTarget) != (context.Forces[edge] < 0.0 ? -1 : 1))
            {
                throw new InvalidOperationException($"Hard force target on edge {EdgeId} conflicts with its fixed tension/compression sign.");
            }

            // Equal lower and upper bounds make this an equality on the edge force.
            return new DesignConstraintLinearization(
                Values: [context.Forces[edge]],
                Jacobian: jacobian,
                LowerBounds: [solverTarget],
                UpperBounds: [solverTarget]);
        }
    }

    public sealed record MemberForceRangeConstraint(
        int EdgeId,
        double Minimum,
        double Maximum,
        ConstraintStrength Strength = ConstraintStrength.Hard,
        double Weight = 1.0,
        WeightMode WeightMode = WeightMode.Relative)
        : IDesignConstraint
    {
        public string Name => "Member force range";
        public DesignStage Stages => DesignStage.Harmonization;
        public DesignQuantity Quantity => DesignQuantity.Force;

        public DesignConstraintLinearization Linearize(
            DesignEvaluationContext context,
            DesignStage stage)
        {
            // The check runs on the raw model values, before conversion.
            if (Minimum > Maximum) throw new ArgumentException("Member force range minimum must not exceed maximum.");
            int edge = context.EdgeIndex(EdgeId);
            double[,] jacobian = new double[1, context.VariableCount(stage)];
            jacobian[0, edge] = 1.0;
            // The same single-entry row as the target constraint, with the two limits converted
            // separately into solver units.
            return new DesignConstraintLinearization(
                Values: [context.Forces[edge]],
                Jacobian: jacobian,
                LowerBounds: [context.ToSolverForce(Minimum)],
                UpperBounds: [context.ToSolverForce(Maximum)]);
        }
    }
}
