/*
 * Host.Arch places the bar, load and support components first, so Doc.Objects[0], [1] and [2] are
 * those three components. The tests change their inputs and check the objects they build. They
 * also check count mismatches, the model's text listing and its errors, the panel, context menu
 * and preview, and the round trip of settings and tolerance.
 */
using System.Drawing;
using System.Windows.Forms;
using FAF_kernel;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace FormAndForce.Tests;

public class ModelComponentTests
{
    [Fact]
    public void BarLoadAndSupportBuildTheirObjects()
    {
        var host = new Host();
        var model = host.Arch();
        // Input 1 sets the id prefix. With "B", the four bars become B0 to B3.
        host.Input(host.Doc.Objects[0], 1, "B");
        // A scale of 5 applied to the unit load (0,0,-1) gives the load vector (0,0,-5).
        host.Input(host.Doc.Objects[1], 4, 5.0);
        // Setting this input to false clears the second of the six constraint flags on each
        // support.
        host.Input(host.Doc.Objects[2], 3, false);
        host.Doc.NewSolution(false);

        var bars = Host.Out<Bar>(host.Doc.Objects[0], 0);
        Assert.Equal(["B0", "B1", "B2", "B3"], bars.Select(b => b.Id));
        Assert.All(bars, b => Assert.Equal(-1.0, b.Force));
        var loads = Host.Out<FAF_kernel.Load>(host.Doc.Objects[1], 0);
        Assert.Equal(new Vector3d(0, 0, -5), loads[0].LoadVector);
        var supports = Host.Out<Supp>(host.Doc.Objects[2], 0);
        Assert.Equal([true, false, true, true, true, true], supports[0].Constraints);
        Assert.Single(Host.Out<Model>(model, 0));
    }

    [Fact]
    public void MismatchedCountsAreErrorsWithNoOutput()
    {
        var host = new Host();
        host.Arch();
        // Two ids for four bars and two vectors for three loads are both count mismatches. Each
        // must produce one "must be" error and no output.
        host.Input(host.Doc.Objects[0], 1, "a", "b");
        host.Input(host.Doc.Objects[1], 1, new Vector3d(0, 0, -1), new Vector3d(0, 0, -1));
        host.Doc.NewSolution(false);

        // Take(2) checks only the bar and load components; the support inputs are left valid.
        foreach (var component in host.Doc.Objects.Take(2))
        {
            Assert.Empty(component.Params.Output[0].VolatileData);
            Assert.Contains("must be", Assert.Single(component.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        }
    }

    [Fact]
    public void ModelListsWhatItHoldsOrReportsEachError()
    {
        var host = new Host();
        var model = host.Arch();
        host.Doc.NewSolution(false);
        string text = Host.Out<Model>(model, 0).Single().ToString();
        // The arch has five vertices. The last bar, B3, runs from V3 to V4 with force -1.
        Assert.Contains("Vs: 5", text);
        Assert.Contains("B3 input=3, edge=V3-V4, F=-1", text);

        // This creates two separate faults: the first load moves to (9,9,9), away from every bar,
        // and both supports sit at the origin. The model must output nothing and raise at least
        // two errors.
        host.Input(host.Doc.Objects[1], 0, new Point3d(9, 9, 9), new Point3d(2, 0, 1.5), new Point3d(3, 0, 1));
        host.Input(host.Doc.Objects[2], 0, new Point3d(0, 0, 0), new Point3d(0, 0, 0));
        // Passing true expires every object before solving, so all components recompute from their
        // new inputs.
        host.Doc.NewSolution(true);
        Assert.Empty(model.Params.Output[0].VolatileData);
        Assert.True(model.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count >= 2);
    }

    [Fact]
    public void PanelMenuAndPreviewFollowTheSettings()
    {
        var host = new Host();
        var model = host.Arch();
        host.Doc.NewSolution(false);

        // 23 + 11 lands inside the second 23-pixel panel row, which turns ShowEdgeIds off.
        host.Canvas.Click(Host.PanelRow(model, 23 + 11));
        Assert.False(model.Display.ShowEdgeIds);
        // The slider rail lies below five 23-pixel rows and two 43-pixel blocks. The press starts
        // 16 pixels left of that point and the release comes 500 pixels to the right, far past the
        // rail, which gives a LoadScale of 5.0.
        var rail = Host.PanelRow(model, 5 * 23 + 2 * 43 + 30);
        host.Canvas.MouseDown(new PointF(rail.X - 16, rail.Y));
        host.Canvas.MouseUp(new PointF(rail.X + 500, rail.Y));
        Assert.Equal(5.0, model.Display.LoadScale);

        // OfType counts only menu items, so separators and other entries do not affect the two
        // expected names.
        var menu = model.BuildContextMenu();
        var names = menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToList();
        Assert.Equal(["Display parameters", "Model parameters"], names);

        using var bitmap = Host.Viewport(300, 200, host.Doc.DrawViewport);
        // The middle row of a 300×200 front view must contain at least one non-white pixel.
        Assert.Contains(Enumerable.Range(0, 300), x => bitmap.GetPixel(x, 100).ToArgb() != Color.White.ToArgb());
        // The arch's highest point is at z 1.5, so the clipping box must reach above it.
        Assert.True(model.ClippingBox.Max.Z > 1.5);
    }

    [Fact]
    public void WriteThenReadKeepsSettingsAndTolerance()
    {
        var model = new FormAndForce_GH.ModelConst();
        var saved = new GH_Chunk();
        // A chunk holding only the tolerance key must still set Tolerance. The display fields are
        // changed afterwards and then checked through a full Write and Read.
        saved.SetDouble("FAF.Model.Tolerance", 0.01);
        model.Read(saved);
        model.Display.ShowLoadIds = false;
        model.Display.ResidualScale = 2.5;
        var chunk = new GH_Chunk();
        model.Write(chunk);
        var restored = new FormAndForce_GH.ModelConst();
        restored.Read(chunk);
        Assert.False(restored.Display.ShowLoadIds);
        Assert.Equal(2.5, restored.Display.ResidualScale);
        Assert.Equal(0.01, restored.Tolerance);
    }
}
