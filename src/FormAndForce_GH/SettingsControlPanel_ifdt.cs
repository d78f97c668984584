/*
 * Holds the IFDT solver options and the panel that edits them. IfdtSolverSettings stores solver
 * parameters, force bounds and section expansion flags, writes each one under its own key, and on
 * Read loads each one with the current value as the default before Normalize repairs them.
 * IfdtSolverOptionAttributes builds an embedded panel from static descriptors: a mode selector,
 * toggles, sliders, collapsible sections and range inputs. Each descriptor reads and writes the
 * settings through lambdas, and each slider and range input names the section key it belongs to,
 * so those keys must match the keys set up in CreateSections.
 */
using System;
using System.Collections.Generic;
using NorraVan;
using FAF_display;
using GH_IO.Serialization;
using Persistence = FAF_display.PersistentPanelSettings;
using System.Linq;
using FAF_display.Visual;
using Rhino.Geometry;



namespace FormAndForce_GH
{
    public sealed class IfdtSolverSettings : PersistentPanelSettings
    {
        private const string Prefix = "FAF.IfdtSolver.";
        /// <summary>
        /// These seven IDs are the same ones the sliders use as their first argument in
        /// CreateSliders, and they are passed to the base class with Prefix.
        /// </summary>
        private static readonly string[] SliderControlIds =
        {
            "main_iterations",
            "step_size",
            "activate_tolerance",
            "eta",
            "gamma",
            "harmonize_tolerance",
            "main_tolerance"
        };

        public IfdtSolverSettings() : base(Prefix, SliderControlIds)
        {
        }

        /// <summary>
        /// The whole panel starts expanded, while each section flag below starts collapsed because
        /// it defaults to false.
        /// </summary>
        public bool PanelExpanded { get; set; } = true;

        public bool TriggerExpanded { get; set; }

        public bool InitializeExpanded { get; set; }

        public bool IteratingExpanded { get; set; }

        public bool ConfigExpanded { get; set; }

        public bool ValueBoundExpanded { get; set; }

        /// <summary>
        /// Defaults to DiagNewton, and Normalize falls back to the same value when a loaded number
        /// is not a defined mode.
        /// </summary>
        public TransformationMode TransformationMode { get; set; } = TransformationMode.DiagNewton;

        public bool StoreHistory { get; set; }

        public bool NormalizeForces { get; set; } = true;

        public bool LogEnabled { get; set; }

        public int MaxIterMain { get; set; } = 100;

        public int StepSize { get; set; } = 1;

        /// <summary>
        /// Defaults to 0, which is also the fallback used in Normalize and by its non-negative
        /// slider.
        /// </summary>
        public double ActivateTol { get; set; }

        public double Eta { get; set; } = 0.5;

        public double Gamma { get; set; } = 0.0001;

        public double StopTolHarmonize { get; set; } = 0.001;

        public double StopTolMain { get; set; } = 0.0001;

        /// <summary>
        /// PointTolerance has no slider or range input in this panel, so it changes only through
        /// code or loaded data.
        /// </summary>
        public double PointTolerance { get; set; } = 0.0001;

        /// <summary>
        /// Tension bounds default to a positive range and compression bounds to a negative one;
        /// NormalizeBounds restores each pair as a whole.
        /// </summary>
        public double TensionMinimum { get; set; } = 0.0001;

        public double TensionMaximum { get; set; } = 1000000.0;

        public double CompressionMinimum { get; set; } = -1000000.0;

        public double CompressionMaximum { get; set; } = -0.0001;

        /// <summary>
        /// Repairs settings after loading by replacing or limiting values that are undefined,
        /// non-finite or out of range, and falling back to the property defaults. Values that pass
        /// are kept unchanged.
        /// </summary>
        public void Normalize()
        {
            // A cast from a stored integer can produce an enum value with no name, such as 7, so
            // such a value is reset.
            if (!Enum.IsDefined(typeof(TransformationMode), TransformationMode))
            {
                TransformationMode = TransformationMode.DiagNewton;
            }

            // MaxIterMain and StepSize both go through ClampInteger with 1, which matches the
            // lower end of their sliders.
            MaxIterMain = Persistence.ClampInteger(MaxIterMain, 1);
            StepSize = Persistence.ClampInteger(StepSize, 1);
            ActivateTol = Persistence.NonNegativeFinite(ActivateTol, 0.0);
            // Limited to 0 to 1, the same range as the Eta slider.
            Eta = Persistence.Clamp(Eta, 0.0, 1.0);
            // Gamma and StopTolMain only lose NaN and infinity, and negative values are kept; the
            // StopTolMain slider itself reaches down to -1.
            Gamma = FiniteOrDefault(Gamma, 0.0001);
            StopTolHarmonize = Persistence.NonNegativeFinite(StopTolHarmonize, 0.001);
            StopTolMain = FiniteOrDefault(StopTolMain, 0.0001);
            // Must be strictly positive, so 0 or -1 becomes 0.0001.
            PointTolerance = PositiveFinite(PointTolerance, 0.0001);
            (TensionMinimum, TensionMaximum) = NormalizeBounds(TensionMinimum, TensionMaximum, 0.0001, 1000000.0);
            (CompressionMinimum, CompressionMaximum) = NormalizeBounds(CompressionMinimum, CompressionMaximum, -1000000.0, -0.0001);
        }

