using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Muxer.ClipInfo;
using Muxer.Playlist;
using Muxer.Project;

namespace Muxer
{
	/// <summary>
	/// The File menu: new, open and save a project, import and export one of its structures.
	/// </summary>
	public partial class MainForm
	{
		private const string XmlFilter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
		// The file the project was opened from or last saved to; null for a new project.
		private string projectFileName;
		// The grid's open rows and selected row, as paths of labels, kept across its reloads.
		private readonly HashSet<string> openRows = new HashSet<string>();
		private string selectedRow;

		partial void InitProjectCommands()
		{
			// Rows come in the order their converters give (PropertyOrder), with no category row.
			grid.PropertySort = PropertySort.NoSort;
			grid.PropertyValueChanged += delegate { RefreshGrid(); };
			// Mono's grid reloads itself, closing every row, whenever a dialog disables the window;
			// the rows open when the user clicked or typed are opened again once it is enabled.
			KeepStateOnInput(grid);
			grid.EnabledChanged += delegate { if (grid.Enabled) RestoreGridState(); };

			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add("&New", null, delegate { Run(NewProject); });
			file.DropDownItems.Add("&Open…", null, delegate { Run(OpenWithDialog); });
			file.DropDownItems.Add("&Save", null, delegate { Run(Save); });
			file.DropDownItems.Add("Save &As…", null, delegate { Run(SaveAsWithDialog); });
			file.DropDownItems.Add(new ToolStripSeparator());
			file.DropDownItems.Add("&Import…", null, delegate { Run(ImportWithDialog); });
			file.DropDownItems.Add("&Export…", null, delegate { Run(ExportWithDialog); });
			file.DropDownItems.Add(new ToolStripSeparator());
			file.DropDownItems.Add("E&xit", null, delegate { Close(); });
			menu.Items.Add(file);
		}

		public string ProjectFileName
		{
			get { return projectFileName; }
		}

		public void NewProject()
		{
			Project = new MuxerProject();
			projectFileName = null;
		}

		public void OpenProject(string fileName)
		{
			Project = MuxerProject.LoadFromXML(fileName);
			projectFileName = fileName;
		}

		public void SaveProject(string fileName)
		{
			project.SaveToXML(fileName);
			projectFileName = fileName;
		}

		/// <summary>
		/// Adds the clip info, playlist or BD-J object in the file to the project, or puts the index
		/// table or movie object in it in the project's place. A file that is not XML is read as a
		/// binary .bdjo. Returns the structure read.
		/// </summary>
		public object ImportStructure(string fileName)
		{
			object structure;
			switch (RootElement(fileName))
			{
				case "Clpi":
					structure = Clpi.LoadFromXML(fileName);
					project.ClipInfos = Append(project.ClipInfos, (Clpi)structure);
					break;
				case "MoviePlayListFileMPLS":
					structure = MoviePlayListFileMPLS.LoadFromXML(fileName);
					project.MoviePlayLists = Append(project.MoviePlayLists, (MoviePlayListFileMPLS)structure);
					break;
				case "BDJO":
					structure = Muxer.BDJO.BDJO.LoadFromXML(fileName);
					project.Bdjos = Append(project.Bdjos, (Muxer.BDJO.BDJO)structure);
					break;
				case "IndexTableFile":
					structure = project.IndexTable = Muxer.IndexTable.IndexTableFile.LoadFromXML(fileName);
					break;
				case "MovieObjectFile":
					structure = project.MovieObject = Muxer.MovieObject.MovieObjectFile.LoadFromXML(fileName);
					break;
				case null:
					Muxer.BDJO.BDJO bdjo = new Muxer.BDJO.BDJO();
					bdjo.Parse(fileName);
					project.Bdjos = Append(project.Bdjos, bdjo);
					structure = bdjo;
					break;
				default:
					throw new InvalidDataException(fileName + " holds no clip info, playlist, BD-J object, index table or movie object.");
			}
			RefreshGrid();
			return structure;
		}

		/// <summary>
		/// The clip info, playlist, BD-J object, index table or movie object that holds the row
		/// selected in the grid, or null.
		/// </summary>
		public object SelectedStructure()
		{
			for (GridItem item = grid.SelectedGridItem; item != null; item = item.Parent)
			{
				object value = item.GridItemType == GridItemType.Property ? item.Value : null;
				if (value is Clpi || value is MoviePlayListFileMPLS || value is Muxer.BDJO.BDJO
					|| value is Muxer.IndexTable.IndexTableFile || value is Muxer.MovieObject.MovieObjectFile)
					return value;
			}
			return null;
		}

