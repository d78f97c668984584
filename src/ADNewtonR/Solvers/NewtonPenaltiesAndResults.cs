/*
 * Holds the records a Newton solve reports (per-edge state, per-step and whole-run results) and
 * the penalty options that steer the solve. NewtonPenaltyOptions carries a weight and an optional
 * target dictionary for each penalty kind. CaptureMissingTargets turns options into a solve-ready
 * copy: every weighted penalty that has no targets gets a snapshot of the structure's current
 * state. With captured targets, such a penalty pulls toward the geometry, forces or support
 * reactions present when capture ran.
 */
using Rhino.Geometry;

namespace ADNewtonR.Solvers;

/// <summary>
/// Snapshot of one edge after a solve: endpoint indices and points, length, unit direction and
/// force values. All members are init-only, so the snapshot cannot change after construction.
/// </summary>
public sealed class EdgeState
{
    public int EdgeId { get; init; }
    public int FromNode { get; init; }
    public int ToNode { get; init; }
    public Point3d From { get; init; }
    public Point3d To { get; init; }
    public double Length { get; init; }
    public Vector3d DirectionFromTo { get; init; }
    public double InternalForce { get; init; }
    public Vector3d ForceAtFrom { get; init; }
    public Vector3d ForceAtTo { get; init; }
}

public sealed class NewtonIterationResult
{
    public int RequestedIterations { get; init; }
    /// <summary>
    /// Derived from Steps, so it counts only the step records actually added, which can be fewer
    /// than RequestedIterations.
    /// </summary>
    public int CompletedIterations => Steps.Count;
    public double Gamma { get; init; }
    public double RequestedGamma { get; init; }
    public bool DynamicDamping { get; init; }
    public bool Normalized { get; init; }
    public bool PenaltiesEnabled { get; init; }
    public double Tolerance { get; init; }
    public bool ForceVariablesActive { get; init; }
    /// <summary>
    /// Both residual reports default to a new instance, so readers never get null here unless a
    /// caller sets it.
    /// </summary>
    public ResidualReport ResidualBefore { get; init; } = new();
    public ResidualReport ResidualAfter { get; init; } = new();
    public bool Converged { get; init; }
    public List<NewtonStepResult> Steps { get; init; } = [];
}

public sealed class NewtonPenaltyOptions
{
    /// <summary>
    /// Shared instance with every weight zero, so HasAnyPenalty is false. Init-only members keep it
    /// from being altered.
    /// </summary>
    public static NewtonPenaltyOptions None { get; } = new();

    public double NodeConstraintWeight { get; init; }

    public double NodePlaneWeight { get; init; }

    public double EdgeLengthWeight { get; init; }

    /// <summary>
    /// Weight for deviation from the fixed edge-direction target.
    /// </summary>
    public double EdgeDirectionWeight { get; init; }

    /// <summary>
    /// Weight for deviation from explicit edge-force targets.
    /// </summary>
    public double ForceWeight { get; init; }

    /// <summary>
    /// Weight for deviation away from fixed support-reaction directions (unit vectors at supports).
    /// </summary>
    public double SupportReactionDirectionWeight { get; init; }

    /// <summary>
    /// Weight for deviation away from fixed support-reaction magnitudes (at supports).
    /// </summary>
    public double SupportReactionMagnitudeWeight { get; init; }

    /// <summary>
    /// Target node positions keyed by node index.
    /// </summary>
    public IReadOnlyDictionary<int, Point3d>? NodePositionTargets { get; init; }

    /// <summary>
    /// Never filled by CaptureMissingTargets, which copies it through unchanged, so plane penalties
    /// need targets supplied by the caller.
    /// </summary>
    public IReadOnlyDictionary<int, Plane>? NodePlaneTargets { get; init; }

    /// <summary>
    /// Target lengths keyed by edge id.
    /// </summary>
    public IReadOnlyDictionary<int, double>? EdgeLengthTargets { get; init; }

    /// <summary>
    /// Target edge directions keyed by edge id.
    /// </summary>
    public IReadOnlyDictionary<int, Vector3d>? EdgeDirectionTargets { get; init; }

    /// <summary>
    /// Target edge forces keyed by edge id.
    /// </summary>
    public IReadOnlyDictionary<int, double>? ForceTargets { get; init; }

