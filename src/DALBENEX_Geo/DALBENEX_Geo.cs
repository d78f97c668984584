/*
 * Turns a set of lines and points into a vertex-and-edge network, then computes per-vertex moves
 * from edge forces and tracks a convergence measure. Build_Adj matches edge endpoints to vertices
 * and fills neighbour and edge lists kept in the same order. Build_DirMatrix and both Customized
 * methods index by those positions, so Build_Adj must run first. Set_Loads gathers vectors per
 * vertex, and Evaluate sums such vectors and checks a window of recent sums for how much they
 * still change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;
using static DALBENEX_Geo.Utilize;

namespace DALBENEX_Geo
{
    public static class Build
    {
        /// <summary>
        /// A method to establish a corresponding position relationship between objects.
        /// </summary>
        public static void Build_Adj
            (List<Point3d> V, 
             List<Line> E, 
             double tol , 
             out List<List<int>> v_adj_v, 
             out List<List<int>> v_adj_e,
             out int[,,] E_adj_ij)
        {
            // Both lists are appended in lockstep below, so slot j of v_adj_v[k] and slot j of
            // v_adj_e[k] name the same neighbour and the same edge; later methods rely on this.
            v_adj_v = V.Select(p => new List<int>()).ToList();
            v_adj_e = V.Select(p => new List<int>()).ToList();
            // For edge i and end e (0 for From, 1 for To), [i,e,0] is the matched vertex and
            // [i,e,1] is the slot the edge fills in that vertex's neighbour list.
            E_adj_ij = new int[E.Count, 2, 2];

            for (int i = 0; i < E.Count; i++)
            {
                Point3d p0 = E[i].From;
                Point3d p1 = E[i].To;

                int p0_in_V = MatchPt(p0, V,tol);
                int p1_in_V = MatchPt(p1, V,tol);

                v_adj_v[p0_in_V].Add(p1_in_V);
                v_adj_v[p1_in_V].Add(p0_in_V);


                v_adj_e[p0_in_V].Add(i);
                v_adj_e[p1_in_V].Add(i);

                E_adj_ij[i, 0, 0] = p0_in_V;
                // Count - 1 is read right after the Add, so it is the slot just filled; a vertex
                // that already had two neighbours stores 2, and v_adj_v[p0_in_V][2] is p1_in_V.
                E_adj_ij[i, 0, 1] = v_adj_v[p0_in_V].Count - 1;
                E_adj_ij[i, 1, 0] = p1_in_V;
                E_adj_ij[i, 1, 1] = v_adj_v[p1_in_V].Count - 1;
            }
        }

        /// <summary>
        /// A method to calculate and store directions matrix and lengths.
        /// </summary>
        public static void Build_DirMatrix
            (List<Point3d> V, 
             List<List<int>> v_adj_v, 
             out List<List<Vector3d>> v_adj_d_, 
             out List<List<double>> v_adj_l_)
        {
            // The outputs are pre-sized to the adjacency shape, so each parallel iteration writes
            // only its own row and no two threads share an inner list.
            List<List<Vector3d>> v_adj_d = v_adj_v.Select(i => i.Select(n => Vector3d.Zero).ToList()).ToList();
            List<List<double>> v_adj_l = v_adj_v.Select(i => i.Select(n => 0.0).ToList()).ToList();
            Parallel.For(0, V.Count, i =>
            {
                for (int j = 0; j < v_adj_v[i].Count; j++)
                {
                    int ptji = v_adj_v[i][j];
                    Vector3d vec = new Vector3d(V[ptji] - V[i]);
                    // The length is stored before Unitize changes vec, so v_adj_l keeps the real
                    // distance and v_adj_d only the direction.
                    v_adj_l[i][j] = vec.Length;
                    Utilize.Unitize(ref vec);
                    v_adj_d[i][j] = vec;
                }
            });
            v_adj_d_ = v_adj_d;
            v_adj_l_ = v_adj_l;
        }

        /// <summary>
        /// A method to store three edge incidence matrices as flattened lists: one over all vertices holding only the support columns,
        /// one over the free vertices (E.Count by V.Count - S.Count), and one over the supports (E.Count by S.Count).
        /// </summary>
        public static void Build_IncidenceMatrix
            (List<Point3d> V,
             List<Line> E,
             List<int> S,
             double tol,
             out List<double> C_s,
             out List<double> C,
             out List<double> C_f)
        {
            // Only S.Count is used: the supports are taken to be the last S.Count entries of V.
            // With 5 vertices and 2 supports, vertex 3 lands in column 0 of _c_f and column 3 of
            // _c_s, whose first three columns stay zero.
            double[,] _c_s = new double[E.Count, V.Count];
            double[,] _c = new double[E.Count, V.Count - S.Count];
            double[,] _c_f = new double[E.Count, S.Count];
            for (int i = 0; i < E.Count; i++)
            {
                for (int j = 0; j < V.Count - S.Count; j++)
                {
                    Point3d P = V[j];
                    if (P.DistanceTo(E[i].From) < tol)
                        _c[i, j] = -1;
                    // The To test runs after the From test, so +1 wins if one vertex lies within
                    // tol of both ends.
                    if (P.DistanceTo(E[i].To) < tol)
                        _c[i, j] = 1;
                }
                for (int k = V.Count - S.Count; k < V.Count; k++)
                {
                    Point3d P = V[k];
                    if (P.DistanceTo(E[i].From) < tol)
                    {
                        _c_f[i, k - (V.Count - S.Count)] = -1;
                        _c_s[i, k] = -1;
                    }
                    if (P.DistanceTo(E[i].To) < tol)
                    {
                        _c_f[i, k - (V.Count - S.Count)] = 1;
                        _c_s[i, k] = 1;
                    }
                }
            }
            // Callers need the row and column counts above to read the flattened lists back.
            C_s = Utilize.To1DArray(_c_s).ToList();
            C = Utilize.To1DArray(_c).ToList();
            C_f = Utilize.To1DArray(_c_f).ToList();
        }

        /// <summary>
        /// A method to establish a force vector array corresponding to the vertex array.
        /// </summary>
        public static List<List<Vector3d>> Set_Loads(List<Line> Loads, List<Point3d> V, double tol)
        {
            // Unloaded vertices keep an empty list; several loads starting at one vertex each add
            // a vector, sized by the line's To minus From.
            List<List<Vector3d>> v_adj_r = V.Select(p => new List<Vector3d>()).ToList();
            List<int> Vec_inV = Loads.Select(p => Utilize.MatchPt(p.From, V, tol)).ToList();
            for (int i = 0; i < Vec_inV.Count; i++)
                v_adj_r[Vec_inV[i]].Add(new Vector3d(Loads[i].To - Loads[i].From));
            return v_adj_r;
        }
    }

    public static class Customized
    {
        /// <summary>
        /// Splits each vertex's incident forces by sign and returns the tension moves first,
        /// compression second. Only v_adj_R[i][0] is read, so a vertex with incident edges needs at
        /// least one entry there.
        /// </summary>
        public static List<Vector3d[]> Alg_VMove_New(List<Point3d> V, 
                                                     List<double> N,
                                                     double ratio, 
                                                     List<List<int>> v_adj_v, 
                                                     List<List<int>> v_adj_e, 
                                                     List<List<Vector3d>> v_adj_d, 
                                                     List<List<Vector3d>> v_adj_R)
        {
            Vector3d[] moves_ten = new Vector3d[V.Count];
            Vector3d[] moves_com = new Vector3d[V.Count];
            Parallel.For(0,V.Count,i =>
            {
                List<double> Lens = v_adj_v[i].Select(j => V[i].DistanceTo(V[j])).ToList();
                List<Vector3d> Vecs = v_adj_v[i].Select(j => new Vector3d(V[j] - V[i])).ToList();
                List<double> Fs = v_adj_e[i].Select(j => N[j]).ToList();
                // N at or below zero counts as compression (+1), above zero as tension (-1); Lens
                // and Fs line up because v_adj_v and v_adj_e share slots.
                List<double> getpm = Fs.Select(p => p <= 0 ? +1.0 : -1.0).ToList();
                List<int> compressionIndices = new List<int>();
                List<int> tensionIndices = new List<int>();
                for (int j = 0; j < getpm.Count; j++)
                {
                    if (getpm[j] > 0)
                        compressionIndices.Add(j);
                    if (getpm[j] < 0)
                        tensionIndices.Add(j);
                }
                List<double> compressionDensities = compressionIndices.Select(p => Math.Abs(Fs[p] / Lens[p])).ToList();
                List<double> tensionDensities = tensionIndices.Select(p => Math.Abs(Fs[p] / Lens[p])).ToList();
                // Zero forces add nothing to the sum, so a node whose only non-positive forces are
                // zero gets no compression move.
                if (compressionDensities.Sum() > 0)
                    moves_com[i] = ratio * v_adj_R[i][0] / compressionDensities.Sum();
                else moves_com[i] = Vector3d.Zero;
                // Vector (0,0,-10), ratio 0.5 and densities 2 and 3 give a compression move of
                // (0,0,-10)*0.5/5 = (0,0,-1); the tension move uses the negated vector.
                if (tensionDensities.Count > 0)
                    moves_ten[i] = ratio * -v_adj_R[i][0] / tensionDensities.Sum();
                else moves_ten[i] = Vector3d.Zero;
            });
            return new List<Vector3d[]> { moves_ten, moves_com };
        }

        public static Vector3d[] Alg_VMove_default_NormalComp
            (List<Point3d> V,
             List<double> N,
             double ratio,
             List<List<int>> v_adj_v,
             List<List<int>> v_adj_e,
             List<List<Vector3d>> v_adj_d,
             List<List<Vector3d>> v_adj_r)
        {
            Vector3d[] moves = new Vector3d[V.Count];
            Parallel.For(0, V.Count, i =>
            {
                List<double> Lens = v_adj_v[i].Select(j => V[i].DistanceTo(V[j])).ToList();
                List<Vector3d> Vecs = v_adj_v[i].Select(j => new Vector3d(V[j] - V[i])).ToList();
                List<double> Fs = v_adj_e[i].Select(j => N[j]).ToList();
                List<double> getpm = Fs.Select(p => p <= 0 ? +1.0 : -1.0).ToList();
                int count = v_adj_v[i].Count;
                // Each term weights NormalVecOfA_OnB of v_adj_r[i][n] and the edge vector by
                // length over absolute force, or by zero for zero force; v_adj_r[i] is indexed per
                // neighbour, so it needs at least as many entries as v_adj_v[i].
                List<Vector3d> Ks = v_adj_v[i].Select((j, n) => (Fs[n] == 0 ? 0 : Lens[n] / Math.Abs(Fs[n])) * Utilize.NormalVecOfA_OnB(v_adj_r[i][n], Vecs[n])).ToList();
                Vector3d getAve_p = Vector3d.Zero;
                int k_p = 0;
                Vector3d getAve_n = Vector3d.Zero;
                int k_n = 0;
                Vector3d getAve_3 = Vector3d.Zero;
                for (int j = 0; j < Ks.Count; j++)
                {
                    Vector3d vec = Ks[j] * getpm[j];
                    getAve_3 += vec;
                    if (getpm[j] > 0)
                    { getAve_p += vec; k_p += 1; }
                    else
                    { getAve_n += vec; k_n += 1; }
                }
                // With both signs present the longer group average wins: compression terms summing
                // to (2,0,0) over 2 give (1,0,0), one tension term (0,3,0) is longer, so ratio 0.5
                // yields (0,1.5,0). Otherwise all terms are averaged over the neighbour count.
                if (k_n > 0 && k_p > 0)
                {
                    getAve_p /= k_p;
                    getAve_n /= k_n;
                    moves[i] = ratio * (getAve_p.Length > getAve_n.Length ? getAve_p : getAve_n);
                }
                else
                {
                    moves[i] = ratio * getAve_3 / count;
                }
            });
            return moves;
        }
    }

    public static class Evaluate
    {
        /// <summary>
        /// Sums the lengths of every vector in every vertex list into one scalar; empty input gives
        /// 0.
        /// </summary>
        public static double Cal_Epsilon(List<List<Vector3d>> v_adj_r)
        {
            double epsy = 0.0;
            for (int i = 0; i < v_adj_r.Count; i++)
            {
                List<Vector3d> vec = v_adj_r[i];
                for (int j = 0; j < vec.Count; j++) epsy += vec[j].Length;
            }
            return epsy;
        }

        /// <summary>
        /// Keeps the last gra_range values in eps_list and reports the largest step between
        /// neighbouring values.
        /// </summary>
        public static double delta_epsilon(double convergence, ref List<double> eps_list, int gra_range)
        {
            if (gra_range < 1) throw new ArgumentOutOfRangeException(nameof(gra_range));
            double maxDifference = double.MinValue;


            // Trimming before the Add keeps the list at most gra_range long, even if it arrived
            // longer.
            while (eps_list.Count >= gra_range)
            {
                eps_list.RemoveAt(0);
            }
            eps_list.Add(convergence);


            // Until the window is full the result is double.MaxValue, so a threshold check cannot
            // pass early. With gra_range 3 and list [10, 8], adding 7.5 gives steps 2 and 0.5 and
            // returns 2; a next value of 7.4 drops 10 and returns 0.5.
            if (eps_list.Count < gra_range)
                return double.MaxValue;
            else
                for (int i = 0; i < gra_range - 1; i++)
                {
                    double difference = Math.Abs(eps_list[i + 1] - eps_list[i]);
                    maxDifference = difference > maxDifference ? difference : maxDifference;
                }
            return maxDifference;
        }
    }
}
