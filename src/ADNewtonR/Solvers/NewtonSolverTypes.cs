/*
 * Defines the mutable data a Newton solve works on and the precomputed topology built from it.
 * NewtonTopology.Prepare validates a NewtonStructure and asks NewtonVariableLayout which node
 * coordinates and edge forces are variables. It then precomputes "local equilibrium" variable
 * subsets per node, per edge, per node coordinate and per force variable. The result can be reused
 * for later solves while IsCompatible confirms that stamp, counts, supports, dictionary identity
 * and force setting still match. Neighbor and edge lists are sorted, so variable order does not
 * depend on dictionary enumeration order.
 */
using Rhino.Geometry;

namespace ADNewtonR.Solvers;

/// <summary>
/// Packed snapshot of a Newton solve's discrete structure: vertex positions,
/// edge lines/forces, connectivity, fixity, and per-node load vectors.
/// </summary>
public sealed class NewtonStructure
{
    public List<Point3d> V_all { get; set; } = [];
    public List<Line> EdgeLns { get; set; } = [];
    public List<double> EdgeFs { get; set; } = [];
    public List<List<Vector3d>> LoadVecs { get; init; } = [];
    /// <summary>
    /// Per-node support flags. The first three are translation axes, read by IsCoordinateFixed and
    /// by the support signature. Nodes without an entry fall back to the FreeCount rule.
    /// </summary>
    public Dictionary<int, bool[]> S_fixed { get; init; } = [];
    /// <summary>
    /// Node index to neighbor node index to the ids of the edges joining them, so parallel edges
    /// between the same pair are kept apart.
    /// </summary>
    public Dictionary<int, Dictionary<int, HashSet<int>>> Adj { get; init; } = [];
    /// <summary>
    /// Edge id to endpoint node indices. Edge ids also index EdgeFs and the per-edge arrays in
    /// NewtonTopology.
    /// </summary>
    public Dictionary<int, Edge> Edges { get; init; } = [];
    public readonly record struct Edge(int A, int B);
    /// <summary>
    /// Compared by NewtonTopology.IsCompatible to decide whether a prepared topology can be reused.
    /// </summary>
    public long TopologyStamp { get; init; }
    /// <summary>
    /// Nodes 0..FreeCount-1 get equilibrium plans. Without a support entry, nodes at or above it
    /// are treated as fixed.
    /// </summary>
    public int FreeCount { get; init; }
}

public sealed class NewtonTopology
{
    /// <summary>
    /// Indexed by node index, one entry per vertex.
    /// </summary>
    private readonly NewtonNodePlan[] _nodePlans;
    /// <summary>
    /// Indexed by edge id and sized to EdgeFs.Count. Slots with no edge in Edges stay null.
    /// </summary>
    private readonly NewtonLocalEquilibrium[] _edgeLocals;
    private readonly NewtonLocalEquilibrium[] _nodeCoordinateLocals;
    /// <summary>
    /// [node, axis] entries stay null where that coordinate has no variable.
    /// </summary>
    private readonly NewtonLocalEquilibrium[,] _coordinateLocals;
    /// <summary>
    /// Entries stay null for edges without a force variable, for example when force change is off
    /// in the layout.
    /// </summary>
    private readonly NewtonLocalEquilibrium[] _forceLocals;

    /// <summary>
    /// Private, so instances come only from Prepare.
    /// </summary>
    private NewtonTopology(
        long topologyStamp,
        int vertexCount,
        int edgeForceCount,
        int freeCount,
        string supportSignature,
        Dictionary<int, Dictionary<int, HashSet<int>>> adjacency,
        Dictionary<int, NewtonStructure.Edge> edges,
        bool allowForceChange,
        NewtonVariableLayout layout,
        NewtonNodePlan[] nodePlans,
        NewtonLocalEquilibrium[] edgeLocals,
        NewtonLocalEquilibrium[] nodeCoordinateLocals,
        NewtonLocalEquilibrium[,] coordinateLocals,
        NewtonLocalEquilibrium[] forceLocals,
        IReadOnlyList<NewtonNodePlan> equilibriumPlans)
    {
        TopologyStamp = topologyStamp;
        VertexCount = vertexCount;
        EdgeForceCount = edgeForceCount;
        FreeCount = freeCount;
        SupportSignature = supportSignature;
        Adjacency = adjacency;
        Edges = edges;
        AllowForceChange = allowForceChange;
        Layout = layout;
        _nodePlans = nodePlans;
        _edgeLocals = edgeLocals;
        _nodeCoordinateLocals = nodeCoordinateLocals;
        _coordinateLocals = coordinateLocals;
        _forceLocals = forceLocals;
        EquilibriumPlans = equilibriumPlans;
    }

