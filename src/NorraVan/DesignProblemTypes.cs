/*
 * Holds the geometry, forces and index maps that design losses read, and defines three losses that
 * each return a value and a gradient. What the gradient is taken over depends on the stage:
 * Harmonization has one variable per edge force, and any other stage has three coordinates per
 * free vertex. Each loss gets edge lengths from DesignTermMath.EdgeLengths and adds up per-edge
 * terms. Transformation gradients are built through DesignTermMath.AddEdgeLengthGradient, and
 * every Linearize passes null as the third result field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALBENEX_Alg_Geometry;

namespace NorraVan;

public sealed record DesignConstraintLinearization(
    double[] Values,
    double[,] Jacobian,
    double[] LowerBounds,
    double[] UpperBounds);

public sealed class DesignEvaluationContext
{
    /// <summary>
    /// Indexed by original vertex id and holding the internal index; VertexIndex treats indices
    /// below EquilibriumVertexCount as free.
    /// </summary>
    private readonly int[] _originalToInternal;
    private readonly IReadOnlyDictionary<int, int> _originalEdgeToInternal;

    public DesignEvaluationContext(
        IReadOnlyList<Vector3d> vertices,
        int freeVertexCount,
        IReadOnlyList<Vector3d> fullLoads,
        IReadOnlyList<(int, int)> edges,
        IReadOnlyList<double> forces,
        int[] originalToInternal,
        IReadOnlyDictionary<int, int> originalEdgeToInternal,
        double lengthScale,
        double forceScale,
        bool normalized,
        int? equilibriumVertexCount = null)
    {
        Vertices = vertices;
        FreeVertexCount = freeVertexCount;
        // When no equilibrium count is given, it falls back to FreeVertexCount, so both thresholds
        // agree.
        EquilibriumVertexCount = equilibriumVertexCount ?? freeVertexCount;
        FullLoads = fullLoads;
        Edges = edges;
        Forces = forces;
        _originalToInternal = originalToInternal;
        _originalEdgeToInternal = originalEdgeToInternal;
        LengthScale = lengthScale;
        ForceScale = forceScale;
        Normalized = normalized;
    }

    public IReadOnlyList<Vector3d> Vertices { get; }

    public int FreeVertexCount { get; }

    public int EquilibriumVertexCount { get; }

    public IReadOnlyList<Vector3d> FullLoads { get; }

    public IReadOnlyList<(int Start, int End)> Edges { get; }

    public IReadOnlyList<double> Forces { get; }

    public double LengthScale { get; }

    public double ForceScale { get; }

    public bool Normalized { get; }

    public int VariableCount(DesignStage stage)
    {
        // Example: a harmonization stage with 10 edges gives 10 variables, while 4 free vertices
        // in another stage give 12.
        return stage == DesignStage.Harmonization
            ? Forces.Count
            : 3 * FreeVertexCount;
    }

    public int VertexIndex(int originalId, bool requireFree = false)
    {
        if (originalId < 0 || originalId >= _originalToInternal.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(originalId), $"Vertex {originalId} does not exist.");
        }

        int index = _originalToInternal[originalId];
        // The free check compares against EquilibriumVertexCount, not FreeVertexCount, so the two
        // can disagree when an explicit equilibrium count was passed.
        if (requireFree && index >= EquilibriumVertexCount)
        {
            throw new ArgumentException($"Vertex {originalId} is fixed and cannot be transformed.", nameof(originalId));
        }

        return index;
    }

    public int EdgeIndex(int originalId)
    {
        // Edges absent from the map throw here instead of returning a sentinel, so callers never
        // receive an invalid index.
        if (!_originalEdgeToInternal.TryGetValue(originalId, out int index))
        {
            throw new ArgumentException($"Edge {originalId} does not exist or is inactive.", nameof(originalId));
        }

        return index;
    }

    public Vector3d ToSolverPoint(Vector3d point)
    {
        // Divides by LengthScale only when normalized; with LengthScale 2, the point (4,0,0)
        // becomes (2,0,0), and ToModelPoint maps it back.
        return Normalized ? point.Scale(1.0 / LengthScale) : point;
    }

    public Vector3d ToModelPoint(Vector3d point)
    {
        return Normalized ? point.Scale(LengthScale) : point;
    }

    public double ToSolverForce(double force)
    {
        // Only forces have a model-to-solver conversion here; the scaling mirrors the one used for
        // points.
        return Normalized ? force / ForceScale : force;
    }
}

public readonly record struct Plane3d(Vector3d Origin, Vector3d Normal);

public readonly record struct Line3d(Vector3d Origin, Vector3d Direction);

public sealed record LoadPathLoss(
    double Weight = 1.0,
    WeightMode WeightMode = WeightMode.Relative) : IDesignLoss
{
    public string Name => "Load path";

    public DesignStage Stages => DesignStage.Harmonization | DesignStage.Transformation;

    public DesignQuantity Quantity => DesignQuantity.ForceLength;

    public DesignLossLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        double[] lengths = DesignTermMath.EdgeLengths(context);
        double[] gradient = new double[context.VariableCount(stage)];
        double value = 0.0;

        for (int index = 0; index < context.Edges.Count; index++)
        {
            double force = context.Forces[index];
            // Accumulates the sum of |F|·L; a force of -3 on an edge of length 2 adds 6 whatever
            // the sign.
            value += Math.Abs(force) * lengths[index];

            if (stage == DesignStage.Harmonization)
            {
                // Here the derivative with respect to the force is sign(F)·L, and Math.Sign gives
                // 0 for a zero force.
                gradient[index] = Math.Sign(force) * lengths[index];
            }
            else
            {
                // With forces fixed, only lengths vary, so each edge's length gradient is scaled
                // by |F|.
                DesignTermMath.AddEdgeLengthGradient(gradient, context, index, Math.Abs(force));
            }
        }

        return new DesignLossLinearization(value, gradient, null);
    }
}

public sealed record TotalLengthLoss(
    double Weight = 1.0,
    WeightMode WeightMode = WeightMode.Relative) : IDesignLoss
{
    public string Name => "Total length";

    public DesignStage Stages => DesignStage.Transformation;

    public DesignQuantity Quantity => DesignQuantity.Length;

    public DesignLossLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        double[] lengths = DesignTermMath.EdgeLengths(context);
        double[] gradient = new double[context.VariableCount(stage)];

        for (int index = 0; index < context.Edges.Count; index++)
        {
            // Every edge gets weight 1, so the gradient is the plain sum of length gradients and
            // the value is the sum of lengths.
            DesignTermMath.AddEdgeLengthGradient(gradient, context, index, 1.0);
        }

        return new DesignLossLinearization(lengths.Sum(), gradient, null);
    }
}

public sealed record TensionLengthLoss(
    double Weight = 1.0,
    WeightMode WeightMode = WeightMode.Relative) : IDesignLoss
{
    public string Name => "Tension length";

    public DesignStage Stages => DesignStage.Transformation;

    public DesignQuantity Quantity => DesignQuantity.Length;

    public DesignLossLinearization Linearize(DesignEvaluationContext context, DesignStage stage)
    {
        double[] lengths = DesignTermMath.EdgeLengths(context);
        double[] gradient = new double[context.VariableCount(stage)];
        double value = 0.0;

        for (int index = 0; index < context.Edges.Count; index++)
        {
            // Only strictly positive forces count as tension; zero and negative forces add nothing
            // to the value or the gradient.
            if (context.Forces[index] <= 0.0)
            {
                continue;
            }

            value += lengths[index];
            DesignTermMath.AddEdgeLengthGradient(gradient, context, index, 1.0);
        }

        return new DesignLossLinearization(value, gradient, null);
    }
}
