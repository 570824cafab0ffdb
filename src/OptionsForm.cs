/*
 * Shows the Options object in a grid with OK and Cancel buttons. The grid writes edits straight
 * into that object, and only OK calls Save before closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Muxer.Mom;

namespace Muxer
{
	/// <summary>
	/// Edits the analyzer options in a property grid; OK saves them to Options.xml beside the program.
	/// </summary>
	public class OptionsForm : Form
	{
		private readonly PropertyGrid grid = new PropertyGrid();

		public OptionsForm(Options options)
		{
			Text = "Analyzer options";
			ClientSize = new Size(520, 560);
			StartPosition = FormStartPosition.CenterParent;
			grid.Dock = DockStyle.Fill;
			grid.PropertySort = PropertySort.Alphabetical;
			grid.SelectedObject = options;
			Button ok = new Button();
			ok.Text = "OK";
			ok.Click += delegate
			{
				// Saving comes before setting DialogResult, which closes the modal form.
				options.Save();
				DialogResult = DialogResult.OK;
			};
			Button cancel = new Button();
			cancel.Text = "Cancel";
			// Cancel closes without Save, but edits already made stay in the in-memory options.
			cancel.DialogResult = DialogResult.Cancel;
			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.FlowDirection = FlowDirection.RightToLeft;
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 36;
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			Controls.Add(grid);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
