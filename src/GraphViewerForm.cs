/*
 * A Windows Forms viewer that reads a plain-text graph description, builds a ZedGraph chart from
 * it, and reloads it when the file changes on disk. LoadGraph parses the file through readLine,
 * readDouble and readInt, which turn any parse failure into an exception with a readable message.
 * LoadGraph catches these exceptions and shows them through showException. Each load disposes the
 * previous chart control, creates a new one, and points the FileSystemWatcher at the loaded file
 * so its Changed event calls LoadGraph again. A context menu saves the pane as an image, and
 * resizing the chart updates the window title.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ZedGraph;
using System.IO;
using System.Drawing.Imaging;

namespace GraphViewer
{
	public class GraphViewerForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Default curve colors, indexed by how many curves the pane already holds; from the tenth
		/// curve on, getColor returns random colors.
		/// </summary>
		private static readonly System.Drawing.Color[] COLORS = new Color[] { Color.Red, Color.Green, Color.Blue,
																				Color.Magenta, Color.Cyan, Color.Orange,
																				Color.Purple, Color.Yellow, Color.Violet };
		/// <summary>
		/// Symbols for marked curves, also indexed by curve count; past six, getSymbol falls back
		/// to the SymbolType enum values.
		/// </summary>
		private static readonly SymbolType[] SYMBOLS = new SymbolType[] { SymbolType.Square, SymbolType.Circle, SymbolType.Triangle,
																			SymbolType.Diamond, SymbolType.TriangleDown, SymbolType.Plus };
		private ZedGraph.ZedGraphControl _zdc;
		private string _filename;
		private Random _rand;

		private void showException(string message)
		{
			MessageBox.Show(message, "File Input Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		private double readDouble(string test)
		{
			try
			{
				return double.Parse(test);
			}
			catch
			{
				throw new Exception("Floating point number expected: "+test);
			}
		}
		private int readInt(string test)
		{
			try
			{
				return int.Parse(test);
			}
			catch
			{
				throw new Exception("Integer expected: "+test);
			}
		}


		/// <summary>
		/// ReadLine returns null at end of stream, and that null becomes an exception, so callers
		/// never receive null and any read failure is reported as an unexpected end of file.
		/// </summary>
		private string readLine(StreamReader input)
		{
			try
			{
				string line = input.ReadLine();
				if(line==null)
					throw new Exception();
				return line;
			} 
			catch 
			{
				throw new Exception("Unexpected end of file.");
			}
		}

		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.IO.FileSystemWatcher fileSystemWatcher;
		private System.ComponentModel.Container components;

		public GraphViewerForm()
		{
			InitializeComponent();

			_rand = new Random();
			// Set after InitializeComponent, so it overrides the designer's 448 x 413 client size.
			ClientSize = new System.Drawing.Size( 1023, 767);
			
		}

		[STAThread]
		static void Main(string[] args)
		{
			GraphViewerForm form = new GraphViewerForm();
			// The graph loads before Application.Run, so a parse error shows its message box
			// before the main window appears.
			if(args.Length>0)
			{
				form.LoadGraph(args[0]);
			}
			Application.Run(form);
		}

		public void LoadGraph(string file)
		{
			StreamReader sr = null;
			try
			{
				Controls.Clear();
				if(_zdc!=null)
					_zdc.Dispose();
				_filename = file;
				_zdc = new ZedGraphControl();

				double[] x;
				double[] y;
				double[] yL;
				double[] yH;

				// FileShare.ReadWrite lets the file open while another program still has it open
				// for writing, which matters when the watcher triggers a reload mid-write.
				FileStream fs = File.Open(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				sr = new StreamReader(fs);

				_zdc.GraphPane.Title.Text = readLine(sr);
				_zdc.GraphPane.Border.IsVisible = false;

				// The format is a title line, then an optional "HIDE LEGEND" line in any case,
				// then an x-axis line and a y-axis line, each "Title [min max [r]]", with
				// underscores shown as spaces.
				string temp = readLine(sr);
				string[] temps;

				if(temp.ToUpper()=="HIDE LEGEND")
				{
					_zdc.GraphPane.Legend.IsVisible = false;
					temps = readLine(sr).Split();
				}
				else
				{
					temps = temp.Split();
				}

				_zdc.GraphPane.XAxis.Title.Text = temps[0].Replace("_"," ");
				if(temps.Length>=3)
				{
					_zdc.GraphPane.XAxis.Scale.Min = readDouble(temps[1]);
					_zdc.GraphPane.XAxis.Scale.Max = readDouble(temps[2]);
				}
				// The reverse flag counts only with exactly four tokens, so min and max must come
				// before it.
				if(temps.Length==4&&temps[3].ToLower()=="r")
				{
					_zdc.GraphPane.XAxis.Scale.IsReverse = true;
				}
				temps = readLine(sr).Split();
				_zdc.GraphPane.YAxis.Title.Text = temps[0].Replace("_"," ");
				if(temps.Length>=3)
				{
					_zdc.GraphPane.YAxis.Scale.Min = readDouble(temps[1]);
					_zdc.GraphPane.YAxis.Scale.Max = readDouble(temps[2]);
				}
				
				if(temps.Length==4 && temps[3].ToLower()=="r")
				{
					_zdc.GraphPane.YAxis.Scale.IsReverse = true;
				}

				// Each curve header is either "name line y [r g b]" for a horizontal line or "name
				// count [errorbars|mark] [r g b]" followed by count rows "x y [err]"; with five or
				// more tokens, the last three are read as RGB.
				while(sr.Peek()>-1)
				{
					// A blank line yields no tokens and ends parsing.
					temps = readLine(sr).Split(new char[]{ ' '}, StringSplitOptions.RemoveEmptyEntries);
					if(temps.Length==0)break;

					string title = temps[0].Replace("_"," ");

					if(temps[1]=="line")
					{
						double y2 = readDouble(temps[2]);
						Color col = getColor(_zdc.GraphPane.CurveList.Count);
						if(temps.Length>=5)
						{
							int r = readInt(temps[temps.Length-3]);
							int g = readInt(temps[temps.Length-2]);
							int b = readInt(temps[temps.Length-1]);
							col = System.Drawing.Color.FromArgb(r,g,b);
						}
						// The line spans the x-axis Min and Max as they stand now, so it depends
						// on the limits given on the axis line.
						LineItem line = _zdc.GraphPane.AddCurve(title, new double[]{_zdc.GraphPane.XAxis.Scale.Min,_zdc.GraphPane.XAxis.Scale.Max},
							new double[]{y2,y2}, col, SymbolType.None);
						line.Line.Width = 3;
					}
					else
					{
						// errorbars and mark both test temps[2], so a curve can have only one of
						// them.
						bool errorBars = temps.Length>2&&temps[2].ToLower()=="errorbars";
						int pts = readInt(temps[1]);
						bool mark = temps.Length>2&&temps[2].ToLower()=="mark";
						Color col = getColor(_zdc.GraphPane.CurveList.Count);
					
						if(temps.Length>=5)
						{
							int r = readInt(temps[temps.Length-3]);
							int g = readInt(temps[temps.Length-2]);
							int b = readInt(temps[temps.Length-1]);
							col = System.Drawing.Color.FromArgb(r,g,b);
						}
						x = new double[pts];
						y = new double[pts];
						yL = new double[pts];
						yH = new double[pts];
						int p;
						for(p=0;p<pts;p++)
						{
							try
							{
								temps = readLine(sr).Split();
								x[p]  = readDouble(temps[0]);
								y[p] = readDouble(temps[1]);
								if(errorBars)
								{
									double err = readDouble(temps[2]);
									yL[p] = y[p] - err;
									yH[p] = y[p] + err;
								}
							}
							catch
							{
								// A bad row is tolerated only when the stream is exhausted;
								// reading then stops and the padding below fills the remaining
								// points. Otherwise the error goes up to LoadGraph's handler.
								if(sr.Peek()>-1)
									throw;
								break;
							}
						}
						// When pts is 0, p becomes 1 and the padding loop never runs. When pts is
						// 3 but no row was read, x[0] and y[0] stay 0, so all three points become
						// (0, 0).
						if(p==0)
						{
							//hack for the irritating "Max must be >= Min" error from ZedGraph.
							p++;
						}
						// Rows not read, because the file ends early or its last row is cut short,
						// repeat the last good point, so all arrays keep the declared length pts.
						// With pts 5 and 3 rows read, x[3] and x[4] both equal x[2].
						while(p<pts)
						{
							x[p] = x[p-1];
							y[p] = y[p-1];
							yL[p] = yL[p-1];
							yH[p] = yH[p-1];
							p++;
						}
						// yL and yH are filled only when errorBars is set; otherwise they stay
						// zero and are never drawn.
						if(errorBars)
						{
							ErrorBarItem eB = _zdc.GraphPane.AddErrorBar(title, x, yH, yL, col);
							eB.Label.IsVisible = false;
							eB.Bar.PenWidth = 2;
						}
						LineItem myCurve = null;
						if(mark)
						{
							myCurve = _zdc.GraphPane.AddCurve( title, x, y, col, getSymbol(_zdc.GraphPane.CurveList.Count));
						}
						else
						{
							myCurve = _zdc.GraphPane.AddCurve( title, x, y, col, SymbolType.None);
						}

						myCurve.Line.Width = 3;
						myCurve.Symbol.Fill.IsVisible = true;
						myCurve.Symbol.Fill.Brush = new System.Drawing.SolidBrush(col);
					}
				}
				// Recalculates the axis scales after every curve has been added.
				_zdc.AxisChange();
				_zdc.Dock = DockStyle.Fill;
				_zdc.ContextMenu = contextMenu;
				// The handler goes on each new control, because the previous control was disposed.
				_zdc.Resize+=new EventHandler(GraphViewerForm_Resize);
				sr.Close();
				Controls.Add(_zdc);
				_filename = file;
				
				FileInfo fi = new FileInfo(_filename);
				// Filter and Path limit the watcher to this one file; the SynchronizingObject set
				// in InitializeComponent runs the Changed handler on the UI thread.
				fileSystemWatcher.Filter = fi.Name;
				fileSystemWatcher.Path = fi.Directory.FullName;
				
				this.Invalidate();
			}
			catch(Exception e)
			{
				// On failure the new control is never added, so the form stays empty.
				if(sr!=null)
					sr.Close();
				showException(e.Message);
			}
		}

		private Color getColor(int count)
		{
			if(count<COLORS.Length)
			{
				return COLORS[count];
			}
			else
			{
				return Color.FromArgb(_rand.Next(255),_rand.Next(255),_rand.Next(255));
			}
		}

		private SymbolType getSymbol(int count)
		{
			if(count<SYMBOLS.Length)
			{
				return SYMBOLS[count];
			}
			else
			{
				// Beyond the six listed symbols, this takes the enum value at the same index, or a
				// random one past the end, and replaces None with the next value.
				int[] types = (int[])Enum.GetValues(typeof(SymbolType));
				SymbolType t = SymbolType.None;
				if(count<types.Length-1)
				{
					t = (SymbolType)types[count];
					if(t==SymbolType.None)
					{
						t = (SymbolType)types[count+1];
					}
				}
				else
				{
					int i = _rand.Next(types.Length-1);
					t = (SymbolType)types[i];
					if(t==SymbolType.None)
					{
						t = (SymbolType)types[i+1];
					}
				}
				return t;

			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GraphViewerForm));
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.fileSystemWatcher = new System.IO.FileSystemWatcher();
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).BeginInit();
			this.SuspendLayout();
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.Text = "Save As...";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|" +
				"PNG Files (*.png)|*.png|" +
				"JPEG Files (*.jpg,*.jpeg)|*.jpg;*.jpeg|" +
				"Bitmap Files (*.bmp)|*.bmp|" +
				"TIFF Files (*.tif,*.tiff)|*.tif;*.tiff";
			// 
			// fileSystemWatcher
			// 
			this.fileSystemWatcher.EnableRaisingEvents = true;
			this.fileSystemWatcher.SynchronizingObject = this;
			this.fileSystemWatcher.Changed += new System.IO.FileSystemEventHandler(this.fileSystemWatcher_Changed);
			// 
			// GraphViewerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(448, 413);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "GraphViewerForm";
			this.Text = "Graph Viewer";
			((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).EndInit();
			this.ResumeLayout(false);

		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			if(saveFileDialog.ShowDialog(this)==DialogResult.OK)
			{
				// The image is captured before the try, so every save failure is reported as an
				// unknown format.
				Bitmap image = _zdc.GraphPane.GetImage();
				try
				{
					string ext = Path.GetExtension(saveFileDialog.FileName).ToLower();
					// Any extension not matched below is saved as PNG.
					ImageFormat format = ImageFormat.Png;
					if(ext==".jpg"||ext==".jpeg")
						format = ImageFormat.Jpeg;
					else if(ext==".bmp")
						format = ImageFormat.Bmp;
					else if(ext==".tif"||ext==".tiff")
						format = ImageFormat.Tiff;
					image.Save(saveFileDialog.FileName, format);
				}
				catch
				{
					System.Windows.Forms.MessageBox.Show("Unknown image format.","Graph Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		private void GraphViewerForm_Resize(object sender, EventArgs e)
		{
			setTitle();
		}

		/// <summary>
		/// Divides both chart sides by the smaller one, so a 600 by 400 chart area gives 1.5 and 1.
		/// The title shows the file name, the control's size and that ratio.
		/// </summary>
		private void setTitle()
		{
			float w, h; 
			_zdc.AxisChange();
			w = _zdc.GraphPane.Chart.Rect.Width;
			h = _zdc.GraphPane.Chart.Rect.Height;
			if(w > h)
			{
				w /= h;
				h /= h;
			}
			else
			{
				h /= w;
				w /= w;
			}

			// Takes only the file name, so the title shows it without its folder.
			string name = Path.GetFileName(_filename);
			Text = string.Format("{4} {0} x {1} ({2}:{3})",_zdc.Width,_zdc.Height, w, h, name);

		}

		/// <summary>
		/// Any change to the watched file reloads it, rebuilding the whole chart.
		/// </summary>
		private void fileSystemWatcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			LoadGraph(_filename);
		}
		
	}
}
