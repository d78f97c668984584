// The start: plays Grasshopper's part and no more. It places the plug-in's real components in a
// stand-in document, puts data on their inputs, wires them, runs solutions, clicks their canvas
// controls where they are drawn, prints every output and runtime message, and saves canvas.png
// and viewport.png.
using System.Drawing;
using System.Windows.Forms;
using FormAndForce_GH;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Display;
using Rhino.Geometry;

var doc = new GH_Document();
var canvas = new GH_Canvas(doc, 1650, 1900);

// A three-node arch between two pinned supports, every node loaded downward.
var points = new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 1), new Point3d(2, 0, 1.5), new Point3d(3, 0, 1), new Point3d(4, 0, 0) };
var bar = Place(new Bar(), 20, 20);
Input(bar, 0, Enumerable.Range(0, 4).Select(i => (object)new Line(points[i], points[i + 1])).ToArray());
Input(bar, 1, "B");
Input(bar, 3, -1.0);
var load = Place(new Load(), 20, 140);
Input(load, 0, points[1], points[2], points[3]);
Input(load, 1, new Vector3d(0, 0, -1));
Input(load, 2, "L");
var support = Place(new Support(), 20, 260);
Input(support, 0, points[0], points[4]);
Input(support, 1, "S");
var model = Place(new ModelConst(), 160, 20);
Wire(bar, 0, model, 0);
Wire(load, 0, model, 1);
Wire(support, 0, model, 2);
doc.NewSolution(false);
foreach (var component in new GH_Component[] { bar, load, support, model }) Print(component);

// The model's "preview setting" panel: click the Edge IDs toggle, drag the Load scale slider.
var settings = ((ModelConst)model).Display;
canvas.Click(PanelToggle(model, 0, 1));
Console.WriteLine($"Clicked 'Edge IDs': ShowEdgeIds = {settings.ShowEdgeIds}");
DragSlider(model, 5 * 23 + 2 * 43, 0.8);
Console.WriteLine($"Dragged 'Load scale' to 80 %: LoadScale = {settings.LoadScale:0.00}");
canvas.Click(PanelToggle(model, 0, 1));
Console.WriteLine($"Clicked 'Edge IDs' again: ShowEdgeIds = {settings.ShowEdgeIds}");

// The context menu, as the host builds it on a right click.
var menu = model.BuildContextMenu();
PrintMenu(menu.Items, "  ");
var display = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Display parameters");
var loadArrows = display.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Load arrows");
loadArrows.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Start at action point").PerformClick();
Console.WriteLine($"Menu 'Load arrows > Start at action point': LoadArrowPlacement = {settings.LoadArrowPlacement}");

// Write then Read into a fresh component.
var chunk = new GH_Chunk();
model.Write(chunk);
var restored = new ModelConst();
restored.Read(chunk);
Console.WriteLine($"Write/Read: {chunk.ItemCount} items; LoadScale {restored.Display.LoadScale:0.00}, " +
    $"LoadArrowPlacement {restored.Display.LoadArrowPlacement}, Tolerance {restored.Tolerance}");

// Deconstruct Model and Display Model read the model's current state.
var deconstruct = Place(new Res_Model(), 420, 20);
Wire(model, 0, deconstruct, 0);
var displayModel = Place(new DisplayModel(), 1300, 20);
Wire(model, 0, displayModel, 0);
displayModel.Display.ShowVertexIds = false;
doc.NewSolution(false);
Print(deconstruct);
Print(displayModel);

// Solver_DALBENEX_ifdt with a vertex-on-plane constraint and a load-path loss handed in as a
// script would, feeding a Solver whose Preheat and Run buttons are clicked.
var onPlane = Place(new Constraint_ifdt_vertex_plane(), 20, 400);
Input(onPlane, 0, 0, 1, 2);
Input(onPlane, 1, new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis));
var ifdt = Place(new SOption_ifdt(), 400, 360);
Input(ifdt, 0, new NorraVan.LoadPathLoss(0.0001));
Wire(onPlane, 0, ifdt, 1);
var (ifdtSolve, ifdtResult) = AddSolver(ifdt, 20, initial: true);
Print(onPlane);
Print(ifdt);
RunSolver(ifdtSolve, ifdtResult);

