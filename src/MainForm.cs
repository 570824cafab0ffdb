using System;
using System.Drawing;
using System.Windows.Forms;
using Muxer.Project;

namespace Muxer
{
	/// <summary>
	/// Main window: the project in a property grid, with the commands of the File, Streams and Mux menus.
	/// </summary>
	public partial class MainForm : Form
	{
		private readonly MenuStrip menu = new MenuStrip();
		private readonly PropertyGrid grid = new PropertyGrid();
		private MuxerProject project;

		public MainForm()
		{
			Text = "Muxer";
			ClientSize = new Size(900, 650);
			grid.Dock = DockStyle.Fill;
			Controls.Add(grid);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Project = new MuxerProject();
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