    /// <summary>
    /// Target support-reaction directions (unit vectors) keyed by node id.
    /// </summary>
    public IReadOnlyDictionary<int, Vector3d>? SupportReactionDirectionTargets { get; init; }

    /// <summary>
    /// Target support-reaction magnitudes keyed by node id.
    /// </summary>
    public IReadOnlyDictionary<int, double>? SupportReactionMagnitudeTargets { get; init; }

    /// <summary>
    /// Looks only at weights, not at targets, so a positive weight with null targets still counts.
    /// Zero or negative weights count as switched off.
    /// </summary>
    public bool HasAnyPenalty =>
        NodeConstraintWeight > 0.0 ||
        NodePlaneWeight > 0.0 ||
        EdgeLengthWeight > 0.0 ||
        EdgeDirectionWeight > 0.0 ||
        ForceWeight > 0.0 ||
        SupportReactionDirectionWeight > 0.0 ||
        SupportReactionMagnitudeWeight > 0.0;

    /// <summary>
    /// Returns a new options object and leaves this one untouched. For each positive weight whose
    /// target dictionary is null, the matching capture method snapshots the current state. Targets
    /// the caller supplied, even empty ones, are kept as given. Kinds with zero weight keep
    /// whatever targets were passed, null included.
    /// </summary>
    internal NewtonPenaltyOptions CaptureMissingTargets(NewtonStructure data)
    {
        var captureSupportReactionDirectionTargets = SupportReactionDirectionWeight > 0.0 &&
            SupportReactionDirectionTargets is null;
        var captureSupportReactionMagnitudeTargets = SupportReactionMagnitudeWeight > 0.0 &&
            SupportReactionMagnitudeTargets is null;
        // Support reactions are evaluated once, and only if at least one reaction target set needs
        // capturing. The null-forgiving uses below run only when their own capture flag is true,
        // which guarantees this list is non-null there.
        var supportReactions = captureSupportReactionDirectionTargets ||
            captureSupportReactionMagnitudeTargets
                ? DataStructureNewton.EvaluateSupportReactions(data)
                : null;

        return new NewtonPenaltyOptions
        {
            NodeConstraintWeight = NodeConstraintWeight,
            NodePositionTargets = NodeConstraintWeight > 0.0
                ? NodePositionTargets ?? CaptureNodePositions(data)
                : NodePositionTargets,
            NodePlaneWeight = NodePlaneWeight,
            NodePlaneTargets = NodePlaneTargets,
            EdgeLengthWeight = EdgeLengthWeight,
            EdgeLengthTargets = EdgeLengthWeight > 0.0
                ? EdgeLengthTargets ?? CaptureEdgeLengths(data)
                : EdgeLengthTargets,
            EdgeDirectionWeight = EdgeDirectionWeight,
            EdgeDirectionTargets = EdgeDirectionWeight > 0.0
                ? EdgeDirectionTargets ?? CaptureEdgeDirections(data)
                : EdgeDirectionTargets,
            ForceWeight = ForceWeight,
            ForceTargets = ForceWeight > 0.0
                ? ForceTargets ?? CaptureForces(data)
                : ForceTargets,
            SupportReactionDirectionWeight = SupportReactionDirectionWeight,
            SupportReactionDirectionTargets = captureSupportReactionDirectionTargets
                ? CaptureSupportReactionDirections(supportReactions!)
                : SupportReactionDirectionTargets,
            SupportReactionMagnitudeWeight = SupportReactionMagnitudeWeight,
            SupportReactionMagnitudeTargets = captureSupportReactionMagnitudeTargets
                ? CaptureSupportReactionMagnitudes(supportReactions!)
                : SupportReactionMagnitudeTargets
        };
    }

    /// <summary>
    /// Keys every vertex index from 0 to Count-1, fixed nodes included.
    /// </summary>
    private static Dictionary<int, Point3d> CaptureNodePositions(NewtonStructure data)
    {
        var targets = new Dictionary<int, Point3d>();
        for (var i = 0; i < data.V_all.Count; i++)
        {
            targets[i] = data.V_all[i];
        }

        return targets;
    }

