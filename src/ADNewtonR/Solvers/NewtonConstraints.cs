/*
 * Works out which degrees of freedom a node has: an explicit support entry in S_fixed wins,
 * otherwise nodes at or beyond FreeCount count as fixed.
 */
namespace ADNewtonR.Solvers;

internal static class NewtonConstraints
{
    public static bool IsCoordinateFixed(NewtonStructure data, int nodeIndex, int axis)
    {
        return data.S_fixed?.TryGetValue(nodeIndex, out var supports) == true && supports is not null
            ? supports[axis]
            : nodeIndex >= data.FreeCount;
    }

    public static bool[] GetDof(NewtonStructure data, int nodeIndex)
    {
        // Returns the stored support array itself, so changing the result changes S_fixed.
        return data.S_fixed?.TryGetValue(nodeIndex, out var supports) == true && supports is not null
            ? supports
            : nodeIndex >= data.FreeCount
                ? [true, true, true, false, false, false]
                : [false, false, false, false, false, false];
    }
}
