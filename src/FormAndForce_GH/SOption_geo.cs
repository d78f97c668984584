/*
 * Builds a Grasshopper component that outputs a new Geo_Solver each time it solves. Its numeric
 * and boolean settings are edited in an embedded panel instead of through inputs.
 * GeoSolverSettings holds the shared state: the panel's getter and setter lambdas read and write
 * it, SolveInstance copies it into a Geo_Solver_Option, and Write/Read store it with the document.
 * Panel edits reach the component through SettingsChanged, which normalizes the values and, on
 * commit, expires the solution so a fresh solver is produced. Normalize also runs before every
 * solve and after every read, so the options constructor only receives normalized values.
 */
using System;
using System.Collections.Generic;
using DALBENEX_Geo;
using FAF_display;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using KangarooSolver;

namespace FormAndForce_GH
{
    /// <summary>
    /// Only the optional goal list arrives through a wire; every other solver parameter comes from
    /// Settings, and the single output is the solver object itself.
    /// </summary>
    public sealed class SOption_geo : GH_Component
    {
        /// <summary>
        /// One instance for the component's lifetime; the attributes object is given this same
        /// reference, so panel edits change it directly rather than a copy.
        /// </summary>
        public GeoSolverSettings Settings { get; } = new GeoSolverSettings();

