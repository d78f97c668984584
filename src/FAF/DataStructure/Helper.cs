/*
 * Turns raw bar-frame input into the index layout BarJointFrame uses. ArrangeVertices reorders
 * vertices into free then fixed and keys support flags by the new index, Set_Loads attaches load
 * lines to vertices by their start point, and To_Plst sums those loads for the free vertices.
 * MatchPt is the shared tolerance lookup, and CopyDof and FullyFixedDof normalize support flags to
 * six entries.
 */
using Rhino.Geometry;

namespace FAF.DataStructure
{
    public static class Helper
    {
        // Arrange the points
        // V_free + V_fixed = V
        public static void ArrangeVertices(List<Point3d> V, List<Point3d> S, List<bool[]> S_f, out List<Point3d> V_free, out List<Point3d> V_fixed, out Dictionary<int, bool[]> S_ff, out List<Point3d> V_, double tol)
        {
            // 用于记录自由节点和固定节点
            V_free = new List<Point3d>(); // 存储自由节点
            // Fixed vertices keep their order from V, not from S; support points that match no
            // vertex are ignored.
            V_fixed = new List<Point3d>(); // 存储默认的固定节点（S中的所有节点坐标）
            S_ff = new Dictionary<int, bool[]>();

            // 用于储存支座（每个支座的约束条件），缺少约束条件时按全固定处理
            S_f = S.Select((_, index) => index < S_f.Count ? CopyDof(S_f[index]) : FullyFixedDof()).ToList();

            // 遍历所有节点
            for (int index_f = 0, i = 0; i < V.Count; i++)
            {
                // 用于标记是否找到点 v 在 S 中的位置
                bool isMatched = false;

                // 在S中查找点v, S中的点是我们设定的固定的点位
                for (int j = 0; j < S.Count; j++)
                {
                    // 如果找到点v,则将它添加到固定节点列表，并记录对应的约束条件
                    // DistanceTo 可以直接判定位置相同
                    if (V[i].DistanceTo(S[j]) < tol)
                    {
                        V_fixed.Add(V[i]);
                        // A node within tol of several supports is fixed once, by the first.
                        S_ff.Add(index_f, S_f[j]);
                        // index_f is the vertex's position within V_fixed; the shift at the end
                        // turns it into a V_all index.
                        index_f++;
                        isMatched = true;
                        break;
                    }
                }

                // 如果没有找到,则将点v添加到自由节点列表
                if (!isMatched)
                {
                    V_free.Add(V[i]);
                }
            }

            // 更新S_fixed中的索引，使其与V_fixed中的索引对应
            int offset = V_free.Count;
            // Free vertices come first in V_all, so adding V_free.Count turns a V_fixed position
            // into a V_all index: with 3 free vertices, keys 0 and 1 become 3 and 4.
            S_ff = S_ff.ToDictionary(pair => pair.Key + offset, pair => pair.Value);

            //combination
            V_ = V_free.Concat(V_fixed).ToList();
        }

        //load
        public static List<List<Vector3d>> Set_Loads(List<Line> Loads, List<Point3d> V, double tol)
        {
            List<List<Vector3d>> loadVecs = V.Select(_ => new List<Vector3d>()).ToList(); // 所有节点的荷载列表
            // Each load is tied to the vertex at its start point, and its vector is To minus From,
            // so the line's length is the load's magnitude.
            List<int> ind_fr = Loads.Select(p => MatchPt(p.From, V, tol)).ToList(); // 荷载起点对应的节点索引
            for (int i = 0; i < ind_fr.Count; i++)
            {
                // Several loads on one vertex stay as separate entries in its row.
                loadVecs[ind_fr[i]].Add(new Vector3d(Loads[i].To - Loads[i].From));
            }

            return loadVecs;
        }

        public static List<Vector3d> To_Plst(List<List<Vector3d>> list2D, int freeNodeCount)
        {
            List<Vector3d> output = new List<Vector3d>();
            // Assumes the free vertices are the first freeNodeCount rows; a vertex with no loads
            // gets the zero vector.
            for (int j = 0; j < freeNodeCount; j++)
            {
                Vector3d vector = Vector3d.Zero;
                if (list2D[j].Count > 0)
                {
                    foreach (Vector3d p in list2D[j])
                    {
                        vector += p;
                    }
                }

                output.Add(vector);
            }

            return output;
        }

        public static int MatchPt(Point3d pt, List<Point3d> pts, double tol)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                // Returns the first match in list order; the comparison is strict, so a tol of 0
                // never matches.
                if (pt.DistanceTo(pts[i]) < tol) return i;
            }

            return -1;
        }

        public static bool[] CopyDof(bool[] dof)
        {
            if (dof == null) return FullyFixedDof();

            // Always six entries: longer input is cut and shorter input is padded with false, so
            // {true, false, true} gives {true, false, true, false, false, false}.
            bool[] result = new bool[6];
            int length = Math.Min(result.Length, dof.Length);
            for (int i = 0; i < length; i++)
                result[i] = dof[i];
            return result;
        }

        public static bool[] FullyFixedDof()
        {
            return Enumerable.Repeat(true, 6).ToArray();
        }
    }
}
