/*
 * xUnit tests that drive a shown MainForm to check the project save and open round trip, which
 * property grid rows appear for each stream coding type, the order of array elements, and
 * importing structures from binary and XML files. xUnit builds a new instance for each test, so
 * each test gets its own temporary folder, created in the constructor and deleted on Dispose.
 * Helpers walk the grid from its root by row label and edit rows through the grid item's own
 * SetValue. Equality is checked by comparing serialized XML text or muxed byte buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Muxer.ClipInfo;
using Muxer.Playlist;
using Muxer.Project;
using Muxer.Utils;
using Xunit;

namespace Muxer.Tests
{
	public class ProjectTests : IDisposable
	{
		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so tests running at the same time
		/// never share a folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "muxer-project-" + Guid.NewGuid().ToString("N"));

		public ProjectTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			// A recursive delete also removes the files the tests wrote into the folder.
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Serializes with the project's shared XmlSerializer, so two projects count as equal when
		/// their XML text is identical.
		/// </summary>
		private static string Text(MuxerProject project)
		{
			StringWriter text = new StringWriter();
			MuxerProject.xmlSerializer.Serialize(text, project);
			return text.ToString();
		}

		/// <summary>
		/// One program sequence holding one stream of type 0x81 with language "fra", plus one font
		/// entry, so that the nested arrays are not empty when serialized, shown in the grid or
		/// muxed.
		/// </summary>
		private static Clpi ClipInfoWithAStream()
		{
			streams_in_ps stream = new streams_in_ps();
			stream.stream_PID = 0x1100;
			stream.stream_coding_info.stream_coding_type = StreamCodingInfo.StreamCodingType.x81;
			stream.stream_coding_info.audio_language_code = "fra";
			program_sequence sequence = new program_sequence();
			sequence.streams = new[] { stream };
			Clpi clipInfo = new Clpi();
			clipInfo.file_index = 7;
			clipInfo.program_info.program_sequences = new[] { sequence };
			clipInfo.clip_info.font_files = new[] { new ClipInfoFont() };
			return clipInfo;
		}

		private static MoviePlayListFileMPLS PlayList()
		{
			MoviePlayListFileMPLS playList = new MoviePlayListFileMPLS();
			playList.file_index = 3;
			playList.PlayList.Loop_PlayItem = new[] { new MoviePlayListFileMPLSPlayListPlayItem() };
			return playList;
		}

		/// <summary>
		/// Runs a Mux method against a fresh writer and returns its buffer, so two structures can
		/// be compared by their binary form.
		/// </summary>
		private static byte[] Bytes(Action<MyBitWriter> mux)
		{
			MyBitWriter writer = new MyBitWriter();
			mux(writer);
			return writer.GetBuffer();
		}

		[Fact]
		public void SavesAProjectOfEveryStructureAndOpensItAgainEqual()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.NewProject();
				form.Project.ClipInfos = new[] { ClipInfoWithAStream() };
				form.Project.MoviePlayLists = new[] { PlayList() };
				form.Project.Bdjos = new[] { new Muxer.BDJO.BDJO { file_index = 2 } };
				// Captured before saving, so the last assertion compares the reopened project with
				// exactly what was written.
				string saved = Text(form.Project);
				string fileName = Path.Combine(folder, "project.xml");

				form.SaveProject(fileName);
				// Starting a new project between save and open makes the checked values come from
				// the file, not from the object still loaded.
				form.NewProject();
				form.OpenProject(fileName);

				Assert.Equal(fileName, form.ProjectFileName);
				Assert.Same(form.Project, form.Grid.SelectedObject);
				Assert.Equal("fra", form.Project.ClipInfos[0].program_info.program_sequences[0].streams[0].stream_coding_info.audio_language_code);
				Assert.Equal(saved, Text(form.Project));
			}
		}

		private static IEnumerable<GridItem> Children(GridItem item)
		{
			return item.GridItems.Cast<GridItem>();
		}

		private static string Label(GridItem item)
		{
			// Labels may begin with a word joiner or a zero-width space; these are stripped so
			// tests can match plain member names.
			return item.Label.TrimStart('\u2060', '\u200B');
		}

		private static GridItem Row(GridItem parent, string label)
		{
			// The parent is expanded first so its child items exist; Single throws if the label is
			// missing or appears twice.
			parent.Expanded = true;
			return Children(parent).Single(item => Label(item) == label);
		}

		private static GridItem Root(MainForm form)
		{
			GridItem item = form.Grid.SelectedGridItem;
			while (item.Parent != null)
				item = item.Parent;
			return item;
		}

		// Types the text into a row as the user does, through the grid's own entry.
		private static void Edit(GridItem row, string text)
		{
			row.Select();
			object[] arguments = { text, null };
			// SetValue takes the text and an out error message, which lands in arguments[1] after
			// Invoke and becomes the assertion message. DoEvents then lets the grid finish its
			// refresh.
			bool done = (bool)row.GetType().GetMethod("SetValue", new[] { typeof(object), typeof(string).MakeByRefType() }).Invoke(row, arguments);
			Assert.True(done, (string)arguments[1]);
			Application.DoEvents();
		}

		private static string[] Labels(GridItem row)
		{
			return Children(row).Select(Label).ToArray();
		}

		[Fact]
		public void GridOrdersRowsAndShowsOnlyThoseOfTheStreamCodingType()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.Project.ClipInfos = new[] { ClipInfoWithAStream() };
				form.RefreshGrid();
				GridItem stream = Row(Row(Row(Row(Row(Row(Row(Root(form), "ClipInfos"), "[0]"), "program_info"), "program_sequences"), "[0]"), "streams"), "[0]");
				GridItem coding = Row(stream, "stream_coding_info");
				Assert.Equal(new[] { "stream_PID", "stream_coding_info" }, Labels(stream));
				Assert.Equal(new[] { "stream_coding_type", "audio_presentation_type", "sampling_frequency", "audio_language_code", "isrc" }, Labels(coding));
				Assert.Equal("0x81 (Dolby Digital (AC-3) audio stream for Primary audio)", Row(coding, "stream_coding_type").PropertyDescriptor.Converter.ConvertToString(Row(coding, "stream_coding_type").Value));

				Edit(Row(coding, "stream_coding_type"), "0x24 (HEVC video stream for Primary video / enhancement layer video stream of Dolby Vision)");

				// The edit rebuilds the rows, so the coding row is fetched again through the
				// selected item rather than reused.
				coding = form.Grid.SelectedGridItem.Parent;
				Assert.Equal("stream_coding_type", Label(form.Grid.SelectedGridItem));
				Assert.Equal(new[] { "stream_coding_type", "video_format", "frame_rate", "aspect_ration", "cc_flag", "cri_present_flag", "HDR10plus_present_flag", "color_space", "dynamic_range_type", "isrc" }, Labels(coding));

				// Switching from 0x24 to 0x20 drops the colour and HDR rows and adds
				// number_of_offset_sequences.
				Edit(Row(coding, "stream_coding_type"), "0x20 (MPEG-4 MVC stereo video stream for Primary / Secondary video)");
				coding = form.Grid.SelectedGridItem.Parent;
				Assert.Equal(new[] { "stream_coding_type", "video_format", "frame_rate", "aspect_ration", "cc_flag", "number_of_offset_sequences", "isrc" }, Labels(coding));
			}
		}

		[Fact]
		public void GridListsArrayElementsInOrderAndEditsNonArraysWithTheirOwnConverter()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				// Eleven elements make the indexes reach two digits, so the expected [0] to [10]
				// order shows [10] listed last rather than after [1].
				form.Project.ClipInfos = Enumerable.Range(0, 11).Select(i => new Clpi()).ToArray();
				IG_stream_entry_SS entry = new IG_stream_entry_SS();
				form.Grid.SelectedObject = entry;
				Application.DoEvents();

				// The text "5" must come back as byte 5 on the entry itself.
				Edit(Row(Root(form), "is_SS_IG"), "5");
				Assert.Equal((byte)5, entry.is_SS_IG);

				form.Grid.SelectedObject = form.Project;
				Assert.Equal(Enumerable.Range(0, 11).Select(i => "[" + i + "]"), Labels(Row(Root(form), "ClipInfos")));
			}
		}

		[Fact]
		public void ImportsABinaryBdjoAndAnExportedClipInfoAndPlayList()
		{
			Muxer.BDJO.BDJO bdjo = new Muxer.BDJO.BDJO();
			bdjo.BDJOVersion = Muxer.BDJO.BDJO.BDJOVERSION.BDJO0300;
			string bdjoFile = Path.Combine(folder, "00001.bdjo");
			// The BDJO is written in binary form, while the clip info and playlist are exported as
			// XML, so ImportStructure is tested with both kinds of file.
			bdjo.MuxToFile(bdjoFile);
			Clpi clipInfo = ClipInfoWithAStream();
			MoviePlayListFileMPLS playList = PlayList();
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.ExportStructure(clipInfo, Path.Combine(folder, "clpi.xml"));
				form.ExportStructure(playList, Path.Combine(folder, "mpls.xml"));

				Assert.IsType<Muxer.BDJO.BDJO>(form.ImportStructure(bdjoFile));
				Assert.IsType<Clpi>(form.ImportStructure(Path.Combine(folder, "clpi.xml")));
				Assert.IsType<MoviePlayListFileMPLS>(form.ImportStructure(Path.Combine(folder, "mpls.xml")));

				// Single checks that each import added exactly one structure of its kind to the
				// project.
				Assert.Equal(Bytes(bdjo.Mux), Bytes(form.Project.Bdjos.Single().Mux));
				Assert.Equal(Bytes(clipInfo.Mux), Bytes(form.Project.ClipInfos.Single().Mux));
				Assert.Equal(Bytes(playList.Mux), Bytes(form.Project.MoviePlayLists.Single().Mux));
				File.WriteAllText(Path.Combine(folder, "other.xml"), "<Other />");
				// An XML file whose root matches none of the known structures is rejected with
				// InvalidDataException.
				Assert.Throws<InvalidDataException>(() => form.ImportStructure(Path.Combine(folder, "other.xml")));
			}
		}
	}
}