// Solver_ADN with an ADN point penalty keeping the free nodes in their plane. Its panel is set
// with the mouse: force change allowed, dynamic gamma (the slider's far left), a tolerance, and
// an exact Iterations value typed into the dialog that double-clicking its knob opens.
var adnPoint = Place(new Constraint_adn_point(), 20, 520);
Input(adnPoint, 3, 0, 1, 2);
Input(adnPoint, 4, new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis));
var adn = Place(new SOption_adn(), 400, 800);
Wire(adnPoint, 0, adn, 0);
doc.NewSolution(false);
canvas.Click(PanelToggle(adn, 0, 0));
DragSlider(adn, 2 * 23 + 3 * 43, 0.0);
DragSlider(adn, 2 * 23 + 4 * 43, 0.1);
TypeIntoExactValueDialog("3");
canvas.DoubleClick(SliderAt(adn, 2 * 23, 0.01));
Console.WriteLine($"Double-clicked the 'Iterations' knob, typed 3 and pressed OK: Iterations = {adn.Settings.Iterations}");
Console.WriteLine($"Solver_ADN panel: AllowForceChange {adn.Settings.AllowForceChange}, Gamma {adn.Settings.Gamma}, Tolerance {adn.Settings.Tolerance:0.###E+0}");
Print(adnPoint);
Print(adn);
var (adnSolve, adnResult) = AddSolver(adn, 400, initial: false);
RunSolver(adnSolve, adnResult);

// Solver_DALBENEX_geo: its Iterating section is opened and Tol_EndSolve dragged to 1 % of its
// range, its Config section opened and Ratio_Transform dragged to the top. It runs first with no
// extra goal, then with the program's own Angle2 goal handed in as a goal component would, built
// from lines and then by particle index.
var geo = Place(new SOption_geo(), 1300, 540);
doc.NewSolution(false);
canvas.Click(GeoSectionHeader(3, 0));
DragSlider(geo, 30 + 2 * 23 + 4 * 25 + 43, 0.01);
canvas.Click(GeoSectionHeader(4, 3));
DragSlider(geo, 30 + 2 * 23 + 5 * 25 + 3 * 43, 1.0);
Console.WriteLine($"Solver_DALBENEX_geo panel: StopTolMain {geo.Settings.StopTolMain:0.###E+0}, Ratio {geo.Settings.Ratio}");
var (geoSolve, geoResult) = AddSolver(geo, 780, initial: true);
Print(geo);
RunSolver(geoSolve, geoResult);
Input(geo, 0, new DALBENEX_Geo.Physical.Angle2(new Line(points[1], points[2]), new Line(points[2], points[3]), 0.5, 0.1));
geo.ExpireSolution(true);
Console.WriteLine("Handed Angle2 (rest angle 0.5, strength 0.1) to the geo solver; Reset, then:");
ClickSolverButton(geoSolve, 0);
RunSolver(geoSolve, geoResult);
Input(geo, 0, new DALBENEX_Geo.Physical.Angle2(0.1, 0.5, 0, 1, 1, 2));
geo.ExpireSolution(true);
Console.WriteLine("Handed the same Angle2 built by particle index (0, 1, 1, 2: the free nodes come first); Reset, then:");
ClickSolverButton(geoSolve, 0);
RunSolver(geoSolve, geoResult);

