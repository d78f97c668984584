namespace DALBENEX_Alg_API
{
    /// <summary>
    /// User-facing solver options for DALBENEX/IFDT calculations in Grasshopper.
    /// Use defaults for routine analysis; change values only when you want to
    /// control convergence, stopping tolerance, or step style.
    /// </summary>
    /// <param name="TransformationMode">Step style. DiagNewton is robust default; ScalarNewton is scalar-step mode; Gradient is legacy.</param>
    /// <param name="Gamma">Optional fixed scalar step for advanced override in scalar mode.</param>
    /// <param name="Eta">Legacy parameter retained for compatibility; not used by DiagNewton default path.</param>
    /// <param name="TensionForceBounds">Optional tension force bounds. If both bounds are set, tension lower bound must be less than or equal to tension upper bound.</param>
    /// <param name="CompressionForceBounds">Optional compression force bounds. If both bounds are set, compression lower bound must be less than or equal to compression upper bound.</param>
    /// <param name="StopTol_Harmonize">Harmonization stopping residual tolerance. Residual is ||B^T Gamma x - p|| and iteration stops when residual is less than this value.</param>
    /// <param name="StopTol_Main">Main harmonization stopping step tolerance. Step size is ||Gamma * delta||_2 and iteration stops when step size is less than this value.</param>
    /// <param name="MaxIter_Main">Maximum scalar iterations allowed.</param>
    /// <param name="StepSize">Step size scaling factor; not forwarded to the solver options.</param>
    /// <param name="Activate_Tol">Numerical stability scaling factor; not forwarded to the solver options.</param>
    /// <param name="StoreHistory">On true, stores Complete History of solving process for visualization purposes.</param>
    /// <param name="Normalize">Reserved for future numerical scaling experiments; no effect in current solver version.</param>
    /// <param name="PointTolerance">Distance tolerance to snap geometry on input, use for convenience (user can move the point by less than tolerance without change of the input result).</param>
    /// <param name="DesignLosses">Optional losses used in the loss-gradient term for the main solver step.</param>
    /// <param name="DesignConstraints">Optional design constraints. If set, DiagNewton uses equality-constrained KKT-diagonal update; force bounds are soft-filtered before step acceptance.</param>
    /// <param name="ifLog">If true, prints detailed per-iteration diagnostics (residual, step norm, loss predicted/actual).</param>
    public sealed record Ifdt_Solver_Option(
        NorraVan.TransformationMode TransformationMode = NorraVan.TransformationMode.DiagNewton,
        double Gamma = 1e-4,
        double? Eta = null,
        (double TensionMin, double TensionMax)? TensionForceBounds = null,
        (double CompressionMin, double CompressionMax)? CompressionForceBounds = null,
        double StopTol_Harmonize = 1e-3,
        double StopTol_Main = 1e-4,
        int MaxIter_Main = 100,
        int StepSize = 1,
        double Activate_Tol = 0.0,
        bool StoreHistory = false,
        bool Normalize = true,
        double PointTolerance = 0.0001,
        System.Collections.Generic.IReadOnlyList<NorraVan.IDesignLoss>? DesignLosses = null,
        System.Collections.Generic.IReadOnlyList<NorraVan.IDesignConstraint>? DesignConstraints = null,
        bool ifLog = false
    )
    {
        /// <summary>
        /// This repeats every constructor default by hand, so it equals new Ifdt_Solver_Option()
        /// only while the two lists are kept in step. If one default is changed in the parameter
        /// list and not here, or the reverse, the two objects will differ. Being an
        /// expression-bodied property, it builds a new instance on each access. Because the type is
        /// a record, two Default results still compare equal by value.
        /// </summary>
        public static Ifdt_Solver_Option Default =>
            new Ifdt_Solver_Option(
                TransformationMode: NorraVan.TransformationMode.DiagNewton,
                Gamma: 1e-4,
                Eta: null,
                TensionForceBounds: null,
                CompressionForceBounds: null,
                StopTol_Harmonize: 1e-3,
                StopTol_Main: 1e-4,
                MaxIter_Main: 100,
                StepSize: 1,
                Activate_Tol: 0.0,
                StoreHistory: false,
                Normalize: true,
                PointTolerance: 0.0001,
                DesignLosses: null,
                DesignConstraints: null,
                ifLog: false
            );

        /// <summary>
        /// Parameter names differ from the solver's names: StopTol_Harmonize becomes
        /// HarmonizationTolerance, StopTol_Main becomes EndTolerance, MaxIter_Main becomes
        /// MaxIterations, and ifLog becomes IfLog. Force bounds are forwarded as given, with no
        /// check here that each minimum is at most its maximum. Null loss and constraint lists
        /// become empty arrays, so the solver always receives a non-null list.
        /// </summary>
        internal NorraVan.SolverOptions ToSolverOptions()
        {
            // StepSize and Activate_Tol are never copied here, so changing them has no effect on a
            // solve. Any new record parameter must be added to this initializer by hand, or it is
            // silently dropped the same way.
            return new NorraVan.SolverOptions
            {
                TransformationMode = TransformationMode,
                Gamma = Gamma,
                Eta = Eta,
                TensionForceBounds = TensionForceBounds,
                CompressionForceBounds = CompressionForceBounds,
                HarmonizationTolerance = StopTol_Harmonize,
                EndTolerance = StopTol_Main,
                MaxIterations = MaxIter_Main,
                StoreHistory = StoreHistory,
                Normalize = Normalize,
                PointTolerance = PointTolerance,
                DesignLosses = DesignLosses ?? System.Array.Empty<NorraVan.IDesignLoss>(),
                DesignConstraints = DesignConstraints ?? System.Array.Empty<NorraVan.IDesignConstraint>(),
                IfLog = ifLog
            };
        }
    }
}
