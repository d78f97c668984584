/*
 * Builds local linearizations of vertex-position terms for the Transformation stage: one loss that
 * penalizes bending along a vertex chain, and three constraints that pin a vertex to a point, a
 * plane or a line. Solver variables are laid out axis-major, so a vertex's coordinate on one axis
 * sits at column axis * FreeVertexCount + vertex. Only vertices with an index below
 * FreeVertexCount get derivative entries. Target points, origins and planes are mapped through
 * ToSolverPoint before they are compared with current positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALBENEX_Alg_Geometry;

namespace NorraVan;

public sealed record ChainCurvatureLoss(IReadOnlyList<int> VertexIds, double Weight = 1, WeightMode WeightMode = WeightMode.Relative)
    : IDesignLoss
{
    public string Name => "Chain curvature";
    public DesignStage Stages => DesignStage.Transformation;
    public DesignQuantity Quantity => DesignQuantity.LengthSquared;

    public DesignLossLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        // Ids are mapped to context indices before the length check, so the check counts mapped
        // entries.
        int[] ids = VertexIds.Select(id => context.VertexIndex(id)).ToArray();
        if (ids.Length < 3) throw new ArgumentException("Chain curvature requires at least three vertices.", nameof(VertexIds));
        int n = context.VariableCount(stage);
        double[] gradient = new double[n];
        double[,] hessian = new double[n, n];
        double value = 0;

        // Each interior position yields one triple; five ids give the triples (0,1,2), (1,2,3) and
        // (2,3,4).
        for (int i = 1; i < ids.Length - 1; i++)
        {
            int[] vertices = [ids[i - 1], ids[i], ids[i + 1]];
            double[] coefficients = [1, -2, 1];
            // This is the discrete second difference. For x-coordinates 0, 1 and 3 it is 0 - 2 + 3
            // = 1, which adds 0.5 to the value.
            Vector3d discrete = context.Vertices[vertices[0]] - 2 * context.Vertices[vertices[1]] + context.Vertices[vertices[2]];
            value += 0.5 * discrete.Dot(discrete);
            for (int axis = 0; axis < 3; axis++)
            for (int a = 0; a < vertices.Length; a++)
            {
                // Fixed vertices still shape the difference but receive no gradient or Hessian
                // entries.
                if (vertices[a] >= context.FreeVertexCount) continue;
                int va = axis * context.FreeVertexCount + vertices[a];
                gradient[va] += coefficients[a] * discrete[axis];
                for (int b = 0; b < vertices.Length; b++)
                {
                    if (vertices[b] >= context.FreeVertexCount) continue;
                    // The loss is quadratic, so the Hessian is constant and couples only the same
                    // axis. A vertex in the middle of one triple gains (-2)(-2) = 4 on its
                    // diagonal.
                    hessian[va, axis * context.FreeVertexCount + vertices[b]] += coefficients[a] * coefficients[b];
                }
            }
        }

        return new DesignLossLinearization(value, gradient, hessian);
    }
}

public sealed record VertexTargetConstraint(int VertexId, Vector3d Target, ConstraintStrength Strength = ConstraintStrength.Soft, double Weight = 1, WeightMode WeightMode = WeightMode.Relative)
    : IDesignConstraint
{
    public string Name => "Vertex target";
    public DesignStage Stages => DesignStage.Transformation;
    public DesignQuantity Quantity => DesignQuantity.Length;

    public DesignConstraintLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        // The Jacobian column below assumes a free vertex index.
        int vertex = context.VertexIndex(VertexId, requireFree: true);
        Vector3d value = context.Vertices[vertex] - context.ToSolverPoint(Target);
        double[,] jacobian = new double[3, context.VariableCount(stage)];
        // The residual is the offset itself, so each axis row has a single 1 in that vertex's
        // column.
        for (int axis = 0; axis < 3; axis++) jacobian[axis, axis * context.FreeVertexCount + vertex] = 1;
        return DesignTermMath.Equality(value.ToArray(), jacobian);
    }
}

public sealed record VertexOnPlaneConstraint(int VertexId, Plane3d Plane, ConstraintStrength Strength = ConstraintStrength.Soft, double Weight = 1, WeightMode WeightMode = WeightMode.Relative)
    : IDesignConstraint
{
    public string Name => "Vertex on plane";
    public DesignStage Stages => DesignStage.Transformation;
    public DesignQuantity Quantity => DesignQuantity.Length;

    public DesignConstraintLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        int vertex = context.VertexIndex(VertexId, requireFree: true);
        // With a unit normal, the single residual n·(p − o) is the signed offset from the plane
        // measured along the normal.
        Vector3d normal = DesignTermMath.Unit(Plane.Normal, "Plane normal");
        Vector3d delta = context.Vertices[vertex] - context.ToSolverPoint(Plane.Origin);
        return DesignTermMath.Equality(
            [normal.Dot(delta)],
            DesignTermMath.VertexRows(context, vertex, normal));
    }
}

public sealed record VertexOnLineConstraint(int VertexId, Line3d Line, ConstraintStrength Strength = ConstraintStrength.Soft, double Weight = 1, WeightMode WeightMode = WeightMode.Relative)
    : IDesignConstraint
{
    public string Name => "Vertex on line";
    public DesignStage Stages => DesignStage.Transformation;
    public DesignQuantity Quantity => DesignQuantity.Length;

    public DesignConstraintLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        int vertex = context.VertexIndex(VertexId, requireFree: true);
        // The two residuals are the offset's components along the directions from NormalBasis.
        // Motion along the line is unconstrained when those directions are perpendicular to it.
        var (first, second) = DesignTermMath.NormalBasis(Line.Direction);
        Vector3d delta = context.Vertices[vertex] - context.ToSolverPoint(Line.Origin);
        return DesignTermMath.Equality(
            [first.Dot(delta), second.Dot(delta)],
            DesignTermMath.VertexRows(context, vertex, first, second));
    }
}
