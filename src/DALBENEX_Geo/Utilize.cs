/*
 * Helper routines for vector math, point matching and adjacency setup used alongside the solver
 * code. ArrangeVertices and Get_Vertex match points by distance within a tolerance.
 * Build_Adj_FromCellTopo maps global vertex and edge ids to dense local indices and builds
 * per-vertex neighbour and edge lists, plus E_adj_ij, which holds each edge's two end vertices and
 * the slot each end occupies in its neighbour list. ReBuild_E reads E_adj_ij back into lines.
 * RebuildMatrix and Hadamard reshape and combine jagged lists, and MiniWatch times labelled
 * stages.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;
using System;
using KangarooSolver;


namespace DALBENEX_Geo
{
    public static class Utilize
    {
        #region normal
        /// <summary>
        /// A zero vector is left as it is rather than divided by zero length.
        /// </summary>
        public static void Unitize(ref Vector3d vector)
        {
            double length = vector.Length;
            if (length > 0)
            vector = vector / length;
        }
        /// <summary>
        /// Splits V into vertices within tol of some support point S[j] (fixed) and the rest
        /// (free), and orders V_ as the free vertices followed by the fixed ones. S_ff maps each
        /// fixed vertex's index in V_ to the flag array of its first matching support. Example:
        /// with 5 points where V[1] and V[3] match, V_ = [V0,V2,V4,V1,V3] and S_ff has keys 3 and
        /// 4.
        /// </summary>
        public static void ArrangeVertices(List<Point3d> V, List<Point3d> S, List<bool[]> S_f, out List<Point3d> V_free, out List<Point3d> V_fixed,out Dictionary<int, bool[]> S_ff, out List<Point3d> V_, double tol)
        {

            V_free = new List<Point3d>();
            V_fixed = new List<Point3d>();
            S_ff = new Dictionary<int, bool[]>();
            // With fewer flag arrays than supports, the arrays are replaced by six false flags per
            // support; only the local parameter is reassigned, so the caller's list stays
            // unchanged.
            if (S_f.Count < S.Count)
            {
                S_f = S.Select(p=> new bool[6]).ToList();
            }
            // 遍历每个顶点
            int index = 0;
            for (int i = 0; i < V.Count; i++)
            {
                bool isMatched = false; // 标记当前顶点是否匹配的fd

                // 遍历每个点
                for (int j = 0; j < S.Count; j++)
                {
                    // 计算当前顶点与点组中每个点之间的距离
                    if (V[i].DistanceTo(S[j]) < tol)
                    {
                        V_fixed.Add(V[i]);
                        S_ff.Add(index, S_f[j]);
                        index++;
                        isMatched = true;
                        // Stopping at the first match keeps a vertex from being fixed twice when
                        // several supports lie within tol.
                        break;
                    }
                }

                // 如果当前顶点不匹配任何fd，则添加到V_free中
                if (!isMatched)
                {
                    V_free.Add(V[i]);
                }
            }
            var v_free_count = V_free.Count;
            // Keys start at 0 in match order; shifting them by the free count makes them index
            // into V_, where the fixed vertices follow the free ones.
            S_ff = S_ff.ToDictionary(pair => pair.Key + v_free_count, pair => pair.Value);
            V_ = V_free.Concat(V_fixed).ToList();
        }
        /// <summary>
        /// Gives the cosine of the angle between A and B; if either vector is zero it stays
        /// unscaled, so the result is 0.
        /// </summary>
        public static double Dir(Vector3d A, Vector3d B)
        {
            Vector3d dirA = new Vector3d(A);
            Unitize(ref dirA);
            Vector3d dirB = new Vector3d(B);
            Unitize(ref dirB);
            return dirA * dirB;
        }
        /// <summary>
        /// Sums each row of vectors, but only for the first freeNodeCount rows, so list2D must have
        /// at least that many; an empty row gives zero.
        /// </summary>
        public static List<Vector3d> To_Plst(List<List<Vector3d>> list2D, int freeNodeCount)
        {
            List<Vector3d> P_list = new List<Vector3d>();
            for (int iv = 0; iv < freeNodeCount; iv++)
            {
                Vector3d vector = Vector3d.Zero;
                if (list2D[iv].Count > 0)
                {
                    foreach (var item in list2D[iv])
                    {
                        vector += item;
                    }
                }
                P_list.Add(vector);
            }

            return P_list;
        }
        /// <summary>
        /// Flattens row by row: element [i,j] goes to i*cols+j, so in a 2x3 array [1,0] lands at
        /// index 3.
        /// </summary>
        public static double[] To1DArray(double[,] twoDArray)
        {

            // 获取二维数组的长度
            int rows = twoDArray.GetLength(0);
            int cols = twoDArray.GetLength(1);

            // 创建新的一维数组
            double[] oneDArray = new double[rows * cols];
            int index = 0;

            // 将二维数组转换为一维数组
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    oneDArray[index++] = twoDArray[i, j];
                }
            }
            return oneDArray;
        }
        public static Vector3d ProjectVec(Vector3d FromVec, Vector3d ToVec)
        {
            Vector3d unitVector = new Vector3d(ToVec);
            Utilize.Unitize(ref unitVector);
            // Evaluates left to right: the dot product of unitVector and FromVec, scaled by
            // unitVector. This is the projection of FromVec onto the direction of ToVec. A zero
            // ToVec gives zero.
            return unitVector * FromVec * unitVector;
        }


        /// <summary>
        /// Gives the part of A perpendicular to B, or zero when either vector is zero.
        /// </summary>
        public static Vector3d NormalVecOfA_OnB(Vector3d A, Vector3d B)
        {
            if (B.Length == 0.0 || A.Length == 0.0) return Vector3d.Zero;
            return A - B * (A * B) / (B * B);
        }

        #region GEO功能组
        /// <summary>
        /// Collects distinct line end points in the order first seen. Both ends of a line are
        /// checked against the list as it stood before that line, so two ends within tol of each
        /// other, but of no earlier point, are both added.
        /// </summary>
        public static List<Point3d> Get_Vertex(List<Line> E, double tol)
        {
            List<Point3d> Vs = new List<Point3d>();
            for (int i = 0; i < E.Count; i++)
            {
                Point3d pt00 = E[i].From;
                Point3d pt01 = E[i].To;
                int match0 = MatchPt(pt00, Vs, tol);
                int match1 = MatchPt(pt01, Vs, tol);

                if (match0 == -1) { Vs.Add(pt00); }
                if (match1 == -1) { Vs.Add(pt01); }
            }
            return Vs;
        }
        /// <summary>
        /// Returns the first index strictly within tol, or -1. This is a linear scan, so Get_Vertex
        /// grows with the square of the point count.
        /// </summary>
        public static int MatchPt(Point3d pt, List<Point3d> pts, double tol)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                if (pt.DistanceTo(pts[i]) < tol)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// E_adj_ij[i,0,0] is the first end vertex and [i,0,1] is the slot in that vertex's
        /// neighbour list that holds the other end, which is read from v_adj_v. Every edge must
        /// have been filled; an entry still at -1 is not a usable index.
        /// </summary>
        public static List<Line> ReBuild_E(List<Point3d> V, int[,,] E_adj_ij, List<List<int>> v_adj_v)
        {
            List<Line> SaveLines = new List<Line>();

            for (int i = 0; i < E_adj_ij.GetLength(0); i++)
            {
                int P0 = E_adj_ij[i, 0, 0];
                int P1 = v_adj_v[P0][E_adj_ij[i, 0, 1]];
                SaveLines.Add(new Line(V[P0], V[P1]));
            }
            return SaveLines;
        }
        /// <summary>
        /// Cuts the flat array w into rows whose lengths follow format, consumed in order: format
        /// rows of length 2, 0 and 3 take w[0..1], nothing, then w[2..4]. w needs at least the
        /// total length; any extra entries are not read.
        /// </summary>
        public static List<List<T>> RebuildMatrix<T, F>(List<List<F>> format, T[] w) where T : IConvertible where F : IConvertible
        {
            List<List<T>> rows = new List<List<T>>();
            int counter = 0;
            for (int i = 0; i < format.Count; i++)
            {
                List<T> row = new List<T>();
                for (int j = 0; j < format[i].Count; j++)
                {
                    row.Add(w[counter + j]);
                }
                rows.Add(row);
                counter = counter + format[i].Count;
            }
            return rows;
        }
        public static Vector3d Multi_db_vec(double a, Vector3d b)
        {
            return a * b;
        }
        public delegate R Multiply<T, F, R>(T a, F b);
        /// <summary>
        /// Applies multiply element by element and throws ArgumentException if the row counts or
        /// any pair of row lengths differ. Multi_db_vec matches the delegate for scaling vectors by
        /// doubles.
        /// </summary>
        public static List<List<R>> Hadamard<T, F, R>(List<List<T>> M_A, List<List<F>> M_B, Multiply<T, F, R> multiply)
        {
            if (M_A.Count != M_B.Count)
                throw new ArgumentException("Matrix dimensions must match.");

            var result = new List<List<R>>();

            for (int i = 0; i < M_A.Count; i++)
            {
                if (M_A[i].Count != M_B[i].Count)
                    throw new ArgumentException("Matrix dimensions must match.");

                var row = new List<R>(M_A[i].Count);
                for (int j = 0; j < M_A[i].Count; j++)
                {
                    row.Add(multiply(M_A[i][j], M_B[i][j]));
                }
                result.Add(row);
            }

            return result;
        }

        public static class Dalbenex_setup
        {

            /// <summary>
            /// Local vertex order is V_int, then, when includeExternal is set, the outer neighbours
            /// from Adj_ext that are not in V_int; local edge order is E_int, then E_ext. Adj_int
            /// is keyed by vertex, then neighbour, then edge ids. Every vertex and edge that is
            /// reached must have a local index, or the dictionary lookups in AddEdgeToAdjacency
            /// throw.
            /// </summary>
            public static void Build_Adj_FromCellTopo(
       IEnumerable<int> V_int,
       Dictionary<int, Dictionary<int, HashSet<int>>> Adj_int,
       Dictionary<int, Dictionary<int, HashSet<int>>> Adj_ext,
       HashSet<int> E_int,
       HashSet<int> E_ext,
       bool includeExternal,
       out List<int> V_LocalToGlobal,
       out Dictionary<int, int> V_GlobalToLocal,
       out List<int> E_LocalToGlobal,
       out Dictionary<int, int> E_GlobalToLocal,
       out List<List<int>> v_adj_v,
       out List<List<int>> v_adj_e,
       out int[,,] E_adj_ij)
            {
                // ---------- 0) 组装“全局顶点集合 = V_int (+ 外部邻居顶点(可选))”
                // 先收集外部邻居顶点（如需包含）
                var extOuterVerts = new HashSet<int>();
                if (includeExternal)
                {
                    foreach (var kv in Adj_ext)         // key: 边界内顶点
                        foreach (var inner in kv.Value.Keys) // value.Key: 外部邻居顶点
                            extOuterVerts.Add(inner);
                }

                // 顶点全局集合
                V_LocalToGlobal = V_int.ToList();
                // An outer vertex that is also in V_int, as inner vertices are under a symmetric
                // Adj_ext, keeps its V_int index.
                if (includeExternal) V_LocalToGlobal.AddRange(extOuterVerts.Except(V_int));

                // 顶点双射
                V_GlobalToLocal = new Dictionary<int, int>();
                for (int i = 0; i < V_LocalToGlobal.Count; i++)
                    V_GlobalToLocal[V_LocalToGlobal[i]] = i;

                // ---------- 1) 组装“全局边集合 = E_int (+ E_ext(可选))”
                E_LocalToGlobal = E_int.ToList();
                if (includeExternal) E_LocalToGlobal.AddRange(E_ext);

                // 边双射
                E_GlobalToLocal = new Dictionary<int, int>();
                for (int i = 0; i < E_LocalToGlobal.Count; i++)
                    E_GlobalToLocal[E_LocalToGlobal[i]] = i;

                // ---------- 2) 初始化邻接容器 & E_adj_ij（局部化）
                int NV = V_LocalToGlobal.Count;
                int NE = E_LocalToGlobal.Count;

                v_adj_v = new List<List<int>>();
                v_adj_e = new List<List<int>>();
                for (int i = 0; i < NV; i++)
                {
                    v_adj_v.Add(new List<int>());
                    v_adj_e.Add(new List<int>());
                }

                // 默认填 -1 表示无效
                E_adj_ij = new int[NE, 2, 2];
                for (int e = 0; e < NE; e++)
                {
                    E_adj_ij[e, 0, 0] = -1; E_adj_ij[e, 0, 1] = -1;
                    E_adj_ij[e, 1, 0] = -1; E_adj_ij[e, 1, 1] = -1;
                }

                // ---------- 3) 添加“内部边”的两端邻接（要求：两端顶点在 V_int，且边在 E_int）
                // 规则：只处理 key<value，避免重复
                foreach (var kv in Adj_int)
                {
                    int uG = kv.Key;
                    foreach (var subkv in kv.Value)
                    {
                        int vG = subkv.Key;
                        // Skipping pairs with key above neighbour adds an edge listed under both
                        // ends only once; a pair with equal ends passes, so that vertex becomes
                        // its own neighbour twice.
                        if (uG > vG) continue;

                        foreach (var eG in subkv.Value)
                        {
                            if (!E_int.Contains(eG)) continue; // 这个接口只处理 E_int 的边
                            AddEdgeToAdjacency(uG, vG, eG, V_GlobalToLocal, E_GlobalToLocal, v_adj_v, v_adj_e, E_adj_ij);
                        }
                    }
                }

                // ---------- 4)（可选）添加“边界内顶点 ←→ 外部顶点”的邻接
                // Adj_ext(key=边界内顶点 g1, value[g2][eExt]=外部顶点 g2) 是对称写的
                if (includeExternal)
                {
                    // Adj_ext lists an edge under both of its ends, so each edge is added only the
                    // first time it is seen.
                    var addedExt = new HashSet<int>();
                    foreach (var kv in Adj_ext)
                    {
                        int uG = kv.Key; // 边界内
                        foreach (var subkv in kv.Value)
                        {
                            int vG = subkv.Key; // 边界外
                            foreach (var eG in subkv.Value)
                            {
                                if (!E_ext.Contains(eG) || !addedExt.Add(eG)) continue; // 只处理 E_ext 的边
                                AddEdgeToAdjacency(uG, vG, eG, V_GlobalToLocal, E_GlobalToLocal, v_adj_v, v_adj_e, E_adj_ij);
                            }
                        }
                    }
                }
            }

            // ---------------- helpers ----------------

            /// <summary>
            /// 在 uGlobal、vGlobal 两个顶点的邻接里各追加一条，并把这条边的两端记录写入 E_adj_ij 的 [e,0] 与 [e,1]。
            /// 要求 uGlobal/vGlobal/eGlobal 都应该存在于对应的全局集合中。
            /// </summary>
            private static void AddEdgeToAdjacency(
                int uGlobal, int vGlobal, int eGlobal,
                Dictionary<int, int> V_GlobalToLocal,
                Dictionary<int, int> E_GlobalToLocal,
                List<List<int>> v_adj_v,
                List<List<int>> v_adj_e,
                int[,,] E_adj_ij)
            {
                int u = V_GlobalToLocal[uGlobal];
                int v = V_GlobalToLocal[vGlobal];
                int e = E_GlobalToLocal[eGlobal];

                // u -> v
                v_adj_v[u].Add(v);
                v_adj_e[u].Add(e);
                // posOnU is the slot of v in u's list, and the same slot holds e in v_adj_e
                // because both lists grow together; ReBuild_E depends on this pairing.
                int posOnU = v_adj_v[u].Count - 1;

                // v -> u
                v_adj_v[v].Add(u);
                v_adj_e[v].Add(e);
                int posOnV = v_adj_v[v].Count - 1;

                // 回填这条边的两端记录
                E_adj_ij[e, 0, 0] = u;
                E_adj_ij[e, 0, 1] = posOnU;
                E_adj_ij[e, 1, 0] = v;
                E_adj_ij[e, 1, 1] = posOnV;
            }
        }

        /// <summary>
        /// Each Record stops the stopwatch and restarts it, so every stored time is the span since
        /// the previous Record, or since construction for the first. Times are rounded up to 0.1
        /// ms, so 12.34 ms is stored as 12.4.
        /// </summary>
        public class MiniWatch
        {
            public System.Diagnostics.Stopwatch sw;
            public TimeSpan ts;
            List<double> TimeGap;
            List<string> Title;
            public MiniWatch()
            {
                sw = new System.Diagnostics.Stopwatch();
                ts = new System.TimeSpan(0);
                TimeGap = new List<double>();
                Title = new List<string>();
                if (!sw.IsRunning)
                {
                    sw.Restart();
                }

            }


            public void Record(string title)
            {
                Title.Add(title);
                sw.Stop();
                ts = sw.Elapsed;
                TimeGap.Add(Math.Ceiling(ts.TotalMilliseconds * 10) / 10);

                if (!sw.IsRunning)
                {
                    sw.Restart();
                }
            }
            public void End()
            {
                sw.Stop();
            }
            /// <summary>
            /// Stops the watch and returns one line per Record in call order, such as "load_:12.4
            /// ms".
            /// </summary>
            public string GetTime()
            {
                if (sw.IsRunning)
                {
                    sw.Stop();
                }
                string final = "";

                final = string.Join("\n", TimeGap
                    .Select((p, index) => $"{Title[index]}_:{p.ToString()} ms"));

                return final;
            }
        }

        #endregion
        #endregion
    }
}
