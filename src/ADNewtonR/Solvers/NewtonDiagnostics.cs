/*
 * Result containers for a structural solve: per-node constraint flags, per-node residuals, support
 * reactions and aggregate residual statistics, gathered in StructureStateReport. All are init-only
 * property bags; ResidualReport.FromNodes is the only member that computes values.
 */
namespace ADNewtonR.Solvers;

using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class NodeConstraintState
{
    public int NodeIndex { get; init; }
    public Point3d Position { get; init; }
    public bool IsEquilibriumNode { get; init; }
    public bool IsSupportNode { get; init; }

    public bool FixX { get; init; }
    public bool FixY { get; init; }
    public bool FixZ { get; init; }

    public bool HasRotationalDofData { get; init; }
    public bool FixRx { get; init; }
    public bool FixRy { get; init; }
    public bool FixRz { get; init; }
}

public sealed class NodeResidual
{
    public int NodeIndex { get; init; }
    public Vector3d Vector { get; init; }
    public double Norm { get; init; }
    public double Energy { get; init; }
    public bool IsEquilibriumNode { get; init; }
}

public sealed class SupportReaction
{
    public int NodeIndex { get; init; }
    public Point3d Position { get; init; }
    public Vector3d FreeResidual { get; init; }
    public Vector3d Reaction { get; init; }
    public double ReactionNorm { get; init; }
}

public sealed class ResidualReport
{
    public List<NodeResidual> Nodes { get; init; } = new();
    public double TotalEnergy { get; init; }
    public double ResidualL2Norm { get; init; }
    public double MaxResidualNorm { get; init; }
    public double MeanResidualNorm { get; init; }
    public int NodeCount => Nodes.Count;

    /// <summary>
    /// Aggregates node residuals. Example: norms 3 and 4 give ResidualL2Norm 5, max 4 and mean 3.5,
    /// and TotalEnergy is the plain sum of the node energies.
    /// </summary>
    internal static ResidualReport FromNodes(List<NodeResidual> nodes)
    {
        double totalEnergy = nodes.Sum(node => node.Energy);
        double l2 = nodes.Sum(node => node.Norm * node.Norm);
        // Max and Average throw on an empty sequence, so an empty list reports zeros; Sum already
        // returns 0 there.
        double max = nodes.Count == 0 ? 0.0 : nodes.Max(node => node.Norm);
        double mean = nodes.Count == 0 ? 0.0 : nodes.Average(node => node.Norm);
        return new ResidualReport
        {
            Nodes = nodes,
            TotalEnergy = totalEnergy,
            ResidualL2Norm = Math.Sqrt(l2),
            MaxResidualNorm = max,
            MeanResidualNorm = mean
        };
    }
}

public sealed class StructureStateReport
{
    /// <summary>
    /// Each member defaults to an empty instance, so a report built without setting it has empty
    /// lists and zero statistics rather than nulls.
    /// </summary>
    public List<EdgeState> Edges { get; init; } = new();
    public List<NodeConstraintState> NodeConstraints { get; init; } = new();
    public List<SupportReaction> SupportReactions { get; init; } = new();
    public ResidualReport FreeNodeResiduals { get; init; } = new();
    public ResidualReport AllNodeResiduals { get; init; } = new();
}
