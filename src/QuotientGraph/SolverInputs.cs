/*
 * Defines two value objects passed to solvers. SolverProximalInput is a validated snapshot of
 * penalty weights and sparse per-id position and force targets: it checks its arguments, then
 * copies the targets into read-only dictionaries, and all empty inputs share static empty
 * instances. SolverIterState carries iteration diagnostics, which cells receive through
 * UpdateIterState and pass to each solver's IsActivated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rhino.Geometry;

namespace QuotientGraph
{
    /// <summary>
    /// Input for proximal solvers.
    /// Targets may be sparse; this input carries no graph mapping.
    /// </summary>
    public sealed class SolverProximalInput
    {
        private static readonly IReadOnlyDictionary<int, Point3d> NoPositions
            = new ReadOnlyDictionary<int, Point3d>(new Dictionary<int, Point3d>());

        private static readonly IReadOnlyDictionary<int, double> NoForces
            = new ReadOnlyDictionary<int, double>(new Dictionary<int, double>());

        public static SolverProximalInput Empty { get; } = new(0, 0d, 0d, null, null);

        public SolverProximalInput(
            long version = 0,
            double rhoPosition = 0,
            double rhoForce = 0,
            IReadOnlyDictionary<int, Point3d>? positionTargets = null,
            IReadOnlyDictionary<int, double>? forceTargets = null)
        {
            // double.IsFinite rejects NaN and both infinities, so each weight must be a finite
            // value of at least zero.
            if (rhoPosition < 0 || !double.IsFinite(rhoPosition))
                throw new ArgumentOutOfRangeException(nameof(rhoPosition));
            if (rhoForce < 0 || !double.IsFinite(rhoForce))
                throw new ArgumentOutOfRangeException(nameof(rhoForce));
            // A zero weight is allowed only with no targets. Example: rhoPosition 0 with one
            // position target throws, while rhoPosition 0 with null targets is accepted.
            if (positionTargets != null && positionTargets.Count > 0 && rhoPosition == 0)
                throw new ArgumentException("Position targets require positive rhoPosition.", nameof(rhoPosition));
            if (forceTargets != null && forceTargets.Count > 0 && rhoForce == 0)
                throw new ArgumentException("Force targets require positive rhoForce.", nameof(rhoForce));

            Version = version;
            RhoPosition = rhoPosition;
            RhoForce = rhoForce;
            PositionTargets = CopyPositions(positionTargets);
            ForceTargets = CopyForces(forceTargets);
        }

        public long Version { get; }
        public double RhoPosition { get; }
        public double RhoForce { get; }
        public IReadOnlyDictionary<int, Point3d> PositionTargets { get; }
        public IReadOnlyDictionary<int, double> ForceTargets { get; }
        public bool IsEmpty => PositionTargets.Count == 0 && ForceTargets.Count == 0;

        /// <summary>
        /// Compares only the id sets, sorted, and ignores target values and Version. Example: keys
        /// {3, 1} and {1, 3} match.
        /// </summary>
        public bool HasSameParticipants(SolverProximalInput other)
        {
            return PositionTargets.Keys.OrderBy(value => value).SequenceEqual(other.PositionTargets.Keys.OrderBy(value => value))
                && ForceTargets.Keys.OrderBy(value => value).SequenceEqual(other.ForceTargets.Keys.OrderBy(value => value));
        }

        private static IReadOnlyDictionary<int, Point3d> CopyPositions(
            IReadOnlyDictionary<int, Point3d>? source)
        {
            // Null and empty sources both map to the shared empty dictionary.
            if (source == null || source.Count == 0) return NoPositions;

            var copy = new Dictionary<int, Point3d>(source.Count);
            foreach (var (id, point) in source)
            {
                // A negative id or a non-finite point throws mid-copy, so no partial input is ever
                // built.
                if (id < 0) throw new ArgumentOutOfRangeException(nameof(source));
                if (!point.IsValid)
                    throw new ArgumentException("Position targets must be finite.", nameof(source));
                copy.Add(id, new Point3d(point));
            }

            return new ReadOnlyDictionary<int, Point3d>(copy);
        }

        private static IReadOnlyDictionary<int, double> CopyForces(
            IReadOnlyDictionary<int, double>? source)
        {
            if (source == null || source.Count == 0) return NoForces;

            var copy = new Dictionary<int, double>(source.Count);
            foreach (var (id, force) in source)
            {
                if (id < 0) throw new ArgumentOutOfRangeException(nameof(source));
                if (!double.IsFinite(force))
                    throw new ArgumentException("Force targets must be finite.", nameof(source));
                copy.Add(id, force);
            }

            return new ReadOnlyDictionary<int, double>(copy);
        }
    }

    /// <summary>
    /// Immutable global diagnostic context consumed by an iterative solver.
    /// It is a value object and must not contain a mutable solver or cell.
    /// </summary>
    public readonly struct SolverIterState
    {
        /// <summary>
        /// All zeros, unlike the MaxValue residuals a new Cell starts with.
        /// </summary>
        public static readonly SolverIterState Empty = new SolverIterState(0, 0.0, 0.0, 0.0, 0.0);

        /// <summary>
        /// The shorter constructors use maxResidual as sumResidual and a default reduction rate of
        /// 1.0. Example: (5, 0.2, 0.1) gives SumResidual 0.2 and R_reductionRate 1.0.
        /// </summary>
        public SolverIterState(int iteration, double maxResidual, double rmsResidual)
            : this(iteration, maxResidual, rmsResidual, maxResidual, 1.0) { }

        public SolverIterState(int iteration, double maxResidual, double rmsResidual, double rReductionRate)
            : this(iteration, maxResidual, rmsResidual, maxResidual, rReductionRate) { }

        public SolverIterState(int iteration, double maxResidual, double rmsResidual, double sumResidual, double rReductionRate)
        {
            Iteration = iteration;
            MaxResidual = maxResidual;
            RmsResidual = rmsResidual;
            SumResidual = sumResidual;
            R_reductionRate = rReductionRate;
        }

        public int Iteration { get; }
        public double MaxResidual { get; }
        public double RmsResidual { get; }
        public double SumResidual { get; }
        public double R_reductionRate { get; }
    }
}
