/*
 * Stores a multigraph as nested adjacency dictionaries plus an edge table keyed by id, with a
 * stamp that changes whenever TouchTopology is called. SameGraphDimension compares two graphs by
 * shape counts only. Edge treats two edges as equal by id and requires equal ids to share
 * endpoints.
 */
namespace QuotientGraph
{
    // 2025-11-24
    // Graph假设没有（自环），允许多重边
    public class Graph
    {
        /// <summary>
        /// Shared by all Graph instances; Interlocked makes each stamp unique, even across threads.
        /// </summary>
        private static long _nextTopologyStamp;

        // 2026-03-20
        // External code may rebuild Adj/Edges directly before a solve.
        // TopologyStamp lets cached solvers detect those edits cheaply.
        public long TopologyStamp { get; private set; }

        internal int NextMultiEdgeId = 0;
        /// <summary>
        /// Node -&gt; neighbour -&gt; ids of the edges joining them; a set per pair allows multiple
        /// edges.
        /// </summary>
        public Dictionary<int, Dictionary<int, HashSet<int>>> Adj = new Dictionary<int, Dictionary<int, HashSet<int>>>();
        public Dictionary<int, Edge> Edges = new Dictionary<int, Edge>();

        public Graph()
        {
            TouchTopology();
        }

        /// <summary>
        /// Direct edits to Adj or Edges leave the stamp unchanged until this is called.
        /// </summary>
        public void TouchTopology()
        {
            TopologyStamp = Interlocked.Increment(ref _nextTopologyStamp);
        }

        public bool SameGraphDimension(Graph other)
        {
            if (other == null) return false;
            // Compares only node ids, neighbour ids and edge counts per pair; edge ids and Edges
            // contents are not checked, so one edge 0-1 with id 5 matches one with id 7.
            if (Adj.Count != other.Adj.Count) return false;
            if (Edges.Count != other.Edges.Count) return false;

            foreach (var outer in Adj)
            {
                int from = outer.Key;
                var inner = outer.Value;

                if (!other.Adj.TryGetValue(from, out var otherInner))
                    return false;
                if (inner.Count != otherInner.Count)
                    return false;

                foreach (var kvpIn in inner)
                {
                    int to = kvpIn.Key;
                    var eids = kvpIn.Value;
                    if (!otherInner.TryGetValue(to, out var otherEids))
                        return false;
                    if (eids.Count != otherEids.Count)
                        return false;
                }
            }

            return true;
        }

        // 实现自定义打印格式
        public override string ToString()
        {
            return Helper.AdjToString(Adj);
        }

        public struct Edge : IEquatable<Edge>
        {
            public Edge(int id, int u, int v)
            {
                Id = id; A = u; B = v;
            }

            public int Id, A, B;

            public bool Equals(Edge other)
            {
                // Endpoints are compared only to reject a mismatch, and in either order, so (1, 2)
                // and (2, 1) with the same id are equal.
                if (Id != other.Id) return false;

                if (!HasSameUndirectedEndpoints(other))
                {
                    // Two edges with the same id but different endpoints make Equals throw, and ==
                    // and != throw with it.
                    throw new InvalidOperationException(
                        $"Edges with the same ID must have the same endpoints. " +
                        $"Id = {Id}, this = ({A}, {B}), other = ({other.A}, {other.B}).");
                }

                return true;
            }

            public override bool Equals(object obj)
            {
                return obj is Edge edge && Equals(edge);
            }

            public override int GetHashCode()
            {
                // Hashing by id alone keeps hash codes consistent with Equals.
                return Id.GetHashCode();
            }

            public static bool operator ==(Edge left, Edge right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(Edge left, Edge right)
            {
                return !left.Equals(right);
            }

            private bool HasSameUndirectedEndpoints(Edge other)
            {
                return (A == other.A && B == other.B) || (A == other.B && B == other.A);
            }
        }
    }
}
