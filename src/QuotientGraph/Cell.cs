/*
 * Splits a base graph into one cell, given the ids of its internal nodes, and then drives a list
 * of solvers over that cell. The constructor first finds the boundary nodes, internal edges,
 * external edges and a cell-only adjacency, and from these builds dense local index tables.
 * Lifecycle calls (Initialize, Step, Solve, Cache, Process) are forwarded to each registered
 * solver in registration order, always acting on CellProblem. The base graph's topology stamp is
 * recorded at construction, so IsMappingSynchronized turns false once the base graph is changed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuotientGraph

{
    /// <summary>
    /// Connected sub-region of a base graph.
    /// </summary>
    public class Cell<FullData> : ICell where FullData : Graph
    {
        public FullData Target; // base problem/graph

        /// <summary>
        /// Starts as the same object as Target, not a copy; Process replaces it with each solver's
        /// output in turn.
        /// </summary>
        public FullData CellProblem; // Current subproblem state. It may be replaced by a processed result.

        public IReadOnlyList<IProblemSolver<FullData>> Solvers => _solvers;

        private readonly List<IProblemSolver<FullData>> _solvers = new();

        /// <summary>
        /// Until UpdateIterState is called, solvers see iteration 0, all residuals at
        /// double.MaxValue and a reduction rate of 1.0.
        /// </summary>
        public SolverIterState IterState { get; private set; } = new SolverIterState(0, double.MaxValue, double.MaxValue, double.MaxValue, 1.0);

        public Graph Graph => Target;

        public HashSet<int> V_int_glo = new();

        /// <summary>
        /// Nodes outside the cell that share at least one edge with an internal node.
        /// </summary>
        public HashSet<int> V_ext_glo = new(); // Readonly Mapping
        public List<int> V_glo = new(); // Readonly Mapping
        public Dictionary<int, int> V_GloToLoc = new(); // Readonly Mapping

        public HashSet<int> E_int_glo = new();
        public HashSet<int> E_ext_glo = new();// Readonly Mapping
        public List<int> E_glo = new();// Readonly Mapping
        public Dictionary<int, int> E_GloToLoc = new();// Readonly Mapping

        /// <summary>
        /// Internal edges are stored in both directions, external edges only from the internal node
        /// outward, so external nodes never appear as outer keys.
        /// </summary>
        public Dictionary<int, Dictionary<int, HashSet<int>>> Adj_cell_glo = new(); // base_node, Dictionary(friend_node, parallel_edges)

        public string Id;

        public long SyncedGraphTopologyStamp { get; private set; } = 0;

        public Cell(FullData fullData, IEnumerable<int> SubNodes_ind_glo, string id)
        {
            if (fullData == null) throw new ArgumentNullException(nameof(fullData));
            if (SubNodes_ind_glo == null) throw new ArgumentNullException(nameof(SubNodes_ind_glo));

            Target = fullData;
            Id = id;
            // Duplicate ids in the input collapse here; the topology build below replaces the
            // other empty initial collections.
            V_int_glo = new HashSet<int>(SubNodes_ind_glo);

            // Must run before BuildGloLocMappings, which needs the four node and edge sets
            // produced here.
            BuildGlobalCellTopology(
                fullData,
                V_int_glo,
                out V_ext_glo,
                out E_int_glo,
                out E_ext_glo,
                out Adj_cell_glo
            );

            BuildGloLocMappings(
                V_int_glo,
                V_ext_glo,
                E_int_glo,
                E_ext_glo,
                out V_GloToLoc,
                out V_glo,
                out E_GloToLoc,
                out E_glo
            );

            CellProblem = fullData;
            // Stamp taken from the same graph the mappings were built from; IsMappingSynchronized
            // compares against it.
            SyncedGraphTopologyStamp = fullData.TopologyStamp;
        }

        private static void BuildGlobalCellTopology(
            Graph graph,
            HashSet<int> V_int_glo,
            out HashSet<int> V_ext_glo,
            out HashSet<int> E_int_glo,
            out HashSet<int> E_ext_glo,
            out Dictionary<int, Dictionary<int, HashSet<int>>> Adj_cell_glo)
        {
            V_ext_glo = new HashSet<int>();
            E_int_glo = new HashSet<int>();
            E_ext_glo = new HashSet<int>();
            Adj_cell_glo = new Dictionary<int, Dictionary<int, HashSet<int>>>();

            // The first pass validates every node and gives each one an adjacency entry, so an
            // internal node without edges still appears in Adj_cell_glo. A missing node throws
            // before any edge is recorded.
            foreach (int u in V_int_glo)
            {
                if (!graph.Adj.ContainsKey(u))
                    throw new ArgumentException($"Node {u} does not exist in the base graph.");

                Adj_cell_glo[u] = new Dictionary<int, HashSet<int>>();
            }

            foreach (int u in V_int_glo)
            {
                foreach (var kv in graph.Adj[u])
                {
                    int v = kv.Key;
                    var edges = kv.Value;

                    if (V_int_glo.Contains(v))
                    {
                        // Each internal pair is handled once, from its smaller id, and written in
                        // both directions. Example: nodes 1 and 2 joined by parallel edges 7 and 8
                        // add {7, 8} to E_int_glo and to both [1][2] and [2][1] only when u = 1.
                        if (u < v)
                        {
                            foreach (int e in edges)
                            {
                                E_int_glo.Add(e);

                                AddAdjacency(Adj_cell_glo, u, v, e);
                                AddAdjacency(Adj_cell_glo, v, u, e);
                            }
                        }
                    }
                    else
                    {
                        // An external node reached from several internal nodes is added once; its
                        // edges are recorded per internal endpoint.
                        V_ext_glo.Add(v);

                        foreach (int e in edges)
                        {
                            E_ext_glo.Add(e);

                            AddAdjacency(Adj_cell_glo, u, v, e);
                        }
                    }
                }
            }
        }

        private static void BuildGloLocMappings(
            HashSet<int> V_int_glo,
            HashSet<int> V_ext_glo,
            HashSet<int> E_int_glo,
            HashSet<int> E_ext_glo,
            out Dictionary<int, int> V_GloToLoc,
            out List<int> V_LocToGlo,
            out Dictionary<int, int> E_GloToLoc,
            out List<int> E_LocToGlo)
        {
            // Local indices put internal items first, then external ones, each in its set's
            // enumeration order. Example: V_int {4, 9} and V_ext {2} give V_glo [4, 9, 2] and
            // V_GloToLoc {4:0, 9:1, 2:2}.
            List<int> V_LocToGlo_local = V_int_glo.Concat(V_ext_glo).ToList();
            Dictionary<int, int> V_GloToLoc_local = new Dictionary<int, int>();

            for (int i = 0; i < V_LocToGlo_local.Count; i++)
            {
                V_GloToLoc_local[V_LocToGlo_local[i]] = i;
            }

            List<int> E_LocToGlo_local = E_int_glo.Concat(E_ext_glo).ToList();
            Dictionary<int, int> E_GloToLoc_local = new Dictionary<int, int>();

            for (int i = 0; i < E_LocToGlo_local.Count; i++)
            {
                E_GloToLoc_local[E_LocToGlo_local[i]] = i;
            }

            V_LocToGlo = V_LocToGlo_local;
            V_GloToLoc = V_GloToLoc_local;

            E_LocToGlo = E_LocToGlo_local;
            E_GloToLoc = E_GloToLoc_local;
        }

        private static void AddAdjacency(
            Dictionary<int, Dictionary<int, HashSet<int>>> adj,
            int u,
            int v,
            int edgeId)
        {
            // Creates the inner dictionary and edge set on demand, so edges can be added in any
            // order.
            if (!adj.ContainsKey(u))
                adj[u] = new Dictionary<int, HashSet<int>>();

            if (!adj[u].ContainsKey(v))
                adj[u][v] = new HashSet<int>();

            adj[u][v].Add(edgeId);
        }

        public void RegisterSolver(IProblemSolver<FullData> solver)
        {
            if (solver == null) throw new ArgumentNullException(nameof(solver));
            // Deduplicates by reference, so the same solver instance is registered once, even if a
            // solver overrides Equals.
            if (!_solvers.Any(existing => ReferenceEquals(existing, solver)))
                _solvers.Add(solver);
        }

        public void UnregisterSolver(IProblemSolver<FullData> solver)
        {
            if (solver == null) throw new ArgumentNullException(nameof(solver));
            _solvers.RemoveAll(existing => ReferenceEquals(existing, solver));
        }

        public virtual void Solve()
        {
            // Iterates over a snapshot, so a solver that registers or unregisters solvers during
            // its call does not break the loop.
            foreach (IProblemSolver<FullData> solver in _solvers.ToArray())
                solver.Solve(CellProblem);
        }

        public virtual void Cache()
        {
            foreach (IProblemSolver<FullData> solver in _solvers.ToArray())
                solver.Cache(CellProblem);
        }

        public virtual bool HasCache()
        {
            // A cell with no solvers reports no cache.
            return _solvers.Count > 0 && _solvers.All(solver => solver.HasCache());
        }

        public virtual void Initialize()
        {
            foreach (IProblemSolver<FullData> solver in _solvers.ToArray())
                solver.Initialize(CellProblem);
        }

        public void UpdateIterState(SolverIterState state) { IterState = state; }

        /// <summary>
        /// Only solvers whose IsActivated accepts the current IterState are stepped. The |=
        /// operator does not short-circuit, so every activated solver runs, and the result is true
        /// if any of them reported true.
        /// </summary>
        public virtual bool Step()
        {
            bool result = false;
            foreach (IProblemSolver<FullData> solver in _solvers.ToArray())
            {
                if (!solver.IsActivated(IterState))
                    continue;

                result |= solver.Step(CellProblem);
            }

            return result;
        }

        /// <summary>
        /// Chains solvers: each receives the previous solver's output. CellProblem is updated after
        /// every solver, so if a later solver throws, it keeps the last completed result.
        /// </summary>
        public virtual FullData Process()
        {
            if (_solvers.Count == 0)
                throw new InvalidOperationException("No solvers are assigned to this cell.");

            FullData current = CellProblem;
            foreach (IProblemSolver<FullData> solver in _solvers.ToArray())
            {
                current = solver.Process(current);
                CellProblem = current;
            }

            return current;
        }

        public virtual void Reflect()
        {
            return;
        }

        public virtual double Loss() { return double.MaxValue; }

        public virtual FullData GetSubProblem(FullData fullData) { return fullData; }

        public bool IsMappingSynchronized()
        {
            // Compares against the stamp of the graph that Graph currently returns, which is
            // Target.
            return SyncedGraphTopologyStamp == Graph.TopologyStamp;
        }

        public override string ToString()
        {
            return Helper.AdjToString(Adj_cell_glo);
        }
    }
}
