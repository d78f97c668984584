/*
 * Builds goal objects for the KangarooSolver particle solver from a point list and its per-vertex
 * adjacency, and runs that solver one step at a time. EquilibriumConst puts one Nodes goal first,
 * then adds one Angle2 goal for each adjacency entry; each Angle2 pulls the edge from a vertex to
 * its neighbour into line with a given direction vector. Vmove_Ad computes a move for each vertex
 * from neighbour distances, edge forces and reference vectors. K2 owns a PhysicalSystem. Each Run
 * clears the particles and re-indexes every goal that has PPos, then either returns the goal
 * outputs (on reset) or takes one Step and counts the iteration.
 */
using KangarooSolver;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DALBENEX_Geo
{
    public static class Physical
    {
        /// <summary>
        /// v_adj_v[i][j] is a neighbour index into V, and v_adj_d[i][j] is the direction paired
        /// with it, so both lists must have the same shape. Each pair yields an Angle2 with rest
        /// angle 0 and strength w: its first line runs from V[i] to the neighbour, its second from
        /// V[i] along the direction, so the goal pushes that edge parallel to the direction. A
        /// vertex with k neighbours adds k goals after the Nodes goal at index 0.
        /// </summary>
        public static List<IGoal> EquilibriumConst(double w, List<Point3d> V , List<List<int>> v_adj_v, List<List<Vector3d>> v_adj_d)
        {
            var G = new List<IGoal> { new Nodes(V) };

            for (int i = 0; i < v_adj_v.Count; i++)
            {
                for (int j = 0; j < v_adj_v[i].Count; j++)
                {
                    Vector3d v = v_adj_d[i][j];
                    var L0 = new Line(V[i], V[v_adj_v[i][j]]);
                    var L1 = new Line(V[i], V[i] + v);
                    G.Add(new Angle2(L0, L1, 0, w));
                }
            }
            return G;
        }
        /// <summary>
        /// One goal over every point of V, each weighted 1. The adjacency lists are kept by
        /// reference and index into V and N, so v_adj_e[i][n] must be the edge to neighbour
        /// v_adj_v[i][n], and v_adj_r[i][n] the vector paired with that neighbour.
        /// </summary>
        public class Vmove_Ad : GoalObject
        {
            List<Point3d> V; List<double> N; double[] rs;
            List<List<int>> v_adj_v;
            List<List<int>> v_adj_e;
            List<List<Vector3d>> v_adj_d;
            List<List<Vector3d>> v_adj_r;
            

            public Vmove_Ad(List<Point3d> V,// current pos
                 List<double> N,// Namping Force
                 double ratio,
                 List<List<int>> v_adj_v,
                 List<List<int>> v_adj_e,
                 List<List<Vector3d>> v_adj_d,
                 List<List<Vector3d>> v_adj_r)
            {
                PPos = V.ToArray();
                Move = V.Select(p => Vector3d.Zero).ToArray();
                Weighting = V.Select(p => 1.0).ToArray();
                this.V = V;
                this.N = N;
                rs = V.Select(p=> ratio).ToArray();

                this.v_adj_v = v_adj_v;
                this.v_adj_e = v_adj_e;
                this.v_adj_d = v_adj_d;
                this.v_adj_r = v_adj_r;
            }

            public override void Calculate(List<Particle> p)
            {
                // Positions are read from the stored V list, not from the particles p. Each
                // parallel iteration writes only Move[i], so no two iterations write the same
                // slot.
                Parallel.For(0, V.Count, i =>
                {
                    var Lens = v_adj_v[i].Select(j => V[i].DistanceTo(V[j])).ToList();
                    var Vecs = v_adj_v[i].Select(j => new Vector3d(V[j] - V[i])).ToList();
                    var Fs = v_adj_e[i].Select(j => N[j]).ToList();
                    // A force of zero or less gives sign +1 and a positive force gives -1, so the
                    // two cases push the same term in opposite directions.
                    var dirs_V = Fs.Select(q => q <= 0 ? 1.0 : -1.0).ToList();
                    // A node with no neighbours has t = 0 and does not move.
                    var t = v_adj_v[i].Count;
                    var vecs = v_adj_v[i].Select((j, n) =>
                    {
                        // Each term is the part of v_adj_r[i][n] perpendicular to the edge, scaled
                        // by edge length over the absolute force; a zero force yields a zero term
                        // instead of a division by zero. Example: length 2, force -4 and
                        // perpendicular part (0,1,0) give (0,0.5,0), and sign +1 keeps it.
                        return (Fs[n] == 0 ? 0 : Lens[n] / Math.Abs(Fs[n])) * NormalVecOfA_OnB(v_adj_r[i][n], Vecs[n]);
                    }).ToList();
                    var vec = Vector3d.Zero;
                    for (int k = 0; k < vecs.Count; k++)
                    {
                        vec += vecs[k] * dirs_V[k];
                    }

                    // The signed terms are averaged over the neighbour count and then scaled by
                    // ratio.
                    Move[i] = t == 0 ? Vector3d.Zero : rs[i] * vec / t;
                });
            }
            private Vector3d NormalVecOfA_OnB(Vector3d A, Vector3d B)
            {
                if (B.Length == 0.0 || A.Length == 0.0) return Vector3d.Zero;
                // Removes from A its projection on B: for A=(1,1,0) and B=(2,0,0), A·B=2 and
                // B·B=4, so the result is (1,1,0)-(1,0,0)=(0,1,0).
                return A - B * (A * B) / (B * B);
            }
        }
        public class Nodes : GoalObject
        {
            Point3d[] GetTo;
            public Nodes()
            {
                GetTo = new Point3d[0];
            }
            public Nodes(List<Point3d> vs)
            {
                PPos = vs.ToArray();
                Move = vs.Select(p => Vector3d.Zero).ToArray();
                Weighting = vs.Select(p => 0.001).ToArray();
                GetTo = new Point3d[0];
            }
            /// <summary>
            /// Calculate reads GetTo[i] for each PIndex entry, so this must receive at least as
            /// many points, in PPos order, before a step runs.
            /// </summary>
            public void Update(List<Point3d> V)
            {
                GetTo = V.ToArray();
            }
            public override void Calculate(List<Particle> p)
            {
                for (int i = 0; i < PIndex.Length; i++)
                {
                    p[PIndex[i]].Position = GetTo[i];
                }
            }
            /// <summary>
            /// Returns the current particle positions in PIndex order.
            /// </summary>
            public override object Output(List<Particle> p)
            {
                var ps = new List<Point3d>(PIndex.Length);
                foreach (var i in PIndex)
                {
                    ps.Add(p[i].Position);
                }
                return ps;
            }
        }

        /// <summary>
        /// Bending goal between two segments, given as four particle indices or four points. The
        /// index constructor sets PIndex directly, while the Line constructor sets PPos, which is
        /// later turned into indices.
        /// </summary>
        public class Angle2 : GoalObject
        {
            public double EI;
            public double RestAngle;

            public Angle2()
            {

            }
            public Angle2(double Strength, double RA, int P0, int P1, int P2, int P3)
            {
                PIndex = new int[] { P0, P1, P2, P3 };
                Move = new Vector3d[4];
                Weighting = new double[4];
                EI = Strength;
                RestAngle = RA;
            }
            public Angle2(Line L0, Line L1, double RA, double Strength)
            {
                PPos = new Point3d[] { L0.From, L0.To, L1.From, L1.To };

                Move = new Vector3d[4];
                Weighting = new double[4];
                EI = Strength;
                RestAngle = RA;
            }

            public override void Calculate(List<Particle> p)
            {
                // retrieve positions
                Point3d p1 = p[PIndex[0]].Position;
                Point3d p2 = p[PIndex[1]].Position;
                Point3d p3 = p[PIndex[2]].Position;
                Point3d p4 = p[PIndex[3]].Position;

                // calculate vectors from positions
                Vector3d vL0 = p2 - p1;
                Vector3d vL1 = p4 - p3;

                // auxiliary calcs
                double theta = 2 * Math.Sin(Vector3d.VectorAngle(vL0, vL1) - RestAngle);
                double d1 = (vL0 + vL1).Length;
                double d = (vL0.Length * theta) / d1;
                double d2 = (vL1.Length * theta) / d1;

                // calculate move vectors
                var crossv0v1 = Vector3d.CrossProduct(vL0, vL1);
                Utilize.Unitize(ref crossv0v1);
                Vector3d mv0 = Vector3d.CrossProduct(vL0, crossv0v1);

                Vector3d mv1 = Vector3d.CrossProduct(crossv0v1, vL1);

                mv0 = mv0 * 0.25 * d;
                mv1 = mv1 * 0.25 * d2;

                Move[0] = mv0;
                Move[1] = -mv0;

                Move[2] = mv1;
                Move[3] = -mv1;

                // Weights scale as EI over the cube of line length, so short lines get larger
                // weights: length 2 with EI 1 gives 4/8 = 0.5.
                Weighting[0] = Weighting[1] = 4 * EI / (vL0.Length * vL0.Length * vL0.Length);
                Weighting[2] = Weighting[3] = 4 * EI / (vL1.Length * vL1.Length * vL1.Length);
            }
        }

        public class K2
        {
            public int iter;
            public PhysicalSystem PS = new PhysicalSystem();
            public string log = "Initialized";
            public K2()
            {
                Reset();
            }

            /// <summary>
            /// Clearing and reassigning on every call rebuilds the particle set from each goal's
            /// PPos; points closer than 0.0001 share one particle.
            /// </summary>
            public List<object> Run(bool reset, List<IGoal> Goals, int gap)
            {
                if (reset) { Reset(); }
                PS.ClearParticles();
                Setup_Pindex(Goals, 0.0001);
                if (reset)
                {
                    return PS.GetOutput(Goals);
                }
                else
                {
                    return NormalIteration(Goals, gap);
                }
            }
            public void Setup_Pindex(List<IGoal> Goals, double tol_samepoint)
            {
                foreach (var G in Goals)
                {
                    if (G != null)
                    {
                        if (G.PPos != null)
                        {
                            PS.AssignPIndex(G, tol_samepoint);
                        }
                    }
                }
            }
            public List<object> NormalIteration(List<IGoal> Goals, int gap)
            {
                PS.Step(Goals, true, gap);
                iter++;
                return PS.GetOutput(Goals);
            }
            public void Reset()
            {
                PS = new PhysicalSystem();
                iter = 0;
                log = "Initialized";
            }
            public override string ToString()
            {
                string t = "";
                if (PS is not null)
                {
                    t += "\n state: " + log;
                    t += "\n particle count: " + PS.ParticleCount().ToString();
                    t += "\n iteration: " + iter.ToString();
                }
                else
                {
                    t += "null";
                }
                return t;
            }

        }
    }
}
