using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GraphViewer;
using Xunit;
using ZedGraph;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GraphViewerFormTests : IDisposable
{
	private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	private readonly GraphViewerForm form = new GraphViewerForm();

	public GraphViewerFormTests()
	{
		Directory.CreateDirectory(dir);
	}

	public void Dispose()
	{
		form.Dispose();
		Directory.Delete(dir, true);
	}

	private string write(string name, string text)
	{
		string file = Path.Combine(dir, name);
		File.WriteAllText(file, text);
		return file;
	}

	private ZedGraphControl graph()
	{
		return form.Controls.OfType<ZedGraphControl>().Single();
	}

	private GraphPane load(string text)
	{
		form.LoadGraph(write("g.txt", text));
		return graph().GraphPane;
	}

	private static void assertPoints(CurveItem curve, params double[] xy)
	{
		Assert.Equal(xy, Enumerable.Range(0, curve.Points.Count).SelectMany(i => new[] { curve.Points[i].X, curve.Points[i].Y }));
	}

	[Fact]
	public void DrawsGraphFile()
	{
		GraphPane pane = load("My Graph\nTime_s 0 20\nSome_value 0 10\nPlain 2\n1 2\n3 4\nMarked 2 mark\n5 6\n7 8\nRef line 5\n");
		Assert.Equal("My Graph", pane.Title.Text);
		Assert.Equal("Time s", pane.XAxis.Title.Text);
		Assert.Equal("Some value", pane.YAxis.Title.Text);
		Assert.Equal(new[] { 0.0, 20, 0, 10 }, new[] { pane.XAxis.Scale.Min, pane.XAxis.Scale.Max, pane.YAxis.Scale.Min, pane.YAxis.Scale.Max });
		Assert.True(pane.Legend.IsVisible);
		Assert.Equal(new[] { "Plain", "Marked", "Ref" }, pane.CurveList.Select(c => c.Label.Text));
		Assert.Equal(new[] { Color.Red, Color.Green, Color.Blue }, pane.CurveList.Select(c => c.Color));
		assertPoints(pane.CurveList[0], 1, 2, 3, 4);
		assertPoints(pane.CurveList[1], 5, 6, 7, 8);
		assertPoints(pane.CurveList[2], 0, 5, 20, 5);
		Assert.Equal(SymbolType.None, ((LineItem)pane.CurveList[0]).Symbol.Type);
		Assert.Equal(SymbolType.Circle, ((LineItem)pane.CurveList[1]).Symbol.Type);
		Assert.Equal(3, ((LineItem)pane.CurveList[2]).Line.Width);
	}
}
