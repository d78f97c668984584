/*
 * Checks Res_Model on the arch against hand-worked reactions and residuals. An invalid model, or
 * one whose load ids no longer align, must empty every output and raise an error. DisplayModel
 * must follow changes made to the live model, draw into a viewport, and keep a toggled setting
 * through Write and Read. PreviewArgs gives DrawViewportWires a pipeline and its viewport.
 */
using System.Drawing;
using FAF_kernel;
using FormAndForce_GH;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace FormAndForce.Tests;

public class ResultComponentTests
{
    private static void Near(Vector3d expected, Vector3d actual) => Assert.True((expected - actual).Length < 1e-3, $"{expected} != {actual}");

    [Fact]
    public void DeconstructModelGivesHandCalculatedReactionsAndResiduals()
    {
        var host = new Host();
        var model = host.Arch();
        // S1 is free in X, so its reaction keeps only Z and X stays out of balance there.
        host.Input(host.Doc.Objects[2], 2, true, false);
        var deconstruct = host.Place(new Res_Model());
        host.Wire(model, 0, deconstruct, 0);
        host.Doc.NewSolution(false);

        // Vertex ids list the free nodes V1 to V3 first and the supports V0 and V4 after them. The
        // residual indices below follow this order.
        Assert.Equal(["V1", "V2", "V3", "V0", "V4"], Host.Out<string>(deconstruct, 1));
        Assert.Equal(["L0", "L1", "L2"], Host.Out<string>(deconstruct, 8));
        var reactions = Host.Out<Vector3d>(deconstruct, 9);
        // h = √0.5 ≈ 0.707. B0 runs from (0,0,0) to (1,0,1), so under force -1 its unit direction
        // (h,0,h) becomes S0's reaction. At S1, B3 points along (-h,0,h), and only the Z part h is
        // kept.
        double h = Math.Sqrt(0.5);
        Near(new Vector3d(h, 0, h), reactions[0]);
        Near(new Vector3d(0, 0, h), reactions[1]);
        Assert.Equal(["S0", "S1"], Host.Out<string>(deconstruct, 10));
        var residuals = Host.Out<Vector3d>(deconstruct, 11);
        // V1: +0.707(1,0,1) from B0, -(0.894, 0, 0.447) from B1 and the load (0, 0, -1).
        Near(new Vector3d(h - 2 / Math.Sqrt(5), 0, h - 1 / Math.Sqrt(5) - 1), residuals[0]);
        // At V2, the horizontal parts of B1 and B2 cancel. Their vertical parts add 2/√5 ≈ 0.894
        // against the load of 1, which leaves about -0.106.
        Near(new Vector3d(0, 0, 2 / Math.Sqrt(5) - 1), residuals[1]);
        // Index 3 is V0, a fully held support, so its reaction removes all imbalance there.
        Near(Vector3d.Zero, residuals[3]);
        // Index 4 is V4, where the unheld X part h of B3 stays as residual.
        Near(new Vector3d(h, 0, 0), residuals[4]);
        // S0 lies at the origin, so the To point of the first line must equal S0's reaction
        // (h,0,h).
        Near(new Vector3d(h, 0, h), new Vector3d(Host.Out<Line>(deconstruct, 14)[0].To));
    }

    [Fact]
    public void DeconstructModelReportsInvalidModelsAndMappingFaults()
    {
        var host = new Host();
        var deconstruct = host.Place(new Res_Model());
        // A default-constructed Model is invalid, so every output must stay empty and an error
        // must be raised.
        host.Input(deconstruct, 0, new Model());
        host.Doc.NewSolution(false);
        Assert.All(deconstruct.Params.Output, o => Assert.Empty(o.VolatileData));
        Assert.NotEmpty(deconstruct.RuntimeMessages(GH_RuntimeMessageLevel.Error));

        var model = host.Arch();
        host.Doc.NewSolution(false);
        var built = Host.Out<Model>(model, 0).Single();
        // Emptying the first entry of LoadIds leaves the loads without matching ids, which must
        // produce a single "do not align" error.
        built.LoadIds[0].Clear();
        host.Input(deconstruct, 0, built);
        deconstruct.ExpireSolution(true);
        Assert.Contains("do not align", Assert.Single(deconstruct.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        Assert.All(deconstruct.Params.Output, o => Assert.Empty(o.VolatileData));
    }

    [Fact]
    public void DisplayModelPreviewsTheCurrentStateAndKeepsItsSettings()
    {
        var host = new Host();
        var model = host.Arch();
        var display = host.Place(new DisplayModel(), 0, 400);
        host.Wire(model, 0, display, 0);
        host.Doc.NewSolution(false);
        Assert.True(display.ClippingBox.Max.Z < 3);
        // Writes a new crown point directly into the model output without a new solution. The
        // clipping box must grow to reach z = 3, so the display reads the model's current
        // geometry.
        Host.Out<Model>(model, 0).Single().Frame!.V_all[1] = new Point3d(2, 0, 3);
        Assert.True(display.ClippingBox.Max.Z >= 3);

        using var bitmap = Host.Viewport(200, 200, pipeline => display.DrawViewportWires(new PreviewArgs(pipeline)));
        Assert.Contains(Enumerable.Range(0, 200), x => bitmap.GetPixel(x, 100).ToArgb() != Color.White.ToArgb());

        // Four 23-pixel rows plus 11 lands inside the fifth panel row, which turns residual forces
        // off.
        host.Canvas.Click(Host.PanelRow(display, 4 * 23 + 11));
        Assert.False(display.Display.ShowResidualForces);
        var chunk = new GH_Chunk();
        display.Write(chunk);
        var restored = new DisplayModel();
        restored.Read(chunk);
        Assert.False(restored.Display.ShowResidualForces);
    }

    private sealed class PreviewArgs(DisplayPipeline display) : IGH_PreviewArgs
    {
        public DisplayPipeline Display => display;
        public RhinoViewport Viewport => display.Viewport;
    }
}
