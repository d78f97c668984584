/*
 * Defines a solver contract over a Graph-derived problem type. It covers proximal input, binding
 * and unbinding cells, caching, initialization, single steps, full solves, option transfer and
 * processing.
 */
namespace QuotientGraph
{
    public enum SolverOptionUpdateResult
    {
        Incompatible,
        Unchanged,
        Updated,
    }

    /// <summary>
    /// FullData must derive from Graph, so one solver serves one problem type.
    /// </summary>
    public interface IProblemSolver<FullData> where FullData : Graph
    {
        void SetProximalInput(SolverProximalInput input);
        void Bind(Cell<FullData> cell);
        void Unbind(Cell<FullData> cell);
        void Cache(FullData problem);
        bool HasCache();
        void Initialize(FullData problem);
        bool IsActivated(SolverIterState state);
        bool Step(FullData problem);
        void Solve(FullData problem);
        /// <summary>
        /// Reports one of three outcomes: Incompatible, Unchanged or Updated.
        /// </summary>
        SolverOptionUpdateResult TryUpdateOptionsFrom(IProblemSolver<FullData> source);
        FullData Process(FullData problem);
    }
}
