using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;

// Text drawing through libgdiplus (fontconfig, cairo) is not thread-safe under Mono.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FormAndForce.Tests;

/// <summary>Places real components in the stand-in document the way the example does.</summary>
internal sealed class Host
{
    public readonly GH_Document Doc = new();
    public readonly GH_Canvas Canvas;

    public Host() { Canvas = new GH_Canvas(Doc, 1200, 900); }

    public T Place<T>(T component, float x = 0, float y = 0) where T : GH_Component
    {
        Doc.AddObject(component, new PointF(x, y));
        return component;
    }

    public void Input(GH_Component component, int index, params object[] values) =>
        ((GH_Param)component.Params.Input[index]).SetPersistentData(values);

    public void Wire(GH_Component from, int output, GH_Component to, int input) =>
        ((GH_Param)to.Params.Input[input]).AddSource(from.Params.Output[output]);

    public static List<T> Out<T>(GH_Component component, int index) =>
        component.Params.Output[index].VolatileData.Cast<T>().ToList();

    public static readonly Point3d[] ArchPoints = [new(0, 0, 0), new(1, 0, 1), new(2, 0, 1.5), new(3, 0, 1), new(4, 0, 0)];

    /// <summary>The example's arch: four bars at force -1, three loads of 1 down, two pinned supports.</summary>
    public FormAndForce_GH.ModelConst Arch()
    {
        var bar = Place(new FormAndForce_GH.Bar());
        Input(bar, 0, Enumerable.Range(0, 4).Select(i => (object)new Line(ArchPoints[i], ArchPoints[i + 1])).ToArray());
        Input(bar, 3, -1.0);
        var load = Place(new FormAndForce_GH.Load());
        Input(load, 0, ArchPoints[1], ArchPoints[2], ArchPoints[3]);
        Input(load, 1, new Vector3d(0, 0, -1));
        var support = Place(new FormAndForce_GH.Support());
        Input(support, 0, ArchPoints[0], ArchPoints[4]);
        var model = Place(new FormAndForce_GH.ModelConst(), 200, 0);
        Wire(bar, 0, model, 0);
        Wire(load, 0, model, 1);
        Wire(support, 0, model, 2);
        return model;
    }

    /// <summary>First panel row of an embedded panel: 4 + 24 header + 3 + 7 below the component.</summary>
    public static PointF PanelRow(GH_Component component, float offset)
    {
        var attributes = (GH_ComponentAttributes)component.Attributes;
        attributes.PerformLayout();
        return new PointF(attributes.ContentBox.Left + 30, attributes.ContentBox.Bottom + 38 + offset);
    }

    /// <summary>A Solver on the model fed by the option as Iterative, and as Initial when asked.</summary>
    public FormAndForce_GH.Solve Solver(GH_Component model, GH_Component option, bool initial)
    {
        var solve = Place(new FormAndForce_GH.Solve(), 400, 0);
        Wire(model, 0, solve, 0);
        if (initial) Wire(option, 0, solve, 1);
        Wire(option, 0, solve, 2);
        Doc.NewSolution(false);
        return solve;
    }

    /// <summary>Solver buttons sit in a row 4 below the component box: Reset, Preheat, Run, Pause.</summary>
    public void ClickSolver(GH_Component solver, int button)
    {
        var attributes = (GH_ComponentAttributes)solver.Attributes;
        attributes.PerformLayout();
        var box = attributes.ContentBox;
        float width = (Math.Max(box.Width, 260) - 20) / 4;
        Canvas.Click(new PointF(box.Left + 4 + button * (width + 4) + width / 2, box.Bottom + 16));
    }

    /// <summary>Clicks a Solver's Run, and its Pause once the residual log holds limit values.</summary>
    public void Run(GH_Component solver, int limit)
    {
        Doc.SolutionEnd += PauseAtLimit;
        ClickSolver(solver, 2);
        Doc.SolutionEnd -= PauseAtLimit;

        void PauseAtLimit(object? sender, EventArgs e)
        {
            if (Out<double>(solver, 2).Count < limit) return;
            Doc.SolutionEnd -= PauseAtLimit;
            ClickSolver(solver, 3);
        }
    }

    /// <summary>Once the exact-value dialog is open, types into its fields and presses OK.</summary>
    public static void TypeIntoExactValueDialog(params (string Field, string Text)[] fields)
    {
        EventHandler? typing = null;
        typing = (_, _) =>
        {
            var form = Application.OpenForms.OfType<GH_ControlKnobOptionsForm>().FirstOrDefault();
            if (form == null) return;
            Application.Idle -= typing;
            foreach (var (field, text) in fields) form.Controls[field].Text = text;
            ((Button)form.AcceptButton).PerformClick();
        };
        Application.Idle += typing;
    }

    /// <summary>A front view of the given size with what draw puts on it.</summary>
    public static Bitmap Viewport(int width, int height, Action<Rhino.Display.DisplayPipeline> draw)
    {
        var bitmap = new Bitmap(width, height);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        draw(new Rhino.Display.DisplayPipeline(graphics, new Rhino.Display.RhinoViewport(new Rectangle(0, 0, width, height), Vector3d.XAxis, Vector3d.ZAxis)));
        return bitmap;
    }
}
