/*
 * Holds a pin-jointed bar frame as a graph: vertices ordered free first and fixed after, bar lines
 * with their forces, per-vertex load vectors, and six support flags keyed by V_all index. The
 * first constructor sorts raw geometry through Helper.ArrangeVertices and Helper.Set_Loads, while
 * the second copies data that is already in free-then-fixed order. Both end by rebuilding Adj and
 * Edges, with vertex ids equal to V_all indices and edge ids equal to EdgeLns positions. V_free
 * and V_fixed are separate lists, so after V_all changes UpdateFreeFixedFromVall must be called to
 * refresh them.
 */
using QuotientGraph;
using Rhino.Geometry;

namespace FAF.DataStructure
{
    public class BarJointFrame : Graph
    {
        /// <summary>
        /// The V_all index is the vertex id used in the graph, in S_fixed keys and in LoadVecs
        /// rows; indices below V_free.Count are free.
        /// </summary>
        public List<Point3d> V_all; // V_free + V_fixed 水平拼接
        public List<Point3d> V_free; // 自由节点
        public List<Point3d> V_fixed; // 固定节点

        // 边的信息！
        public List<Line> EdgeLns; // 线段
        /// <summary>
        /// EdgeFs[k] is the force of EdgeLns[k], and k is also the edge id given to the graph, so a
        /// skipped self-loop line still keeps its slot.
        /// </summary>
        public List<double> EdgeFs; // 力

        // 荷载信息
        public List<List<Vector3d>> LoadVecs;
        /// <summary>
        /// One summed load vector per free vertex, in V_all order; fixed vertices have no entry.
        /// </summary>
        public List<Vector3d> LoadVecsFree;
        public List<int> Sp; // 原来fixed的节点
        public Dictionary<int, bool[]> S_fixed;

        public double Tolerance;

        public bool IsSelfStress
        {
            get;
        }

        public BarJointFrame(List<Point3d> V, List<Line> E, List<double> N, List<Line> L, List<Point3d> S, List<bool[]> S_f, double tol)
        {
            Tolerance = tol;
            EdgeLns = E;
            EdgeFs = N;

            // 更新V_free & V_fixed & S_fixed
            // S_f是S中对应点的约束条件。
            Helper.ArrangeVertices(V, S, S_f, out V_free, out V_fixed, out S_fixed, out V_all, tol);
            // Example: if V has five points and points 1 and 3 match supports, V_all is [V0, V2,
            // V4, V1, V3] and Sp holds the keys 3 and 4.
            Sp = S_fixed.Select(p => p.Key).ToList();

            // Loads are matched against V_all rather than V, so this must follow the reordering
            // above.
            LoadVecs = Helper.Set_Loads(L, V_all, tol);
            IsSelfStress = CheckIsSelfStress(LoadVecs);
            LoadVecsFree = Helper.To_Plst(LoadVecs, V_all.Count - V_fixed.Count);

            BuildTopologyFromGeometry(tol);
        }

        public BarJointFrame(
            List<Point3d> vAll,
            int freeCount,
            List<Line> edgeLns,
            List<double> edgeFs,
            List<List<Vector3d>> loadVecs,
            Dictionary<int, bool[]> sFixed,
            double tol)
        {
            Tolerance = tol;

            if (freeCount < 0 || freeCount > vAll.Count)
                throw new ArgumentOutOfRangeException(nameof(freeCount));

            if (edgeLns.Count != edgeFs.Count)
                throw new ArgumentException("Edge line count must match force count.", nameof(edgeFs));

            if (loadVecs.Count != vAll.Count)
                throw new ArgumentException("Load vector rows must match vertex count.", nameof(loadVecs));

            V_all = vAll.Select(p => new Point3d(p)).ToList();
            // GetRange makes new lists, not views, which is why UpdateFreeFixedFromVall is needed
            // after V_all is edited.
            V_free = V_all.GetRange(0, freeCount);
            V_fixed = V_all.GetRange(freeCount, V_all.Count - freeCount);

            EdgeLns = edgeLns.Select(l => new Line(l.From, l.To)).ToList();
            EdgeFs = new List<double>(edgeFs);

            LoadVecs = loadVecs.Select(loads => loads.Select(v => new Vector3d(v)).ToList()).ToList();
            IsSelfStress = CheckIsSelfStress(LoadVecs);
            LoadVecsFree = Helper.To_Plst(LoadVecs, freeCount);

            S_fixed = sFixed.ToDictionary(
                pair => pair.Key,
                pair => Helper.CopyDof(pair.Value));
            Sp = S_fixed.Select(p => p.Key).ToList();

            BuildTopologyFromGeometry(tol);
        }

        private static bool CheckIsSelfStress(IEnumerable<IEnumerable<Vector3d>> loadVecs)
        {
            // True when every load vector has zero length, and also when there are no loads at
            // all.
            return loadVecs.SelectMany(row => row).All(load => load.Length == 0);
        }

        private void BuildTopologyFromGeometry(double tol)
        {
            // Rebuild topology from current geometry, matching point positions to the consistent V_all index space
            Adj.Clear();
            Edges.Clear();

            for (int i = 0; i < V_all.Count; i++)
            {
                Graph_Manipulations.AddNode(this, i);
            }

            for (int e = 0; e < EdgeLns.Count; e++)
            {
                Line ln = EdgeLns[e];
                int i = Helper.MatchPt(ln.From, V_all, tol);
                int j = Helper.MatchPt(ln.To, V_all, tol);

                if (i < 0 || j < 0)
                {
                    throw new Exception(
                        $"Edge {e} cannot be matched to V_all. " +
                        $"From index = {i}, To index = {j}.");
                }

                if (i == j)
                    continue; // skip self-loop geometry artifacts

                // The edge id is the EdgeLns position e, so EdgeFs[id] and EdgeLns[id] stay valid
                // lookups for the edge.
                Graph_Manipulations.AddEdgeWithId(this, i, j, e);
            }
        }
        public void UpdateFreeFixedFromVall()
        {
            // The current list counts fix the split point; only the coordinates are refreshed.
            int freeCount = V_free.Count;
            int fixedCount = V_fixed.Count;

            if (V_all.Count != freeCount + fixedCount)
                throw new Exception("V_all count does not match V_free + V_fixed.");

            V_free = V_all.GetRange(0, freeCount);
            V_fixed = V_all.GetRange(freeCount, fixedCount);
        }
    }
}