    private bool AllowForceChange { get; }
    private long TopologyStamp { get; }
    private int VertexCount { get; }
    private int EdgeForceCount { get; }
    private int FreeCount { get; }
    private string SupportSignature { get; }
    private Dictionary<int, Dictionary<int, HashSet<int>>> Adjacency { get; }
    private Dictionary<int, NewtonStructure.Edge> Edges { get; }
    internal NewtonVariableLayout Layout { get; }
    internal IReadOnlyList<NewtonNodePlan> EquilibriumPlans { get; }

    /// <summary>
    /// Must run before solving. After validation and layout creation, each node gets its sorted
    /// neighbor list and a local covering itself, its neighbors and the connecting edges' force
    /// variables.
    /// </summary>
    public static NewtonTopology Prepare(
        NewtonStructure data,
        bool allowForceChange,
        IReadOnlySet<int>? additionalMovableVertices = null)
    {
        DataStructureNewton.ValidateInput(data);
        var layout = NewtonVariableLayout.Create(data, allowForceChange, additionalMovableVertices);
        var nodePlans = new NewtonNodePlan[data.V_all.Count];

        for (var nodeIndex = 0; nodeIndex < data.V_all.Count; nodeIndex++)
        {
            // Nodes missing from Adj get an empty neighbor list.
            data.Adj.TryGetValue(nodeIndex, out var neighborsByNode);
            var neighbors = neighborsByNode is null
                ? Array.Empty<NewtonNeighbor>()
                : neighborsByNode
                    .OrderBy(static pair => pair.Key)
                    .Select(pair => new NewtonNeighbor(
                        pair.Key,
                        pair.Value.OrderBy(static id => id).ToArray()))
                    .ToArray();
            var nodeLocal = BuildNodeLocal(
                layout,
                nodeIndex,
                neighbors);
            nodePlans[nodeIndex] = new NewtonNodePlan(
                nodeIndex,
                neighbors,
                nodeLocal);
        }

        var edgeLocals = new NewtonLocalEquilibrium[data.EdgeFs.Count];

        foreach (var (edgeId, edge) in data.Edges)
        {
            // An edge local holds only the coordinate variables of its two endpoints, never the
            // edge's force variable.
            edgeLocals[edgeId] = BuildLocal(layout, [edge.A, edge.B], []);
        }

        var coordinateLocals = new NewtonLocalEquilibrium[data.V_all.Count, 3];
        var nodeCoordinateLocals = new NewtonLocalEquilibrium[data.V_all.Count];

        for (var nodeIndex = 0; nodeIndex < data.V_all.Count; nodeIndex++)
        {
            nodeCoordinateLocals[nodeIndex] = BuildLocal(
                layout,
                [nodeIndex],
                []);

            for (var axis = 0; axis < 3; axis++)
            {
                // A negative index means this coordinate is not a solve variable.
                var variableIndex = layout.GetNodeVariable(nodeIndex, axis);
                if (variableIndex >= 0)
                {
                    coordinateLocals[nodeIndex, axis] = new NewtonLocalEquilibrium(
                        layout,
                        [variableIndex]);
                }
            }
        }

        var forceLocals = new NewtonLocalEquilibrium[data.EdgeFs.Count];

        foreach (var (edgeId, _) in data.Edges)
        {
            var variableIndex = layout.GetForceVariable(edgeId);
            if (variableIndex >= 0)
            {
                forceLocals[edgeId] = new NewtonLocalEquilibrium(layout, [variableIndex]);
            }
        }

        // Only nodes below FreeCount take part in equilibrium, so fixed nodes get plans but no
        // equilibrium entry.
        var equilibriumPlans = Enumerable.Range(0, data.FreeCount)
            .Select(nodeIndex => nodePlans[nodeIndex])
            .ToArray();

        return new NewtonTopology(
            data.TopologyStamp,
            data.V_all.Count,
            data.EdgeFs.Count,
            data.FreeCount,
            ComputeSupportSignature(data.S_fixed),
            data.Adj,
            data.Edges,
            allowForceChange,
            layout,
            nodePlans,
            edgeLocals,
            nodeCoordinateLocals,
            coordinateLocals,
            forceLocals,
            equilibriumPlans);
    }

    /// <summary>
    /// Adj and Edges are compared by reference, so rebuilt dictionaries with identical content
    /// still fail. A null additionalMovableVertices skips that comparison. Support changes are
    /// caught only through the first three flags in the signature.
    /// </summary>
    internal bool IsCompatible(
        NewtonStructure data,
        bool allowForceChange,
        IReadOnlySet<int>? additionalMovableVertices = null)
    {
        return TopologyStamp == data.TopologyStamp &&
            VertexCount == data.V_all.Count &&
            EdgeForceCount == data.EdgeFs.Count &&
            FreeCount == data.FreeCount &&
            SupportSignature == ComputeSupportSignature(data.S_fixed) &&
            ReferenceEquals(Adjacency, data.Adj) &&
            ReferenceEquals(Edges, data.Edges) &&
            AllowForceChange == allowForceChange &&
            (additionalMovableVertices is null ||
                Layout.AdditionalMovableVertices.SetEquals(additionalMovableVertices));
    }