        /// <summary>
        /// Each property is written under a key equal to its name, and Read uses the same keys.
        /// Slider ranges are written last through the base class.
        /// </summary>
        public void Write(GH_IWriter writer)
        {
            WriteBoolean(writer, "PanelExpanded", PanelExpanded);
            WriteBoolean(writer, "TriggerExpanded", TriggerExpanded);
            WriteBoolean(writer, "InitializeExpanded", InitializeExpanded);
            WriteBoolean(writer, "IteratingExpanded", IteratingExpanded);
            WriteBoolean(writer, "ConfigExpanded", ConfigExpanded);
            WriteBoolean(writer, "ValueBoundExpanded", ValueBoundExpanded);
            WriteInteger(writer, "TransformationMode", (int)TransformationMode);
            WriteBoolean(writer, "StoreHistory", StoreHistory);
            WriteBoolean(writer, "NormalizeForces", NormalizeForces);
            WriteBoolean(writer, "LogEnabled", LogEnabled);
            WriteInteger(writer, "MaxIterMain", MaxIterMain);
            WriteInteger(writer, "StepSize", StepSize);
            WriteDouble(writer, "ActivateTol", ActivateTol);
            WriteDouble(writer, "Eta", Eta);
            WriteDouble(writer, "Gamma", Gamma);
            WriteDouble(writer, "StopTolHarmonize", StopTolHarmonize);
            WriteDouble(writer, "StopTolMain", StopTolMain);
            WriteDouble(writer, "PointTolerance", PointTolerance);
            WriteDouble(writer, "TensionMinimum", TensionMinimum);
            WriteDouble(writer, "TensionMaximum", TensionMaximum);
            WriteDouble(writer, "CompressionMinimum", CompressionMinimum);
            WriteDouble(writer, "CompressionMaximum", CompressionMaximum);
            WriteSliderRanges(writer);
        }

        /// <summary>
        /// Each read passes the current value as the default, so a key missing from older files
        /// keeps its value. Normalize runs only after every value has been read.
        /// </summary>
        public void Read(GH_IReader reader)
        {
            PanelExpanded = ReadBoolean(reader, "PanelExpanded", PanelExpanded);
            TriggerExpanded = ReadBoolean(reader, "TriggerExpanded", TriggerExpanded);
            InitializeExpanded = ReadBoolean(reader, "InitializeExpanded", InitializeExpanded);
            IteratingExpanded = ReadBoolean(reader, "IteratingExpanded", IteratingExpanded);
            ConfigExpanded = ReadBoolean(reader, "ConfigExpanded", ConfigExpanded);
            ValueBoundExpanded = ReadBoolean(reader, "ValueBoundExpanded", ValueBoundExpanded);
            // A stored integer is cast straight to the enum here, so an undefined value can come
            // in and is repaired by Normalize below.
            TransformationMode = (TransformationMode)ReadInteger(reader, "TransformationMode", (int)TransformationMode);
            StoreHistory = ReadBoolean(reader, "StoreHistory", StoreHistory);
            NormalizeForces = ReadBoolean(reader, "NormalizeForces", NormalizeForces);
            LogEnabled = ReadBoolean(reader, "LogEnabled", LogEnabled);
            MaxIterMain = ReadInteger(reader, "MaxIterMain", MaxIterMain);
            StepSize = ReadInteger(reader, "StepSize", StepSize);
            ActivateTol = ReadDouble(reader, "ActivateTol", ActivateTol);
            Eta = ReadDouble(reader, "Eta", Eta);
            Gamma = ReadDouble(reader, "Gamma", Gamma);
            StopTolHarmonize = ReadDouble(reader, "StopTolHarmonize", StopTolHarmonize);
            StopTolMain = ReadDouble(reader, "StopTolMain", StopTolMain);
            PointTolerance = ReadDouble(reader, "PointTolerance", PointTolerance);
            TensionMinimum = ReadDouble(reader, "TensionMinimum", TensionMinimum);
            TensionMaximum = ReadDouble(reader, "TensionMaximum", TensionMaximum);
            CompressionMinimum = ReadDouble(reader, "CompressionMinimum", CompressionMinimum);
            CompressionMaximum = ReadDouble(reader, "CompressionMaximum", CompressionMaximum);
            ReadSliderRanges(reader);
            Normalize();
        }

