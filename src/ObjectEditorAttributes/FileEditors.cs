using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Picks a stream file for a clip item in the grid.
	/// </summary>
	public class MSFileEditor : UITypeEditor
	{
		protected virtual string Filter
		{
			get { return "All files (*.*)|*.*"; }
		}

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = Filter;
				dialog.FileName = value as string;
				return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : value;
			}
		}
	}

	/// <summary>
	/// Picks the .mes analysis report of a clip item in the grid.
	/// </summary>
	public class MesFileEditor : MSFileEditor
	{
		protected override string Filter
		{
			get { return "Analysis reports (*.mes)|*.mes|All files (*.*)|*.*"; }
		}
	}
}
