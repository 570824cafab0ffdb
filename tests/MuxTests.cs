/*
 * These tests build a small project in memory, write it with MainForm.MuxInto into a temporary
 * folder, and read the written files back. Word reads big-endian integers. AssertSections checks
 * sections that each open with their own length, and AssertExtensionData walks an extension data
 * directory. Every disc file must appear identically under BDMV and Disc/BDMV, and a second mux
 * into the same folder must give the same bytes. The other tests check that a failed mux is logged
 * and the form stays usable, and that Abort reaches the project's abort delegate.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Muxer.ClipInfo;
using Muxer.Playlist;
using Muxer.Project;
using Xunit;

namespace Muxer.Tests
{
	public class MuxTests : IDisposable
	{
		/// <summary>
		/// Nothing in the test creates this folder, so Dispose deletes it only if it exists.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "MuxTests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		/// <summary>
		/// A clip info of application type 8 (CPI and program info in its extension data, an ATC
		/// delta), a playlist whose play item has a PG stream of a sub-clip (entry type 4) and whose
		/// extension data has every block, a second playlist with only PiP and static metadata, a
		/// BD-J object naming playlist "12", the index table and the movie object.
		/// </summary>
		private static MuxerProject NewProject()
		{
			MuxerProject project = new MuxerProject();

			Clpi clpi = new Clpi();
			clpi.file_index = 1;
			clpi.clip_info.application_type = 8;
			clpi.clip_info.Add_ATC_Delta(90000, 2);
			clpi.extensionData.ProgramInfo = new ProgramInfo();
			project.ClipInfos = new[] { clpi };

			MoviePlayListFileMPLS mpls = new MoviePlayListFileMPLS();
			mpls.file_index = 12;
			MoviePlayListFileMPLSPlayListPlayItem item = new MoviePlayListFileMPLSPlayListPlayItem();
			item.Clip_Information_file_name = "00001";
			// One PG stream of entry type 4, which refers to sub-path 1, sub-clip entry 2 and PID
			// 0x1200, the first PID of the presentation range.
			item.STN_table.Loop_PG_textST_stream = new[] { new MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream() };
			MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry entry = item.STN_table.Loop_PG_textST_stream[0].stream_entry;
			entry.type = MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry.StreamEntryType.set4;
			entry.ref_to_SubPath_id = 1;
			entry.ref_to_subClip_entry_id = 2;
			entry.ref_to_stream_PID_of_subClip = 0x1200;
			mpls.PlayList.Loop_PlayItem = new[] { item };
			MoviePlayListFileMPLSPlayListSubPath subPath = new MoviePlayListFileMPLSPlayListSubPath();
			subPath.Loop_SubPlayItem = new[] { new MoviePlayListFileMPLSPlayListSubPathSubPlayItem() };
			PipMetadata pip = new PipMetadata();
			// Each metadata list gets one entry so its block is not empty.
			pip.metadata_block_entries = new[] { new metadata_block_entrie() };
			StaticMetadata hdr = new StaticMetadata();
			hdr.entries = new[] { new StaticMetadataEntry() };
			mpls.ExtensionData.pip_metadata = pip;
			mpls.ExtensionData.STNTable = new[] { new STN_table_SS() };
			// PiP, static metadata, the 3D stream table and the sub-paths give this playlist the
			// four extension blocks checked below; the second playlist has only two.
			mpls.ExtensionData.subPathes = new[] { subPath };
			mpls.ExtensionData.staticMetadata = hdr;
			MoviePlayListFileMPLS pipAndHdr = new MoviePlayListFileMPLS();
			pipAndHdr.file_index = 13;
			pipAndHdr.ExtensionData.pip_metadata = pip;
			pipAndHdr.ExtensionData.staticMetadata = hdr;
			project.MoviePlayLists = new[] { mpls, pipAndHdr };

			Muxer.BDJO.BDJO bdjo = new Muxer.BDJO.BDJO();
			bdjo.file_index = 1;
			bdjo.TableOfAccessiblePlayLists.PlayList_file_names = new[] { "12" };
			project.Bdjos = new[] { bdjo };
			return project;
		}

		private static int Word(byte[] f, int pos, int size = 4)
		{
			// Big-endian: bytes 00 00 01 02 with size 4 give 258.
			int v = 0;
			for (int i = 0; i < size; i++)
				v = (v << 8) | f[pos + i];
			return v;
		}

		/// <summary>
		/// Each section at starts[i] opens with a 4-byte length that ends it where starts[i + 1]
		/// begins.
		/// </summary>
		private static void AssertSections(byte[] f, params int[] starts)
		{
			// With starts 40 and 100, the word at 40 must be 56: four length bytes plus 56 reach
			// 100.
			for (int i = 0; i + 1 < starts.Length; i++)
				Assert.Equal(starts[i + 1], starts[i] + 4 + Word(f, starts[i]));
		}

		/// <summary>
		/// Extension data at ext: its directory entries point at blocks that follow one another
		/// (each on a 4-byte boundary) up to the end of the extension data, and each block opens
		/// with its own length word (2 bytes for the 3D stream tables, 4 for the others), which
		/// agrees with the entry's length.
		/// </summary>
		private static void AssertExtensionData(byte[] f, int ext, int entries)
		{
			// Directory entries are 12 bytes from ext + 12: a type word, then an address and a
			// length, with addresses counted from ext.
			Assert.Equal(entries, f[ext + 11]);
			int next = Word(f, ext + 4);
			for (int i = 0; i < entries; i++)
			{
				int entry = ext + 12 + i * 12;
				int address = Word(f, entry + 4);
				int length = Word(f, entry + 8);
				int lengthWord = Word(f, entry) == 0x20001 ? 2 : 4;
				// Blocks start on 4-byte boundaries: a previous block ending at 13 puts the next
				// at 16.
				Assert.Equal((next + 3) & ~3, address);
				Assert.Equal(length, lengthWord + Word(f, ext + address, lengthWord));
				next = address + length;
			}
			// The length word at ext leaves itself out, so the last block must end at 4 plus that
			// length.
			Assert.Equal(4 + Word(f, ext), next);
		}

		private static void AssertContains(byte[] f, string text)
		{
			Assert.Contains(text, Encoding.ASCII.GetString(f));
		}

		private static void AssertContains(byte[] f, params byte[] bytes)
		{
			AssertContains(f, Encoding.ASCII.GetString(bytes));
		}

		[Fact]
		public void MuxWritesTheDiscFolderTwice()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.Project = NewProject();
				Assert.True(form.MuxInto(folder));
				// The first two paths share their index with file_index 1 and 12 of the project.
				string[] names = { "CLIPINF/00001.clpi", "PLAYLIST/00012.mpls", "JAR/00001.bdjo", "index.bdmv", "MovieObject.bdmv", "PLAYLIST/00013.mpls" };
				byte[][] first = names.Select(n => File.ReadAllBytes(Path.Combine(folder, "BDMV", n))).ToArray();
				foreach (string n in names)
					Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "BDMV", n)), File.ReadAllBytes(Path.Combine(folder, "Disc", "BDMV", n)));

				byte[] clpi = first[0];
				Assert.Equal("HDMV", Encoding.ASCII.GetString(clpi, 0, 4));
				// Sections start at 40 after the header and are reached through the offsets at
				// bytes 8, 12 and 16; the extension data at the offset in byte 24 runs to the end
				// of the file.
				AssertSections(clpi, 40, Word(clpi, 8), Word(clpi, 12), Word(clpi, 16));
				AssertSections(clpi, Word(clpi, 24), clpi.Length);
				AssertExtensionData(clpi, Word(clpi, 24), 2);
				AssertContains(clpi, "00002M2TS");

				byte[] mpls = first[1];
				Assert.Equal("MPLS", Encoding.ASCII.GetString(mpls, 0, 4));
				AssertSections(mpls, 40, Word(mpls, 8), Word(mpls, 12), Word(mpls, 16), mpls.Length);
				// The single play item's 2-byte length sits 10 bytes into the PlayList section and
				// leaves out itself, so the next section starts 12 bytes in plus that length.
				Assert.Equal(Word(mpls, 12), Word(mpls, 8) + 12 + Word(mpls, Word(mpls, 8) + 10, 2));
				Assert.Equal("00001M2TS", Encoding.ASCII.GetString(mpls, Word(mpls, 8) + 12, 9));
				AssertExtensionData(mpls, Word(mpls, 16), 4);
				// Length 9, type 4, sub-path 1, sub-clip entry 2, sub-clip PID 0x1200.
				AssertContains(mpls, 9, 4, 1, 2, 0x12, 0);
				AssertExtensionData(first[5], Word(first[5], 16), 2);

				byte[] bdjo = first[2];
				Assert.Equal("BDJO", Encoding.ASCII.GetString(bdjo, 0, 4));
				AssertSections(bdjo, Word(bdjo, 8), Word(bdjo, 12), Word(bdjo, 16), Word(bdjo, 20), Word(bdjo, 24));
				AssertContains(bdjo, "00012");

				byte[] index = first[3];
				Assert.Equal("INDX", Encoding.ASCII.GetString(index, 0, 4));
				AssertSections(index, 40, Word(index, 8), index.Length);

				byte[] movieObject = first[4];
				Assert.Equal("MOBJ", Encoding.ASCII.GetString(movieObject, 0, 4));
				AssertSections(movieObject, 40, movieObject.Length);

				// The trailing separator must not change where the files go: they overwrite the
				// first run's files with the same bytes.
				Assert.True(form.MuxInto(folder + Path.DirectorySeparatorChar));
				for (int i = 0; i < names.Length; i++)
				{
					Assert.Equal(first[i], File.ReadAllBytes(Path.Combine(folder, "BDMV", names[i])));
					Assert.Equal(first[i], File.ReadAllBytes(Path.Combine(folder, "Disc", "BDMV", names[i])));
				}
				// The last log row's second column holds the mux time.
				Assert.StartsWith("Mux time", form.MuxLog.Items[form.MuxLog.Items.Count - 1].SubItems[1].Text);
			}
		}

		[Fact]
		public void AnExceptionOutOfMuxIsLoggedAsAnErrorAndTheWindowGoesOn()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				// Without a movie object, MuxInto returns false and the last log row reads Error
				// with a red of 200.
				form.Project.MovieObject = null;
				Assert.False(form.MuxInto(folder));
				ListViewItem last = form.MuxLog.Items[form.MuxLog.Items.Count - 1];
				Assert.Equal("Error", last.Text);
				Assert.Equal(200, last.ForeColor.R);

				// The same form then muxes a fresh project.
				form.Project = new MuxerProject();
				Assert.True(form.MuxInto(folder));
			}
		}

		[Fact]
		public void AbortReachesAbortDelegate()
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				Assert.True(form.MuxInto(folder));
				bool abort;
				// After a mux the project's abort delegate reports false until Abort is called on
				// the form.
				form.Project.abortDelegate(out abort);
				Assert.False(abort);
				form.Abort();
				form.Project.abortDelegate(out abort);
				Assert.True(abort);
			}
		}
	}
}
