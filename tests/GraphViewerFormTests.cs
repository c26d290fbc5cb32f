/*
 * Tests that GraphViewerForm reads a plain-text graph file into a single ZedGraphControl and
 * reports bad files, saves images and reloads on change. xUnit builds a fresh instance for each
 * test, so each test gets a new form and its own random temp directory, which Dispose removes.
 * Test files are written there, passed to LoadGraph, and the resulting GraphPane is inspected.
 * Modal dialogs are driven by a WinForms timer that polls Application.OpenForms while the blocking
 * call runs. The assembly attribute runs tests one at a time, so that scan sees only the running
 * test's forms.
 */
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
	/// <summary>
	/// New for each test instance; Dispose deletes it recursively.
	/// </summary>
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
		// Single throws on zero or several graph controls, so each lookup also checks that a load
		// leaves exactly one.
		return form.Controls.OfType<ZedGraphControl>().Single();
	}

	private GraphPane load(string text)
	{
		// Always g.txt, which the title test expects to see.
		form.LoadGraph(write("g.txt", text));
		return graph().GraphPane;
	}

	private static void assertPoints(CurveItem curve, params double[] xy)
	{
		// Points are flattened as x0, y0, x1, y1, so (1, 2, 3, 4) means points (1,2) and (3,4),
		// and the point count must match too.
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

	private static Timer whenOpen(Func<Form, bool> match, Action<Form> act)
	{
		// A WinForms timer ticks on the UI thread, so it still fires inside a modal dialog's
		// message loop. It stops before acting, so act runs once; the caller's using disposes it.
		Timer timer = new Timer();
		timer.Interval = 200;
		timer.Tick += (s, e) =>
		{
			Form found = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
			if(found!=null)
			{
				timer.Stop();
				act(found);
			}
		};
		timer.Start();
		return timer;
	}

	private static IEnumerable<Control> all(Control c)
	{
		// Depth-first list of every descendant, each control before its children.
		return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(all(k)));
	}

	private bool waitFor(Func<bool> done, int ms)
	{
		// Pumps messages so the form's own events run on this thread; waitFor(() => false, ms) is
		// used as a plain pumping delay.
		DateTime end = DateTime.Now.AddMilliseconds(ms);
		while(!done()&&DateTime.Now<end)
		{
			Application.DoEvents();
			System.Threading.Thread.Sleep(20);
		}
		return done();
	}

	/// <summary>
	/// One case has a non-numeric axis bound; the other lacks a Y axis line. Both must raise the
	/// error box and leave the form with no graph control.
	/// </summary>
	[Theory]
	[InlineData("T\nX zero 1\nY\n")]
	[InlineData("T\nX\n")]
	public void ReportsUnreadableFile(string text)
	{
		string caption = null;
		using(whenOpen(f => f.Text=="File Input Error", f => { caption = f.Text; f.Close(); }))
		{
			form.LoadGraph(write("g.txt", text));
		}
		Assert.NotNull(caption);
		Assert.Empty(form.Controls);
	}

	[Fact]
	public void SavesGraphAsImage()
	{
		load("T\nX 0 1\nY\n");
		string png = Path.Combine(dir, "out.png");
		using(whenOpen(f => all(f).OfType<Button>().Any(b => b.Text=="Save"), f =>
		{
			// The file name box is taken to be the first combo box with empty text.
			all(f).OfType<ComboBox>().First(b => b.Text=="").Text = png;
			all(f).OfType<Button>().First(b => b.Text=="Save").PerformClick();
		}))
		{
			graph().ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text=="Save As...").PerformClick();
		}
		using(Image image = Image.FromFile(png))
		{
			Assert.Equal(graph().GraphPane.Rect.Size.ToSize(), image.Size);
		}
	}

	[Fact]
	public void RedrawsWhenOnlyTheShownFileIsSaved()
	{
		string file = write("g.txt", "Old\nX\nY\n");
		form.LoadGraph(file);
		form.Show();
		// Overwrites without truncating; "Old\nX\nY\n" and "New\nX\nY\n" are both 9 bytes, so
		// every old byte is replaced.
		using(FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Write))
		{
			byte[] text = System.Text.Encoding.ASCII.GetBytes("New\nX\nY\n");
			fs.Write(text, 0, text.Length);
		}
		Assert.True(waitFor(() => graph().GraphPane.Title.Text=="New", 10000));
		// Lets any pending change events settle before capturing the control; a reload builds a
		// new control, so Assert.Same shows that writing another file caused none.
		waitFor(() => false, 1000);
		ZedGraphControl shown = graph();
		write("other.txt", "x");
		waitFor(() => false, 2000);
		Assert.Same(shown, graph());
	}

	[Fact]
	public void TitleShowsFileNameSizeAndAspect()
	{
		load("T\nX\nY\n");
		form.Show();
		// Lets layout run so the chart rect and title are computed.
		Application.DoEvents();
		ZedGraphControl zdc = graph();
		RectangleF r = zdc.GraphPane.Chart.Rect;
		// Longer side over shorter side; a 400 by 200 chart gives 2.
		float ratio = Math.Max(r.Width, r.Height)/Math.Min(r.Width, r.Height);
		Assert.Equal(string.Format("g.txt {0} x {1} ({2}:1)", zdc.Width, zdc.Height, ratio), form.Text);
	}

	[Fact]
	public void HideLegendLineIsOptional()
	{
		GraphPane pane = load("T\nhide Legend\nX\nY\n");
		Assert.False(pane.Legend.IsVisible);
		Assert.Equal("X", pane.XAxis.Title.Text);
	}

	[Fact]
	public void ReversedAxesKeepTheirRange()
	{
		GraphPane pane = load("T\nX 0 20 r\nY -5 15 r\n");
		Assert.True(pane.XAxis.Scale.IsReverse);
		Assert.True(pane.YAxis.Scale.IsReverse);
		Assert.Equal(new[] { 0.0, 20, -5, 15 }, new[] { pane.XAxis.Scale.Min, pane.XAxis.Scale.Max, pane.YAxis.Scale.Min, pane.YAxis.Scale.Max });
	}

	[Fact]
	public void ErrorBarsWithColour()
	{
		// Row "1 5 1" gives Y 6 and Z 4, that is 5+1 and 5-1. The error bar series adds two items
		// in its colour, the unlabelled bars and a curve through the centres, before the L line.
		GraphPane pane = load("T\nX\nY\nS 2 errorbars 10 20 30 40\n1 5 1\n2 6 2\nL line 3 7 8 9\n");
		ErrorBarItem bars = (ErrorBarItem)pane.CurveList[0];
		Assert.False(bars.Label.IsVisible);
		Assert.Equal(new[] { 6.0, 4, 8, 4 }, Enumerable.Range(0, 2).SelectMany(i => new[] { bars.Points[i].Y, bars.Points[i].Z }));
		Assert.Equal(new[] { Color.FromArgb(20, 30, 40), Color.FromArgb(20, 30, 40), Color.FromArgb(7, 8, 9) }, pane.CurveList.Select(c => c.Color));
		assertPoints(pane.CurveList[1], 1, 5, 2, 6);
	}

	[Fact]
	public void ShortSeriesRepeatTheirLastGoodPoint()
	{
		// Only two of three rows are given and "3 x" is unreadable, so the last good point (1,2)
		// fills every slot.
		GraphPane pane = load("T\nX\nY\nA 3\n1 2\n3 x\n");
		assertPoints(pane.CurveList[0], 1, 2, 1, 2, 1, 2);
	}

	[Fact]
	public void ManySeriesStillGetColoursAndSymbols()
	{
		GraphPane pane = load("T\nX\nY\n" + string.Concat(Enumerable.Repeat("S 1 mark\n1 1\n", 14)));
		// From the tenth series colours are still fully opaque, and from the sixth marked series
		// still get a symbol.
		Assert.All(pane.CurveList.Skip(9), c => Assert.Equal(255, c.Color.A));
		Assert.All(pane.CurveList.Skip(5), c => Assert.NotEqual(SymbolType.None, ((LineItem)c).Symbol.Type));
	}
}