// Consensus ADMM over two ADMM Cells of the arch, each with its own AD Newton solver set up on
// its panel like the one above.
var adnLeft = Place(new SOption_adn(), 20, 1480);
var adnRight = Place(new SOption_adn(), 260, 1480);
var cellLeft = Place(new ConsensusCell(), 500, 1480);
var cellRight = Place(new ConsensusCell(), 500, 1600);
Wire(model, 0, cellLeft, 0);
Input(cellLeft, 1, 0, 3);
Wire(adnLeft, 0, cellLeft, 2);
Wire(model, 0, cellRight, 0);
Input(cellRight, 1, 1, 2, 4);
Wire(adnRight, 0, cellRight, 2);
var consensus = Place(new ConsensusSolve(), 720, 1480);
Wire(cellLeft, 0, consensus, 0);
Wire(cellRight, 0, consensus, 0);
var consensusResult = Place(new Res_Model(), 1020, 1480);
Wire(consensus, 0, consensusResult, 0);
doc.NewSolution(false);
foreach (var cellSolver in new[] { adnLeft, adnRight })
{
    canvas.Click(PanelToggle(cellSolver, 0, 0));
    DragSlider(cellSolver, 2 * 23 + 3 * 43, 0.0);
}
Print(cellLeft);
Print(cellRight);
RunSolver(consensus, consensusResult);

// The line chart draws the IFDT Solver's Residual Log in the viewport. Clicking its "Log scale"
// toggle changes what is drawn.
var chart = Place(new Res_LineChart(), 1300, 1400);
Wire(ifdtSolve, 2, chart, 0);
Input(chart, 1, "IFDT");
Input(chart, 5, "Residual Log");
Input(chart, 7, "Residual");
doc.NewSolution(false);
var linear = Viewport();
canvas.Click(PanelToggle(chart, 0, 2));
var logarithmic = Viewport();
Console.WriteLine($"Line Chart: {chart.Params.Input[0].Sources[0].VolatileData.Count} values; clicked 'Log scale' = {chart.Settings.UseLogScale}, " +
    $"pixels changed in the viewport: {Enumerable.Range(0, linear.Width * linear.Height).Count(i => linear.GetPixel(i % linear.Width, i / linear.Width) != logarithmic.GetPixel(i % linear.Width, i / linear.Width))}");

Save();

T Place<T>(T component, float x, float y) where T : GH_Component
{
    doc.AddObject(component, new PointF(x, y));
    return component;
}

void Input(GH_Component component, int index, params object[] values) => ((GH_Param)component.Params.Input[index]).SetPersistentData(values);

void Wire(GH_Component from, int output, GH_Component to, int input) => ((GH_Param)to.Params.Input[input]).AddSource(from.Params.Output[output]);

void Print(GH_Component component)
{
    Console.WriteLine($"== {component.Name}");
    foreach (var output in component.Params.Output)
        Console.WriteLine($"  {output.Name}: {string.Join("; ", output.VolatileData.Select(Text))}");
    foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
        foreach (var message in component.RuntimeMessages(level)) Console.WriteLine($"  [{level}] {message}");
}

static string Text(object item) => item switch
{
    double d => d.ToString("0.####"),
    Vector3d v => $"({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})",
    Point3d p => $"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})",
    Line l => $"{Text(l.From)}-{Text(l.To)}",
    FAF_kernel.Bar b => $"{b.Id}:{Text(b.StartPoint)}-{Text(b.EndPoint)} F={b.Force:0.###}",
    FAF_kernel.Load l => $"{l.Id}:{Text(l.ActingPoint)} {Text(l.LoadVector)}",
    FAF_kernel.Supp s => $"{s.Id}:{Text(s.ActingPoint)} fix={string.Concat(s.Constraints.Select(c => c ? 1 : 0))}",
    _ => item.ToString()!.TrimEnd(),
};

void PrintMenu(ToolStripItemCollection items, string indent)
{
    foreach (ToolStripItem item in items)
    {
        if (item is ToolStripSeparator) continue;
        Console.WriteLine($"{indent}{item.Text}");
        if (item is ToolStripMenuItem sub) PrintMenu(sub.DropDownItems, indent + "  ");
    }
}

// Where an embedded panel draws its rows: header 4 below the component, panel 3 below that, rows
// from 7 inside it (tabs 30, toggles 23, sliders 43 high, the rail 14 above a slider's bottom).
RectangleF Content(GH_Component component)
{
    var attributes = (GH_ComponentAttributes)component.Attributes;
    attributes.PerformLayout();
    return attributes.ContentBox;
}

