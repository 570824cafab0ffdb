/*
 * Runs stream analysers from the Streams menu on the window's own thread. CreateAnalyser picks an
 * analyser by file extension. AnalyseStreams drives each analyser into the project's MESManager
 * folder while pumping messages, so the Abort command can still be clicked. ShowFindings appends
 * each file's errors and warnings to the findings tab. The abortRequested flag and the progress
 * bars are shared with muxing, so the mux commands are switched off while analysis runs, and each
 * menu command goes through Run, which shows any exception in a message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Muxer.Mom;

namespace Muxer
{
	/// <summary>
	/// The Streams menu: analyses elementary streams into the MESManager cache, edits the analyzer
	/// options and puts a .mom/.mes pair made elsewhere into the cache. Findings go to their own tab.
	/// </summary>
	public partial class MainForm
	{
		/// <summary>
		/// A single column with no header: each file name row is followed by that file's findings,
		/// with icons taken by index from the image list set up below.
		/// </summary>
		private readonly ListView findings = new ListView();
		private readonly TabPage findingsPage = new TabPage("Errors and warnings");

		partial void InitAnalyseCommands()
		{
			// Icon order matters: error goes in at index 0 and warning at index 1, the image
			// indexes the findings rows use.
			ImageList icons = new ImageList();
			icons.ColorDepth = ColorDepth.Depth32Bit;
			icons.Images.Add(SystemIcons.Error);
			icons.Images.Add(SystemIcons.Warning);
			findings.SmallImageList = icons;
			findings.View = View.Details;
			findings.HeaderStyle = ColumnHeaderStyle.None;
			findings.Columns.Add("", 600);
			findings.FullRowSelect = true;
			findings.Dock = DockStyle.Fill;
			findingsPage.Controls.Add(findings);
			tabs.TabPages.Add(findingsPage);

			ToolStripMenuItem streams = new ToolStripMenuItem("&Streams");
			streams.DropDownItems.Add("&Analyze...", null, delegate { Run(delegate
			{
				using (OpenFileDialog dialog = new OpenFileDialog())
				{
					// Several files may be picked, and they are analysed one after another in the
					// order the dialog returns them.
					dialog.Multiselect = true;
					dialog.Filter = "Elementary streams|*.264;*.h264;*.avc;*.mvc;*.265;*.h265;*.hevc;*.m2v;*.mpv;*.ac3;*.ec3;*.eac3;*.dts;*.dtshd;*.mlp;*.thd;*.wav;*.w64|All files (*.*)|*.*";
					if (dialog.ShowDialog(this) == DialogResult.OK)
						AnalyseStreams(dialog.FileNames);
				}
			}); });
			streams.DropDownItems.Add("&Options...", null, delegate { Run(delegate
			{
				using (OptionsForm dialog = new OptionsForm(Options.Load()))
					dialog.ShowDialog(this);
			}); });
			streams.DropDownItems.Add("A&ssign analysis...", null, delegate { Run(delegate
			{
				// Each dialog opens only after the one before it returned a file, so cancelling
				// any of the three ends the command with nothing assigned.
				string mom = AskOpen("Analysis map (*.mom)|*.mom", "The analysis map");
				string mes = mom == null ? null : AskOpen("Analysis report (*.mes)|*.mes", "The analysis report");
				string stream = mes == null ? null : AskOpen("All files (*.*)|*.*", "The stream they describe");
				if (stream != null)
					MESManager.MESManager.AssignMOM(mom, mes, stream);
			}); });
			menu.Items.Add(streams);
		}

		/// <summary>
		/// The list of errors and warnings found by the analyses.
		/// </summary>
		public ListView Findings
		{
			get { return findings; }
		}

		/// <summary>
		/// The analyzer that a stream file's extension implies.
		/// </summary>
		public static MediaFile CreateAnalyser(string fileName)
		{
			// The extension is lowered first, so "A.H264" still gets Avc; a missing or unlisted
			// extension falls through to the exception below.
			switch (Path.GetExtension(fileName).ToLowerInvariant())
			{
				case ".264": case ".h264": case ".avc": return new Avc(fileName);
				case ".mvc": return new Mvc(fileName);
				case ".265": case ".h265": case ".hevc": return new Hevc(fileName);
				case ".m2v": case ".mpv": return new M2v(fileName);
				case ".ac3": return new Ac3(fileName);
				case ".ec3": case ".eac3": return new Ec3(fileName);
				// Both DTS extensions share one test: a file starting with the extension substream
				// sync gets DtsHD_LBR, any other gets Dts.
				case ".dts": case ".dtshd": return StartsWithExtensionSubstream(fileName) ? (MediaFile)new DtsHD_LBR(fileName) : new Dts(fileName);
				// Chosen by a sibling file: "movie.thd" with "movie.ac3" beside it gets Mlp, and
				// without that file it gets MlpOnly.
				case ".mlp": case ".thd": return File.Exists(Path.ChangeExtension(fileName, ".ac3")) ? (MediaFile)new Mlp(fileName) : new MlpOnly(fileName);
				case ".wav": return new Wav(fileName);
				case ".w64": return new W64(fileName);
			}
			throw new NotSupportedException("No analyzer for " + Path.GetFileName(fileName));
		}

		private static bool StartsWithExtensionSubstream(string fileName)
		{
			// Reads up to four bytes. A shorter file leaves the rest zero, which cannot match the
			// pattern, so it is treated as plain DTS.
			byte[] sync = new byte[4];
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				fs.Read(sync, 0, 4);
			return sync[0] == 0x64 && sync[1] == 0x58 && sync[2] == 0x20 && sync[3] == 0x25;
		}

		/// <summary>
		/// Analyses each stream into the project's MESManager cache and lists what it finds, until
		/// Abort is requested.
		/// </summary>
		public void AnalyseStreams(params string[] fileNames)
		{
			tabs.SelectedTab = findingsPage;
			abortRequested = false;
			// Options are loaded once for the whole batch, and from here only Abort is enabled.
			Options options = Options.Load();
			EnableMuxCommands(false);
			try
			{
				foreach (string fileName in fileNames)
				{
					// Checked before each file, so an Abort stops the remaining files even when
					// the current analyser returns normally.
					if (abortRequested)
						break;
					findings.Items.Add(Path.GetFileName(fileName));
					// Holds only this file's exception; findings met during the analysis arrive
					// through the progress callback instead.
					ErrorWarningList failure = new ErrorWarningList();
					try
					{
						MediaFile analyser = CreateAnalyser(fileName);
						localProgress.Value = 0;
						// Maximum is set before the callback can report values against it.
						localProgress.Maximum = analyser.MaxProgress();
						analyser.progress = delegate(int value, out bool abort, ErrorWarningList ewl)
						{
							// Clamped because a ProgressBar rejects a value above its Maximum.
							localProgress.Value = Math.Min(value, localProgress.Maximum);
							if (ewl != null)
								ShowFindings(ewl);
							// Pumps pending window messages, so an Abort click runs and sets
							// abortRequested while the analysis still holds this thread.
							Application.DoEvents();
							abort = abortRequested;
						};
						// Blocks until the analyser ends; its output goes under the project's
						// MESManagerDir.
						analyser.CreateMaps(options, true, project.MESManagerDir);
					}
					catch (Exception e)
					{
						// Any failure, including an unknown extension from CreateAnalyser, becomes
						// a finding for this file, and the loop goes on to the next file.
						failure.Add(new ExceptionLogItem(true, e));
					}
					ShowFindings(failure);
				}
			}
			finally
			{
				// Runs even when an exception escapes the loop, so the mux commands are not left
				// disabled.
				EnableMuxCommands(true);
			}
			// Reached only when the loop ends without an escaping exception.
			localProgress.Value = 0;
		}

		private void ShowFindings(ErrorWarningList ewl)
		{
			// Rows go after the existing ones and the newest is scrolled into view. The column
			// only widens, to the largest width TextWidts has measured so far.
			ewl.AddToLog(findings);
			if (findings.Items.Count > 0)
				findings.EnsureVisible(findings.Items.Count - 1);
			using (Graphics g = findings.CreateGraphics())
				findings.Columns[0].Width = Math.Max(findings.Columns[0].Width, ewl.TextWidts(g, findings.Font));
		}
	}
}
