// Small working replacement for KangarooSolver (a projection-based goal solver for Grasshopper):
// only the goal, particle and system members FormAndForce calls.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace KangarooSolver
{
    public class Particle
    {
        public Point3d Position;

        public Particle(Point3d position) { Position = position; }
    }

    public interface IGoal
    {
        /// <summary>Start positions, matched to particles by AssignPIndex.</summary>
        Point3d[] PPos { get; set; }
        int[] PIndex { get; set; }
        Vector3d[] Move { get; set; }
        double[] Weighting { get; set; }
        void Calculate(List<Particle> p);
        object? Output(List<Particle> p);
    }

    /// <summary>PPos, PIndex, Move and Weighting are unset until the goal sets them.</summary>
    public abstract class GoalObject : IGoal
    {
        public Point3d[] PPos { get; set; }
        public int[] PIndex { get; set; }
        public Vector3d[] Move { get; set; }
        public double[] Weighting { get; set; }

        public abstract void Calculate(List<Particle> p);
        public virtual object? Output(List<Particle> p) => null;
    }

    public class PhysicalSystem
    {
        private readonly List<Particle> _particles = new();

        public int ParticleCount() => _particles.Count;

        public void ClearParticles() => _particles.Clear();

        /// <summary>
        /// Points the goal's PIndex at the particle within tol of each PPos, adding a particle
        /// where there is none.
        /// </summary>
        public void AssignPIndex(IGoal goal, double tol)
        {
            var index = new int[goal.PPos.Length];
            for (int i = 0; i < index.Length; i++)
            {
                var p = goal.PPos[i];
                index[i] = _particles.FindIndex(q => q.Position.DistanceTo(p) <= tol);
                if (index[i] < 0)
                {
                    index[i] = _particles.Count;
                    _particles.Add(new Particle(p));
                }
            }
            goal.PIndex = index;
        }

        /// <summary>
        /// Each iteration calls every goal's Calculate in goal order, then moves each particle by
        /// the weighted mean of the moves the goals put on it. Goals run one after another even
        /// when parallel is asked, since a goal may set positions that the next one reads.
        /// </summary>
        public void Step(List<IGoal> goals, bool parallel, int iterations)
        {
            for (int it = 0; it < iterations; it++)
            {
                goals.ForEach(g => g.Calculate(_particles));

                var sum = new Vector3d[_particles.Count];
                var weight = new double[_particles.Count];
                foreach (var g in goals)
                {
                    for (int i = 0; i < g.PIndex.Length; i++)
                    {
                        int k = g.PIndex[i];
                        sum[k] += g.Move[i] * g.Weighting[i];
                        weight[k] += g.Weighting[i];
                    }
                }
                for (int k = 0; k < _particles.Count; k++)
                    if (weight[k] > 0) _particles[k].Position += sum[k] / weight[k];
            }
        }

        public List<object> GetOutput(List<IGoal> goals) => goals.Select(g => g.Output(_particles)!).ToList();
    }
}
