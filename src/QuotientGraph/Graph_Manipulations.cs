/*
 * Extension methods that edit a Graph's adjacency map (node to neighbour to set of parallel edge
 * ids) together with its Edges table, keeping both directions of every edge consistent. Each
 * change that alters topology calls TouchTopology, which lets cells built on the graph notice that
 * their mappings are out of date. New edge ids come from NextMultiEdgeId, and ResetEdgeIds
 * renumbers existing edges into a compact range.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuotientGraph
{
    public static class Graph_Manipulations
    {
        // Nodes =================================

        public static void AddNode(this Graph graph, int id)
        {
            // The stamp changes only when the node is actually new.
            if (EnsureNode(graph, id)) graph.TouchTopology();
        }

        // Edges =================================

        // Add an edge and return its internal edge ID,
        // because multi-edges are allowed.
        public static int AddEdge(this Graph graph, int u, int v)
        {
            // Self-loops are rejected with -1 and consume no id.
            if (u == v)
                return -1;

            // Post-increment: the current counter value becomes the id, and the counter moves past
            // it.
            int edgeId = graph.NextMultiEdgeId++;
            graph.AddEdgeWithId(u, v, edgeId);

            return edgeId;
        }

        // Useful if you already have edgeID and want to preserve it.
        public static void AddEdgeWithId(this Graph graph, int u, int v, int edgeId)
        {
            // If the edge ID already exists, remove its old adjacency first.
            if (graph.Edges.TryGetValue(edgeId, out var oldEdge))
            {
                // Reusing an existing id moves that edge: its old endpoints lose it before the new
                // endpoints are linked.
                RemoveAdjacency(graph, oldEdge.A, oldEdge.B, edgeId);
                RemoveAdjacency(graph, oldEdge.B, oldEdge.A, edgeId);
            }

            EnsureNode(graph, u);
            EnsureNode(graph, v);

            var edge = new Graph.Edge(edgeId, u, v);

            graph.Edges[edgeId] = edge;

            AddAdjacency(graph, u, v, edgeId);
            AddAdjacency(graph, v, u, edgeId);

            // Keep next ID safe if user manually supplied an ID.
            if (edgeId >= graph.NextMultiEdgeId)
            {
                graph.NextMultiEdgeId = edgeId + 1;
            }

            graph.TouchTopology();
        }

        public static void RemoveEdge(this Graph graph, int edgeId)
        {
            if (!graph.Edges.TryGetValue(edgeId, out var edge))
                return;

            // RemoveAdjacency also drops an endpoint from Adj when this was its last edge, so
            // nodes can disappear from Adj through edge removal alone.
            RemoveAdjacency(graph, edge.A, edge.B, edgeId);
            RemoveAdjacency(graph, edge.B, edge.A, edgeId);

            graph.Edges.Remove(edgeId);

            graph.TouchTopology();
        }

        public static void RemoveEdgesBetween(this Graph graph, int u, int v)
        {
            if (!graph.Adj.ContainsKey(u))
                return;

            if (!graph.Adj[u].ContainsKey(v))
                return;

            // Copied first, because RemoveEdge changes this same set during the loop.
            var edgeIds = graph.Adj[u][v].ToList();

            foreach (int edgeId in edgeIds)
            {
                graph.RemoveEdge(edgeId);
            }
        }

        public static void RemoveNode(this Graph graph, int v)
        {
            if (!graph.Adj.ContainsKey(v))
                return;

            // Snapshot of every edge touching v, taken before removal changes the inner sets.
            var edgeIds = graph.Adj[v]
                .SelectMany(pair => pair.Value)
                .Distinct()
                .ToList();

            foreach (int edgeId in edgeIds)
            {
                graph.RemoveEdge(edgeId);
            }

            // v may already be gone, through RemoveAdjacency pruning its last edge; Remove then
            // does nothing.
            graph.Adj.Remove(v);
            graph.TouchTopology();
        }

        // Neighbors ====================================

        public static IEnumerable<int> GetNeighbors(this Graph graph, int v)
        {
            if (!graph.Adj.ContainsKey(v))
                return Enumerable.Empty<int>();

            return graph.Adj[v].Keys;
        }

        public static IEnumerable<int> GetEdgesBetween(this Graph graph, int u, int v)
        {
            if (!graph.Adj.ContainsKey(u))
                return Enumerable.Empty<int>();

            if (!graph.Adj[u].ContainsKey(v))
                return Enumerable.Empty<int>();

            return graph.Adj[u][v];
        }

        /// <summary>
        /// Renumbers edges 0..n-1 in ascending order of their old ids. Example: ids {2, 5, 9}
        /// become {0, 1, 2}, and NextMultiEdgeId becomes 3.
        /// </summary>
        public static void ResetEdgeIds(this Graph graph)
        {
            Dictionary<int, int> oldToNew
                = new Dictionary<int, int>();

            int newId = 0;

            // stable order: old ID order
            foreach (var kvp in graph.Edges.OrderBy(kvp => kvp.Key))
            {
                oldToNew[kvp.Key] = newId;

                newId++;
            }

            var newEdges
                = new Dictionary<int, Graph.Edge>();

            // rebuild edges
            foreach (var kvp in oldToNew)
            {
                int oldId = kvp.Key;
                int reNewedId = kvp.Value;

                Graph.Edge edge
                    = graph.Edges[oldId];

                Graph.Edge newEdge = new Graph.Edge(reNewedId, edge.A, edge.B);

                newEdges[reNewedId] = newEdge;
            }

            graph.Edges = newEdges;

            //rebuild adjacency
            var newAdj = new Dictionary<int, Dictionary<int, HashSet<int>>>();

            foreach (var kvA in graph.Adj)
            {
                int node = kvA.Key;
                newAdj[node] = new Dictionary<int, HashSet<int>>();

                foreach (var kvB in kvA.Value)
                {
                    int other = kvB.Key;
                    var edgeIds = kvB.Value;

                    var remapped = new HashSet<int>();
                    foreach (int id in edgeIds)
                    {
                        // Ids in Adj that have no entry in Edges are dropped, and a neighbour
                        // whose set ends up empty is omitted; node keys are kept even when they
                        // have no neighbours.
                        if (oldToNew.TryGetValue(id, out int reNewedId))
                            remapped.Add(reNewedId);
                    }

                    if (remapped.Count > 0)
                        newAdj[node][other] = remapped;
                }
            }
            graph.Adj = newAdj;

            graph.NextMultiEdgeId = newId;
            graph.TouchTopology();
        }

        // Helper methods for the graph manipulators.

        static bool EnsureNode(Graph graph, int id)
        {
            // Returns true only when the node was created, which lets AddNode decide whether to
            // touch the topology.
            if (graph.Adj.ContainsKey(id)) return false;
            graph.Adj[id] = new Dictionary<int, HashSet<int>>();
            return true;
        }

        static void AddAdjacency(Graph graph, int u, int v, int edgeId)
        {
            // Expects Adj[u] to exist already; callers run EnsureNode on both endpoints first.
            if (!graph.Adj[u].ContainsKey(v))
                graph.Adj[u][v] = new HashSet<int>();

            graph.Adj[u][v].Add(edgeId);
        }

        static void RemoveAdjacency(Graph graph, int u, int v, int edgeId)
        {
            if (!graph.Adj.ContainsKey(u))
                return;

            if (!graph.Adj[u].ContainsKey(v))
                return;

            graph.Adj[u][v].Remove(edgeId);

            // Prunes empty sets and empty nodes, so Adj never keeps an empty neighbour entry after
            // a removal.
            if (graph.Adj[u][v].Count == 0)
            {
                graph.Adj[u].Remove(v);
            }

            if (graph.Adj[u].Count == 0)
            {
                graph.Adj.Remove(u);
            }
        }
    }
}