    public bool HasCoordinateVariable(int nodeIndex, int axis)
    {
        return Layout.GetNodeVariable(nodeIndex, axis) >= 0;
    }

    internal NewtonNodePlan? GetNodePlan(
        int nodeIndex)
    {
        return nodeIndex >= 0 && nodeIndex < _nodePlans.Length
            ? _nodePlans[nodeIndex]
            : null;
    }

    internal NewtonLocalEquilibrium? GetEdgeLocal(int edgeId)
    {
        return edgeId >= 0 && edgeId < _edgeLocals.Length ? _edgeLocals[edgeId] : null;
    }

    /// <summary>
    /// Unlike the other getters this does no range check, so an out-of-range node or axis throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal NewtonLocalEquilibrium? GetCoordinateLocal(int nodeIndex, int axis)
    {
        return _coordinateLocals[nodeIndex, axis];
    }

    internal NewtonLocalEquilibrium? GetNodeCoordinateLocal(int nodeIndex)
    {
        return nodeIndex >= 0 && nodeIndex < _nodeCoordinateLocals.Length
            ? _nodeCoordinateLocals[nodeIndex]
            : null;
    }

    internal NewtonLocalEquilibrium? GetForceLocal(int edgeId)
    {
        return edgeId >= 0 && edgeId < _forceLocals.Length ? _forceLocals[edgeId] : null;
    }

    /// <summary>
    /// Orders the node's own coordinates first, then neighbors in sorted order, then edge forces
    /// neighbor by neighbor.
    /// </summary>
    private static NewtonLocalEquilibrium? BuildNodeLocal(
        NewtonVariableLayout layout,
        int nodeIndex,
        IReadOnlyList<NewtonNeighbor> neighbors)
    {
        var nodeIndices = new[] { nodeIndex }
            .Concat(neighbors.Select(neighbor => neighbor.NodeIndex));
        var edgeIds = neighbors.SelectMany(neighbor => neighbor.EdgeIds);
        return BuildLocal(layout, nodeIndices, edgeIds);
    }

    /// <summary>
    /// Collects global variable ids in first-seen order, skipping negative ids (no variable) and
    /// duplicates. For nodes [2,7], where node 2 has variables 0,1,2 and node 7 has none, the
    /// result is [0,1,2]. A local is always built, even when no ids remain.
    /// </summary>
    private static NewtonLocalEquilibrium? BuildLocal(
        NewtonVariableLayout layout,
        IEnumerable<int> nodeIndices,
        IEnumerable<int> edgeIds)
    {
        var globalIds = new List<int>();
        var seen = new HashSet<int>();

        void AddVariable(int globalId)
        {
            if (globalId >= 0 && seen.Add(globalId))
            {
                globalIds.Add(globalId);
            }
        }

        foreach (var nodeIndex in nodeIndices)
        {
            for (var axis = 0; axis < 3; axis++)
            {
                AddVariable(layout.GetNodeVariable(nodeIndex, axis));
            }
        }

        foreach (var edgeId in edgeIds)
        {
            AddVariable(layout.GetForceVariable(edgeId));
        }

        return new NewtonLocalEquilibrium(layout, globalIds);
    }

    /// <summary>
    /// Sorted by node, one "node:xyz" term per support, joined by semicolons. For {3:[T,F,T,…],
    /// 1:[F,F,F,…]} it gives "1:000;3:101".
    /// </summary>
    private static string ComputeSupportSignature(IReadOnlyDictionary<int, bool[]> supports)
    {
        return string.Join(";", supports
            .OrderBy(static pair => pair.Key)
            .Select(
                pair => $"{pair.Key}:{string.Concat(pair.Value.Take(3).Select(isFixed => isFixed ? '1' : '0'))}"));
    }
}

/// <summary>
/// Immutable per-node plan: the node index, its sorted neighbors with their edge ids, and its
/// precomputed local variable set.
/// </summary>
internal sealed class NewtonNodePlan
{
    public NewtonNodePlan(
        int nodeIndex,
        IReadOnlyList<NewtonNeighbor> neighbors,
        NewtonLocalEquilibrium? local)
    {
        NodeIndex = nodeIndex;
        Neighbors = neighbors;
        Local = local;
    }

    public int NodeIndex { get; }
    public IReadOnlyList<NewtonNeighbor> Neighbors { get; }
    public NewtonLocalEquilibrium? Local { get; }
}