		public void ExportStructure(object structure, string fileName)
		{
			if (structure is Clpi)
				((Clpi)structure).SaveToXML(fileName);
			else if (structure is MoviePlayListFileMPLS)
				((MoviePlayListFileMPLS)structure).SaveToXML(fileName);
			else if (structure is Muxer.BDJO.BDJO)
				((Muxer.BDJO.BDJO)structure).SaveToXML(fileName);
			else if (structure is Muxer.IndexTable.IndexTableFile)
				((Muxer.IndexTable.IndexTableFile)structure).SaveToXML(fileName);
			else
				((Muxer.MovieObject.MovieObjectFile)structure).SaveToXML(fileName);
		}

		/// <summary>
		/// Reloads every row from the project, so rows that a DynamicPropertyFilter shows or hides
		/// follow the value just changed, and opens again the rows that were open.
		/// </summary>
		public void RefreshGrid()
		{
			KeepGridState();
			grid.Refresh();
			RestoreGridState();
		}

		private void KeepStateOnInput(Control control)
		{
			control.MouseDown += delegate { KeepGridState(); };
			control.KeyDown += delegate { KeepGridState(); };
			foreach (Control child in control.Controls)
				KeepStateOnInput(child);
		}

		private void KeepGridState()
		{
			GridItem root = RootItem();
			if (root == null)
				return;
			openRows.Clear();
			CollectExpanded(root, "", openRows);
			selectedRow = PathOf(grid.SelectedGridItem);
		}

		private void RestoreGridState()
		{
			GridItem root = RootItem();
			if (root != null)
				RestoreExpanded(root, "", openRows, selectedRow);
		}

		private GridItem RootItem()
		{
			GridItem item = grid.SelectedGridItem;
			while (item != null && item.Parent != null)
				item = item.Parent;
			return item;
		}

		// A row's labels from the root down; PropertySorter's invisible order prefixes are left out.
		private static string PathOf(GridItem item)
		{
			return item.Parent == null ? "" : PathOf(item.Parent) + "/" + Label(item);
		}

		private static string Label(GridItem item)
		{
			return (item.Label ?? "").TrimStart('\u2060', '\u200B');
		}

		private static void CollectExpanded(GridItem item, string path, HashSet<string> expanded)
		{
			foreach (GridItem child in item.GridItems)
			{
				string childPath = path + "/" + Label(child);
				if (child.Expanded)
				{
					expanded.Add(childPath);
					CollectExpanded(child, childPath, expanded);
				}
			}
		}

		private static void RestoreExpanded(GridItem item, string path, HashSet<string> expanded, string selected)
		{
			foreach (GridItem child in item.GridItems)
			{
				string childPath = path + "/" + Label(child);
				if (childPath == selected)
					child.Select();
				if (expanded.Contains(childPath))
				{
					child.Expanded = true;
					RestoreExpanded(child, childPath, expanded, selected);
				}
			}
		}

		private static T[] Append<T>(T[] items, T item)
		{
			List<T> list = new List<T>(items ?? new T[0]);
			list.Add(item);
			return list.ToArray();
		}

		// The name of the file's root element, or null when the file is not XML.
		private static string RootElement(string fileName)
		{
			using (XmlReader reader = XmlReader.Create(fileName, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
			{
				try
				{
					return reader.MoveToContent() == XmlNodeType.Element ? reader.LocalName : null;
				}
				catch (XmlException)
				{
					return null;
				}
			}
		}

		private void Run(Action command)
		{
			KeepGridState();
			try
			{
				command();
			}
			catch (Exception e)
			{
				string text = e.Message;
				for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
					text += Environment.NewLine + inner.Message;
				MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void OpenWithDialog()
		{
			string fileName = AskOpen(XmlFilter);
			if (fileName != null)
				OpenProject(fileName);
		}

		private void Save()
		{
			if (projectFileName == null)
				SaveAsWithDialog();
			else
				SaveProject(projectFileName);
		}

		private void SaveAsWithDialog()
		{
			string fileName = AskSave(projectFileName);
			if (fileName != null)
				SaveProject(fileName);
		}

		private void ImportWithDialog()
		{
			string fileName = AskOpen("XML files and BD-J objects (*.xml;*.bdjo)|*.xml;*.bdjo|All files (*.*)|*.*");
			if (fileName != null)
				ImportStructure(fileName);
		}

		private void ExportWithDialog()
		{
			object structure = SelectedStructure();
			if (structure == null)
			{
				MessageBox.Show(this, "Select a clip info, playlist, BD-J object, index table or movie object in the grid first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			string fileName = AskSave(null);
			if (fileName != null)
				ExportStructure(structure, fileName);
		}

		private string AskOpen(string filter, string title = null)
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				if (title != null)
					dialog.Title = title;
				dialog.Filter = filter;
				return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
			}
		}

		private string AskSave(string fileName)
		{
			using (SaveFileDialog dialog = new SaveFileDialog())
			{
				dialog.Filter = XmlFilter;
				dialog.FileName = fileName ?? "";
				return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
			}
		}
	}
}
