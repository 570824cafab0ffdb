using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Muxer
{
	/// <summary>
	/// The mux part of the main window: the output folder, the high mux mode, the Mux and Abort
	/// commands above the two progress bars, and the Log tab that shows each line of the mux.
	/// </summary>
	public partial class MainForm
	{
		private readonly TextBox outputFolder = new TextBox();
		private readonly CheckBox highMuxMode = new CheckBox();
		private readonly Button muxButton = new Button();
		private readonly Button abortButton = new Button();
		private readonly ToolStripMenuItem muxItem = new ToolStripMenuItem("&Mux");
		private readonly ToolStripMenuItem abortItem = new ToolStripMenuItem("&Abort");
		private readonly TabPage logPage = new TabPage("Log");
		private readonly ListView log = new ListView();

		partial void InitMuxCommands()
		{
			muxItem.ShortcutKeys = Keys.F5;
			muxItem.Click += delegate { MuxInto(outputFolder.Text); };
			abortItem.Click += delegate { Abort(); };
			ToolStripMenuItem muxMenu = new ToolStripMenuItem("&Mux");
			muxMenu.DropDownItems.Add(muxItem);
			muxMenu.DropDownItems.Add(abortItem);
			menu.Items.Add(muxMenu);

			Button browse = new Button();
			browse.Text = "Browse…";
			browse.AutoSize = true;
			browse.Click += delegate { BrowseOutputFolder(); };
			highMuxMode.Text = "High mux mode";
			highMuxMode.AutoSize = true;
			highMuxMode.Anchor = AnchorStyles.Left;
			muxButton.Text = "Mux";
			muxButton.Click += delegate { MuxInto(outputFolder.Text); };
			abortButton.Text = "Abort";
			abortButton.Click += delegate { Abort(); };
			outputFolder.Dock = DockStyle.Fill;
			fullProgress.Dock = DockStyle.Fill;
			localProgress.Dock = DockStyle.Fill;
			EnableMuxCommands(true);

			// Output folder and commands in the first row, the whole project and the current clip
			// below, each under its label.
			TableLayoutPanel table = new TableLayoutPanel();
			table.Dock = DockStyle.Top;
			table.AutoSize = true;
			table.ColumnCount = 6;
			table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			for (int i = 0; i < 4; i++)
				table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			table.Controls.Add(NewLabel("Output folder"), 0, 0);
			table.Controls.Add(outputFolder, 1, 0);
			table.Controls.Add(browse, 2, 0);
			table.Controls.Add(highMuxMode, 3, 0);
			table.Controls.Add(muxButton, 4, 0);
			table.Controls.Add(abortButton, 5, 0);
			table.Controls.Add(NewLabel("Project"), 0, 1);
			table.Controls.Add(fullProgress, 1, 1);
			table.SetColumnSpan(fullProgress, 5);
			table.Controls.Add(NewLabel("Clip"), 0, 2);
			table.Controls.Add(localProgress, 1, 2);
			table.SetColumnSpan(localProgress, 5);
			bottom.Controls.Add(table);

			log.Dock = DockStyle.Fill;
			log.View = View.Details;
			log.FullRowSelect = true;
			log.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			log.Columns.Add("Level", 60);
			log.Columns.Add("Message", 860);
			logPage.Controls.Add(log);
			tabs.TabPages.Add(logPage);
		}

		private static Label NewLabel(string text)
		{
			Label label = new Label();
			label.Text = text;
			label.AutoSize = true;
			label.Anchor = AnchorStyles.Left;
			return label;
		}

		/// <summary>
		/// The lines of the mux log; the Level column reads "Error" for level 3.
		/// </summary>
		public ListView MuxLog
		{
			get { return log; }
		}

		private void BrowseOutputFolder()
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog())
			{
				dialog.SelectedPath = outputFolder.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					outputFolder.Text = dialog.SelectedPath;
			}
		}

		private void EnableMuxCommands(bool idle)
		{
			muxItem.Enabled = muxButton.Enabled = idle;
			abortItem.Enabled = abortButton.Enabled = !idle;
		}

		/// <summary>
		/// Muxes the project into the disc folder under folder: MuxerProject.Mux runs here, on the
		/// window's thread, and pumps its messages while the clips are muxed, so Abort reaches it
		/// through abortDelegate. An exception out of Mux is shown in the log. Returns whether Mux
		/// finished.
		/// </summary>
		public bool MuxInto(string folder)
		{
			if (folder.Trim() == "")
			{
				WriteLog(3, "Type or pick an output folder.", 200, 0, 0, false, true);
				return false;
			}
			char last = folder[folder.Length - 1];
			if (last != Path.DirectorySeparatorChar && last != Path.AltDirectorySeparatorChar)
				folder += Path.DirectorySeparatorChar;

			tabs.SelectedTab = logPage;
			abortRequested = false;
			project.abortDelegate = delegate(out bool abort) { abort = abortRequested; };
			EnableMuxCommands(false);
			WriteLog(1, "Mux into " + folder, 0, 0, 0, true, true);
			try
			{
				project.Mux(folder, fullProgress, localProgress, WriteLog, highMuxMode.Checked);
				return true;
			}
			catch (Exception e)
			{
				foreach (string line in e.Message.Split('\n'))
					WriteLog(3, line.TrimEnd('\r'), 200, 0, 0, false, true);
				return false;
			}
			finally
			{
				EnableMuxCommands(true);
			}
		}

		/// <summary>
		/// The Abort command: the running Mux reads it through abortDelegate.
		/// </summary>
		public void Abort()
		{
			abortRequested = true;
		}

		private void WriteLog(int level, string text, int r, int g, int b, bool bold, bool newLine)
		{
			if (!newLine && log.Items.Count > 0)
			{
				ListViewItem lastItem = log.Items[log.Items.Count - 1];
				lastItem.SubItems[1].Text += text;
				return;
			}
			ListViewItem item = new ListViewItem(level == 3 ? "Error" : level == 1 ? "Stage" : "Info");
			item.SubItems.Add(text);
			item.ForeColor = Color.FromArgb(r, g, b);
			if (bold)
				item.Font = new Font(log.Font, FontStyle.Bold);
			log.Items.Add(item);
			item.EnsureVisible();
		}
	}
}