        private static double FiniteOrDefault(double value, double fallback)
        {
            // Example: -0.5 is returned as it is, while NaN or positive infinity becomes the
            // fallback.
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }

        private static double PositiveFinite(double value, double fallback)
        {
            // Example: 0.002 is kept, while 0.0 or -1 becomes the fallback.
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0 ? fallback : value;
        }

        /// <summary>
        /// Resets both ends together when either one is non-finite or the maximum is below the
        /// minimum. For tension, (5, 2) becomes (0.0001, 1000000), while an equal pair such as (3,
        /// 3) is kept. The ends are never swapped.
        /// </summary>
        private static (double Minimum, double Maximum) NormalizeBounds(
            double minimum,
            double maximum,
            double fallbackMinimum,
            double fallbackMaximum)
        {
            return double.IsNaN(minimum) || double.IsInfinity(minimum) ||
                   double.IsNaN(maximum) || double.IsInfinity(maximum) ||
                   maximum < minimum
                ? (fallbackMinimum, fallbackMaximum)
                : (minimum, maximum);
        }
    }

    /// <summary>
    /// Connects the panel to the owner's Settings object, with owner.SettingsChanged as the
    /// callback after edits. All controls come from the static Create methods below.
    /// </summary>
    public sealed class IfdtSolverOptionAttributes : EmbeddedPanelAttributes<IfdtSolverSettings>
    {
        public IfdtSolverOptionAttributes(SOption_ifdt owner)
            : base(owner, owner.Settings, "Solver_DALBENEX_ifdt", CreateMethodSelector(), CreateToggles(), CreateSliders(), CreateSections(), CreateRangeInputs(), owner.SettingsChanged)
        {
        }

        /// <summary>
        /// The expanded state is stored in the settings, so it is saved and loaded through Write
        /// and Read.
        /// </summary>
        protected override bool IsPanelExpanded
        {
            get => State.PanelExpanded;
            set => State.PanelExpanded = value;
        }

        /// <summary>
        /// Sets a lower limit of 280 for the panel width.
        /// </summary>
        protected override float MinimumPanelWidth => 280.0f;

        /// <summary>
        /// The selected index is limited to 0 to 2 before the cast, so the three labels are taken
        /// in the enum's numeric order; for example, index 5 becomes 2 and -1 becomes 0.
        /// </summary>
        private static IEnumerable<PanelTabSelector<IfdtSolverSettings>> CreateMethodSelector()
        {
            return new[]
            {
                new PanelTabSelector<IfdtSolverSettings>(
                    "transformation_mode",
                    new[] { "Kq", "Diag Newton", "Full Newton" },
                    settings => (int)settings.TransformationMode,
                    (settings, index) => settings.TransformationMode = (TransformationMode)Math.Max(0, Math.Min(2, index)))
            };
        }

        /// <summary>
        /// Each toggle pairs a control ID with a label and with a getter and setter on one boolean
        /// setting.
        /// </summary>
        private static IEnumerable<PanelToggle<IfdtSolverSettings>> CreateToggles()
        {
            return new[]
            {
                new PanelToggle<IfdtSolverSettings>(
                    "store_history",
                    "StoreHistory",
                    settings => settings.StoreHistory,
                    (settings, value) => settings.StoreHistory = value),
                new PanelToggle<IfdtSolverSettings>(
                    "normalize",
                    "Normalize",
                    settings => settings.NormalizeForces,
                    (settings, value) => settings.NormalizeForces = value),
                new PanelToggle<IfdtSolverSettings>(
                    "enable_log",
                    "ifLog",
                    settings => settings.LogEnabled,
                    (settings, value) => settings.LogEnabled = value)
            };
        }

