/*
 * Holds one edge parallel to a fixed direction by requiring the edge's chord to have no component
 * along either of two normals to that direction. The derivatives are taken with respect to
 * free-vertex coordinates.
 */
using DALBENEX_Alg_Geometry;

namespace NorraVan;

/// <summary>
/// Keeps an edge direction aligned with a chosen vector.
/// </summary>
public sealed record MemberDirectionConstraint(
    int EdgeId,
    Vector3d Direction,
    ConstraintStrength Strength = ConstraintStrength.Soft,
    double Weight = 1.0,
    WeightMode WeightMode = WeightMode.Relative) : IDesignConstraint
{
    /// <inheritdoc />
    public string Name => "Member direction";

    /// <inheritdoc />
    public DesignStage Stages => DesignStage.Transformation;

    /// <inheritdoc />
    public DesignQuantity Quantity => DesignQuantity.Length;

    /// <inheritdoc />
    public DesignConstraintLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        (int start, int end) = context.Edges[context.EdgeIndex(EdgeId)];
        Vector3d chord = context.Vertices[end] - context.Vertices[start];
        var (first, second) = DesignTermMath.NormalBasis(Direction);
        double[,] jacobian = new double[2, context.VariableCount(stage)];
        DesignTermMath.AddEdgeVectorRow(jacobian, 0, context, (start, end), first);
        DesignTermMath.AddEdgeVectorRow(jacobian, 1, context, (start, end), second);
        // Both residuals are zero whenever the chord is parallel to Direction in either sense, so
        // a reversed edge also satisfies the constraint. Each residual is linear in the chord, so
        // its row comes straight from AddEdgeVectorRow.
        return DesignTermMath.Equality(new[] { first.Dot(chord), second.Dot(chord) }, jacobian);
    }
}
