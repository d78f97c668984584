/*
 * Runs a damped Newton solve that moves free nodes, and optionally edge forces, of a node–edge
 * network toward force equilibrium, mutating the NewtonStructure in place. Each step builds every
 * equilibrium node's residual (edge forces along unit directions to its neighbours, plus its
 * loads) from automatic-differentiation scalars, squares it into an energy, and adds its local
 * gradient and Hessian into one dense global system. Optional penalty terms are added to the same
 * system, a damping value is added to the diagonal, the system is solved, and the step is applied
 * through a halving line search. Iterate repeats Step with one resolved topology and one set of
 * captured penalties until a tolerance or the iteration count is reached. Plain-double residuals,
 * penalty energies, edge states and support reactions are also exposed as reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ADNewtonR.AD;
using ADNewtonR.LinearAlgebra;
using Rhino.Geometry;

namespace ADNewtonR.Solvers;

/// <summary>
/// Stateless: every value the solver reads or changes lives on the NewtonStructure argument, whose
/// V_all, EdgeFs and EdgeLns lists are replaced during a step.
/// </summary>
[SuppressMessage("Major Code Smell", "S1066:Mergeable if statements should be combined")]
[SuppressMessage("Style", "IDE0046:Convert to conditional expression")]
[SuppressMessage("Style", "IDE0057:Use range operator")]
public static class DataStructureNewton
{
    /// <summary>
    /// Squared-length cutoff (length 1e-10). It is used for edge lengths and also for plane
    /// normals, direction targets and reaction vectors that are too short to normalise.
    /// </summary>
    private const double MinLengthSquared = 1e-20;
    /// <summary>
    /// Lower bound on dynamic damping, so a zero gradient still adds a positive value to the
    /// Hessian diagonal.
    /// </summary>
    private const double DynamicDampingFloor = 1e-8;
    /// <summary>
    /// With normalisation on, the largest horizontal force magnitude and the largest vertical
    /// component are each scaled to this value.
    /// </summary>
    private const double NormalizedForceTarget = 10.0;
    /// <summary>
    /// Twelve halvings from 1 reach 1/4096, which equals MinBacktrackingScale, so the line search
    /// ends on its thirteenth attempt at the latest.
    /// </summary>
    private const int MaxBacktrackingSteps = 12;
    private const double MinBacktrackingScale = 1.0 / 4096.0;

    /// <summary>
    /// Per-axis-group force multipliers: X and Y share one factor so horizontal directions are not
    /// distorted, and Z gets its own.
    /// </summary>
    private readonly record struct ForceScaling(double Xy, double Z)
    {
        private const double Epsilon = 1e-12;

        public static ForceScaling Identity { get; } = new(1.0, 1.0);

        /// <summary>
        /// Scans current edge forces and loads for the largest horizontal norm and largest |Z|,
        /// then maps each to the target. Example: the largest horizontal force is 50 and the
        /// largest |Z| is 2 with target 10, giving Xy = 0.2 and Z = 5.
        /// </summary>
        public static ForceScaling FromData(NewtonStructure data, double target)
        {
            var maxXy = 0.0;
            var maxZ = 0.0;

            foreach (var kvp in data.Edges)
            {
                var edgeId = kvp.Key;
                var edge = kvp.Value;
                // Edges that are near zero length have no usable direction and add nothing to the
                // maxima.
                var direction = data.V_all[edge.B] - data.V_all[edge.A];
                if (direction.SquareLength <= MinLengthSquared)
                    continue;

                direction = Normalize(direction);
                // The signed edge force along the unit A-to-B direction. The sign does not matter
                // here because only magnitudes are kept.
                var force = direction * data.EdgeFs[edgeId];
                Accumulate(force, ref maxXy, ref maxZ);
            }

            // Each node can carry several load vectors, and each one is measured on its own rather
            // than summed.
            foreach (var load in data.LoadVecs)
            {
                foreach (var force in load)
                    Accumulate(force, ref maxXy, ref maxZ);
            }

            // A group with no force above 1e-12 keeps factor 1, which avoids dividing by zero on
            // unloaded or force-free structures.
            var xy = maxXy > Epsilon ? target / maxXy : 1.0;
            var z = maxZ > Epsilon ? target / maxZ : 1.0;
            return new ForceScaling(xy, z);
        }

        public Vector3d Apply(Vector3d vector)
            => new(vector.X * Xy, vector.Y * Xy, vector.Z * Z);

        /// <summary>
        /// Keeps running maxima through ref parameters. Example: force (3, 4, -7) gives xyNorm 5
        /// and |Z| 7.
        /// </summary>
        private static void Accumulate(Vector3d force, ref double maxXy, ref double maxZ)
        {
            var xyNorm = Math.Sqrt((force.X * force.X) + (force.Y * force.Y));
            maxXy = Math.Max(maxXy, xyNorm);
            maxZ = Math.Max(maxZ, Math.Abs(force.Z));
        }
    }

    /// <summary>
    /// Scale is 0 when no trial step lowered the energy. BacktrackingSteps is the number of
    /// halvings tried.
    /// </summary>
    private readonly record struct BacktrackingResult(double Scale, int BacktrackingSteps, bool Accepted);

    /// <summary>
    /// Performs one damped Newton step on data and reports it as iteration 0. Penalties and
    /// topology are prepared exactly as Iterate prepares them.
    /// </summary>
    public static NewtonStepResult Step(
        NewtonStructure data,
        double gamma,
        bool allowForceChange,
        bool norm = false,
        NewtonPenaltyOptions? penalties = null,
        NewtonTopology? topology = null,
        NewtonPenaltyOptions? additionalPenalties = null)
    {
        ValidateInput(data);
        // Penalty sets with no active term collapse to NewtonPenaltyOptions.None. Active sets have
        // their missing targets captured from the current structure before any node moves.
        var capturedPenalties = CapturePenalties(data, penalties);
        var capturedAdditionalPenalties = CapturePenalties(data, additionalPenalties);
        var resolvedTopology = ResolveTopology(data, allowForceChange, capturedPenalties, topology);
        return Step(data, gamma, allowForceChange, norm, capturedPenalties, resolvedTopology, capturedAdditionalPenalties, 0);
    }

    /// <summary>
    /// Repeats Step up to iterations times. It reuses the same captured penalties and topology, so
    /// targets captured from the starting geometry do not drift as nodes move.
    /// </summary>
    public static NewtonIterationResult Iterate(
        NewtonStructure data,
        int iterations,
        double gamma,
        bool allowForceChange,
        double tolerance = 0.0,
        bool norm = false,
        NewtonPenaltyOptions? penalties = null,
        NewtonTopology? topology = null,
        NewtonPenaltyOptions? additionalPenalties = null)
    {
        ValidateInput(data);
        if (iterations < 0)
            throw new ArgumentOutOfRangeException(nameof(iterations), "Iteration count must be non-negative.");
        if (tolerance < 0.0)
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be non-negative.");
        var capturedPenalties = CapturePenalties(data, penalties);
        var capturedAdditionalPenalties = CapturePenalties(data, additionalPenalties);
        var resolvedTopology = ResolveTopology(data, allowForceChange, capturedPenalties, topology);

        // The starting residual is unscaled, so the tolerance is always compared against real
        // force units even when norm is on.
        var residualBefore = EvaluateResiduals(data, includeFixedNodes: false, ForceScaling.Identity, resolvedTopology);
        var steps = new List<NewtonStepResult>();
        // With no additional penalties, a structure already within tolerance runs zero steps. Any
        // additional penalty forces at least one step so its gradient can be checked. A tolerance
        // of 0 never converges early.
        var converged = tolerance > 0.0
            && !capturedAdditionalPenalties.HasAnyPenalty
            && residualBefore.ResidualL2Norm <= tolerance;
        for (var iteration = 0; iteration < iterations && !converged; ++iteration)
        {
            var step = Step(
                data,
                gamma,
                allowForceChange,
                norm,
                capturedPenalties,
                resolvedTopology,
                capturedAdditionalPenalties,
                iteration + 1);
            steps.Add(step);

            // GradientNorm is measured before the step is applied, and it only gates convergence
            // when additional penalties are active. The primary penalties never block convergence
            // here.
            if (tolerance > 0.0
                && step.ResidualAfter.ResidualL2Norm <= tolerance
                && (!capturedAdditionalPenalties.HasAnyPenalty || step.GradientNorm <= tolerance))
                converged = true;
        }

        // With zero iterations, or when already converged, the before and after residuals are the
        // same report.
        var residualAfter = steps.Count == 0 ? residualBefore : steps[steps.Count - 1].ResidualAfter;
        // With no steps taken, Gamma is the damping a zero gradient would produce: the requested
        // gamma if it is non-negative, otherwise the 1e-8 floor.
        return new NewtonIterationResult
        {
            RequestedIterations = iterations,
            Gamma = steps.Count == 0 ? ResolveDamping(gamma, 0.0) : steps[steps.Count - 1].Gamma,
            RequestedGamma = gamma,
            DynamicDamping = gamma < 0.0,
            Normalized = norm,
            PenaltiesEnabled = capturedPenalties.HasAnyPenalty || capturedAdditionalPenalties.HasAnyPenalty,
            Tolerance = tolerance,
            ForceVariablesActive = allowForceChange,
            Converged = converged,
            ResidualBefore = residualBefore,
            ResidualAfter = residualAfter,
            Steps = steps
        };
    }

    /// <summary>
    /// Public entry point that passes no topology, so neighbours come from data.Adj rather than
    /// from a prepared node plan.
    /// </summary>
    public static ResidualReport EvaluateResiduals(NewtonStructure data, bool includeFixedNodes = false)
    {
        ValidateInput(data);
        return EvaluateResiduals(data, includeFixedNodes, ForceScaling.Identity, topology: null);
    }

    /// <summary>
    /// Builds a read-only snapshot of edges, node constraints, support reactions and both residual
    /// sets without changing data.
    /// </summary>
    public static StructureStateReport EvaluateState(NewtonStructure data)
    {
        ValidateInput(data);

        return new StructureStateReport
        {
            Edges = EvaluateEdges(data),
            NodeConstraints = EvaluateNodeConstraints(data),
            SupportReactions = EvaluateSupportReactions(data),
            FreeNodeResiduals = EvaluateResiduals(data, includeFixedNodes: false, ForceScaling.Identity, topology: null),
            AllNodeResiduals = EvaluateResiduals(data, includeFixedNodes: true, ForceScaling.Identity, topology: null)
        };
    }

    /// <summary>
    /// Checks the index invariants the solver relies on: edge IDs index into EdgeFs and EdgeLns,
    /// endpoints index into V_all, and FreeCount lies within V_all.
    /// </summary>
    internal static void ValidateInput(NewtonStructure data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.V_all is null)
            throw new ArgumentException("Vertex collection must not be null.", nameof(data));

        if (data.FreeCount < 0 || data.FreeCount > data.V_all.Count)
            throw new ArgumentException("FreeCount must be within the vertex collection.", nameof(data));

        if (data.EdgeLns is null || data.EdgeFs is null)
            throw new ArgumentException("Edge collections must not be null.", nameof(data));

        if (data.EdgeLns.Count != data.EdgeFs.Count)
            throw new ArgumentException("Edge line count must match force count.", nameof(data));

        // Loads are optional as a whole. An empty list means no loads, but a non-empty list needs
        // one row per vertex so SumLoads can index it by node.
        if (data.LoadVecs is null || !(data.LoadVecs.Count == 0 || data.LoadVecs.Count == data.V_all.Count))
            throw new ArgumentException("Load vector rows must be empty or match vertex count.", nameof(data));

        if (data.Adj is null || data.Edges is null)
            throw new ArgumentException("Graph collections must not be null.", nameof(data));

        // EdgeIds need not be contiguous, but each must have a slot in EdgeFs.
        foreach (var (edgeId, edge) in data.Edges)
        {
            if (edgeId < 0 || edgeId >= data.EdgeFs.Count)
                throw new ArgumentException($"Graph edge ID {edgeId} has no matching EdgeFs/EdgeLns slot.", nameof(data));

            if (edge.A < 0 || edge.A >= data.V_all.Count || edge.B < 0 || edge.B >= data.V_all.Count)
                throw new ArgumentException($"Graph edge {edgeId} has an invalid endpoint.", nameof(data));
        }

        // A null S_fixed skips the support checks. Supports are then identified only by index at
        // or above FreeCount.
        if (data.S_fixed is null)
            return;

        foreach (var (nodeIndex, dof) in data.S_fixed)
        {
            if (nodeIndex < 0 || nodeIndex >= data.V_all.Count)
                throw new ArgumentException($"Support node index {nodeIndex} is out of range.", nameof(data));
            // Arrays of length 3 to 5 pass here. Rotational flags are only reported when six
            // entries exist.
            if (dof is null || dof.Length < 3)
                throw new ArgumentException($"Support node {nodeIndex} must define at least XYZ constraints.", nameof(data));
        }
    }

    /// <summary>
    /// Nodes 0..FreeCount-1 are the equilibrium nodes, and includeFixedNodes extends the report to
    /// every vertex. Each node's energy is half its squared scaled residual norm, which is the same
    /// quantity the Newton objective minimises.
    /// </summary>
    private static ResidualReport EvaluateResiduals(
        NewtonStructure data,
        bool includeFixedNodes,
        ForceScaling scaling,
        NewtonTopology? topology = null)
    {
        var nodeIndices = includeFixedNodes
            ? Enumerable.Range(0, data.V_all.Count)
            : Enumerable.Range(0, data.FreeCount);

        var residuals = new List<NodeResidual>();
        foreach (var nodeIndex in nodeIndices)
        {
            // A null topology, or a node without a plan, falls back to data.Adj inside
            // ComputeResidualVector.
            var vector = scaling.Apply(ComputeResidualVector(data, nodeIndex, topology?.GetNodePlan(nodeIndex)));
            var norm = vector.Length;
            residuals.Add(new NodeResidual
            {
                NodeIndex = nodeIndex,
                Vector = vector,
                Norm = norm,
                Energy = 0.5 * norm * norm,
                IsEquilibriumNode = IsEquilibriumNode(data, nodeIndex)
            });
        }

        return ResidualReport.FromNodes(residuals);
    }

    /// <summary>
    /// Core step. It scores the current state, assembles and solves (H + γI) s = -g over the
    /// layout's variables, then applies s through the line search. The state is mutated only inside
    /// ApplyStepWithBacktracking.
    /// </summary>
    private static NewtonStepResult Step(
        NewtonStructure data,
        double gamma,
        bool allowForceChange,
        bool norm,
        NewtonPenaltyOptions? penalties,
        NewtonTopology topology,
        NewtonPenaltyOptions? additionalPenalties,
        int iteration)
    {
        if (data is null)
            throw new ArgumentNullException(nameof(data));

        var layout = topology.Layout;
        // Scaling is fixed from the pre-step forces and used both for the objective and for every
        // line-search energy, so the acceptance comparisons use one consistent measure.
        var scaling = norm ? ForceScaling.FromData(data, NormalizedForceTarget) : ForceScaling.Identity;
        // Unscaled residuals go into the report. The scaled ones set the line-search baseline.
        var residualBefore = EvaluateResiduals(data, includeFixedNodes: false, ForceScaling.Identity, topology);
        var normalizedResidualBefore = EvaluateResiduals(data, includeFixedNodes: false, scaling, topology);
        var penaltyEnergyBefore = EvaluatePenaltyEnergy(data, penalties, topology) + EvaluatePenaltyEnergy(data, additionalPenalties, topology);

        // With no variables there is nothing to solve. The structure is left untouched and the
        // before values are reported as the after values.
        if (layout.VariableCount == 0)
        {
            return new NewtonStepResult
            {
                Iteration = iteration,
                VariableCount = 0,
                NodeVariableCount = 0,
                ForceVariableCount = 0,
                EquilibriumNodeCount = 0,
                EnergyBefore = residualBefore.TotalEnergy,
                EnergyAfter = residualBefore.TotalEnergy,
                NormalizedEnergyBefore = normalizedResidualBefore.TotalEnergy,
                NormalizedEnergyAfter = normalizedResidualBefore.TotalEnergy,
                PenaltyEnergyBefore = penaltyEnergyBefore,
                PenaltyEnergyAfter = penaltyEnergyBefore,
                GradientNorm = 0.0,
                StepNorm = 0.0,
                Gamma = ResolveDamping(gamma, 0.0),
                RequestedGamma = gamma,
                DynamicDamping = gamma < 0.0,
                Normalized = norm,
                XyForceScale = scaling.Xy,
                ZForceScale = scaling.Z,
                ForceVariablesActive = allowForceChange,
                ResidualBefore = residualBefore,
                ResidualAfter = residualBefore
            };
        }

        // Dense storage grows with the square of the variable count. For example, 300 variables
        // need a 300 by 300 matrix of 90,000 doubles.
        var gradient = new double[layout.VariableCount];
        var hessian = new double[layout.VariableCount, layout.VariableCount];
        var equilibriumNodeCount = 0;

        // Nodes with no neighbours or no local variables add no gradient terms and are not counted
        // as equilibrium nodes.
        foreach (var plan in topology.EquilibriumPlans)
        {
            if (plan.Neighbors.Count == 0)
                continue;

            var local = plan.Local;
            if (local.GlobalIds.Count == 0)
                continue;

            var objective = EvaluateNodeObjective(data, local, plan.NodeIndex, plan.Neighbors, scaling);
            ++equilibriumNodeCount;
            // Each node's local derivatives are added at the global indices of its variables, so
            // shared variables collect contributions from every node that uses them.
            Assemble(objective, local.GlobalIds, gradient, hessian);
        }

        // Penalty terms are added after the equilibrium terms into the same gradient and Hessian,
        // so they count toward gradientNorm and shape the solved step.
        AssemblePenaltyTerms(data, topology, penalties, gradient, hessian);
        AssemblePenaltyTerms(data, topology, additionalPenalties, gradient, hessian);

        var gradientNorm = DenseLinearSolver.L2Norm(gradient);
        // Damping is chosen before it is added to the diagonal, so dynamic damping reacts to the
        // full gradient including penalties.
        var effectiveDamping = ResolveDamping(gamma, gradientNorm);
        // Adding γ to the diagonal blends the Newton step toward a short gradient step. A larger γ
        // gives a smaller, steadier step, and it also regularises a singular Hessian.
        DenseLinearSolver.AddDiagonal(hessian, effectiveDamping);

        var rhs = new double[gradient.Length];
        for (var i = 0; i < gradient.Length; ++i)
            rhs[i] = -gradient[i];

        var step = DenseLinearSolver.Solve(hessian, rhs);
        // The baseline energy is scaled residual energy plus penalty energy, which is the same sum
        // the line search computes for each trial.
        var backtracking = ApplyStepWithBacktracking(
            data,
            layout,
            step,
            normalizedResidualBefore.TotalEnergy + penaltyEnergyBefore,
            penalties,
            additionalPenalties,
            scaling,
            topology);
        // Re-evaluated after the line search, so a rejected step reports after values equal to the
        // before values.
        var residualAfter = EvaluateResiduals(data, includeFixedNodes: false, ForceScaling.Identity, topology);
        var normalizedResidualAfter = EvaluateResiduals(data, includeFixedNodes: false, scaling, topology);
        var penaltyEnergyAfter = EvaluatePenaltyEnergy(data, penalties, topology) + EvaluatePenaltyEnergy(data, additionalPenalties, topology);
        return new NewtonStepResult
        {
            Iteration = iteration,
            VariableCount = layout.VariableCount,
            NodeVariableCount = layout.NodeVariableCount,
            ForceVariableCount = layout.ForceVariableCount,
            EquilibriumNodeCount = equilibriumNodeCount,
            EnergyBefore = residualBefore.TotalEnergy,
            EnergyAfter = residualAfter.TotalEnergy,
            NormalizedEnergyBefore = normalizedResidualBefore.TotalEnergy,
            NormalizedEnergyAfter = normalizedResidualAfter.TotalEnergy,
            PenaltyEnergyBefore = penaltyEnergyBefore,
            PenaltyEnergyAfter = penaltyEnergyAfter,
            GradientNorm = gradientNorm,
            StepNorm = DenseLinearSolver.L2Norm(step) * backtracking.Scale,
            AcceptedStepScale = backtracking.Scale,
            BacktrackingSteps = backtracking.BacktrackingSteps,
            BacktrackingAccepted = backtracking.Accepted,
            Gamma = effectiveDamping,
            RequestedGamma = gamma,
            DynamicDamping = gamma < 0.0,
            Normalized = norm,
            XyForceScale = scaling.Xy,
            ZForceScale = scaling.Z,
            ForceVariablesActive = allowForceChange,
            ResidualBefore = residualBefore,
            ResidualAfter = residualAfter
        };
    }

    /// <summary>
    /// A negative gamma selects dynamic damping. Example: gamma -1 with gradient norm 0.3 gives
    /// 0.3, and a gradient norm of 0 gives 1e-8. A non-negative gamma is used as given.
    /// </summary>
    private static double ResolveDamping(double gamma, double gradientNorm)
        => gamma < 0.0 ? Math.Max(gradientNorm, DynamicDampingFloor) : gamma;

    /// <summary>
    /// Returns None both for null and for options with no active term, so later code can call
    /// HasAnyPenalty without a null check.
    /// </summary>
    private static NewtonPenaltyOptions CapturePenalties(NewtonStructure data, NewtonPenaltyOptions? penalties)
    {
        var options = penalties ?? NewtonPenaltyOptions.None;
        return options.HasAnyPenalty ? options.CaptureMissingTargets(data) : NewtonPenaltyOptions.None;
    }

    /// <summary>
    /// A prepared topology is reused only when it matches the structure and allowForceChange. A
    /// null one is built fresh for this call.
    /// </summary>
    private static NewtonTopology ResolveTopology(
        NewtonStructure data,
        bool allowForceChange,
        NewtonPenaltyOptions penalties,
        NewtonTopology? topology)
    {
        if (topology is null)
            return NewtonTopology.Prepare(data, allowForceChange, additionalMovableVertices: null);

        if (!topology.IsCompatible(data, allowForceChange, additionalMovableVertices: null))
            throw new ArgumentException("The supplied NewtonTopology is not compatible with the structure or options.", nameof(topology));

        return topology;
    }

    /// <summary>
    /// Returns half the squared norm of the scaled residual, so its value equals the node's scaled
    /// energy in EvaluateResiduals. The scalar carries the local gradient and Hessian used by
    /// Assemble.
    /// </summary>
    private static AutoDiffScalar EvaluateNodeObjective(
        NewtonStructure data,
        NewtonLocalEquilibrium local,
        int nodeIndex,
        IReadOnlyList<NewtonNeighbor> neighbors,
        ForceScaling scaling)
    {
        var (residualX, residualY, residualZ) = EvaluateNodeResidual(data, local, nodeIndex, neighbors);
        var scaledX = residualX * scaling.Xy;
        var scaledY = residualY * scaling.Xy;
        var scaledZ = residualZ * scaling.Z;
        return (scaledX * scaledX + scaledY * scaledY + scaledZ * scaledZ) * 0.5;
    }

    /// <summary>
    /// Uses the same sign convention as ComputeResidualVector: each edge force acts along the unit
    /// vector from the node toward its neighbour, and loads are added as constants.
    /// </summary>
    private static (AutoDiffScalar X, AutoDiffScalar Y, AutoDiffScalar Z) EvaluateNodeResidual(
        NewtonStructure data,
        NewtonLocalEquilibrium local,
        int nodeIndex,
        IReadOnlyList<NewtonNeighbor> neighbors)
    {
        var localWidth = local.GlobalIds.Count;
        // All scalars in this node's expression share a width equal to its local variable count,
        // which AutoDiffScalar arithmetic needs.
        var residualX = AutoDiffScalar.Constant(0.0, localWidth);
        var residualY = AutoDiffScalar.Constant(0.0, localWidth);
        var residualZ = AutoDiffScalar.Constant(0.0, localWidth);

        foreach (var neighbor in neighbors)
        {
            var neighborIndex = neighbor.NodeIndex;
            // Fixed coordinates become constants and variable ones become seeded variables, so
            // derivatives flow only into solver variables.
            var cx = Coordinate(data, local, nodeIndex, 0);
            var cy = Coordinate(data, local, nodeIndex, 1);
            var cz = Coordinate(data, local, nodeIndex, 2);
            var nx = Coordinate(data, local, neighborIndex, 0);
            var ny = Coordinate(data, local, neighborIndex, 1);
            var nz = Coordinate(data, local, neighborIndex, 2);

            var dx = nx - cx;
            var dy = ny - cy;
            var dz = nz - cz;
            // The check is on the value only. A collapsed edge throws rather than dividing by a
            // near-zero length.
            var lengthSquared = dx * dx + dy * dy + dz * dz;
            if (lengthSquared.Value <= MinLengthSquared)
                throw new InvalidOperationException($"Edge adjacent to node {nodeIndex} has near-zero length.");

            var length = lengthSquared.Sqrt();
            var unitX = dx / length;
            var unitY = dy / length;
            var unitZ = dz / length;

            // Parallel edges between the same pair share one direction, and each adds its own
            // force.
            foreach (var edgeId in neighbor.EdgeIds)
            {
                var force = Force(data, local, edgeId);
                residualX += unitX * force;
                residualY += unitY * force;
                residualZ += unitZ * force;
            }
        }

        // Loads are plain vectors, so they shift the residual value without adding derivatives.
        var load = SumLoads(data, nodeIndex);
        residualX += load.X;
        residualY += load.Y;
        residualZ += load.Z;

        return (residualX, residualY, residualZ);
    }

    /// <summary>
    /// Scatters a local objective into the global system. Local row i maps to global row
    /// globalIds[i], and local entries are added, not assigned.
    /// </summary>
    private static void Assemble(
        AutoDiffScalar objective,
        IReadOnlyList<int> globalIds,
        double[] gradient,
        double[,] hessian)
    {
        for (var row = 0; row < globalIds.Count; ++row)
        {
            var globalRow = globalIds[row];
            gradient[globalRow] += objective.Gradient[row];
            for (var column = 0; column < globalIds.Count; ++column)
            {
                var globalColumn = globalIds[column];
                hessian[globalRow, globalColumn] += objective.Hessian[row, column];
            }
        }
    }

    /// <summary>
    /// Assembles each penalty family in turn into the shared gradient and Hessian. Each family
    /// returns immediately when its weight is non-positive or its targets are null.
    /// </summary>
    private static double AssemblePenaltyTerms(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions? penalties,
        double[] gradient,
        double[,] hessian)
    {
        // Callers pass captured options, which are None rather than null when no penalty is
        // active.
        if (!penalties!.HasAnyPenalty)
            return 0.0;

        var energy = 0.0;

        energy += AssembleNodeConstraintPenalties(data, topology, penalties, gradient, hessian);
        energy += AssembleNodePlanePenalties(data, topology, penalties, gradient, hessian);
        energy += AssembleForcePenalties(data, topology, penalties, gradient, hessian);
        energy += AssembleEdgeLengthPenalties(data, topology, penalties, gradient, hessian);
        energy += AssembleEdgeDirectionPenalties(data, topology, penalties, gradient, hessian);
        energy += AssembleSupportReactionPenalties(data, topology, penalties, gradient, hessian);

        return energy;
    }

    /// <summary>
    /// Pulls each targeted coordinate toward its target with energy 0.5·w·(x − t)². Axes for which
    /// the topology gives no local set are skipped, so fixed coordinates get no penalty.
    /// </summary>
    private static double AssembleNodeConstraintPenalties(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions penalties,
        double[] gradient,
        double[,] hessian)
    {
        if (penalties.NodeConstraintWeight <= 0.0 || penalties.NodePositionTargets is null)
            return 0.0;

        var energy = 0.0;
        foreach (var (nodeIndex, target) in penalties.NodePositionTargets)
        {
            if (nodeIndex < 0 || nodeIndex >= data.V_all.Count)
                continue;

            for (var axis = 0; axis < 3; ++axis)
            {
                var local = topology.GetCoordinateLocal(nodeIndex, axis);
                if (local is null)
                    continue;

                var coordinate = Coordinate(data, local, nodeIndex, axis);
                var delta = coordinate - Coordinate(target, axis);
                // Example: w = 2, x = 1.5 and t = 1 give 0.5·2·0.25 = 0.25, with gradient w·(x −
                // t) = 1.
                var penalty = delta * delta * (0.5 * penalties.NodeConstraintWeight);
                energy += penalty.Value;
                Assemble(penalty, local.GlobalIds, gradient, hessian);
            }
        }

        return energy;
    }

    /// <summary>
    /// Penalises a node's signed distance from its target plane, with energy 0.5·w·d².
    /// </summary>
    private static double AssembleNodePlanePenalties(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions penalties,
        double[] gradient,
        double[,] hessian)
    {
        if (penalties.NodePlaneWeight <= 0.0 || penalties.NodePlaneTargets is null)
            return 0.0;

        var energy = 0.0;
        foreach (var (nodeIndex, targetPlane) in penalties.NodePlaneTargets)
        {
            var local = topology.GetNodeCoordinateLocal(nodeIndex);
            if (local is null || local.GlobalIds.Count == 0)
                continue;

            var normal = targetPlane.Normal;
            // Planes with non-finite data or a degenerate normal are skipped rather than producing
            // NaN derivatives.
            if (!IsFinite(targetPlane.OriginX)
                || !IsFinite(targetPlane.OriginY)
                || !IsFinite(targetPlane.OriginZ)
                || !IsFinite(normal.X)
                || !IsFinite(normal.Y)
                || !IsFinite(normal.Z)
                || normal.SquareLength <= MinLengthSquared)
                continue;

            normal = Normalize(normal);
            var cx = Coordinate(data, local, nodeIndex, 0);
            var cy = Coordinate(data, local, nodeIndex, 1);
            var cz = Coordinate(data, local, nodeIndex, 2);
            // The normal is normalised first, so d is a true distance. Example: normal (0, 0, 2),
            // origin at z = 0, node at z = 3, w = 1 gives d = 3 and energy 4.5.
            var signedDistance = (cx - targetPlane.OriginX) * normal.X
                + (cy - targetPlane.OriginY) * normal.Y
                + (cz - targetPlane.OriginZ) * normal.Z;
            var penalty = signedDistance * signedDistance * (0.5 * penalties.NodePlaneWeight);
            energy += penalty.Value;
            Assemble(penalty, local.GlobalIds, gradient, hessian);
        }

        return energy;
    }

    /// <summary>
    /// Pulls each targeted edge force toward its target value. Edges whose force the topology does
    /// not expose are skipped.
    /// </summary>
    private static double AssembleForcePenalties(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions penalties,
        double[] gradient,
        double[,] hessian)
    {
        if (penalties.ForceWeight <= 0.0 || penalties.ForceTargets is null)
            return 0.0;

        var energy = 0.0;
        foreach (var (edgeId, target) in penalties.ForceTargets)
        {
            // A null local set means the topology has no derivative context for this edge's force,
            // so it gets no gradient term.
            var local = topology.GetForceLocal(edgeId);
            if (local is null)
                continue;

            var force = Force(data, local, edgeId);
            var delta = force - target;
            var penalty = delta * delta * (0.5 * penalties.ForceWeight);
            energy += penalty.Value;
            Assemble(penalty, local.GlobalIds, gradient, hessian);
        }

        return energy;
    }

    /// <summary>
    /// Pulls edge lengths toward their targets. EdgeLength throws for a collapsed edge rather than
    /// skipping it.
    /// </summary>
    private static double AssembleEdgeLengthPenalties(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions penalties,
        double[] gradient,
        double[,] hessian)
    {
        if (penalties.EdgeLengthWeight <= 0.0 || penalties.EdgeLengthTargets is null)
            return 0.0;

        var energy = 0.0;
        foreach (var (edgeId, target) in penalties.EdgeLengthTargets)
        {
            // Targets naming an edge ID absent from data.Edges are ignored.
            if (!data.Edges.TryGetValue(edgeId, out var edge))
                continue;

            var local = topology.GetEdgeLocal(edgeId);
            if (local is null)
                continue;

            if (local.GlobalIds.Count == 0)
                continue;

            var length = EdgeLength(data, local, edge.A, edge.B);
            var delta = length - target;
            var penalty = delta * delta * (0.5 * penalties.EdgeLengthWeight);
            energy += penalty.Value;
            Assemble(penalty, local.GlobalIds, gradient, hessian);
        }

        return energy;
    }

    /// <summary>
    /// Pulls an edge's A-to-B unit direction toward a normalised target. Only the target's
    /// direction matters, not its length.
    /// </summary>
    private static double AssembleEdgeDirectionPenalties(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions penalties,
        double[] gradient,
        double[,] hessian)
    {
        if (penalties.EdgeDirectionWeight <= 0.0 || penalties.EdgeDirectionTargets is null)
            return 0.0;

        var energy = 0.0;
        foreach (var (edgeId, rawTarget) in penalties.EdgeDirectionTargets)
        {
            if (!data.Edges.TryGetValue(edgeId, out var edge))
                continue;

            var target = rawTarget;
            if (target.SquareLength <= MinLengthSquared)
                continue;

            target = Normalize(target);

            var local = topology.GetEdgeLocal(edgeId);
            if (local is null)
                continue;

            if (local.GlobalIds.Count == 0)
                continue;

            var (directionX, directionY, directionZ) = EdgeDirection(data, local, edge.A, edge.B);
            var deltaX = directionX - target.X;
            var deltaY = directionY - target.Y;
            var deltaZ = directionZ - target.Z;
            // For unit vectors, |u − t|² = 2 − 2cos θ, so the energy is w·(1 − cos θ). A reversed
            // edge costs 2w and an aligned one costs 0.
            var penalty = (deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ) * (0.5 * penalties.EdgeDirectionWeight);
            energy += penalty.Value;
            Assemble(penalty, local.GlobalIds, gradient, hessian);
        }

        return energy;
    }

    /// <summary>
    /// Penalises direction and magnitude of each listed node's reaction, taken as the negated
    /// residual built from the node plan's neighbours and loads.
    /// </summary>
    private static double AssembleSupportReactionPenalties(
        NewtonStructure data,
        NewtonTopology topology,
        NewtonPenaltyOptions penalties,
        double[] gradient,
        double[,] hessian)
    {
        var hasDirection = penalties.SupportReactionDirectionWeight > 0.0 && penalties.SupportReactionDirectionTargets is not null;
        var hasMagnitude = penalties.SupportReactionMagnitudeWeight > 0.0 && penalties.SupportReactionMagnitudeTargets is not null;
        if (!hasDirection && !hasMagnitude)
            return 0.0;

        var energy = 0.0;
        // A node listed under both target kinds is processed once, and one reaction expression
        // serves both penalties.
        var reactionNodeIds = new HashSet<int>();

        if (hasDirection)
            reactionNodeIds.UnionWith(penalties.SupportReactionDirectionTargets!.Keys);

        if (hasMagnitude)
            reactionNodeIds.UnionWith(penalties.SupportReactionMagnitudeTargets!.Keys);

        foreach (var nodeIndex in reactionNodeIds)
        {
            // Nodes without a plan, or whose plan touches no variables, are skipped.
            var plan = topology.GetNodePlan(nodeIndex);
            if (plan is null)
                continue;

            var local = plan.Local;
            if (local.GlobalIds.Count == 0)
                continue;

            var (residualX, residualY, residualZ) = EvaluateNodeResidual(data, local, nodeIndex, plan.Neighbors);
            var reactionX = -residualX;
            var reactionY = -residualY;
            var reactionZ = -residualZ;
            var reactionNormSquared = reactionX * reactionX + reactionY * reactionY + reactionZ * reactionZ;
            // A near-zero reaction has no direction, so both penalties for that node are skipped
            // at this point.
            if (reactionNormSquared.Value <= MinLengthSquared)
                continue;

            var reactionNorm = reactionNormSquared.Sqrt();

            // The raw target is normalised, so it only sets a direction. Targets shorter than the
            // cutoff are ignored.
            if (hasDirection && penalties.SupportReactionDirectionTargets!.TryGetValue(nodeIndex, out var rawTarget) && rawTarget.SquareLength > MinLengthSquared)
            {
                var target = Normalize(rawTarget);
                var directionX = reactionX / reactionNorm;
                var directionY = reactionY / reactionNorm;
                var directionZ = reactionZ / reactionNorm;
                var deltaX = directionX - target.X;
                var deltaY = directionY - target.Y;
                var deltaZ = directionZ - target.Z;
                var penalty = (deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ) * (0.5 * penalties.SupportReactionDirectionWeight);
                energy += penalty.Value;
                Assemble(penalty, local.GlobalIds, gradient, hessian);
            }

            // Magnitude energy is 0.5·w·(|R| − target)². Example: |R| = 12, target 10, w = 1 gives
            // 2.
            if (hasMagnitude && penalties.SupportReactionMagnitudeTargets!.TryGetValue(nodeIndex, out var targetMagnitude))
            {
                var delta = reactionNorm - targetMagnitude;
                var penalty = delta * delta * (0.5 * penalties.SupportReactionMagnitudeWeight);
                energy += penalty.Value;
                Assemble(penalty, local.GlobalIds, gradient, hessian);
            }
        }

        return energy;
    }

    /// <summary>
    /// Tries scales 1, 1/2, 1/4 and so on, accepting the first trial whose scaled residual energy
    /// plus penalty energy does not exceed energyBefore. If even 1/4096 fails, data is restored and
    /// scale 0 is reported.
    /// </summary>
    private static BacktrackingResult ApplyStepWithBacktracking(
        NewtonStructure data,
        NewtonVariableLayout layout,
        double[] step,
        double energyBefore,
        NewtonPenaltyOptions? penalties,
        NewtonPenaltyOptions? additionalPenalties,
        ForceScaling scaling,
        NewtonTopology topology)
    {
        // The snapshot is taken once. Every trial starts from it, so steps never compound.
        var originalPoints = data.V_all.ToList();
        var originalForces = data.EdgeFs.ToList();
        var scale = 1.0;

        for (var attempt = 0; attempt <= MaxBacktrackingSteps; ++attempt)
        {
            // Restoring before each trial also runs on the first attempt, which replaces data's
            // list instances even when the full step is accepted.
            RestoreState(data, originalPoints, originalForces);
            ApplyScaledStep(data, layout, step, scale);

            var residual = EvaluateResiduals(data, includeFixedNodes: false, scaling, topology);
            var penaltyEnergy = EvaluatePenaltyEnergy(data, penalties, topology) + EvaluatePenaltyEnergy(data, additionalPenalties, topology);
            var totalEnergy = residual.TotalEnergy + penaltyEnergy;
            // Equal energy is accepted, so a step that changes nothing still succeeds at scale 1.
            if (totalEnergy <= energyBefore || scale <= MinBacktrackingScale)
            {
                var accepted = totalEnergy <= energyBefore;
                // On the last allowed scale a rejected trial is undone, so a failed search leaves
                // the structure as it was.
                if (!accepted)
                    RestoreState(data, originalPoints, originalForces);

                return new BacktrackingResult(accepted ? scale : 0.0, attempt, Accepted: accepted);
            }

            // Halving gives the scale sequence 1, 0.5, 0.25 and so on down to 2^-12.
            scale *= 0.5;
        }

        RestoreState(data, originalPoints, originalForces);
        return new BacktrackingResult(0.0, MaxBacktrackingSteps, Accepted: false);
    }

    /// <summary>
    /// Adds scale·step to every node coordinate and edge force that has a variable index, then
    /// refreshes the edge lines. A negative index marks a value that stays fixed.
    /// </summary>
    private static void ApplyScaledStep(NewtonStructure data, NewtonVariableLayout layout, double[] step, double scale)
    {
        for (var nodeIndex = 0; nodeIndex < data.V_all.Count; ++nodeIndex)
        {
            var point = data.V_all[nodeIndex];
            var xVar = layout.GetNodeVariable(nodeIndex, 0);
            var yVar = layout.GetNodeVariable(nodeIndex, 1);
            var zVar = layout.GetNodeVariable(nodeIndex, 2);

            if (xVar >= 0)
                point.X += scale * step[xVar];
            if (yVar >= 0)
                point.Y += scale * step[yVar];
            if (zVar >= 0)
                point.Z += scale * step[zVar];

            // Point3d is a value type, so the modified copy has to be written back into the list.
            data.V_all[nodeIndex] = point;
        }

        // Force variables are looked up by position in EdgeFs, so every slot is visited whether or
        // not it appears in data.Edges.
        for (var edgeId = 0; edgeId < data.EdgeFs.Count; ++edgeId)
        {
            var fVar = layout.GetForceVariable(edgeId);
            if (fVar >= 0)
                data.EdgeFs[edgeId] += scale * step[fVar];
        }

        // Keeps EdgeLns consistent with the moved points, because reports and callers read lines
        // separately from V_all.
        RebuildEdgeLines(data);
    }

    /// <summary>
    /// Assigns fresh copies so later changes to data's lists cannot alter the snapshot reused by
    /// the next trial.
    /// </summary>
    private static void RestoreState(NewtonStructure data, List<Point3d> points, List<double> forces)
    {
        data.V_all = points.ToList();
        data.EdgeFs = forces.ToList();
        RebuildEdgeLines(data);
    }

    /// <summary>
    /// Rebuilds each graph edge's line from its endpoints. IDs outside EdgeLns are skipped.
    /// </summary>
    private static void RebuildEdgeLines(NewtonStructure data)
    {
        foreach (var (edgeId, edge) in data.Edges.OrderBy(pair => pair.Key))
        {
            if (edgeId < 0 || edgeId >= data.EdgeLns.Count)
                continue;

            data.EdgeLns[edgeId] = new Line(data.V_all[edge.A], data.V_all[edge.B]);
        }
    }

    /// <summary>
    /// Returns the differentiable A-to-B length and throws when it is below the cutoff, so callers
    /// never divide by zero.
    /// </summary>
    private static AutoDiffScalar EdgeLength(NewtonStructure data, NewtonLocalEquilibrium local, int fromNode, int toNode)
    {
        var (dx, dy, dz) = EdgeDelta(data, local, fromNode, toNode);
        var lengthSquared = dx * dx + dy * dy + dz * dz;
        if (lengthSquared.Value <= MinLengthSquared)
            throw new InvalidOperationException($"Edge between node {fromNode} and node {toNode} has near-zero length.");

        return lengthSquared.Sqrt();
    }

    /// <summary>
    /// Both the delta and the length are built from the same seeded coordinates, so the quotient
    /// carries correct derivatives through the normalisation.
    /// </summary>
    private static (AutoDiffScalar X, AutoDiffScalar Y, AutoDiffScalar Z) EdgeDirection(
        NewtonStructure data,
        NewtonLocalEquilibrium local,
        int fromNode,
        int toNode)
    {
        var (dx, dy, dz) = EdgeDelta(data, local, fromNode, toNode);
        var length = EdgeLength(data, local, fromNode, toNode);
        return (dx / length, dy / length, dz / length);
    }

    /// <summary>
    /// Returns the vector from fromNode to toNode. Each endpoint is a constant or a variable
    /// according to the layout.
    /// </summary>
    private static (AutoDiffScalar X, AutoDiffScalar Y, AutoDiffScalar Z) EdgeDelta(
        NewtonStructure data,
        NewtonLocalEquilibrium local,
        int fromNode,
        int toNode)
    {
        var cx = Coordinate(data, local, fromNode, 0);
        var cy = Coordinate(data, local, fromNode, 1);
        var cz = Coordinate(data, local, fromNode, 2);
        var nx = Coordinate(data, local, toNode, 0);
        var ny = Coordinate(data, local, toNode, 1);
        var nz = Coordinate(data, local, toNode, 2);

        return (nx - cx, ny - cy, nz - cz);
    }

    /// <summary>
    /// Seeds a coordinate as an AD variable at its local slot when the layout gives it a global
    /// index, otherwise as a constant of the same width.
    /// </summary>
    private static AutoDiffScalar Coordinate(NewtonStructure data, NewtonLocalEquilibrium local, int nodeIndex, int axis)
    {
        var global = local.Layout.GetNodeVariable(nodeIndex, axis);
        var value = NewtonVariableLayout.GetNodeCoordinate(data, nodeIndex, axis);
        if (global < 0)
            return AutoDiffScalar.Constant(value, local.GlobalIds.Count);

        var localIndex = local.GetLocalId(global);
        return AutoDiffScalar.Variable(value, local.GlobalIds.Count, localIndex);
    }

    /// <summary>
    /// Maps axis 0, 1 and 2 to X, Y and Z. Any other axis throws.
    /// </summary>
    private static double Coordinate(Point3d point, int axis)
    {
        return axis switch
        {
            0 => point.X,
            1 => point.Y,
            2 => point.Z,
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        };
    }

    /// <summary>
    /// Same seeding rule as Coordinate, applied to an edge force. The current value comes from
    /// data.EdgeFs.
    /// </summary>
    private static AutoDiffScalar Force(NewtonStructure data, NewtonLocalEquilibrium local, int edgeId)
    {
        var global = local.Layout.GetForceVariable(edgeId);
        var value = GetEdgeForce(data, edgeId);
        if (global < 0)
            return AutoDiffScalar.Constant(value, local.GlobalIds.Count);

        var localIndex = local.GetLocalId(global);
        return AutoDiffScalar.Variable(value, local.GlobalIds.Count, localIndex);
    }

    /// <summary>
    /// Throws for IDs without an EdgeFs slot rather than returning a default force.
    /// </summary>
    private static double GetEdgeForce(NewtonStructure data, int edgeId)
    {
        if (edgeId < 0 || edgeId >= data.EdgeFs.Count)
            throw new ArgumentOutOfRangeException(nameof(edgeId), $"Edge force {edgeId} is missing.");

        return data.EdgeFs[edgeId];
    }

    /// <summary>
    /// Sums every load vector on the node. An empty LoadVecs, which ValidateInput allows, gives
    /// zero for every node.
    /// </summary>
    private static Vector3d SumLoads(NewtonStructure data, int nodeIndex)
    {
        if (data.LoadVecs is null || nodeIndex < 0 || nodeIndex >= data.LoadVecs.Count)
            return Vector3d.Zero;

        var sum = Vector3d.Zero;
        foreach (var load in data.LoadVecs[nodeIndex])
            sum += load;
        return sum;
    }

    /// <summary>
    /// Plain-double residual: each edge force times the unit vector toward the neighbour, plus
    /// loads. Example: node at the origin, neighbour at (2, 0, 0) with force 5, and load (−5, 0, 0)
    /// give a zero residual, so a positive force pulls the node toward its neighbour.
    /// </summary>
    private static Vector3d ComputeResidualVector(
        NewtonStructure data,
        int nodeIndex,
        NewtonNodePlan? plan = null)
    {
        var residual = Vector3d.Zero;
        var center = data.V_all[nodeIndex];

        // The local function captures residual and center, so calls from either neighbour source
        // add into the same sum.
        void AccumulateNeighbor(int neighborIndex, IEnumerable<int> edgeIds)
        {
            var direction = data.V_all[neighborIndex] - center;
            if (direction.SquareLength <= MinLengthSquared)
                throw new InvalidOperationException($"Edge adjacent to node {nodeIndex} has near-zero length.");

            direction = Normalize(direction);
            foreach (var edgeId in edgeIds)
                residual += direction * GetEdgeForce(data, edgeId);
        }

        // A node plan, when given, fixes the neighbour set. Otherwise data.Adj is used, and a node
        // absent from Adj contributes only its loads.
        if (plan is not null)
        {
            foreach (var neighbor in plan.Neighbors)
                AccumulateNeighbor(neighbor.NodeIndex, neighbor.EdgeIds);
        }
        else if (data.Adj.TryGetValue(nodeIndex, out var adjacency))
        {
            foreach (var (neighborIndex, edgeIds) in adjacency)
                AccumulateNeighbor(neighborIndex, edgeIds);
        }

        residual += SumLoads(data, nodeIndex);

        return residual;
    }

    /// <summary>
    /// Plain-double counterpart of the assembled penalties, used for the energy before and after a
    /// step and for each line-search trial. With a null topology the node-position and node-plane
    /// terms add nothing, because their availability checks go through the topology.
    /// </summary>
    private static double EvaluatePenaltyEnergy(NewtonStructure data, NewtonPenaltyOptions? penalties, NewtonTopology? topology = null)
    {
        if (!penalties!.HasAnyPenalty)
            return 0.0;

        var energy = 0.0;

        if (penalties.NodeConstraintWeight > 0.0 && penalties.NodePositionTargets is not null)
        {
            foreach (var (nodeIndex, target) in penalties.NodePositionTargets)
            {
                if (nodeIndex < 0 || nodeIndex >= data.V_all.Count)
                    continue;
                var point = data.V_all[nodeIndex];
                for (var axis = 0; axis < 3; ++axis)
                {
                    // Matches the assembly rule: only axes that have a coordinate local set are
                    // charged.
                    if (topology?.GetCoordinateLocal(nodeIndex, axis) is null)
                        continue;
                    var delta = Coordinate(point, axis) - Coordinate(target, axis);
                    energy += 0.5 * penalties.NodeConstraintWeight * delta * delta;
                }
            }
        }

        if (penalties.NodePlaneWeight > 0.0 && penalties.NodePlaneTargets is not null)
        {
            foreach (var (nodeIndex, targetPlane) in penalties.NodePlaneTargets)
            {
                var local = topology?.GetNodeCoordinateLocal(nodeIndex);
                if (local is null || local.GlobalIds.Count == 0)
                    continue;

                var normal = targetPlane.Normal;
                if (!IsFinite(targetPlane.OriginX)
                    || !IsFinite(targetPlane.OriginY)
                    || !IsFinite(targetPlane.OriginZ)
                    || !IsFinite(normal.X)
                    || !IsFinite(normal.Y)
                    || !IsFinite(normal.Z)
                    || normal.SquareLength <= MinLengthSquared)
                    continue;

                normal = Normalize(normal);
                // Point minus origin, dotted with the unit normal, gives the same signed distance
                // as the AD version.
                var delta = data.V_all[nodeIndex] - targetPlane.Origin;
                var signedDistance = delta * normal;
                energy += 0.5 * penalties.NodePlaneWeight * signedDistance * signedDistance;
            }
        }

        if (penalties.ForceWeight > 0.0 && penalties.ForceTargets is not null)
        {
            foreach (var (edgeId, target) in penalties.ForceTargets)
            {
                // Unlike the assembled version, this term does not consult the topology, so
                // targets on non-variable forces still add energy.
                if (edgeId < 0 || edgeId >= data.EdgeFs.Count)
                    continue;
                var delta = data.EdgeFs[edgeId] - target;
                energy += 0.5 * penalties.ForceWeight * delta * delta;
            }
        }

        if (penalties.EdgeLengthWeight > 0.0 && penalties.EdgeLengthTargets is not null)
        {
            foreach (var (edgeId, target) in penalties.EdgeLengthTargets)
            {
                if (!data.Edges.TryGetValue(edgeId, out var edge))
                    continue;
                var p0 = data.V_all[edge.A];
                var p1 = data.V_all[edge.B];
                // Uses the unscaled Euclidean length between endpoints A and B.
                var length = p0.DistanceTo(p1);
                var delta = length - target;
                energy += 0.5 * penalties.EdgeLengthWeight * delta * delta;
            }
        }

        if (penalties.EdgeDirectionWeight > 0.0 && penalties.EdgeDirectionTargets is not null)
        {
            foreach (var (edgeId, rawTarget) in penalties.EdgeDirectionTargets)
            {
                if (!data.Edges.TryGetValue(edgeId, out var edge))
                    continue;
                var geometry = data.V_all[edge.B] - data.V_all[edge.A];
                var target = rawTarget;
                // A collapsed edge or a too-short target is skipped here rather than throwing.
                if (geometry.SquareLength <= MinLengthSquared || target.SquareLength <= MinLengthSquared)
                    continue;
                geometry = Normalize(geometry);
                target = Normalize(target);
                var delta = geometry - target;
                energy += 0.5 * penalties.EdgeDirectionWeight * delta.SquareLength;
            }
        }

        if (penalties.SupportReactionDirectionWeight > 0.0 && penalties.SupportReactionDirectionTargets is not null)
        {
            foreach (var (nodeIndex, rawTarget) in penalties.SupportReactionDirectionTargets)
            {
                // The reaction is the negated residual, taken from the node plan when the topology
                // has one and from data.Adj otherwise.
                var reaction = -ComputeResidualVector(data, nodeIndex, topology?.GetNodePlan(nodeIndex));
                var target = rawTarget;
                if (reaction.SquareLength <= MinLengthSquared || target.SquareLength <= MinLengthSquared)
                    continue;

                reaction = Normalize(reaction);
                target = Normalize(target);
                var delta = reaction - target;
                energy += 0.5 * penalties.SupportReactionDirectionWeight * delta.SquareLength;
            }
        }

        if (penalties.SupportReactionMagnitudeWeight > 0.0 && penalties.SupportReactionMagnitudeTargets is not null)
        {
            foreach (var (nodeIndex, target) in penalties.SupportReactionMagnitudeTargets)
            {
                // No near-zero check here, so a zero reaction against a target of 4 with w = 1
                // still adds 8.
                var reaction = -ComputeResidualVector(data, nodeIndex, topology?.GetNodePlan(nodeIndex));
                var reactionNorm = reaction.Length;
                var delta = reactionNorm - target;
                energy += 0.5 * penalties.SupportReactionMagnitudeWeight * delta * delta;
            }
        }

        return energy;
    }

    /// <summary>
    /// Lists edges in ascending ID order. ForceAtFrom points from the From node toward the To node
    /// scaled by the force, and ForceAtTo is its negation.
    /// </summary>
    private static List<EdgeState> EvaluateEdges(NewtonStructure data)
    {
        var states = new List<EdgeState>();
        foreach (var (edgeId, edge) in data.Edges.OrderBy(pair => pair.Key))
        {
            var from = data.V_all[edge.A];
            var to = data.V_all[edge.B];
            var delta = to - from;
            var length = delta.Length;
            // A zero-length edge keeps a zero direction, so both end forces come out as zero
            // vectors.
            if (length > 0.0)
                delta = Normalize(delta);

            var force = data.EdgeFs[edgeId];
            states.Add(new EdgeState
            {
                EdgeId = edgeId,
                FromNode = edge.A,
                ToNode = edge.B,
                From = from,
                To = to,
                Length = length,
                DirectionFromTo = delta,
                InternalForce = force,
                ForceAtFrom = delta * force,
                ForceAtTo = (-delta) * force
            });
        }

        return states;
    }

    /// <summary>
    /// Reports each vertex's fixity flags. Entries missing from a shorter DOF array are reported as
    /// not fixed.
    /// </summary>
    private static List<NodeConstraintState> EvaluateNodeConstraints(NewtonStructure data)
    {
        var states = new List<NodeConstraintState>();
        for (var nodeIndex = 0; nodeIndex < data.V_all.Count; ++nodeIndex)
        {
            var dof = ConstraintDof(data, nodeIndex);
            states.Add(new NodeConstraintState
            {
                NodeIndex = nodeIndex,
                Position = data.V_all[nodeIndex],
                IsEquilibriumNode = IsEquilibriumNode(data, nodeIndex),
                IsSupportNode = IsSupportNode(data, nodeIndex),
                FixX = dof.Length >= 1 && dof[0],
                FixY = dof.Length >= 2 && dof[1],
                FixZ = dof.Length >= 3 && dof[2],
                HasRotationalDofData = dof.Length >= 6,
                FixRx = dof.Length >= 4 && dof[3],
                FixRy = dof.Length >= 5 && dof[4],
                FixRz = dof.Length >= 6 && dof[5]
            });
        }

        return states;
    }

    /// <summary>
    /// Every support node's reaction is the negated residual from data.Adj and loads, which is the
    /// force the support must supply to balance that node.
    /// </summary>
    internal static List<SupportReaction> EvaluateSupportReactions(NewtonStructure data)
    {
        var reactions = new List<SupportReaction>();
        for (var nodeIndex = 0; nodeIndex < data.V_all.Count; ++nodeIndex)
        {
            if (!IsSupportNode(data, nodeIndex))
                continue;

            var freeResidual = ComputeResidualVector(data, nodeIndex);
            var reaction = -freeResidual;
            reactions.Add(new SupportReaction
            {
                NodeIndex = nodeIndex,
                Position = data.V_all[nodeIndex],
                FreeResidual = freeResidual,
                Reaction = reaction,
                ReactionNorm = reaction.Length
            });
        }

        return reactions;
    }

    /// <summary>
    /// Equilibrium nodes are exactly the first FreeCount vertices.
    /// </summary>
    private static bool IsEquilibriumNode(NewtonStructure data, int nodeIndex)
        => nodeIndex >= 0 && nodeIndex < data.FreeCount;

    /// <summary>
    /// A node counts as a support either by index at or above FreeCount or by being listed in
    /// S_fixed, so a free-range node can be both an equilibrium node and a support.
    /// </summary>
    private static bool IsSupportNode(NewtonStructure data, int nodeIndex)
        => nodeIndex >= data.FreeCount || data.S_fixed?.ContainsKey(nodeIndex) == true;

    private static bool[] ConstraintDof(NewtonStructure data, int nodeIndex)
        => NewtonConstraints.GetDof(data, nodeIndex);

    /// <summary>
    /// Returns the zero vector for zero length instead of dividing by zero. Callers check the
    /// cutoff first where a direction is required.
    /// </summary>
    private static Vector3d Normalize(Vector3d vector)
    {
        var length = Math.Sqrt(vector.SquareLength);
        return length <= 0.0 ? Vector3d.Zero : vector / length;
    }

    /// <summary>
    /// Rejects NaN and both infinities, which is used to skip malformed plane targets.
    /// </summary>
    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
