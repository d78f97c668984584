/*
 * Cuts one cell out of a full BarJointFrame as a smaller BarJointFrame and later writes that
 * sub-problem's results back. GetSubProblem collects the cell's nodes from V_int_glo and
 * V_ext_glo, fixes those in V_ext_glo or in the parent's S_fixed, and orders them free then fixed.
 * It keeps the global-to-local maps that are used in both directions. The constructor stores the
 * result in CellProblem, and Reflect copies its coordinates, edge lines and forces into Target
 * through those maps, so the sub-problem's vertex and edge counts must not change in between.
 */
using FAF.DataStructure;
using QuotientGraph;
using Rhino.Geometry;

namespace QGraph_Instance
{
    public class BJF_Cell : Cell<BarJointFrame>
    {
        public List<int> V_free_ind_glo = new();
        public List<int> V_fixed_ind_glo = new();
        public List<int> V_all_ind_glo = new();
        /// <summary>
        /// Maps a global V_all index to its local index in CellProblem; after GetSubProblem it
        /// holds the same pairs as V_GloToLoc.
        /// </summary>
        public Dictionary<int, int> V_all_ind_gloToloc = new();

        public BJF_Cell(BarJointFrame targetGraph, IEnumerable<int> SubNodes_ind_glo, string id)
            : base(targetGraph, SubNodes_ind_glo, id)
        {
            if (targetGraph == null) throw new ArgumentNullException(nameof(targetGraph));
            CellProblem = GetSubProblem(targetGraph);
        }

        public override BarJointFrame GetSubProblem(BarJointFrame fullData)
        {
            // 说明：
            // 1. 拓扑约定与 BarJointFrame 保持一致：前 freeCount 个节点是自由节点，随后是固定节点；
            //    cell 局部拓扑必须再按同样约定重建，不能直接复用 BarJointFrame.Adj。
            // 2. 固定节点分两类：原始支座节点，以及 cell 划分后因为与外部相连而变成“人工固定”的接口节点。
            // 3. BuildLocalSupports 会按照 V_fixed_ind_glo 的局部顺序，把这两类固定节点的 6-DOF 约束传给子问题。
            // 4. 如果 V_free_ind_glo 为空，最后构造出来的子 BarJointFrame 将是一个“全固定 cell”，
            //    也就是当前 cell 的所有节点都作为固定边界节点参与局部问题。

            // 先找到 cell 内节点，再按全局索引升序排序，保证局部编号稳定。
            HashSet<int> V_inCell_ind_glo = V_int_glo.Concat(V_ext_glo).ToHashSet();

            // 将当前 cell 涉及的节点拆成自由节点与固定节点两类。
            // 固定节点包括原始支座节点，以及 cell 内与其他 cell 相连后被人工固定的节点。
            V_free_ind_glo = new List<int>();
            V_fixed_ind_glo = new List<int>();
            // Scanning global indices in ascending order keeps both lists sorted: cell nodes {2,
            // 5, 7, 9} with 5 and 9 fixed give free [2, 7], fixed [5, 9], local order [2, 7, 5, 9]
            // and map {2:0, 7:1, 5:2, 9:3}.
            for (int glo = 0; glo < fullData.V_all.Count; glo++)
            {
                if (!V_inCell_ind_glo.Contains(glo)) continue;

                if (IsFixedInCell(fullData, glo)) V_fixed_ind_glo.Add(glo);
                else V_free_ind_glo.Add(glo);
            }

            // 子问题内部把固定节点放在最后，并且局部编码时同样采用“自由节点在前，固定节点在后”的方式。
            V_all_ind_glo = V_free_ind_glo.Concat(V_fixed_ind_glo).ToList();

            // 记录 全局 -> 局部 的索引，供 Reflect 时把局部算出的位置写回全局节点。
            V_all_ind_gloToloc = new Dictionary<int, int>();
            for (int i = 0; i < V_all_ind_glo.Count; i++)
                V_all_ind_gloToloc[V_all_ind_glo[i]] = i;

            // 这里用本 cell 的局部顺序覆盖父类的 V_glo 与 V_GloToLoc，确保 Cell 对外暴露的索引映射唯一。
            V_glo = V_all_ind_glo.ToList();
            V_GloToLoc = new Dictionary<int, int>(V_all_ind_gloToloc);

            // 根据当前 cell 内节点构造子问题的几何与荷载。
            // 子节点坐标按 V_all_ind_glo 的局部顺序重新整理，因此局部编号和全局编号可以通过 V_GloToLoc 互转。
            List<Point3d> localPts = V_all_ind_glo.Select(glo => new Point3d(fullData.V_all[glo])).ToList();
            // Load rows are copied, so the sub-problem's lists are separate from the parent's.
            List<List<Vector3d>> localLoads = V_all_ind_glo.Select(glo => CopyVectorList(fullData.LoadVecs[glo])).ToList();

            // 将本 cell 的支座约束转换成新的 BarJointFrame 可直接使用的“局部固定节点约束表”。
            // 键表示局部节点索引，固定节点位于 localPts 的末尾。
            Dictionary<int, bool[]> localSupports = BuildLocalSupports(fullData);

            // 复制当前 cell 负责的边，并把全局节点端点改写为本地节点端点。
            // 这样子问题内部仍能用一张完整的局部图来求解，但对父图来说它只是全局图的一个局部更新结果。
            List<Line> localEdgeLns = new List<Line>();
            List<double> localEdgeFs = new List<double>();
            // Local edge e stands for E_glo[e]; Reflect relies on this position match to write
            // results back.
            for (int e = 0; e < E_glo.Count; e++)
            {
                int edgeId = E_glo[e];
                if (!fullData.Edges.TryGetValue(edgeId, out Graph.Edge edge))
                    throw new Exception($"Global edge {edgeId} does not exist in fullData.Edges.");

                // Throws KeyNotFoundException if an edge in E_glo has an end outside the cell's
                // nodes.
                int iLoc = V_GloToLoc[edge.A];
                int jLoc = V_GloToLoc[edge.B];
                // Lines are rebuilt from the copied vertex points, not taken from
                // fullData.EdgeLns, so each end lies exactly on a local vertex and the new frame's
                // point matching can resolve it.
                localEdgeLns.Add(new Line(localPts[iLoc], localPts[jLoc]));
                // fullData.EdgeFs is indexed by edge id, which BarJointFrame sets to the EdgeLns
                // position.
                localEdgeFs.Add(fullData.EdgeFs[edgeId]);
            }

            return new BarJointFrame(
                vAll: localPts,
                freeCount: V_free_ind_glo.Count,
                edgeLns: localEdgeLns,
                edgeFs: localEdgeFs,
                loadVecs: localLoads,
                sFixed: localSupports,
                tol: fullData.Tolerance);
        }
        /// <summary>
        /// An external node counts as fixed even if it is also a support; when S_fixed is null,
        /// only external nodes are fixed.
        /// </summary>
        private bool IsFixedInCell(BarJointFrame fullData, int glo)
        {
            // 固定节点有两种来源：
            // 1. cell 内部与外部相连的节点，被视为拆分后产生的人工固定节点。
            // 2. 原始结构中原本就是支座的节点，此时继续沿用 fullData.S_fixed 中保存的真实约束方向。
            return V_ext_glo.Contains(glo) || (fullData.S_fixed != null && fullData.S_fixed.ContainsKey(glo));
        }
        private Dictionary<int, bool[]> BuildLocalSupports(BarJointFrame fullData)
        {
            var supports = new Dictionary<int, bool[]>();
            int localStart = V_free_ind_glo.Count;

            for (int i = 0; i < V_fixed_ind_glo.Count; i++)
            {
                int glo = V_fixed_ind_glo[i];
                // Fixed nodes take the local indices after all free ones, in V_fixed_ind_glo
                // order.
                int localIndex = localStart + i;

                // The external check comes first, so a node that is both external and a support is
                // fully fixed instead of keeping its support flags; the next branch runs only for
                // nodes found in a non-null S_fixed.
                if (V_ext_glo.Contains(glo))
                {
                    // 与外部相连的人工固定节点暂不约束转角/自由度细节，保持全 6-DOF 固定，
                    // 便于先给局部问题一个稳定解。
                    supports[localIndex] = FullyFixedDof();
                }
                else if (fullData.S_fixed.TryGetValue(glo, out var dof))
                {
                    // 原始支座节点沿用一开始导入并经过节点对齐后得到的约束方向。
                    supports[localIndex] = CopyDof(dof);
                }
                else
                {
                    // 兜底分支：若因为其他边界条件被判定为固定，但又缺少显式约束表，则退化为全固定。
                    supports[localIndex] = FullyFixedDof();
                }
            }

            return supports;
        }