float PanelTop(GH_Component component) => Content(component).Bottom + 4 + 24 + 3 + 7;

PointF PanelToggle(GH_Component component, int tabs, int toggle) =>
    new(Content(component).Left + 30, PanelTop(component) + tabs * 30 + toggle * 23 + 11);

PointF SliderAt(GH_Component component, float rowTop, double fraction)
{
    var box = Content(component);
    float left = box.Left + 14, right = box.Left + component.Attributes.Bounds.Width - 14;
    return new(left + (right - left) * (float)fraction, PanelTop(component) + rowTop + 43 - 14 + 1);
}

void DragSlider(GH_Component component, float rowTop, double fraction)
{
    canvas.MouseDown(SliderAt(component, rowTop, 0));
    canvas.MouseMove(SliderAt(component, rowTop, 0.5));
    canvas.MouseUp(SliderAt(component, rowTop, fraction));
}

// Once the exact-value dialog is open, types the value into its Value field and presses OK.
void TypeIntoExactValueDialog(string value)
{
    EventHandler? typing = null;
    typing = (_, _) =>
    {
        var form = Application.OpenForms.OfType<GH_ControlKnobOptionsForm>().FirstOrDefault();
        if (form == null) return;
        Application.Idle -= typing;
        Console.WriteLine($"Exact-value dialog '{form.Text}' shows {string.Join(", ", new[] { "Value", "Minimum", "Maximum" }.Select(f => $"{f} {form.Controls[f].Text}"))}");
        form.Controls["Value"].Text = value;
        ((Button)form.AcceptButton).PerformClick();
    };
    Application.Idle += typing;
}

// The geo panel's section headers (25 high) follow its tab row, two toggles and open sliders.
PointF GeoSectionHeader(int headersAbove, int slidersAbove) =>
    new(Content(geo).Left + 30, PanelTop(geo) + 30 + 2 * 23 + headersAbove * 25 + slidersAbove * 43 + 12);

// A Solver on the model fed by an option component as Iterative (and Initial when asked), with a
// Deconstruct Model on its output.
(Solve, Res_Model) AddSolver(GH_Component option, float y, bool initial)
{
    var solver = Place(new Solve(), 720, y);
    Wire(model, 0, solver, 0);
    if (initial) Wire(option, 0, solver, 1);
    Wire(option, 0, solver, 2);
    var result = Place(new Res_Model(), 1020, y);
    Wire(solver, 0, result, 0);
    doc.NewSolution(false);
    return (solver, result);
}

// A Solver's buttons sit in a row 4 below its component box: Reset, Preheat, Run, Pause.
void ClickSolverButton(GH_Component solver, int button)
{
    var box = Content(solver);
    float width = (Math.Max(box.Width, 260) - 20) / 4;
    canvas.Click(new PointF(box.Left + 4 + button * (width + 4) + width / 2, box.Bottom + 16));
}

void RunSolver(GH_Component solver, GH_Component result)
{
    int solutions = doc.SolutionCount;
    ClickSolverButton(solver, 1);
    Console.WriteLine($"Clicked Preheat: {Text(solver.Params.Output[1].VolatileData[0]).Split('\n')[0]}");
    ClickSolverButton(solver, 2);
    Console.WriteLine($"Clicked Run: {doc.SolutionCount - solutions} solutions ran");
    Print(solver);
    Print(result);
}

Bitmap Viewport()
{
    var viewport = new Bitmap(900, 650);
    using var graphics = Graphics.FromImage(viewport);
    graphics.Clear(Color.White);
    doc.DrawViewport(new DisplayPipeline(graphics, new RhinoViewport(new Rectangle(0, 0, 900, 650), Vector3d.XAxis, Vector3d.ZAxis)));
    return viewport;
}

void Save()
{
    canvas.Refresh();
    canvas.Bitmap.Save("canvas.png");
    using var viewport = Viewport();
    viewport.Save("viewport.png");
    Console.WriteLine("Saved canvas.png and viewport.png");
}
