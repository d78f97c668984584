/*
 * Draws a four-value line chart to a bitmap and counts its red pixels. One click on a panel row
 * turns on the log scale, which must change that count, and the setting must survive Write and
 * Read.
 */
using System.Drawing;
using FormAndForce_GH;
using GH_IO.Serialization;
using Xunit;

namespace FormAndForce.Tests;

public class LineChartTests
{
    [Fact]
    public void ChartDrawsItsSeriesAndFollowsItsPanel()
    {
        var host = new Host();
        var chart = host.Place(new Res_LineChart());
        host.Input(chart, 0, 8.0, 4.0, 2.0, 1.0);
        host.Doc.NewSolution(false);
        Bitmap Draw() => Host.Viewport(400, 300, host.Doc.DrawViewport);
        // Walks every pixel through one index i, with x = i % width and y = i / width. It counts a
        // pixel as red when R > 150 and G < 100.
        int Red(Bitmap b) => Enumerable.Range(0, b.Width * b.Height).Count(i => b.GetPixel(i % b.Width, i / b.Width).R > 150 && b.GetPixel(i % b.Width, i / b.Width).G < 100);

        using var before = Draw();
        Assert.True(Red(before) > 20);
        // Two 23-pixel rows down plus 11 lands inside the third panel row.
        host.Canvas.Click(Host.PanelRow(chart, 2 * 23 + 11));
        Assert.True(chart.Settings.UseLogScale);
        using var after = Draw();
        Assert.NotEqual(Red(before), Red(after));

        var chunk = new GH_Chunk();
        chart.Write(chunk);
        var restored = new Res_LineChart();
        restored.Read(chunk);
        Assert.True(restored.Settings.UseLogScale);
    }
}