        private static bool[] FullyFixedDof()
        {
            return new[] { true, true, true, true, true, true };
        }

        /// <summary>
        /// Unlike FAF.DataStructure.Helper.CopyDof, a null array here gives six false flags; longer
        /// arrays are cut to six.
        /// </summary>
        private static bool[] CopyDof(bool[]? dof)
        {
            bool[] result = new bool[6];
            if (dof == null) return result;

            int length = Math.Min(dof.Length, 6);
            for (int i = 0; i < length; i++)
                result[i] = dof[i];
            return result;
        }

        private static List<Vector3d> CopyVectorList(List<Vector3d>? vecs)
        {
            if (vecs == null) return new List<Vector3d>();
            return vecs.ToList();
        }
        public void UpdateFreeFixedFromVall()
        {
            CellProblem.UpdateFreeFixedFromVall();
        }
        public override void Reflect()
        {
            // Checked first, so a sub-problem whose vertex or edge count changed throws before any
            // global data is overwritten.
            ValidateCellProblemCompatible();
            CellProblem.UpdateFreeFixedFromVall();

            // Write back local edge lines and forces to the global graph.
            for (int e = 0; e < E_glo.Count; e++)
            {
                int edgeId = E_glo[e];
                Target.EdgeLns[edgeId] = CellProblem.EdgeLns[e];
                Target.EdgeFs[edgeId] = CellProblem.EdgeFs[e];
            }

            // Write back local coordinates to global nodes.
            for (int local = 0; local < V_glo.Count; local++)
            {
                int glo = V_glo[local];
                // Every cell node is written back, including fixed and external ones.
                Target.V_all[glo] = CellProblem.V_all[local];
            }

            // Runs after the writes so that the parent's V_free and V_fixed slices hold the new
            // coordinates.
            Target.UpdateFreeFixedFromVall();
        }

        private void ValidateCellProblemCompatible()
        {
            if (CellProblem.V_all.Count != V_glo.Count)
                throw new InvalidOperationException("CellProblem vertex count changed after cell creation.");

            if (CellProblem.EdgeLns.Count != E_glo.Count ||
                CellProblem.EdgeFs.Count != E_glo.Count)
                throw new InvalidOperationException("CellProblem edge count changed after cell creation.");
        }
        public override double Loss()
        {
            return base.Loss();
        }

        //用于测试
        public override string ToString()
        {
            return "test:" + Id;
        }
    }
}
