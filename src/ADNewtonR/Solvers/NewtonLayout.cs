/*
 * Assigns indices in the Newton unknown vector. Each non-fixed node coordinate gets one, numbered
 * vertex by vertex in x, y, z order. When force change is allowed, one index per edge follows, in
 * ascending edge id. Unassigned slots hold -1, which the lookups return for coordinates and edges
 * that are not unknowns. NewtonLocalEquilibrium pairs a layout with a list of global ids and maps
 * each id to its position in that list.
 */
namespace ADNewtonR.Solvers;

using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

internal readonly record struct NewtonNeighbor(int NodeIndex, IReadOnlyList<int> EdgeIds);

internal sealed class NewtonVariableLayout
{
    private readonly int[,] _nodeVariables;
    private readonly int[] _forceVariables;

    private NewtonVariableLayout(
        int[,] nodeVariables,
        int[] forceVariables,
        IReadOnlySet<int> additionalMovableVertices,
        int variableCount,
        int nodeVariableCount,
        int forceVariableCount)
    {
        _nodeVariables = nodeVariables;
        _forceVariables = forceVariables;
        AdditionalMovableVertices = additionalMovableVertices;
        VariableCount = variableCount;
        NodeVariableCount = nodeVariableCount;
        ForceVariableCount = forceVariableCount;
    }

    public int VariableCount { get; }
    public int NodeVariableCount { get; }
    public int ForceVariableCount { get; }
    public IReadOnlySet<int> AdditionalMovableVertices { get; }

    public static NewtonVariableLayout Create(NewtonStructure data, bool allowForceChange, IReadOnlySet<int>? additionalMovableVertices = null)
    {
        int vertexCount = data.V_all.Count;
        var nodeVars = new int[vertexCount, 3];
        Fill(nodeVars, -1);

        int next = 0;
        int nodeVariableCount = 0;
        for (int vertex = 0; vertex < vertexCount; vertex++)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                // A vertex listed in additionalMovableVertices gets all three axes as unknowns,
                // even where NewtonConstraints would fix them.
                if (additionalMovableVertices?.Contains(vertex) == true ||
                    !NewtonConstraints.IsCoordinateFixed(data, vertex, axis))
                {
                    nodeVars[vertex, axis] = next++;
                    nodeVariableCount++;
                }
            }
        }

        // The array is sized by EdgeFs.Count and indexed directly by edge id, so every key of
        // Edges must be below that count.
        var forceVars = Enumerable.Repeat(-1, data.EdgeFs.Count).ToArray();
        int forceVariableCount = 0;
        if (allowForceChange)
        {
            // Sorting makes force numbering independent of dictionary order. For example, edges
            // {5, 2} after five node unknowns get index 5 for edge 2 and 6 for edge 5, and
            // VariableCount becomes 7.
            foreach (int edgeId in data.Edges.Keys.OrderBy(id => id))
            {
                forceVars[edgeId] = next++;
                forceVariableCount++;
            }
        }

        return new NewtonVariableLayout(
            nodeVars,
            forceVars,
            additionalMovableVertices == null ? new HashSet<int>() : new HashSet<int>(additionalMovableVertices),
            next,
            nodeVariableCount,
            forceVariableCount);
    }

    /// <summary>
    /// Returns -1 for a fixed coordinate; the index is not range-checked, so an invalid node or
    /// axis throws.
    /// </summary>
    public int GetNodeVariable(int nodeIndex, int axis) => _nodeVariables[nodeIndex, axis];
    /// <summary>
    /// An out-of-range edge id returns -1, the same value as an edge with no force unknown.
    /// </summary>
    public int GetForceVariable(int edgeId) => edgeId >= 0 && edgeId < _forceVariables.Length ? _forceVariables[edgeId] : -1;

    public static double GetNodeCoordinate(NewtonStructure data, int nodeIndex, int axis)
    {
        Point3d p = data.V_all[nodeIndex];
        return axis switch
        {
            0 => p.X,
            1 => p.Y,
            2 => p.Z,
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        };
    }

    private static void Fill(int[,] matrix, int value)
    {
        for (int i = 0; i < matrix.GetLength(0); i++)
        {
            for (int j = 0; j < matrix.GetLength(1); j++)
            {
                matrix[i, j] = value;
            }
        }
    }
}

internal sealed class NewtonLocalEquilibrium
{
    private readonly Dictionary<int, int> _globalToLocal;

    public NewtonLocalEquilibrium(NewtonVariableLayout layout, IEnumerable<int> globalIds)
    {
        Layout = layout;
        GlobalIds = globalIds.ToArray();
        // Local ids are positions in the given order, from 0 to count-1; ToDictionary throws on a
        // repeated global id.
        _globalToLocal = GlobalIds
            .Select((globalId, localId) => (globalId, localId))
            .ToDictionary(pair => pair.globalId, pair => pair.localId);
    }

    public NewtonVariableLayout Layout { get; }
    public IReadOnlyList<int> GlobalIds { get; }

    public int GetLocalId(int globalId)
    {
        // Throws KeyNotFoundException for an id not supplied at construction.
        return _globalToLocal[globalId];
    }
}
