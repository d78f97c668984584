/*
 * Computes static equilibrium on a vertex–edge graph stored as per-vertex adjacency lists, where
 * slot j of vertex i pairs a neighbour (v_adj_v), an index into the edge forces N (v_adj_e), a
 * direction (v_adj_d) and a length (v_adj_l). A vertex's residual is the sum of edge force times
 * direction plus its loads from L. The ResMatrix methods split each residual over a vertex's
 * slots, Cal_Harmonize turns those shares into new edge forces and directions, and Cal_V_Move
 * hands move generation to a delegate. The Update_FormDiagram variants then pick per-vertex moves
 * that lower residuals. Cal_J_gra_SpM rebuilds the residual in coordinate form and returns its
 * gradient.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Linq;
using System.Threading.Tasks;
using EigenCore.Core.Dense;
using EigenCore.Core.Sparse;

namespace DALBENEX_Geo
{
    /// <summary>
    /// No fields are kept, so every method works only on its arguments. The Parallel.For loops over
    /// vertices write only to index i of their outputs, except the Jacobian loop in Cal_J_gra_SpM,
    /// which locks a shared list.
    /// </summary>
    public static class Main
    {
        /// <summary>
        /// Runs two parallel passes over the vertices. The first sums each slot's force vector
        /// (direction times its edge's force) plus the loads, and zeroes the sum at supports. The
        /// second turns each slot's force/length ratio into a share of that residual. Outputs per
        /// slot: the share weight (v_adj_w_), the weighted negated residual (v_adj_r_) and the full
        /// negated residual (v_adj_R_).
        /// </summary>
        public static void Cal_ResMatrix_o(List<List<int>> v_adj_v, List<List<Vector3d>> v_adj_d, List<List<double>> v_adj_l, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L, List<int> S, out List<List<double>> v_adj_w_, out List<List<Vector3d>> v_adj_r_, out List<List<Vector3d>> v_adj_R_)
        {
            // \\\\\\\\\\\\\\\\\\\\\\\\\formDiagram
            List<List<double>> v_adj_w = v_adj_d.Select(i => i.Select(n => 0.0).ToList()).ToList();  // force ratio
            // Every working list copies the shape of v_adj_d, so v_adj_e, v_adj_l and L must match
            // it vertex by vertex and slot by slot, or an index will run out of range.
            List<List<Vector3d>> v_adj_r = v_adj_d.Select(i => i.Select(n => Vector3d.Zero).ToList()).ToList(); // redidue vector
            List<List<Vector3d>> v_adj_R = v_adj_d.Select(i => i.Select(n => Vector3d.Zero).ToList()).ToList(); // redidue vector
            // Keeps each slot's force vector from the first pass so the second pass can read its
            // length without recomputing it.
            List<List<Vector3d>> v_adj_f = v_adj_d.Select(i => i.Select(n => Vector3d.Zero).ToList()).ToList(); // force vector

            // One entry per vertex, holding the negated residual that the first pass produces.
            Vector3d[] v_R = v_adj_w.Select(p => Vector3d.Zero).ToArray();

            // Each iteration writes only v_adj_f[i] and v_R[i], so no two parallel iterations
            // touch the same element.
            Parallel.For(0, v_adj_w.Count, i =>
            {
                //items
                int i_Count = v_adj_w[i].Count;
                Vector3d i_r = Vector3d.Zero;
                List<Vector3d> i_f = new List<Vector3d>(i_Count);

                // calculate internal force
                for (int j = 0; j < i_Count; j++)
                {
                    var v_i = v_adj_d[i][j];
                    int v_e = v_adj_e[i][j];
                    var n_i = N[v_e];

                    // A negative edge force flips the slot vector, so compression slots point
                    // opposite to their stored direction.
                    Vector3d tem = v_i * n_i;

                    v_adj_f[i][j] = tem;

                    i_r += tem;
                }

                // external force
                if (L[i].Count > 0)
                {
                    foreach (var nn in L[i]) { i_r += nn; }
                }

                // support
                if (S.Contains(i))
                {
                    // S.Contains is a linear search for each vertex; index values outside the
                    // vertex range never match. A support's whole residual, edge part and loads
                    // alike, becomes zero, so its slots later get zero residual shares.
                    i_r = Vector3d.Zero;
                }

                // Stored negated; the second pass negates it again, so i_r there is the plain
                // residual.
                v_R[i] = -i_r;

            });

            // parallel for res vector

            Parallel.For(0, v_adj_w.Count, i =>
            {
                //items
                int i_Count = v_adj_w[i].Count;

                // Reads v_R only after the first Parallel.For has finished, because Parallel.For
                // returns only when all its iterations are done.
                Vector3d i_r = -v_R[i];

                List<Vector3d> i_f = v_adj_f[i];

                Vector3d e = new Vector3d(-i_r);
                Utilize.Unitize(ref e);
                List<double> division = new List<double>(i_Count);
                double sum_s = 0.0;
                List<double> l_list = v_adj_l[i];

                for (int j = 0; j < i_Count; j++)
                {
                    // Demand is |force| / length. For example |f| = 2 with l = 1 gives 2, and |f|
                    // = 3 with l = 3 gives 1. A zero length gives infinity or NaN under
                    // floating-point rules.
                    double re = i_f[j].Length;  // handle res to divi
                    double k = l_list[j];

                    double i_w = re / k;
                    division.Add(i_w);
                    sum_s += i_w;
                }

                List<double> i_w2 = new List<double>(i_Count);
                List<Vector3d> i_r2 = new List<Vector3d>(i_Count);
                List<Vector3d> i_R2 = new List<Vector3d>(i_Count);

                for (int j = 0; j < i_Count; j++)
                {
                    // Normalised share: demands 2 and 1 give 2/3 and 1/3. If every demand is zero,
                    // every share is 0 rather than the NaN from 0/0.
                    double divi = sum_s == 0.0 ? 0.0 : division[j] / sum_s;
                    i_w2.Add(divi);
                    // A residual of (0,0,3) with shares 2/3 and 1/3 gives r entries (0,0,-2) and
                    // (0,0,-1), while i_R2 holds (0,0,-3) for both slots.
                    i_r2.Add(-i_r * divi);
                    i_R2.Add(-i_r);
                }

                // The whole inner lists are replaced, and only index i is written per iteration.
                v_adj_w[i] = i_w2;
                v_adj_r[i] = i_r2;
                v_adj_R[i] = i_R2;
            });

            v_adj_w_ = v_adj_w;
            v_adj_r_ = v_adj_r;
            v_adj_R_ = v_adj_R;  // For CS
        }

        /// <summary>
        /// Produces the same three outputs as Cal_ResMatrix_o by the same rules, but flags supports
        /// once in a bool array instead of searching S per vertex. It also returns epsilon, the sum
        /// over vertices of residual length times the total absolute share weight.
        /// </summary>
        public static double Cal_ResMatrix_(List<List<int>> v_adj_v, List<List<Vector3d>> v_adj_d, List<List<double>> v_adj_l, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L, List<int> S, out List<List<double>> v_adj_w_, out List<List<Vector3d>> v_adj_r_, out List<List<Vector3d>> v_adj_R_)
        {
            int vertexCount = v_adj_d.Count;

            bool[] supportFlags = null;
            // An empty S leaves supportFlags null, and the support check below then never fires.
            if (S.Count > 0)
            {
                supportFlags = new bool[vertexCount];
                for (int i = 0; i < S.Count; i++)
                {
                    int supportIndex = S[i];
                    // Support indices outside [0, vertexCount) are ignored. Duplicates just set
                    // the same flag again.
                    if (supportIndex >= 0 && supportIndex < vertexCount)
                    {
                        supportFlags[supportIndex] = true;
                    }
                }
            }

            Vector3d[] residuals = new Vector3d[vertexCount];
            Parallel.For(0, vertexCount, i =>
            {
                Vector3d residual = Vector3d.Zero;
                var adjacentVectors = v_adj_d[i];
                var adjacentIndices = v_adj_e[i];

                for (int j = 0; j < adjacentVectors.Count; j++)
                {
                    residual += adjacentVectors[j] * N[adjacentIndices[j]];
                }

                var external = L[i];
                for (int j = 0; j < external.Count; j++)
                {
                    residual += external[j];
                }

                if (supportFlags != null && supportFlags[i])
                {
                    residual = Vector3d.Zero;
                }

                // Stored negated, matching v_R in Cal_ResMatrix_o.
                residuals[i] = -residual;
            });

            List<double>[] weights = new List<double>[vertexCount];
            List<Vector3d>[] weightedResiduals = new List<Vector3d>[vertexCount];
            List<Vector3d>[] vertexResiduals = new List<Vector3d>[vertexCount];
            double[] epsilonByVertex = new double[vertexCount];

            Parallel.For(0, vertexCount, i =>
            {
                var adjacentVectors = v_adj_d[i];
                var adjacentIndices = v_adj_e[i];
                var adjacentLengths = v_adj_l[i];
                int degree = adjacentVectors.Count;

                double demandSum = 0.0;
                double[] demands = new double[degree];
                for (int j = 0; j < degree; j++)
                {
                    // The slot force is recomputed here rather than cached from the first pass;
                    // the value is the same.
                    double force = (adjacentVectors[j] * N[adjacentIndices[j]]).Length;
                    double demand = force / adjacentLengths[j];
                    demands[j] = demand;
                    demandSum += demand;
                }

                Vector3d residual = residuals[i];
                var vertexWeights = new List<double>(degree);
                var vertexWeightedResiduals = new List<Vector3d>(degree);
                var vertexResidualAssignments = new List<Vector3d>(degree);
                double weightSum = 0.0;

                for (int j = 0; j < degree; j++)
                {
                    // Same share rule as Cal_ResMatrix_o, including the zero fallback when all
                    // demands are zero.
                    double weight = demandSum == 0.0 ? 0.0 : demands[j] / demandSum;
                    vertexWeights.Add(weight);
                    // residual is already negated, so these entries equal Cal_ResMatrix_o's -i_r *
                    // divi.
                    vertexWeightedResiduals.Add(residual * weight);
                    vertexResidualAssignments.Add(residual);
                    // Weights are non-negative and sum to 1 when demandSum > 0, so weightSum is 1
                    // in that case and 0 otherwise.
                    weightSum += Math.Abs(weight);
                }

                weights[i] = vertexWeights;
                weightedResiduals[i] = vertexWeightedResiduals;
                vertexResiduals[i] = vertexResidualAssignments;
                // Example: residual length 3 with shares 2/3 and 1/3 gives epsilon 3 for that
                // vertex. A vertex whose demands are all zero contributes 0 even if its loads
                // leave a residual.
                epsilonByVertex[i] = residual.Length * weightSum;
            });

            // Wraps the per-vertex arrays into new outer lists; the inner lists are the ones built
            // in the loop.
            v_adj_w_ = new List<List<double>>(weights);
            v_adj_r_ = new List<List<Vector3d>>(weightedResiduals);
            v_adj_R_ = new List<List<Vector3d>>(vertexResiduals);

            double epsilon = 0.0;
            // Summed sequentially after the parallel loop, so the loop needs no shared
            // accumulator.
            for (int i = 0; i < epsilonByVertex.Length; i++) epsilon += epsilonByVertex[i];
            return epsilon;
        }


        /// <summary>
        /// For each edge i, E_adj_ij[i,0,*] and E_adj_ij[i,1,*] give the (vertex, slot) pair at
        /// each of its two ends, so its first dimension must cover N.Count. At each end the old
        /// slot force plus the slot's residual share is formed, and half their difference sets the
        /// edge's new direction and force magnitude. The sign of the old force is kept. Slots that
        /// no edge names stay zero in v_adj_d_.
        /// </summary>
        public static void Cal_Harmonize(List<List<Vector3d>> v_adj_d, List<List<int>> v_adj_e, int[,,] E_adj_ij, List<List<Vector3d>> v_adj_r, ref List<double> N, out List<List<Vector3d>> v_adj_d_, bool isSelfStress)
        {
            // Fallback force magnitude, used when the averaged vector is shorter than 1e-5.
            double fd = 0.0001;
            // Works on a copy so N still holds the old forces for the sign tests and the
            // self-stress totals; N itself is reassigned only at the end.
            var N_ = new List<double>(N);
            v_adj_d_ = v_adj_d.Select(i => i.Select(p => Vector3d.Zero).ToList()).ToList();

            for (int i = 0; i < N_.Count; i++)
            {
                var (v_i0, v_j0) = (E_adj_ij[i, 0, 0], E_adj_ij[i, 0, 1]);
                var (v_i1, v_j1) = (E_adj_ij[i, 1, 0], E_adj_ij[i, 1, 1]);

                var force = N[i];

                var vi0 = v_adj_d[v_i0][v_j0];
                var vi1 = v_adj_d[v_i1][v_j1];

                var ri0 = v_adj_r[v_i0][v_j0];
                var ri1 = v_adj_r[v_i1][v_j1];


                // Example: force 2, vi0 (1,0,0), vi1 (-1,0,0), ri0 (0,1,0), ri1 (0,-1,0) gives xi0
                // (2,1,0) and xi1 (-2,-1,0). The direction is then (2,1,0) and the new force is √5
                // ≈ 2.236.
                var xi0 = vi0 * force + ri0;
                var xi1 = vi1 * force + ri1;

                var direction = 0.5 * xi0 - 0.5 * xi1;
                var unitDirection = new Vector3d(direction);
                Utilize.Unitize(ref unitDirection);
                double magnitude = direction.Length;
                magnitude = magnitude < 0.00001 ? fd : magnitude;
                // if tension, set posi, else, set nega
                double n_m = force > 0 ? magnitude : -magnitude;
                // For compression the averaged vector points against the slot. Force -2 with zero
                // shares and vi0 (1,0,0) gives direction (-2,0,0) and N_ = -2. d_m = -1 then
                // reverses the direction stored for end 0.
                double d_m = force > 0 ? 1 : -1;

                // update to formdiagram
                N_[i] = n_m;
                v_adj_d_[v_i0][v_j0] = unitDirection * d_m;
                // The two ends of an edge always get opposite vectors, so the edge's two slots
                // stay anti-parallel.
                v_adj_d_[v_i1][v_j1] = -unitDirection * d_m;
            }

            if (isSelfStress)
            {
                // Rescales so the total absolute force stays as before. Old total 10 and new total
                // 20 give scalar 0.5. A new total of 0 leaves the forces unscaled.
                double i_force = N.Aggregate(0.0, (acc, next) => acc + Math.Abs(next));
                double new_force = N_.Aggregate(0.0, (acc, next) => acc + Math.Abs(next));
                double scalar = new_force == 0 ? 1.0 : i_force / new_force;
                N_ = N_.Select(p => p * scalar).ToList();
            }


            // Only the caller's variable is reassigned to the new list; the list object passed in
            // keeps its old values.
            N = N_;
        }

        /// <summary>
        /// Forwards the arguments to Alg_VnMove unchanged and in the same order. VnMoves is exactly
        /// what the delegate returns, with no checks.
        /// </summary>
        public static void Cal_V_Move(
            Func<List<Point3d>, List<double>, double, List<List<int>>, List<List<int>>, List<List<Vector3d>>, List<List<Vector3d>>, Vector3d[]> Alg_VnMove,
            List<Point3d> V, List<double> N,
            double ratio,
            List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<List<Vector3d>> v_adj_d, List<List<Vector3d>> v_adj_r, out Vector3d[] VnMoves)
        {
            VnMoves = Alg_VnMove(V, N, ratio, v_adj_v, v_adj_e, v_adj_d, v_adj_r);
        }


        /// <summary>
        /// VnMoves[0] and VnMoves[1] each hold one candidate move per vertex. Each vertex is scored
        /// with R_1NetUnit at its current position and at both moved positions, always against the
        /// other vertices' old positions. So the combined effect of neighbours moving together is
        /// never measured.
        /// </summary>
        public static void Update_FormDiagram_Geo(List<Point3d> V, List<Vector3d[]> VnMoves, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L, List<int> S, out List<Point3d> V_)
        {
            // Results go to a copy, so every iteration still reads the old positions from V.
            var _V = new List<Point3d>(V);
            Vector3d[] Moves_ten = VnMoves[0];
            Vector3d[] Moves_com = VnMoves[1];

            Parallel.For(0, V.Count, i =>
            {
                // R_1 Net
                double scoreBegin = R_1NetUnit(V, i, V[i], v_adj_v, v_adj_e, N, L);

                Point3d Vi_ten = V[i] + Moves_ten[i];
                Point3d Vi_com = V[i] + Moves_com[i];

                double scoreAdd1 = R_1NetUnit(V, i, Vi_ten, v_adj_v, v_adj_e, N, L);
                double scoreAdd2 = R_1NetUnit(V, i, Vi_com, v_adj_v, v_adj_e, N, L);

                // Ties go to the VnMoves[0] candidate. If both candidates score above the current
                // position, the vertex stays. Example: begin 1.0, both candidates 0.8, so
                // VnMoves[0] is used.
                if (scoreAdd1 <= scoreBegin && scoreAdd1 <= scoreAdd2)
                {
                    _V[i] = Vi_ten;
                }
                else if (scoreAdd2 <= scoreBegin && scoreAdd2 <= scoreAdd1)
                {
                    _V[i] = Vi_com;
                }

                // An invalid point, such as one with NaN coordinates, throws. Thrown inside
                // Parallel.For, it reaches the caller wrapped in an AggregateException.
                if (!_V[i].IsValid)
                {
                    throw new Exception("error Point NUll");
                }
            });


            V_ = _V;
        }

        /// <summary>
        /// Scores both candidate moves of every vertex with a first-order prediction of the change
        /// in ResidualEnergy and keeps the better one per vertex. It then applies all chosen moves
        /// at once with a backtracking step size, and keeps the result only if the total energy
        /// does not rise.
        /// </summary>
        public static void Update_FormDiagram_Jaco(List<Point3d> V, List<Vector3d[]> VnMoves, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L, List<int> S, out List<Point3d> V_)
        {
            var resultPoints = new List<Point3d>(V);
            Vector3d[] Moves_ten = VnMoves[0];
            Vector3d[] Moves_com = VnMoves[1];
            // Residuals at the current geometry, read but not written by all the parallel
            // scorings.
            Vector3d[] residuals = Cal_VertexResiduals(V, v_adj_v, v_adj_e, N, L);
            Vector3d[] selectedMoves = new Vector3d[V.Count];

            Parallel.For(0, V.Count, i =>
            {
                // Buffers are sized degree + 1, enough for the vertex itself plus each neighbour
                // once. They are allocated inside the lambda, so threads never share them.
                int localCapacity = v_adj_v[i].Count + 1;
                int[] affected = new int[localCapacity];
                Vector3d[] deltaResiduals = new Vector3d[localCapacity];

                // Both calls reuse the same buffers; JacoMoveScore clears them first, so the
                // second score is not affected by the first.
                double scoreTen = JacoMoveScore(i, Moves_ten[i], V, v_adj_v, v_adj_e, N, residuals, affected, deltaResiduals);
                double scoreCom = JacoMoveScore(i, Moves_com[i], V, v_adj_v, v_adj_e, N, residuals, affected, deltaResiduals);
                // A more negative score means a larger predicted drop in energy.
                selectedMoves[i] = SelectJacoMove(Moves_ten[i], scoreTen, Moves_com[i], scoreCom);
            });

            double currentEnergy = ResidualEnergy(residuals);
            double bestEnergy = double.MaxValue;
            List<Point3d> trialPoints = null;

            // Tries alpha = 1, 1/2, 1/4 … 1/64, seven trials in all, and stops at the first whose
            // energy is within 1e-12 of the current energy or lower.
            for (int backtrack = 0; backtrack <= 6; backtrack++)
            {
                double alpha = 1.0 / (1 << backtrack);
                var attempt = ApplyMoves(V, selectedMoves, alpha);
                var attemptResiduals = Cal_VertexResiduals(attempt, v_adj_v, v_adj_e, N, L);
                double attemptEnergy = ResidualEnergy(attemptResiduals);

                // The lowest-energy trial is tracked even when it is worse than the current
                // energy; the acceptance test below filters it.
                if (attemptEnergy < bestEnergy)
                {
                    bestEnergy = attemptEnergy;
                    trialPoints = attempt;
                }

                if (attemptEnergy <= currentEnergy + 1e-12)
                {
                    break;
                }
            }

            // The best attempt replaces V only when it does not raise the energy; otherwise the
            // points stay.
            if (trialPoints != null && bestEnergy <= currentEnergy + 1e-12)
            {
                resultPoints = trialPoints;
            }

            // Checked after selection, so an invalid point throws whether or not the trial was
            // accepted.
            for (int i = 0; i < resultPoints.Count; i++)
            {
                if (!resultPoints[i].IsValid)
                {
                    throw new Exception("error Point NUll");
                }
            }

            V_ = resultPoints;
        }

        /// <summary>
        /// Treats each vertex as a two-state switch between its two candidate moves. Each choice's
        /// first-order residual change is summed into predicted residuals, and single-vertex flips
        /// are made while they lower the predicted energy. The chosen moves then go through the
        /// same line search as Update_FormDiagram_Jaco.
        /// </summary>
        public static void Update_FormDiagram_Ising(List<Point3d> V, List<Vector3d[]> VnMoves, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L, List<int> S, out List<Point3d> V_)
        {
            var resultPoints = new List<Point3d>(V);
            Vector3d[] Moves_ten = VnMoves[0];
            Vector3d[] Moves_com = VnMoves[1];
            Vector3d[] residuals = Cal_VertexResiduals(V, v_adj_v, v_adj_e, N, L);
            // Both deltas are kept per vertex so flips can swap them without recomputing.
            JacoDelta[] tenDeltas = new JacoDelta[V.Count];
            JacoDelta[] comDeltas = new JacoDelta[V.Count];
            bool[] useCom = new bool[V.Count];

            Parallel.For(0, V.Count, i =>
            {
                tenDeltas[i] = CalJacoMoveDelta(i, Moves_ten[i], V, v_adj_v, v_adj_e, N);
                comDeltas[i] = CalJacoMoveDelta(i, Moves_com[i], V, v_adj_v, v_adj_e, N);
                double scoreTen = DeltaScore(residuals, tenDeltas[i]);
                double scoreCom = DeltaScore(residuals, comDeltas[i]);
                // true selects the VnMoves[1] move; the starting state uses the same validity and
                // score rules as SelectJacoMove.
                useCom[i] = SelectJacoState(Moves_ten[i], scoreTen, Moves_com[i], scoreCom);
            });

            // Predicted residuals are the current residuals plus every vertex's chosen delta, so
            // deltas on a shared neighbour add up. Two neighbours pushing it by (0,1,0) and
            // (0,-1,0) cancel.
            Vector3d[] predictedResiduals = residuals.ToArray();
            for (int i = 0; i < V.Count; i++)
            {
                AddDelta(predictedResiduals, useCom[i] ? comDeltas[i] : tenDeltas[i], 1.0);
            }

            // Alternating sweeps: a flip is accepted only if the predicted residual energy decreases.
            for (int pass = 0; pass < 4; pass++)
            {
                bool changed = false;
                // Even passes run forward and odd passes run backward, for at most four sweeps. A
                // sweep with no flip ends the loop early.
                int start = pass % 2 == 0 ? 0 : V.Count - 1;
                int end = pass % 2 == 0 ? V.Count : -1;
                int step = pass % 2 == 0 ? 1 : -1;
                for (int i = start; i != end; i += step)
                {
                    var current = useCom[i] ? comDeltas[i] : tenDeltas[i];
                    var candidate = useCom[i] ? tenDeltas[i] : comDeltas[i];
                    // The energy change from swapping current for candidate, measured against
                    // predicted residuals that already include current.
                    double energyDelta = FlipEnergyChange(predictedResiduals, current, candidate);
                    // The -1e-12 margin keeps rounding-level gains from flipping a vertex back and
                    // forth.
                    if (energyDelta < -1e-12)
                    {
                        // Updated in place so later vertices in the same sweep see this flip.
                        AddDelta(predictedResiduals, current, -1.0);
                        AddDelta(predictedResiduals, candidate, 1.0);
                        useCom[i] = !useCom[i];
                        changed = true;
                    }
                }
                if (!changed)
                {
                    break;
                }
            }

            Vector3d[] flippedMoves = new Vector3d[V.Count];
            for (int i = 0; i < V.Count; i++)
            {
                // Final move per vertex, taken from the state left by the sweeps.
                flippedMoves[i] = useCom[i] ? Moves_com[i] : Moves_ten[i];
            }

            // Same backtracking search and acceptance rule as in Update_FormDiagram_Jaco.
            double currentEnergy = ResidualEnergy(residuals);
            double bestEnergy = double.MaxValue;
            List<Point3d> trialPoints = null;

            for (int backtrack = 0; backtrack <= 6; backtrack++)
            {
                double alpha = 1.0 / (1 << backtrack);
                var attempt = ApplyMoves(V, flippedMoves, alpha);
                var attemptResiduals = Cal_VertexResiduals(attempt, v_adj_v, v_adj_e, N, L);
                double attemptEnergy = ResidualEnergy(attemptResiduals);

                if (attemptEnergy < bestEnergy)
                {
                    bestEnergy = attemptEnergy;
                    trialPoints = attempt;
                }

                if (attemptEnergy <= currentEnergy + 1e-12)
                {
                    break;
                }
            }

            if (trialPoints != null && bestEnergy <= currentEnergy + 1e-12)
            {
                resultPoints = trialPoints;
            }

            for (int i = 0; i < resultPoints.Count; i++)
            {
                if (!resultPoints[i].IsValid)
                {
                    throw new Exception("error Point NUll");
                }
            }

            V_ = resultPoints;
        }

        /// <summary>
        /// A move counts as usable when it is valid and nonzero. If exactly one is usable it is
        /// returned. If neither is, the vertex stays put. Otherwise the lower score wins, with ties
        /// going to moveTen.
        /// </summary>
        private static Vector3d SelectJacoMove(Vector3d moveTen, double scoreTen, Vector3d moveCom, double scoreCom)
        {
            bool validTen = moveTen.IsValid && moveTen.Length > 0;
            bool validCom = moveCom.IsValid && moveCom.Length > 0;

            if (validTen && !validCom)
            {
                return moveTen;
            }

            if (validCom && !validTen)
            {
                return moveCom;
            }

            if (!validTen && !validCom)
            {
                return Vector3d.Zero;
            }

            return scoreTen <= scoreCom ? moveTen : moveCom;
        }

        /// <summary>
        /// Boolean form of SelectJacoMove: true picks moveCom. Ties, and the case with no usable
        /// move, return false.
        /// </summary>
        private static bool SelectJacoState(Vector3d moveTen, double scoreTen, Vector3d moveCom, double scoreCom)
        {
            bool validTen = moveTen.IsValid && moveTen.Length > 0;
            bool validCom = moveCom.IsValid && moveCom.Length > 0;

            if (validTen && !validCom)
            {
                return false;
            }

            if (validCom && !validTen)
            {
                return true;
            }

            if (!validTen && !validCom)
            {
                return false;
            }

            return scoreCom < scoreTen;
        }

        /// <summary>
        /// Residual at every vertex from the actual positions: for each slot, the neighbour offset
        /// after Utilize.Unitize times the edge force, plus the loads. Unlike the ResMatrix
        /// methods, supports are not zeroed.
        /// </summary>
        private static Vector3d[] Cal_VertexResiduals(List<Point3d> V, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L)
        {
            Vector3d[] residuals = new Vector3d[V.Count];

            Parallel.For(0, V.Count, i =>
            {
                Vector3d residual = Vector3d.Zero;

                for (int j = 0; j < v_adj_v[i].Count; j++)
                {
                    double edgeForce = N[v_adj_e[i][j]];
                    // The offset points from V[i] toward the neighbour, so a positive edge force
                    // pulls the vertex toward it.
                    Vector3d dr = V[v_adj_v[i][j]] - V[i];
                    Utilize.Unitize(ref dr);
                    if (dr.Length == 0)
                    {
                        dr = Vector3d.Zero;
                    }
                    residual += dr * edgeForce;
                }

                for (int j = 0; j < L[i].Count; j++)
                {
                    residual += L[i][j];
                }

                residuals[i] = residual;
            });

            return residuals;
        }

        /// <summary>
        /// Half the sum of squared residual lengths, using the dot product of Vector3d. A single
        /// residual (3,4,0) gives 12.5.
        /// </summary>
        private static double ResidualEnergy(Vector3d[] residuals)
        {
            double energy = 0.0;
            for (int i = 0; i < residuals.Length; i++)
            {
                energy += residuals[i] * residuals[i];
            }
            return 0.5 * energy;
        }

        /// <summary>
        /// Builds new points and leaves V unchanged. alpha = 0.5 moves each vertex half its step.
        /// </summary>
        private static List<Point3d> ApplyMoves(List<Point3d> V, Vector3d[] moves, double alpha)
        {
            Point3d[] trial = new Point3d[V.Count];
            Parallel.For(0, V.Count, i =>
            {
                trial[i] = V[i] + alpha * moves[i];
            });
            return new List<Point3d>(trial);
        }

        /// <summary>
        /// Returns the predicted change in ResidualEnergy when V[i] alone moves by move. It uses
        /// first-order changes of the unit edge directions at i and its neighbours and the identity
        /// 0.5|r+d|² − 0.5|r|² = r·d + 0.5 d·d. A zero or invalid move scores 0.
        /// </summary>
        private static double JacoMoveScore(int i, Vector3d move, List<Point3d> V, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, Vector3d[] residuals, int[] affected, Vector3d[] deltaResiduals)
        {
            if (move.Length == 0 || !move.IsValid)
            {
                return 0.0;
            }

            int affectedCount = 1;
            affected[0] = i;
            deltaResiduals[0] = Vector3d.Zero;
            // Clears the whole buffer, including entries left by an earlier call.
            for (int j = 1; j < deltaResiduals.Length; j++)
            {
                deltaResiduals[j] = Vector3d.Zero;
            }

            for (int j = 0; j < v_adj_v[i].Count; j++)
            {
                int neighborIndex = v_adj_v[i][j];
                int edgeIndex = v_adj_e[i][j];
                Vector3d direction = V[neighborIndex] - V[i];
                double edgeLength = direction.Length;
                // A neighbour at the same point has no direction to change, so it contributes
                // nothing.
                if (edgeLength <= 1e-12)
                {
                    continue;
                }

                direction /= edgeLength;
                // Only the part of the move across the edge turns its direction to first order;
                // the part along it only changes length.
                Vector3d moveOrtho = move - direction * (direction * move);
                // Example: unit direction (1,0,0), length 2, force 4, move (0,1,0) gives
                // deltaForce (0,-2,0) at i, and the neighbour then gets (0,2,0).
                Vector3d deltaForce = -N[edgeIndex] * moveOrtho / edgeLength;
                deltaResiduals[0] += deltaForce;

                // A neighbour reached through several slots shares one slot, and a neighbour index
                // equal to i lands in slot 0.
                int neighborSlot = FindAffectedIndex(affected, affectedCount, neighborIndex);
                if (neighborSlot < 0)
                {
                    neighborSlot = affectedCount;
                    affected[affectedCount] = neighborIndex;
                    deltaResiduals[affectedCount] = Vector3d.Zero;
                    affectedCount++;
                }
                // The neighbour sees the same edge from the other end, so its change has the
                // opposite sign.
                deltaResiduals[neighborSlot] -= deltaForce;
            }

            double score = 0.0;
            for (int j = 0; j < affectedCount; j++)
            {
                Vector3d delta = deltaResiduals[j];
                // Only affected vertices are summed, because no other residual changes in this
                // linear model.
                score += residuals[affected[j]] * delta + 0.5 * (delta * delta);
            }
            return score;
        }

        /// <summary>
        /// Computes the same first-order residual change as JacoMoveScore but returns it as a
        /// JacoDelta, so the Ising update can score, sum and swap it later. A zero or invalid move
        /// yields a delta with only vertex i and a zero change.
        /// </summary>
        private static JacoDelta CalJacoMoveDelta(int i, Vector3d move, List<Point3d> V, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N)
        {
            int localCapacity = v_adj_v[i].Count + 1;
            var affected = new int[localCapacity];
            var deltaResiduals = new Vector3d[localCapacity];
            int affectedCount = 1;
            affected[0] = i;
            deltaResiduals[0] = Vector3d.Zero;

            if (move.Length == 0 || !move.IsValid)
            {
                return new JacoDelta(affected, deltaResiduals, affectedCount);
            }

            for (int j = 0; j < v_adj_v[i].Count; j++)
            {
                int neighborIndex = v_adj_v[i][j];
                int edgeIndex = v_adj_e[i][j];
                Vector3d direction = V[neighborIndex] - V[i];
                double edgeLength = direction.Length;
                if (edgeLength <= 1e-12)
                {
                    continue;
                }

                direction /= edgeLength;
                Vector3d moveOrtho = move - direction * (direction * move);
                Vector3d deltaForce = -N[edgeIndex] * moveOrtho / edgeLength;
                deltaResiduals[0] += deltaForce;

                int neighborSlot = FindAffectedIndex(affected, affectedCount, neighborIndex);
                if (neighborSlot < 0)
                {
                    neighborSlot = affectedCount;
                    affected[affectedCount] = neighborIndex;
                    deltaResiduals[affectedCount] = Vector3d.Zero;
                    affectedCount++;
                }
                deltaResiduals[neighborSlot] -= deltaForce;
            }

            return new JacoDelta(affected, deltaResiduals, affectedCount);
        }

        /// <summary>
        /// Same energy formula as JacoMoveScore, so for the same move and residuals it returns the
        /// same score.
        /// </summary>
        private static double DeltaScore(Vector3d[] residuals, JacoDelta delta)
        {
            double score = 0.0;
            for (int j = 0; j < delta.Count; j++)
            {
                Vector3d d = delta.Delta[j];
                score += residuals[delta.Affected[j]] * d + 0.5 * (d * d);
            }
            return score;
        }

        /// <summary>
        /// Merges the removal of current and the addition of candidate into one local delta, so a
        /// vertex in both is counted once. The combined count can never exceed current.Count +
        /// candidate.Count.
        /// </summary>
        private static double FlipEnergyChange(Vector3d[] predictedResiduals, JacoDelta current, JacoDelta candidate)
        {
            int localCapacity = current.Count + candidate.Count;
            var affected = new int[localCapacity];
            var delta = new Vector3d[localCapacity];
            int count = 0;

            AddToLocalDelta(current, -1.0, affected, delta, ref count);
            AddToLocalDelta(candidate, 1.0, affected, delta, ref count);

            double score = 0.0;
            for (int j = 0; j < count; j++)
            {
                Vector3d d = delta[j];
                score += predictedResiduals[affected[j]] * d + 0.5 * (d * d);
            }
            return score;
        }

        /// <summary>
        /// Adds scale times each source entry into the local arrays, giving each vertex one slot
        /// and raising count for every new vertex.
        /// </summary>
        private static void AddToLocalDelta(JacoDelta source, double scale, int[] affected, Vector3d[] delta, ref int count)
        {
            for (int j = 0; j < source.Count; j++)
            {
                int vertexIndex = source.Affected[j];
                int slot = FindAffectedIndex(affected, count, vertexIndex);
                if (slot < 0)
                {
                    slot = count;
                    affected[count] = vertexIndex;
                    delta[count] = Vector3d.Zero;
                    count++;
                }
                delta[slot] += scale * source.Delta[j];
            }
        }

        /// <summary>
        /// Adds scale times the delta into the residual array in place; scale -1 removes a delta
        /// added earlier with scale 1.
        /// </summary>
        private static void AddDelta(Vector3d[] residuals, JacoDelta delta, double scale)
        {
            for (int j = 0; j < delta.Count; j++)
            {
                residuals[delta.Affected[j]] += scale * delta.Delta[j];
            }
        }

        /// <summary>
        /// Linear search over the first affectedCount entries; returns -1 when the vertex is
        /// absent.
        /// </summary>
        private static int FindAffectedIndex(int[] affected, int affectedCount, int vertexIndex)
        {
            for (int i = 0; i < affectedCount; i++)
            {
                if (affected[i] == vertexIndex)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Holds references to the arrays passed in. Only the first Count entries are meaningful,
        /// since the arrays are sized for the worst case.
        /// </summary>
        private readonly struct JacoDelta
        {
            public JacoDelta(int[] affected, Vector3d[] delta, int count)
            {
                Affected = affected;
                Delta = delta;
                Count = count;
            }

            public int[] Affected { get; }
            public Vector3d[] Delta { get; }
            public int Count { get; }
        }

        /// <summary>
        /// Tries V[i] + move and V[i] − move for each vertex and keeps whichever lowers that
        /// vertex's residual length, with ties going to +. Each iteration copies the full point
        /// list twice, so the work grows with the square of V.Count.
        /// </summary>
        public static void Update_FormDiagram(List<Point3d> V, Vector3d[] VnMoves, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L, List<int> S, out List<Point3d> V_)
        {
            var _V = new List<Point3d>(V);

            Parallel.For(0, V.Count, i =>
            {
                // R_2 Depth
                double scoreBegin = R2DepthDeriv(V, i, v_adj_v, v_adj_e, N, L);

                // These lists differ from V only at i, and R2DepthDeriv reads only vertex i and
                // its neighbours.
                var v_0 = new List<Point3d>(V);
                var v_1 = new List<Point3d>(V);

                Point3d Vi_add = V[i] + VnMoves[i];
                v_0[i] = Vi_add;

                Point3d Vi_min = V[i] - VnMoves[i];
                v_1[i] = Vi_min;

                double scoreAdd1 = R2DepthDeriv(v_0, i, v_adj_v, v_adj_e, N, L);
                double scoreAdd2 = R2DepthDeriv(v_1, i, v_adj_v, v_adj_e, N, L);

                // If neither direction improves on the current position, the vertex stays.
                if (scoreAdd1 <= scoreBegin && scoreAdd1 <= scoreAdd2)
                {
                    _V[i] = Vi_add;
                }
                else if (scoreAdd2 <= scoreBegin && scoreAdd2 <= scoreAdd1)
                {
                    _V[i] = Vi_min;
                }

                if (!_V[i].IsValid)
                {
                    throw new Exception("error Point NUll");
                }
            });

            V_ = _V;
        }

        /// <summary>
        /// Adds the residual vectors of all vertices and returns the length of that sum, not a sum
        /// of lengths, so opposing residuals cancel. (1,0,0) and (-1,0,0) give 0.
        /// </summary>
        public static double SumResidual(List<Point3d> V, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L)
        {
            var ns = Enumerable.Range(0, V.Count).ToList();
            Vector3d score = Vector3d.Zero;
            foreach (int n in ns)
            {
                Vector3d residual = Vector3d.Zero;
                for (int j = 0; j < v_adj_v[n].Count; j++)
                {
                    double edgeForce = N[v_adj_e[n][j]];
                    Vector3d dr = V[v_adj_v[n][j]] - V[n];
                    Utilize.Unitize(ref dr);
                    if (dr.Length == 0)
                    {
                        dr = Vector3d.Zero;
                    }
                    residual += dr * edgeForce;
                }

                foreach (Vector3d l_i in L[n])
                {
                    residual += l_i;
                }

                score += residual;
            }

            return score.Length;
        }

        /// <summary>
        /// Residual length at vertex ind as if it stood at Vi, with the neighbours read from V.
        /// Update_FormDiagram_Geo uses this to test a position without building a new point list.
        /// </summary>
        public static double R_1NetUnit(List<Point3d> V, int ind, Point3d Vi, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L)
        {
            Vector3d residual = Vector3d.Zero;
            for (int j = 0; j < v_adj_v[ind].Count; j++)
            {
                double edgeForce = N[v_adj_e[ind][j]];
                Vector3d dr = V[v_adj_v[ind][j]] - Vi;
                Utilize.Unitize(ref dr);
                if (dr.Length == 0)
                {
                    dr = Vector3d.Zero;
                }
                residual += dr * edgeForce;
            }

            foreach (Vector3d l_i in L[ind])
            {
                residual += l_i;
            }

            return residual.Length;
        }

        /// <summary>
        /// ns holds only ind, so the loop runs once and the result is the residual length at ind
        /// for the positions in V.
        /// </summary>
        public static double R2DepthDeriv(List<Point3d> V, int ind, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L)
        {
            var ns = new List<int>();
            ns.Add(ind);
            Vector3d score = Vector3d.Zero;
            foreach (int n in ns)
            {
                Vector3d residual = Vector3d.Zero;
                for (int j = 0; j < v_adj_v[n].Count; j++)
                {
                    double edgeForce = N[v_adj_e[n][j]];
                    Vector3d dr = V[v_adj_v[n][j]] - V[n];
                    Utilize.Unitize(ref dr);
                    if (dr.Length == 0)
                    {
                        dr = Vector3d.Zero;
                    }
                    residual += dr * edgeForce;
                }

                foreach (Vector3d l_i in L[n])
                {
                    residual += l_i;
                }

                score += residual;
            }

            return score.Length;
        }

        /// <summary>
        /// Same calculation as R2DepthDeriv, so the two return equal values for equal inputs.
        /// </summary>
        public static double PolygonSum(List<Point3d> V, int i, List<List<int>> v_adj_v, List<List<int>> v_adj_e, List<double> N, List<List<Vector3d>> L)
        {
            Vector3d score = Vector3d.Zero;
            for (int j = 0; j < v_adj_v[i].Count; j++)
            {
                double edgeForce = N[v_adj_e[i][j]];
                Vector3d dr = V[v_adj_v[i][j]] - V[i];
                Utilize.Unitize(ref dr);
                if (dr.Length == 0)
                {
                    dr = Vector3d.Zero;
                }
                score += dr * edgeForce;
            }

            foreach (Vector3d n in L[i])
            {
                score += n;
            }

            return score.Length;
        }



        /// <summary>
        /// X_Array holds free-vertex coordinates as all x, then all y, then all z. C_array is a
        /// row-major edges × free-vertices matrix, and C_f_array the same for the fixed points V_f.
        /// Edge vectors are C·x (+ C_f·x_f), and nodal forces are Cᵀ·diag(edge component)·L⁻¹·N. R
        /// is those forces minus P. J is their analytic derivative with respect to X_Array. The
        /// method returns Jᵀ·R and sets R_L2Norm.
        /// </summary>
        public static double[] Cal_J_gra_SpM(double[] X_Array, List<Point3d> V_f, List<double> N, List<Vector3d> P_lst, List<double> C_array, List<double> C_f_array, out double R_L2Norm)
        {
            //_________________loadingData______________//
            VectorXD x = new VectorXD(X_Array);
            // P is stacked in the same x, y, z block order, so P_lst must hold one load per free
            // vertex for prs.Minus(P) to line up.
            VectorXD P = new VectorXD(P_lst.Select(p => p.X).Concat(P_lst.Select(p => p.Y)).Concat(P_lst.Select(p => p.Z)).ToArray());
            VectorXD s = new VectorXD(N.Select(p => p).ToArray());
            // For example, 6 entries give 2 free vertices laid out as [x0,x1,y0,y1,z0,z1].
            int columnCount = x.Length / 3;
            int rowCount = C_array.Count / columnCount;
            // Row i takes entries i·columnCount onward, so 6 values with 2 columns give 3 edge
            // rows.
            SparseMatrixD C = new MatrixXD(Enumerable.Range(0, rowCount).Select(i => C_array.Skip(i * columnCount).Take(columnCount).ToArray()).ToArray()).ToSparse();
            int columnCount_f = V_f.Count;
            SparseMatrixD C_f = null;
            // With no fixed points, C_f stays null and the fixed-point term below is skipped.
            if (columnCount_f > 0)
            {
                int rowCount_f = C_f_array.Count / columnCount_f;
                C_f = new MatrixXD(Enumerable.Range(0, rowCount_f).Select(i => C_f_array.Skip(i * columnCount_f).Take(columnCount_f).ToArray()).ToArray()).ToSparse();
            }

            //_________________Cal_______________//
            SparseMatrixD C_T = C.Transpose();

            var x_array = new VectorXD(X_Array.Take(columnCount).ToArray());
            var y_array = new VectorXD(X_Array.Skip(columnCount).Take(columnCount).ToArray());
            var z_array = new VectorXD(X_Array.Skip(2 * columnCount).ToArray());
            SparseVectorD X_x = null;
            SparseVectorD X_y = null;
            SparseVectorD X_z = null;

            if (V_f.Count > 0 && C_f != null)
            {
                var tem_x = new VectorXD(V_f.Select(p => p.X).ToArray());
                var tem_y = new VectorXD(V_f.Select(p => p.Y).ToArray());
                var tem_z = new VectorXD(V_f.Select(p => p.Z).ToArray());
                // Each edge's coordinate component sums its connectivity row times the free and
                // fixed coordinates.
                X_x = C.Mult(x_array).Add(C_f.Mult(tem_x)).ToSparse();
                X_y = C.Mult(y_array).Add(C_f.Mult(tem_y)).ToSparse();
                X_z = C.Mult(z_array).Add(C_f.Mult(tem_z)).ToSparse();
            }
            else
            {
                X_x = C.Mult(x_array).ToSparse();
                X_y = C.Mult(y_array).ToSparse();
                X_z = C.Mult(z_array).ToSparse();
            }

            // Edge lengths, one per row of C.
            var L = new VectorXD(Enumerable.Range(0, X_x.Length).Select(i => Math.Sqrt(X_x.Get(i) * X_x.Get(i) + X_y.Get(i) * X_y.Get(i) + X_z.Get(i) * X_z.Get(i))).ToArray());
            var L_denseMatrix = MatrixXD.Diag(L.GetValues().ToArray());

            SparseMatrixD L_inv_;
            try
            {
                L_inv_ = L_denseMatrix.Inverse().ToSparse();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error computing inverse: " + ex.Message);
            }

            // Diagonal of reciprocal edge lengths.
            SparseMatrixD L_inv = L_denseMatrix.Inverse().ToSparse();

            // Diagonal matrices of the edge components, used to scale each edge's force/length by
            // its x, y or z part.
            SparseMatrixD U = GenerateDiagonalSparseMatrix(X_x.ToDense());
            SparseMatrixD V = GenerateDiagonalSparseMatrix(X_y.ToDense());
            SparseMatrixD W = GenerateDiagonalSparseMatrix(X_z.ToDense());

            // M_x·s = Cᵀ·(u ∘ s / L): each free vertex's summed x force, where u is the x
            // component of the edge vectors.
            SparseMatrixD M_x = C_T.Mult(U).Mult(L_inv);
            SparseMatrixD M_y = C_T.Mult(V).Mult(L_inv);
            SparseMatrixD M_z = C_T.Mult(W).Mult(L_inv);

            VectorXD M_x_ = M_x.Mult(s);
            VectorXD M_y_ = M_y.Mult(s);
            VectorXD M_z_ = M_z.Mult(s);

            // all >> (M_x, M_y, M_z)
            double[] pId = new double[M_x_.Length + M_y_.Length + M_z_.Length];
            M_x_.GetValues().ToArray().CopyTo(pId, 0);
            M_y_.GetValues().ToArray().CopyTo(pId, M_x_.Length);
            M_z_.GetValues().ToArray().CopyTo(pId, M_x_.Length + M_y_.Length);

            // Stacked as all x, then y, then z, matching P and X_Array.
            VectorXD prs = new VectorXD(pId);

            // R
            VectorXD R = prs.Minus(P);

            // J
            var elements = new List<(int, int, double)>();

            // Iteration k builds column k of J, the derivative of prs with respect to X_Array[k].
            // k / columnCount picks the coordinate and k % columnCount the vertex; with 2
            // vertices, k = 3 means y of vertex 1.
            Parallel.For(0, x.Length, k =>
            {
                int j = k % columnCount;
                var c_j = C.Col(j); // for col
                var colValues = VectorSparseHelpers.ToSparse(VectorXD.Zeros(R.Length)); // for row

                //T1.x, T1.y, T1.z
                if (k / columnCount == 0)
                {
                    var c_j_diag_Matrix = GenerateDiagonalSparseMatrix(c_j.ToDense()); // row is x
                    // Row j of M_x holds c_ej·u_e / L_e per edge, which is ∂L_e/∂x_j. Wrapping it
                    // in −L⁻¹…L⁻¹ gives ∂(1/L_e)/∂x_j = −c_ej·u_e / L_e³.
                    var M_x_col = GenerateDiagonalSparseMatrix(M_x.Transpose().Col(j).ToDense()); //row is V, col is x
                    var M_x_secondItem_x = L_inv.Mult(M_x_col).Mult(L_inv);
                    M_x_secondItem_x.Scale(-1);
                    var add_first_x = U.Mult(M_x_secondItem_x);
                    // Product rule for the x block: ∂(U·L⁻¹)/∂x_j = diag(c_j)·L⁻¹ + U·∂L⁻¹.
                    var tem = c_j_diag_Matrix.Mult(L_inv).Add(add_first_x);


                    var T1x_x = C_T.Mult(tem).Mult(s);
                    // The y and z force sums depend on x_j only through the lengths, so only the
                    // ∂L⁻¹ term appears.
                    var T1y_x = C_T.Mult(V.Mult(M_x_secondItem_x)).Mult(s);
                    var T1z_x = C_T.Mult(W.Mult(M_x_secondItem_x)).Mult(s);
                    // all >> (T1x_x,  T1y_x,  T1z_x)
                    double[] pId_ = new double[T1x_x.Length + T1y_x.Length + T1z_x.Length];
                    T1x_x.GetValues().ToArray().CopyTo(pId_, 0);
                    T1y_x.GetValues().ToArray().CopyTo(pId_, T1x_x.Length);
                    T1z_x.GetValues().ToArray().CopyTo(pId_, T1x_x.Length + T1y_x.Length);
                    var T1_x = new VectorXD(pId_);
                    colValues = VectorSparseHelpers.ToSparse(T1_x);
                }
                else if (k / columnCount == 1)
                {
                    // Mirrors the x block with V in the product-rule term, since moving y_j
                    // changes the y components directly.
                    var c_j_diag_Matrix = GenerateDiagonalSparseMatrix(c_j.ToDense());
                    var M_y_col = GenerateDiagonalSparseMatrix(M_y.Transpose().Col(j).ToDense());
                    var M_y_secondItem_x = L_inv.Mult(M_y_col).Mult(L_inv);
                    M_y_secondItem_x.Scale(-1);
                    var add_first_x = V.Mult(M_y_secondItem_x);
                    var tem = c_j_diag_Matrix.Mult(L_inv).Add(add_first_x);

                    var T2x_x = C_T.Mult(U.Mult(M_y_secondItem_x)).Mult(s);
                    var T2y_x = C_T.Mult(tem).Mult(s);
                    var T2z_x = C_T.Mult(W.Mult(M_y_secondItem_x)).Mult(s);
                    // all >> (T2x_x,  T2y_x,  T2z_x)
                    double[] pId_ = new double[T2x_x.Length + T2y_x.Length + T2z_x.Length];
                    T2x_x.GetValues().ToArray().CopyTo(pId_, 0);
                    T2y_x.GetValues().ToArray().CopyTo(pId_, T2x_x.Length);
                    T2z_x.GetValues().ToArray().CopyTo(pId_, T2x_x.Length + T2y_x.Length);
                    var T2_x = new VectorXD(pId_);
                    colValues = VectorSparseHelpers.ToSparse(T2_x);
                }
                else if (k / columnCount == 2)
                {
                    // Same pattern for z, with W taking the product-rule term.
                    var c_j_diag_Matrix = GenerateDiagonalSparseMatrix(c_j.ToDense());
                    var M_z_col = GenerateDiagonalSparseMatrix(M_z.Transpose().Col(j).ToDense());
                    var M_z_secondItem_x = L_inv.Mult(M_z_col).Mult(L_inv);
                    M_z_secondItem_x.Scale(-1);
                    var add_first_x = W.Mult(M_z_secondItem_x);
                    var tem = c_j_diag_Matrix.Mult(L_inv).Add(add_first_x);

                    var T3x_x = C_T.Mult(U.Mult(M_z_secondItem_x)).Mult(s);
                    var T3y_x = C_T.Mult(V.Mult(M_z_secondItem_x)).Mult(s);
                    var T3z_x = C_T.Mult(tem).Mult(s);

                    // all >> (T3x_x,  T3y_x,  T3z_x)
                    double[] pId_ = new double[T3x_x.Length + T3y_x.Length + T3z_x.Length];
                    T3x_x.GetValues().ToArray().CopyTo(pId_, 0);
                    T3y_x.GetValues().ToArray().CopyTo(pId_, T3x_x.Length);
                    T3z_x.GetValues().ToArray().CopyTo(pId_, T3x_x.Length + T3y_x.Length);
                    var T3_x = new VectorXD(pId_);
                    colValues = VectorSparseHelpers.ToSparse(T3_x);
                }

                // elements is a shared List written from parallel iterations, so adds go under the
                // lock.
                lock (elements)
                {
                    foreach (int j_ in Enumerable.Range(0, colValues.Length))
                    {
                        double element = colValues.Get(j_);
                        // Entries with |value| ≤ 1e-6 are left out of J.
                        if (Math.Abs(element) > 1e-6) // Filter zero entries 1e-6
                        {
                            // Triplet of row j_ (an entry of R) and column k (an entry of
                            // X_Array).
                            elements.Add((j_, k, element)); // Column corresponds to k
                        }
                    }
                }
            });

            // R.Length rows by X_Array.Length columns, built from the collected triplets.
            var sparseJ = new SparseMatrixD(elements.ToArray(), R.Length, x.Length);

            R_L2Norm = 0;
            for (int i = 0; i < R.Length; i++)
            {
                // Accumulates half the squared residual, not a square root; 2f widens to the
                // double 2.0.
                R_L2Norm += R.Get(i) * R.Get(i) / 2f;
            }

            // Because P does not depend on X_Array, Jᵀ·R is the gradient of 0.5·|R|² with respect
            // to X_Array.
            VectorXD J_T_R = sparseJ.Transpose().Mult(R);

            return J_T_R.GetValues().ToArray();
        }

        /// <summary>
        /// Passes one triplet per index, zero values included, giving a square matrix of the
        /// vector's length.
        /// </summary>
        public static SparseMatrixD GenerateDiagonalSparseMatrix(VectorXD values)
        {
            var elements = new List<(int Row, int Column, double Value)>();

            for (int i = 0; i < values.Length; i++)
            {
                double value = values.Get(i);
                elements.Add((i, i, value)); // Diagonal element
            }

            return new SparseMatrixD(elements.ToArray(), values.Length, values.Length);
        }

    }
}