        private static IEnumerable<PanelSlider<IfdtSolverSettings>> CreateSliders()
        {
            // Each slider's last argument is a section key from CreateSections. Both non-negative
            // sliders have one extra value, 0.0 and 0.001, which matches the fallback that
            // Normalize passes to NonNegativeFinite for the same setting. The Tol_EndSolve slider
            // spans -1 to 0.001, so negative stop tolerances can be set from the panel.
            return new[]
            {
                PanelControlFactory.CreateIntegerSlider<IfdtSolverSettings>(
                    "main_iterations",
                    "MaxIter_Solve",
                    1.0,
                    500.0,
                    1,
                    settings => settings.MaxIterMain,
                    (settings, value) => settings.MaxIterMain = value,
                    "iterating"),
                PanelControlFactory.CreateIntegerSlider<IfdtSolverSettings>(
                    "step_size",
                    "StepSize_Iter",
                    1.0,
                    50.0,
                    1,
                    settings => settings.StepSize,
                    (settings, value) => settings.StepSize = value,
                    "config"),
                PanelControlFactory.CreateNonNegativeSlider<IfdtSolverSettings>(
                    "activate_tolerance",
                    "Tol_ActivateSolver",
                    0.0,
                    2.0,
                    "0.###",
                    0.0,
                    settings => settings.ActivateTol,
                    (settings, value) => settings.ActivateTol = value,
                    "trigger"),
                PanelControlFactory.CreateSlider<IfdtSolverSettings>(
                    "eta",
                    "Eta(H/T)",
                    0.0,
                    1.0,
                    "0.##",
                    settings => settings.Eta,
                    (settings, value) => settings.Eta = value,
                    "config"),
                PanelControlFactory.CreateSlider<IfdtSolverSettings>(
                    "gamma",
                    "Gamma(Damp)",
                    0.0,
                    0.01,
                    "0.###e+0",
                    settings => settings.Gamma,
                    (settings, value) => settings.Gamma = value,
                    "config"),
                PanelControlFactory.CreateNonNegativeSlider<IfdtSolverSettings>(
                    "harmonize_tolerance",
                    "Tol_EndInitialize",
                    0.0,
                    0.01,
                    "0.###e+0",
                    0.001,
                    settings => settings.StopTolHarmonize,
                    (settings, value) => settings.StopTolHarmonize = value,
                    "initialize"),
                PanelControlFactory.CreateSlider<IfdtSolverSettings>(
                    "main_tolerance",
                    "Tol_EndSolve",
                    -1.0,
                    0.001,
                    "0.###e+0",
                    settings => settings.StopTolMain,
                    (settings, value) => settings.StopTolMain = value,
                    "iterating")
            };
        }

        private static IEnumerable<PanelSection<IfdtSolverSettings>> CreateSections()
        {
            // The five section keys are trigger, initialize, iterating, config and value_bound;
            // every slider and range input refers to one of them, and each section's flag is
            // stored in the settings.
            return new[]
            {
                new PanelSection<IfdtSolverSettings>(
                    "trigger",
                    "Trigger",
                    settings => settings.TriggerExpanded,
                    (settings, value) => settings.TriggerExpanded = value),
                new PanelSection<IfdtSolverSettings>(
                    "initialize",
                    "Initialize",
                    settings => settings.InitializeExpanded,
                    (settings, value) => settings.InitializeExpanded = value),
                new PanelSection<IfdtSolverSettings>(
                    "iterating",
                    "Iterating",
                    settings => settings.IteratingExpanded,
                    (settings, value) => settings.IteratingExpanded = value),
                new PanelSection<IfdtSolverSettings>(
                    "config",
                    "Config",
                    settings => settings.ConfigExpanded,
                    (settings, value) => settings.ConfigExpanded = value),
                new PanelSection<IfdtSolverSettings>(
                    "value_bound",
                    "ValueBound",
                    settings => settings.ValueBoundExpanded,
                    (settings, value) => settings.ValueBoundExpanded = value)
            };
        }

        private static IEnumerable<PanelRangeInput<IfdtSolverSettings>> CreateRangeInputs()
        {
            // Each range input sets its minimum and maximum together in one call; a pair whose
            // maximum is below its minimum is reset only when Normalize runs.
            return new[]
            {
                new PanelRangeInput<IfdtSolverSettings>(
                    "tension_bounds",
                    "Tension",
                    settings => settings.TensionMinimum,
                    settings => settings.TensionMaximum,
                    (settings, minimum, maximum) =>
                    {
                        // Both ends are assigned together, so the pair is never left half updated
                        // between the two calls.
                        settings.TensionMinimum = minimum;
                        settings.TensionMaximum = maximum;
                    },
                    "value_bound"),
                new PanelRangeInput<IfdtSolverSettings>(
                    "compression_bounds",
                    "Compression",
                    settings => settings.CompressionMinimum,
                    settings => settings.CompressionMaximum,
                    (settings, minimum, maximum) =>
                    {
                        // Compression bounds are negative by default, so the minimum is the value
                        // with the larger magnitude; for example, -1000000 to -0.0001.
                        settings.CompressionMinimum = minimum;
                        settings.CompressionMaximum = maximum;
                    },
                    "value_bound")
            };
        }
    }
}