        public SOption_geo()
            : base(
                "Solver_DALBENEX_geo",
                "Solver_DALBENEX_geo",
                "Configure a geo-based IProblemSolver. Connect it to Solve.Initial for Initialize(), Solve.Iterative for Step(), or both.",
                "FAF",
                FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Algorithms))
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Extra Goals",
                "G",
                "Optional Kangaroo IGoal list. Supplying goals enables Kangaroo projection.",
                GH_ParamAccess.list);
            // Optional so the component still solves with nothing connected; the goal list then
            // simply stays empty.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Geo Solver",
                "S",
                "Configured IProblemSolver<BarJointFrame> for Solve.Initial and/or Solve.Iterative.",
                GH_ParamAccess.item);
        }

        public override void CreateAttributes()
        {
            // Replaces the default attributes with the embedded settings panel bound to Settings
            // and to SettingsChanged.
            m_attributes = new GeoSolverOptionAttributes(this);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The bool returned by GetDataList is ignored: an unconnected input or an empty list
            // both leave this list empty, and an empty list is turned into null for the options
            // below.
            var extraGoals = new List<IGoal>();
            DA.GetDataList(0, extraGoals);
            // Normalizing here also covers values changed through the public Settings property
            // without going through SettingsChanged.
            Settings.Normalize();

            // Arguments are positional, so their order must match Geo_Solver_Option's parameter
            // list. It differs from the property order: MaxIterMain comes before the two harmonize
            // counts, and StepSizeK2 comes before StepSize.
            var options = new Geo_Solver_Option(
                Settings.MaxIterMain,
                Settings.MaxIterHarmonize,
                Settings.MaxIterInitHarmonize,
                Settings.StepSizeK2,
                Settings.StepSize,
                Settings.ActivateTol,
                Settings.WindowMain,
                Settings.WindowHarmonize,
                Settings.Ratio,
                Settings.StopTolHarmonize,
                Settings.StopTolMain,
                extraGoals.Count == 0 ? null : extraGoals,
                Settings.UpdateMethod);
            // A new solver is built on every solve, so each solution outputs its own instance. The
            // two flags are set on the solver, not passed through the options object.
            var solver = new Geo_Solver(options)
            {
                RebuildEdgesAfterSolve = Settings.RebuildEdgesAfterSolve,
                LogEnabled = Settings.LogEnabled,
            };

            DA.SetData(0, solver);
        }

        /// <summary>
        /// Called back by the panel. Preview changes return at once, leaving Settings unnormalized
        /// and raising no event. Any other kind normalizes the values and raises an Options change
        /// event. Only Commit also expires the solution, which makes Grasshopper run SolveInstance
        /// again and output a new solver.
        /// </summary>
        internal void SettingsChanged(PanelChangeKind changeKind)
        {
            if (changeKind == PanelChangeKind.Preview)
            {
                return;
            }

            Settings.Normalize();
            OnObjectChanged(GH_ObjectEventType.Options);
            if (changeKind == PanelChangeKind.Commit)
            {
                ExpireSolution(true);
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            // Settings go into the same writer as the base component data, so the panel state is
            // saved with the document; Read below restores it the same way.
            Settings.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            Settings.Read(reader);
            return base.Read(reader);
        }

        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(10);

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Must stay constant, because Grasshopper matches saved components to this class by this
        /// id.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A0320998-B294-443B-BFF5-A4215E718AA6");
    }

    /// <summary>
    /// Mutable state shared by the panel, the component and file persistence. The Expanded flags
    /// only record panel layout; the other properties feed Geo_Solver_Option and Geo_Solver.
    /// </summary>
    public sealed class GeoSolverSettings : PersistentPanelSettings
    {
        private const string Prefix = "FAF.GeoSolver.";

        /// <summary>
        /// Matches, one for one, the eleven slider ids created in
        /// GeoSolverOptionAttributes.CreateSliders; the two lists are kept in step by hand.
        /// </summary>
        private static readonly string[] SliderControlIds = new[]
        {
            "init_harmonize_iterations",
            "step_main_iterations",
            "step_harmonize_iterations",
            "step_size",
            "step_size_k2",
            "activate_tolerance",
            "main_window",
            "harmonize_window",
            "transform_ratio",
            "harmonize_tolerance",
            "main_tolerance",
        };

        public bool PanelExpanded { get; set; } = true;
        public bool TriggerExpanded { get; set; }
        public bool InitializeExpanded { get; set; }
        public bool HarmonizeExpanded { get; set; }
        public bool IteratingExpanded { get; set; }
        public bool ConfigExpanded { get; set; }
        public bool RebuildEdgesAfterSolve { get; set; } = true;
        public bool LogEnabled { get; set; }
        /// <summary>
        /// Normalize falls back to this same Ising value when the stored value is not a defined
        /// member.
        /// </summary>
        public FormDiagramUpdateMethod UpdateMethod { get; set; } = FormDiagramUpdateMethod.Ising;
        public int MaxIterInitHarmonize { get; set; } = 10;
        public int MaxIterMain { get; set; } = 1;
        public int MaxIterHarmonize { get; set; } = 10;
        public int StepSize { get; set; } = 1;
        public int StepSizeK2 { get; set; } = 1;
        public double ActivateTol { get; set; }
        public int WindowMain { get; set; } = 10;
        public int WindowHarmonize { get; set; } = 2;
        public double Ratio { get; set; } = 0.01;
        public double StopTolHarmonize { get; set; } = 1E-5;
        public double StopTolMain { get; set; }

        public GeoSolverSettings()
            : base(Prefix, SliderControlIds)
        {
        }

        /// <summary>
        /// Fixes values in place; the Expanded flags and the two booleans are left alone. An
        /// UpdateMethod outside the enum, which the integer cast in Read can produce, becomes
        /// Ising. Iteration counts are clamped against 0, and step sizes and windows against 1, the
        /// same lowest values their panel sliders start at. The tolerances and Ratio go through
        /// NonNegativeFinite with a second argument equal to each property's initial default.
        /// </summary>
        public void Normalize()
        {
            if (!Enum.IsDefined(typeof(FormDiagramUpdateMethod), UpdateMethod))
            {
                UpdateMethod = FormDiagramUpdateMethod.Ising;
            }
            MaxIterInitHarmonize = ClampInteger(MaxIterInitHarmonize, 0);
            MaxIterMain = ClampInteger(MaxIterMain, 0);
            MaxIterHarmonize = ClampInteger(MaxIterHarmonize, 0);
            StepSize = ClampInteger(StepSize, 1);
            StepSizeK2 = ClampInteger(StepSizeK2, 1);
            ActivateTol = NonNegativeFinite(ActivateTol, 0.0);
            WindowMain = ClampInteger(WindowMain, 1);
            WindowHarmonize = ClampInteger(WindowHarmonize, 1);
            Ratio = NonNegativeFinite(Ratio, 0.01);
            StopTolHarmonize = NonNegativeFinite(StopTolHarmonize, 1E-5);
            StopTolMain = NonNegativeFinite(StopTolMain, 0.0);
        }

        /// <summary>
        /// Each value is stored under its property name, with UpdateMethod stored as its integer
        /// value; the slider ranges are written last.
        /// </summary>
        public void Write(GH_IO.Serialization.GH_IWriter writer)
        {
            WriteBoolean(writer, nameof(PanelExpanded), PanelExpanded);
            WriteBoolean(writer, nameof(TriggerExpanded), TriggerExpanded);
            WriteBoolean(writer, nameof(InitializeExpanded), InitializeExpanded);
            WriteBoolean(writer, nameof(HarmonizeExpanded), HarmonizeExpanded);
            WriteBoolean(writer, nameof(IteratingExpanded), IteratingExpanded);
            WriteBoolean(writer, nameof(ConfigExpanded), ConfigExpanded);
            WriteBoolean(writer, nameof(RebuildEdgesAfterSolve), RebuildEdgesAfterSolve);
            WriteBoolean(writer, nameof(LogEnabled), LogEnabled);
            WriteInteger(writer, nameof(UpdateMethod), (int)UpdateMethod);
            WriteInteger(writer, nameof(MaxIterInitHarmonize), MaxIterInitHarmonize);
            WriteInteger(writer, nameof(MaxIterMain), MaxIterMain);
            WriteInteger(writer, nameof(MaxIterHarmonize), MaxIterHarmonize);
            WriteInteger(writer, nameof(StepSize), StepSize);
            WriteInteger(writer, nameof(StepSizeK2), StepSizeK2);
            WriteDouble(writer, nameof(ActivateTol), ActivateTol);
            WriteInteger(writer, nameof(WindowMain), WindowMain);
            WriteInteger(writer, nameof(WindowHarmonize), WindowHarmonize);
            WriteDouble(writer, nameof(Ratio), Ratio);
            WriteDouble(writer, nameof(StopTolHarmonize), StopTolHarmonize);
            WriteDouble(writer, nameof(StopTolMain), StopTolMain);
            WriteSliderRanges(writer);
        }

        public void Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Every read passes the current value as its fallback, so keys missing from a file
            // leave the existing values in place.
            PanelExpanded = ReadBoolean(reader, nameof(PanelExpanded), PanelExpanded);
            TriggerExpanded = ReadBoolean(reader, nameof(TriggerExpanded), TriggerExpanded);
            InitializeExpanded = ReadBoolean(reader, nameof(InitializeExpanded), InitializeExpanded);
            HarmonizeExpanded = ReadBoolean(reader, nameof(HarmonizeExpanded), HarmonizeExpanded);
            IteratingExpanded = ReadBoolean(reader, nameof(IteratingExpanded), IteratingExpanded);
            ConfigExpanded = ReadBoolean(reader, nameof(ConfigExpanded), ConfigExpanded);
            RebuildEdgesAfterSolve = ReadBoolean(reader, nameof(RebuildEdgesAfterSolve), RebuildEdgesAfterSolve);
            LogEnabled = ReadBoolean(reader, nameof(LogEnabled), LogEnabled);
            // The cast accepts any integer, including ones outside the enum; Normalize at the end
            // resets those to Ising.
            UpdateMethod = (FormDiagramUpdateMethod)ReadInteger(reader, nameof(UpdateMethod), (int)UpdateMethod);
            MaxIterInitHarmonize = ReadInteger(reader, nameof(MaxIterInitHarmonize), MaxIterInitHarmonize);
            MaxIterMain = ReadInteger(reader, nameof(MaxIterMain), MaxIterMain);
            MaxIterHarmonize = ReadInteger(reader, nameof(MaxIterHarmonize), MaxIterHarmonize);
            StepSize = ReadInteger(reader, nameof(StepSize), StepSize);
            // The inner read runs first and yields the value stored under "StepIterKangaroo", or
            // the current StepSizeK2 if that key is also absent. Its result is the fallback when
            // the file has no StepSizeK2 key.
            StepSizeK2 = ReadInteger(reader, nameof(StepSizeK2), ReadInteger(reader, "StepIterKangaroo", StepSizeK2));
            ActivateTol = ReadDouble(reader, nameof(ActivateTol), ActivateTol);
            WindowMain = ReadInteger(reader, nameof(WindowMain), WindowMain);
            WindowHarmonize = ReadInteger(reader, nameof(WindowHarmonize), WindowHarmonize);
            Ratio = ReadDouble(reader, nameof(Ratio), Ratio);
            StopTolHarmonize = ReadDouble(reader, nameof(StopTolHarmonize), StopTolHarmonize);
            StopTolMain = ReadDouble(reader, nameof(StopTolMain), StopTolMain);
            ReadSliderRanges(reader);

            // Runs last so that values loaded from a file pass the same range checks as panel
            // edits before any solve uses them.
            Normalize();
        }
    }

    /// <summary>
    /// Describes the embedded panel declaratively: each control is a pair of static lambdas over
    /// GeoSolverSettings. The base class receives owner.Settings as its state and
    /// owner.SettingsChanged as its change callback.
    /// </summary>
    public sealed class GeoSolverOptionAttributes : EmbeddedPanelAttributes<GeoSolverSettings>
    {
        public GeoSolverOptionAttributes(SOption_geo owner)
            : base(
                owner,
                owner.Settings,
                "Solver_DALBENEX_geo",
                CreateMethodSelector(),
                CreateToggles(),
                CreateSliders(),
                CreateSections(),
                owner.SettingsChanged)
        {
        }

        /// <summary>
        /// Keeps the panel's collapsed or expanded state in Settings, so Write saves it with the
        /// document.
        /// </summary>
        protected override bool IsPanelExpanded
        {
            get => State.PanelExpanded;
            set => State.PanelExpanded = value;
        }

        private static IEnumerable<PanelTabSelector<GeoSolverSettings>> CreateMethodSelector()
        {
            // Tab index 1 maps to Geo and any other index maps to Ising. The getter reports 0 for
            // every value except Geo, so the order of the two labels must match these indices.
            return new[]
            {
                new PanelTabSelector<GeoSolverSettings>(
                    "update_method",
                    new[] { "Ising", "Geo" },
                    static state => state.UpdateMethod == FormDiagramUpdateMethod.Geo ? 1 : 0,
                    static (state, index) => state.UpdateMethod = index == 1 ? FormDiagramUpdateMethod.Geo : FormDiagramUpdateMethod.Ising),
            };
        }

        private static IEnumerable<PanelToggle<GeoSolverSettings>> CreateToggles()
        {
            // The property names are passed through nameof, so renaming a property also changes
            // these strings.
            return new[]
            {
                new PanelToggle<GeoSolverSettings>(
                    "rebuild_edges",
                    nameof(GeoSolverSettings.RebuildEdgesAfterSolve),
                    static state => state.RebuildEdgesAfterSolve,
                    static (state, value) => state.RebuildEdgesAfterSolve = value),
                new PanelToggle<GeoSolverSettings>(
                    "enable_log",
                    nameof(GeoSolverSettings.LogEnabled),
                    static state => state.LogEnabled,
                    static (state, value) => state.LogEnabled = value),
            };
        }

        private static IEnumerable<PanelSlider<GeoSolverSettings>> CreateSliders()
        {
            // The last argument of each slider names its section and must match an id in
            // CreateSections. Integer sliders start at 0 for iteration counts and at 1 for windows
            // and step sizes, the same floors Normalize applies. The double sliders take a .NET
            // numeric format string for display.
            return new[]
            {
                PanelControlFactory.CreateNonNegativeSlider<GeoSolverSettings>(
                    "activate_tolerance", "Tol_ActivateSolver", 0.0, 2.0, "0.###", 0.0,
                    static state => state.ActivateTol,
                    static (state, value) => state.ActivateTol = value,
                    "trigger"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "init_harmonize_iterations", "MaxIter_Initialize", 0, 100, 0,
                    static state => state.MaxIterInitHarmonize,
                    static (state, value) => state.MaxIterInitHarmonize = value,
                    "initialize"),
                PanelControlFactory.CreateNonNegativeSlider<GeoSolverSettings>(
                    "harmonize_tolerance", "Tol_StopInitial_H()", 0.0, 0.001, "0.###e+0", 1E-5,
                    static state => state.StopTolHarmonize,
                    static (state, value) => state.StopTolHarmonize = value,
                    "harmonize"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "step_harmonize_iterations", "MaxIter_EachStep_H()", 0, 100, 0,
                    static state => state.MaxIterHarmonize,
                    static (state, value) => state.MaxIterHarmonize = value,
                    "harmonize"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "harmonize_window", "CheckWin_H()", 1, 50, 1,
                    static state => state.WindowHarmonize,
                    static (state, value) => state.WindowHarmonize = value,
                    "harmonize"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "step_main_iterations", "MaxIter_Solve", 0, 20, 0,
                    static state => state.MaxIterMain,
                    static (state, value) => state.MaxIterMain = value,
                    "iterating"),
                PanelControlFactory.CreateNonNegativeSlider<GeoSolverSettings>(
                    "main_tolerance", "Tol_EndSolve", 0.0, 0.001, "0.###e+0", 0.0,
                    static state => state.StopTolMain,
                    static (state, value) => state.StopTolMain = value,
                    "iterating"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "main_window", "CheckWin_Solve()", 1, 100, 1,
                    static state => state.WindowMain,
                    static (state, value) => state.WindowMain = value,
                    "iterating"),
                PanelControlFactory.CreateNonNegativeSlider<GeoSolverSettings>(
                    "transform_ratio", "Ratio_Tranform", 0.0, 0.1, "0.###e+0", 0.01,
                    static state => state.Ratio,
                    static (state, value) => state.Ratio = value,
                    "config"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "step_size", "StepSize_Iter", 1, 100, 1,
                    static state => state.StepSize,
                    static (state, value) => state.StepSize = value,
                    "config"),
                PanelControlFactory.CreateIntegerSlider<GeoSolverSettings>(
                    "step_size_k2", "StepSize_K2", 1, 50, 1,
                    static state => state.StepSizeK2,
                    static (state, value) => state.StepSizeK2 = value,
                    "config"),
            };
        }

        private static IEnumerable<PanelSection<GeoSolverSettings>> CreateSections()
        {
            // These are the section ids the sliders refer to; each section's open state lives in
            // its own Settings flag and is saved by Write.
            return new[]
            {
                new PanelSection<GeoSolverSettings>("trigger", "Trigger", static state => state.TriggerExpanded, static (state, value) => state.TriggerExpanded = value),
                new PanelSection<GeoSolverSettings>("initialize", "Initialize", static state => state.InitializeExpanded, static (state, value) => state.InitializeExpanded = value),
                new PanelSection<GeoSolverSettings>("harmonize", "Harmonize", static state => state.HarmonizeExpanded, static (state, value) => state.HarmonizeExpanded = value),
                new PanelSection<GeoSolverSettings>("iterating", "Iterating", static state => state.IteratingExpanded, static (state, value) => state.IteratingExpanded = value),
                new PanelSection<GeoSolverSettings>("config", "Config", static state => state.ConfigExpanded, static (state, value) => state.ConfigExpanded = value),
            };
        }
    }
}
