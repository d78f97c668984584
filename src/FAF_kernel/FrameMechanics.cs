using System.Collections.Generic;
using FAF.DataStructure;
using Rhino.Geometry;

namespace FAF_kernel;

/// <summary>
/// Nodal equilibrium of a BarJointFrame in its current geometry. Each edge adds force times
/// unit(end - start) at its start and subtracts it at its end, so tension pulls the ends together.
/// </summary>
public static class FrameMechanics
{
    /// <summary>Bar forces plus loads at every V_all point; a zero-length edge adds nothing.</summary>
    public static Vector3d[] CalculateNodeResultants(BarJointFrame frame)
    {
        var resultants = new Vector3d[frame.V_all.Count];
        foreach (var edge in frame.Edges.Values)
        {
            Vector3d axis = frame.V_all[edge.B] - frame.V_all[edge.A];
            if (!axis.Unitize()) continue;
            Vector3d internalForce = axis * frame.EdgeFs[edge.Id];
            resultants[edge.A] += internalForce;
            resultants[edge.B] -= internalForce;
        }

        for (int i = 0; i < resultants.Length; i++)
            foreach (Vector3d load in frame.LoadVecs[i])
                resultants[i] += load;
        return resultants;
    }

    /// <summary>
    /// Per supported point, the negated resultant on its fixed translations. For example, a
    /// resultant of (1, 0, -10) with flags [0, 1, 1] gives (0, 0, 10).
    /// </summary>
    public static Dictionary<int, Vector3d> CalculateSupportReactions(BarJointFrame frame, IReadOnlyList<Vector3d> resultants)
    {
        var reactions = new Dictionary<int, Vector3d>();
        foreach (var (point, dof) in frame.S_fixed)
        {
            Vector3d reaction = -resultants[point];
            reactions[point] = new Vector3d(dof[0] ? reaction.X : 0.0, dof[1] ? reaction.Y : 0.0, dof[2] ? reaction.Z : 0.0);
        }
        return reactions;
    }

    /// <summary>What stays out of balance at each point once its reaction acts.</summary>
    public static Vector3d[] ApplySupportReactions(IReadOnlyList<Vector3d> resultants, IReadOnlyDictionary<int, Vector3d> reactions)
    {
        var residuals = new Vector3d[resultants.Count];
        for (int i = 0; i < residuals.Length; i++)
            residuals[i] = reactions.TryGetValue(i, out Vector3d reaction) ? resultants[i] + reaction : resultants[i];
        return residuals;
    }
}