    private static Dictionary<int, double> CaptureEdgeLengths(NewtonStructure data)
    {
        var targets = new Dictionary<int, double>();

        foreach (var (edgeId, edge) in data.Edges)
        {
            // Measured between V_all points A and B, not from EdgeLns, so it reflects current
            // vertex positions.
            targets[edgeId] = data.V_all[edge.A].DistanceTo(data.V_all[edge.B]);
        }

        return targets;
    }

    private static Dictionary<int, Vector3d> CaptureEdgeDirections(NewtonStructure data)
    {
        var targets = new Dictionary<int, Vector3d>();

        foreach (var (edgeId, edge) in data.Edges)
        {
            // Points from A to B. For A(0,0,0) and B(3,4,0) the length is 5 and the stored target
            // is (0.6,0.8,0). A zero-length edge keeps the zero vector instead of dividing by
            // zero.
            var direction = data.V_all[edge.B] - data.V_all[edge.A];
            var length = Math.Sqrt(direction.SquareLength);
            if (length > 0.0)
            {
                direction /= length;
            }

            targets[edgeId] = direction;
        }

        return targets;
    }

    private static Dictionary<int, double> CaptureForces(NewtonStructure data)
    {
        var targets = new Dictionary<int, double>();

        foreach (var edgeId in data.Edges.Keys)
        {
            // EdgeFs is indexed by edge id, so every key in Edges must be a valid EdgeFs index or
            // this throws.
            targets[edgeId] = data.EdgeFs[edgeId];
        }

        return targets;
    }

    private static Dictionary<int, Vector3d> CaptureSupportReactionDirections(
        IReadOnlyList<SupportReaction> supportReactions)
    {
        var targets = new Dictionary<int, Vector3d>();
        foreach (var supportReaction in supportReactions)
        {
            var direction = supportReaction.Reaction;
            var length = Math.Sqrt(direction.SquareLength);
            // A zero reaction gives a zero direction target rather than NaN components.
            direction = length > 0.0 ? direction / length : Vector3d.Zero;
            // If a node appears twice in the reactions, the later entry overwrites the earlier
            // one.
            targets[supportReaction.NodeIndex] = direction;
        }

        return targets;
    }

    private static Dictionary<int, double> CaptureSupportReactionMagnitudes(
        IReadOnlyList<SupportReaction> supportReactions)
    {
        var targets = new Dictionary<int, double>();
        foreach (var supportReaction in supportReactions)
        {
            // Euclidean norm of the reaction. For example, (0,3,4) gives 5.
            targets[supportReaction.NodeIndex] = Math.Sqrt(supportReaction.Reaction.SquareLength);
        }

        return targets;
    }
}

/// <summary>
/// Record of one Newton iteration: variable counts, energies and penalty energies before and after,
/// norms, damping and backtracking outcome, and residuals.
/// </summary>
public sealed class NewtonStepResult
{
    public int Iteration { get; init; }
    public int VariableCount { get; init; }
    public int NodeVariableCount { get; init; }
    public int ForceVariableCount { get; init; }
    public int EquilibriumNodeCount { get; init; }
    public double EnergyBefore { get; init; }
    public double EnergyAfter { get; init; }
    public double GradientNorm { get; init; }
    public double StepNorm { get; init; }
    public int BacktrackingSteps { get; init; }
    public double Gamma { get; init; }
    public double RequestedGamma { get; init; }
    public bool DynamicDamping { get; init; }
    public bool Normalized { get; init; }
    public double NormalizedEnergyBefore { get; init; }
    public double NormalizedEnergyAfter { get; init; }
    public double PenaltyEnergyBefore { get; init; }
    public double PenaltyEnergyAfter { get; init; }
    public bool ForceVariablesActive { get; init; }
    /// <summary>
    /// These defaults mean a record that never sets them reads as a full, accepted step with unit
    /// force scales.
    /// </summary>
    public double AcceptedStepScale { get; init; } = 1.0;
    public bool BacktrackingAccepted { get; init; } = true;
    public double XyForceScale { get; init; } = 1.0;
    public double ZForceScale { get; init; } = 1.0;
    public ResidualReport ResidualBefore { get; init; } = new();
    public ResidualReport ResidualAfter { get; init; } = new();
}
