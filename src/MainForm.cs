using System;
using System.Drawing;
using System.Windows.Forms;
using Muxer.Project;

namespace Muxer
{
	/// <summary>
	/// Main window: the project in a property grid above the log and the findings, the mux commands
	/// and progress bars at the bottom. The File, Streams and mux commands are added by the other
	/// parts of this class.
	/// </summary>
	public partial class MainForm : Form
	{
		private readonly MenuStrip menu = new MenuStrip();
		private readonly PropertyGrid grid = new PropertyGrid();
		private readonly SplitContainer split = new SplitContainer();
		private readonly TabControl tabs = new TabControl();
		private readonly Panel bottom = new Panel();
		// The whole project and the current clip (or stream); shared by muxing and analysis, laid
		// out in the bottom panel by the mux part.
		private readonly ProgressBar fullProgress = new ProgressBar();
		private readonly ProgressBar localProgress = new ProgressBar();
		// Set by the Abort command; muxing and analysis poll it.
		private bool abortRequested;
		private MuxerProject project;

		partial void InitProjectCommands();
		partial void InitMuxCommands();
		partial void InitAnalyseCommands();

		public MainForm()
		{
			Text = "Muxer";
			ClientSize = new Size(960, 680);
			grid.Dock = DockStyle.Fill;
			tabs.Dock = DockStyle.Fill;
			split.Dock = DockStyle.Fill;
			split.Orientation = Orientation.Horizontal;
			split.Panel1.Controls.Add(grid);
			split.Panel2.Controls.Add(tabs);
			bottom.Dock = DockStyle.Bottom;
			bottom.AutoSize = true;
			Controls.Add(split);
			Controls.Add(bottom);
			Controls.Add(menu);
			MainMenuStrip = menu;
			InitProjectCommands();
			InitMuxCommands();
			InitAnalyseCommands();
			Project = new MuxerProject();
			Load += delegate { split.SplitterDistance = split.Height * 3 / 5; };
		}

		/// <summary>
		/// The project shown and edited in the grid.
		/// </summary>
		public MuxerProject Project
		{
			get { return project; }
			set
			{
				project = value;
				grid.SelectedObject = project;
			}
		}

		public PropertyGrid Grid
		{
			get { return grid; }
		}
	}
}
