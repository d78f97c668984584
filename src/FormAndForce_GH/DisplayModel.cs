/*
 * Draws a Form-and-Force model's stored mechanical state in the Rhino viewport and does no solving
 * of its own. BeforeSolveInstance empties the preview store, and each SolveInstance call adds one
 * model to it if that model is valid and has a Cell. DrawViewportWires and ClippingBox then read
 * that store using one shared DisplaySettings object. Settings edits from the canvas attributes
 * and from the context menu both go through DisplaySettingsChanged, and the settings are saved and
 * loaded together with the component.
 */
using System;
using System.Windows.Forms;
using FAF_display;
using FAF_display.Visual;
using FAF_kernel;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace FormAndForce_GH
{
    /// <summary>
    /// Displays the current mechanical state already stored by Model/Solve_IFDT.
    /// It does not solve displacement, force, or residual data.
    /// </summary>
    public sealed class DisplayModel : GH_Component
    {
        /// <summary>
        /// Holds every model added during one solution, one per SolveInstance call, so several
        /// input items can be drawn together.
        /// </summary>
        private readonly PreviewStore _preview = new PreviewStore();

        /// <summary>
        /// One settings instance is shared by the attributes, the menu, drawing, the clipping box
        /// and serialization, so all of them see the same values.
        /// </summary>
        public DisplaySettings Display { get; } = new DisplaySettings();

        public DisplayModel()
            : base(
                "Display Model",
                "Display",
                "Display the current mechanical state stored in a FAF Model.Cell.",
                "FAF",
                Sys.CategoryName(Sys.Category.Display))
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Model",
                "M",
                "FAF Model whose current CellProblem will be displayed.",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        public override void CreateAttributes()
        {
            // The attributes get DisplaySettingsChanged as their callback, so a change made on the
            // canvas expires and redraws the preview.
            m_attributes = new ModelDisplayAttributes(
                this,
                Display,
                DisplaySettingsChanged,
                "display setting");
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Without this reset, models from the previous solution would still be drawn next to
            // the new ones.
            _preview.Clear();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Model model = null;
            // If the input is missing or null, nothing is added, so nothing is drawn for that item
            // and no message is raised.
            if (!DA.GetData(0, ref model) || model == null)
            {
                return;
            }

            if (!model.IsValid || model.Cell == null)
            {
                // The model's own errors are reported first, and then a general message explains
                // what the component needs.
                model.ReportErrorsTo(this);
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "A valid FAF Model with an analysis Cell is required.");
                return;
            }

            _preview.Add(model);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // The menu gets two callbacks: one that records an undo event under a given name, and
            // one that ends a change as a final change.
            DisplaySettingsMenu.Append(
                menu,
                Display,
                name => RecordUndoEvent(name),
                () => DisplaySettingsChanged(true));
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            _preview.Draw(Display, args);
        }

        /// <summary>
        /// Uses the same settings as drawing, so viewport clipping matches the geometry that is
        /// actually drawn.
        /// </summary>
        public override BoundingBox ClippingBox => _preview.GetClippingBox(Display);

        public void DisplaySettingsChanged(bool finalChange = false)
        {
            // Only a final change raises the attributes-changed event; every call still expires
            // the preview and redraws it.
            if (finalChange)
            {
                OnObjectChanged(GH_ObjectEventType.Attributes);
            }

            ExpirePreview(redraw: true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Settings are written before the base component's data, and Read loads them in the
            // same order.
            Display.Write(writer);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            Display.Read(reader);
            return base.Read(reader);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Frees the preview store's resources once the component leaves the document.
            _preview.Dispose();
            base.RemovedFromDocument(document);
        }

        protected override System.Drawing.Bitmap Icon => FAFIcons.Get(25);
        public override Guid ComponentGuid => new Guid("554401F9-4FCF-46FC-8630-B74632433B7A");
    }
}
