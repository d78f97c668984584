// Plain stand-in for Grasshopper's Grasshopper.Kernel (the host editor's component kernel): a
// document of components whose inputs take data or wires, and a solution that runs each expired
// component in wire order. Only what FormAndForce and its example call.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16 }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public enum GH_ObjectEventType { Attributes, DataMapping, Options }

    public enum GH_ObjectResponse { Ignore, Handled, Capture, Release }

    public delegate void GH_ScheduleDelegate(GH_Document document);

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
    }

    /// <summary>Grip attributes of an input or output.</summary>
    public sealed class GH_ParamAttributes : IGH_Attributes
    {
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
    }

    public interface IGH_Param
    {
        string Name { get; }
        string NickName { get; }
        bool Optional { get; set; }
        GH_ParamAccess Access { get; }
        IGH_Attributes Attributes { get; }
        List<IGH_Param> Sources { get; }
        List<object> PersistentData { get; }
        List<object> VolatileData { get; }
    }

    public sealed class GH_Param : IGH_Param
    {
        internal GH_Param(GH_Component owner, string name, string nickName, GH_ParamAccess access)
        {
            Owner = owner; Name = name; NickName = nickName; Access = access;
        }

        public GH_Component Owner { get; }
        public string Name { get; }
        public string NickName { get; }
        public bool Optional { get; set; }
        public GH_ParamAccess Access { get; }
        public IGH_Attributes Attributes { get; } = new GH_ParamAttributes();
        public List<IGH_Param> Sources { get; } = new();
        public List<object> PersistentData { get; } = new();
        public List<object> VolatileData { get; } = new();

        /// <summary>Wires the output of another component into this input.</summary>
        public void AddSource(IGH_Param source) => Sources.Add(source);

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            PersistentData.AddRange(values);
        }

        /// <summary>What the input holds: the wired outputs' data, else its own.</summary>
        internal List<object> Collect() =>
            Sources.Count > 0 ? Sources.SelectMany(s => s.VolatileData).ToList() : PersistentData.ToList();
    }

    public abstract class GH_ParamManager
    {
        internal readonly GH_Component Owner;
        internal readonly List<IGH_Param> Params;

        internal GH_ParamManager(GH_Component owner, List<IGH_Param> parameters) { Owner = owner; Params = parameters; }

        public int ParamCount => Params.Count;
        public IGH_Param this[int index] => Params[index];

        /// <summary>
        /// Each Add method ignores the description, unlike Grasshopper, which stores it. Each Add
        /// method also creates the same untyped parameter here, where Grasshopper creates one of a
        /// matching type. Conversion to the requested type therefore happens only when the data is
        /// read.
        /// </summary>
        private void Add(string name, string nickName, GH_ParamAccess access, IEnumerable defaults)
        {
            var param = new GH_Param(Owner, name, nickName, access);
            param.PersistentData.AddRange(defaults.Cast<object>());
            Params.Add(param);
        }

        public void AddGenericParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddLineParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddTextParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddPointParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddVectorParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddNumberParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddNumberParameter(string name, string nickName, string description, GH_ParamAccess access, double @default) => Add(name, nickName, access, new object[] { @default });
        public void AddIntegerParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddIntegerParameter(string name, string nickName, string description, GH_ParamAccess access, int @default) => Add(name, nickName, access, new object[] { @default });
        public void AddBooleanParameter(string name, string nickName, string description, GH_ParamAccess access, bool @default) => Add(name, nickName, access, new object[] { @default });
        public void AddPlaneParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
        public void AddCurveParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, access, new object[0]);
    }

    public sealed class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(GH_Component owner) : base(owner, owner.Params.Input) { }
    }

    public sealed class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(GH_Component owner) : base(owner, owner.Params.Output) { }
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    /// <summary>One SolveInstance call: item inputs read the iteration's item, outputs append.</summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _owner;
        private readonly List<List<object>> _inputs;

        public GH_DataAccess(GH_Component owner, List<List<object>> inputs, int iteration)
        {
            _owner = owner; _inputs = inputs; Iteration = iteration;
        }

        public int Iteration { get; }

        public bool GetData<T>(int index, ref T destination)
        {
            var data = _inputs[index];
            if (data.Count == 0) return false;
            if (!TryCast(data[Math.Min(Iteration, data.Count - 1)], out T value)) return Fail(index);
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var data = _inputs[index];
            if (data.Count == 0) return false;
            foreach (var item in data)
            {
                if (!TryCast(item, out T value)) return Fail(index);
                list.Add(value);
            }
            return true;
        }

        public bool SetData(int index, object data)
        {
            _owner.Params.Output[index].VolatileData.Add(data);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            if (data != null) _owner.Params.Output[index].VolatileData.AddRange(data.Cast<object>());
            return true;
        }

        private bool Fail(int index)
        {
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed for input '{_owner.Params.Input[index].Name}'.");
            return false;
        }

        /// <summary>Exact types pass; numbers, text and booleans convert as the host's params do.</summary>
        private static bool TryCast<T>(object item, out T value)
        {
            value = default!;
            if (item is T exact) { value = exact; return true; }
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (item is Line line && target.IsAssignableFrom(typeof(LineCurve)))
            {
                value = (T)(object)new LineCurve(line);
                return true;
            }
            if (item is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
            {
                try { value = (T)Convert.ChangeType(item, target, System.Globalization.CultureInfo.InvariantCulture); return true; }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return false; }
            }
            return false;
        }
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
    }

    internal sealed class GH_PreviewArgs(DisplayPipeline display) : IGH_PreviewArgs
    {
        public DisplayPipeline Display => display;
        public RhinoViewport Viewport => display.Viewport;
    }

    public abstract class GH_Component
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();
        protected IGH_Attributes m_attributes;

        /// <summary>
        /// The description, category and subCategory arguments are dropped here, while Grasshopper
        /// keeps them on the component.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname;
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public string Name { get; }
        public string NickName { get; set; }
        public GH_ComponentParamServer Params { get; } = new();
        public IGH_Attributes Attributes => m_attributes;
        public bool Expired { get; private set; } = true;
        internal GH_Document? Document { get; set; }

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null!;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }

        public virtual void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);
        public virtual void RemovedFromDocument(GH_Document document) { }
        /// <summary>
        /// The base Write and Read store and load nothing here and just report success.
        /// Grasshopper's base versions save and restore the component's own state and its
        /// parameters.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }

        /// <summary>The host builds the context menu; the component adds its own items.</summary>
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public ToolStripDropDown BuildContextMenu()
        {
            var menu = new ToolStripDropDown();
            AppendAdditionalComponentMenuItems(menu);
            return menu;
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

        public GH_Document? OnPingDocument() => Document;

        /// <summary>
        /// Records nothing in this stub, where Grasshopper adds an undo record under the given name
        /// to the document.
        /// </summary>
        public void RecordUndoEvent(string name) { }

        /// <summary>
        /// Raises no event in this stub, unlike Grasshopper, which raises the object's
        /// ObjectChanged event.
        /// </summary>
        public void OnObjectChanged(GH_ObjectEventType type) { }

        /// <summary>
        /// Does nothing in this stub, whereas Grasshopper clears the component's preview cache and,
        /// when redraw is set, redraws the viewports.
        /// </summary>
        public void ExpirePreview(bool redraw) { }

        /// <summary>Expires this and everything downstream; recompute runs a new solution.</summary>
        public void ExpireSolution(bool recompute)
        {
            Expired = true;
            Document?.ExpireDownstream(this);
            if (recompute) Document?.NewSolution(false);
        }

        internal void ComputeData()
        {
            _messages.Clear();
            foreach (var output in Params.Output) output.VolatileData.Clear();
            Expired = false;
            var inputs = Params.Input.Cast<GH_Param>().Select(p => p.Collect()).ToList();
            for (int i = 0; i < inputs.Count; i++)
            {
                if (inputs[i].Count == 0 && !Params.Input[i].Optional)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {Params.Input[i].NickName} failed to collect data");
                    return;
                }
            }
            BeforeSolveInstance();
            int iterations = Math.Max(1, Enumerable.Range(0, inputs.Count)
                .Where(i => Params.Input[i].Access == GH_ParamAccess.item).Select(i => inputs[i].Count).DefaultIfEmpty(1).Max());
            for (int iteration = 0; iteration < iterations; iteration++)
                SolveInstance(new GH_DataAccess(this, inputs, iteration));
        }
    }

    public class GH_Document
    {
        /// <summary>
        /// ScheduleSolution ignores its delay and only queues the callback here, where Grasshopper
        /// waits that many milliseconds first. The queued callbacks run only inside the NewSolution
        /// loop, after the components have been computed.
        /// </summary>
        private readonly Queue<GH_ScheduleDelegate> _scheduled = new();
        private bool _solving;

        public List<GH_Component> Objects { get; } = new();
        public int SolutionCount { get; private set; }

        /// <summary>Raised after each solution, where the host may take user input.</summary>
        public event EventHandler? SolutionEnd;

        public void AddObject(GH_Component component, PointF pivot)
        {
            Objects.Add(component);
            component.Document = this;
            component.CreateAttributes();
            component.Attributes.Pivot = pivot;
        }

        public void RemoveObject(GH_Component component)
        {
            Objects.Remove(component);
            component.RemovedFromDocument(this);
            component.Document = null;
        }

        /// <summary>Queues a callback that runs after the current solution, then solves again.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback) => _scheduled.Enqueue(callback);

        internal void ExpireDownstream(GH_Component source)
        {
            foreach (var component in Objects.Where(c => !c.Expired && c.Params.Input.Any(p => p.Sources.Any(s => source.Params.Output.Contains(s)))))
            {
                component.ExpireSolution(false);
            }
        }

        /// <summary>
        /// Runs every expired component, sources before the components wired to them, then any
        /// scheduled callbacks with a new solution after each round.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
                foreach (var component in Objects) component.ExpireSolution(false);
            if (_solving) return;
            _solving = true;
            try
            {
                do
                {
                    SolutionCount++;
                    foreach (var component in WireOrder().Where(c => c.Expired))
                        component.ComputeData();
                    SolutionEnd?.Invoke(this, EventArgs.Empty);
                    var callbacks = _scheduled.ToList();
                    _scheduled.Clear();
                    foreach (var callback in callbacks) callback(this);
                }
                while (Objects.Any(c => c.Expired));
            }
            finally { _solving = false; }
        }

        private IEnumerable<GH_Component> WireOrder()
        {
            var done = new List<GH_Component>();
            void Visit(GH_Component component)
            {
                if (done.Contains(component)) return;
                foreach (var source in component.Params.Input.SelectMany(p => p.Sources).OfType<GH_Param>())
                    Visit(source.Owner);
                done.Add(component);
            }
            foreach (var component in Objects) Visit(component);
            return done;
        }

        /// <summary>Frames every preview and draws each component's viewport wires.</summary>
        public void DrawViewport(DisplayPipeline display)
        {
            var box = BoundingBox.Empty;
            foreach (var component in Objects) box.Union(component.ClippingBox);
            display.Viewport.ZoomExtents(box);
            var args = new GH_PreviewArgs(display);
            foreach (var component in Objects) component.DrawViewportWires(args);
        }
    }
}
