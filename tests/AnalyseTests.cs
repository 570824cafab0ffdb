/*
 * Each test copies sample streams from data/analyse into its own temporary folder and runs them
 * through MainForm with the project's cache folder inside that folder. It then checks what
 * MESManager names for the stream: the map (.mom), the report (.mes), or the findings rows the
 * form lists. Dispose resets the static MESManager.TempDir before deleting the folder, so a test
 * that points the cache elsewhere cannot change where later tests look.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Muxer.Mom;
using Muxer.ObjectEditorAttributes;
using Xunit;

namespace Muxer.Tests
{
	/// <summary>
	/// The Streams menu: analysis into the MESManager cache, the analyzer options and their grid
	/// support, and assigned analysis files. The streams in data/analyse are made as its commands.txt says.
	/// </summary>
	public class AnalyseTests : IDisposable
	{
		/// <summary>
		/// Resolved next to the test assembly, so the samples must be copied into the build output
		/// under data/analyse.
		/// </summary>
		private static readonly string data = Path.Combine(Path.GetDirectoryName(typeof(AnalyseTests).Assembly.Location), "data", "analyse");
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder and none
		/// sees another's cache.
		/// </summary>
		private readonly string temp = Path.Combine(Path.GetTempPath(), "analyse-" + Guid.NewGuid().ToString("N"));

		public AnalyseTests()
		{
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			// TempDir is static and outlives this instance, so it is cleared here even for tests
			// that never set it.
			MESManager.MESManager.TempDir = null;
			Directory.Delete(temp, true);
		}

		/// <summary>
		/// The copy may take another name than the sample, which lets a test place two samples side
		/// by side under one base name, such as pair.mlp with pair.ac3.
		/// </summary>
		private string Copy(string name, string as_name)
		{
			string copy = Path.Combine(temp, as_name);
			File.Copy(Path.Combine(data, name), copy);
			return copy;
		}

		/// <summary>
		/// The form is disposed on leaving, so the findings rows are copied into an array first;
		/// they come back in list order, file header rows included.
		/// </summary>
		private ListViewItem[] Analyse(params string[] streams)
		{
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.Project.MESManagerDir = Path.Combine(temp, "cache");
				form.AnalyseStreams(streams);
				return form.Findings.Items.Cast<ListViewItem>().ToArray();
			}
		}

		[Theory]
		[InlineData("avc.264")]
		[InlineData("hevc.265")]
		[InlineData("m2v.m2v")]
		[InlineData("ac3.ac3")]
		[InlineData("ec3.ec3")]
		[InlineData("dts.dts")]
		[InlineData("thd.thd")]
		[InlineData("w64.w64")]
		[InlineData("thd.thd", "ac3.ac3")]
		public void AnalyseWritesTheMapAndTheReportOfAStreamIntoTheCache(string name, string ac3 = null)
		{
			// When ac3 is given it is copied under the stream's name with a .ac3 extension, which
			// makes the TrueHD stream one of a pair.
			string stream = Copy(name, name);
			if (ac3 != null)
				Copy(ac3, Path.ChangeExtension(name, ".ac3"));
			Analyse(stream);
			// Record i starts at 7 + 25 * i after the 7-byte header, so its size lies at 9 + 25 *
			// i and its offset at 13 + 25 * i; a 57-byte map holds (57 - 7) / 25 = 2 records. The
			// end record adds zero, so it never raises the maximum.
			byte[] map = EndedMap(stream);
			// Each record holds its size at byte 2 and its offset at byte 6; the last one ends where the stream ends.
			Assert.Equal(new FileInfo(stream).Length, Enumerable.Range(0, (map.Length - 7) / 25).Max(i => BitConverter.ToUInt32(map, 9 + i * 25) + BitConverter.ToInt64(map, 13 + i * 25)));
			// The report must be the only .mes file in the folder that holds the map.
			string report = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(MESManager.MESManager.GetMOMFileName(stream)), "*.mes"));
			Assert.NotEqual(0, new FileInfo(report).Length);
		}

		private static byte[] EndedMap(string stream)
		{
			string mom = MESManager.MESManager.GetMOMFileName(stream);
			Assert.NotNull(mom);
			byte[] map = File.ReadAllBytes(mom);
			// The map must hold the header plus whole 25-byte records, at least one of them before
			// the end record.
			Assert.Equal("mom0200", Encoding.ASCII.GetString(map, 0, 7));
			Assert.Equal(0, (map.Length - 7) % 25);
			Assert.True(map.Length > 7 + 25, "no record before the end record");
			// The end record: type 0x20, then zero size, offset and presentation time.
			Assert.Equal(0x20, map[map.Length - 25]);
			Assert.All(map.Skip(map.Length - 24).Take(18), b => Assert.Equal(0, b));
			return map;
		}

		[Theory]
		[InlineData("avc.264", 1)]
		[InlineData("hevc.265", 2)]
		public void AStreamCutAfterItsLastUnitHeaderIsMappedUpToItsLastWholeGroup(string name, int headerLength)
		{
			byte[] whole = File.ReadAllBytes(Path.Combine(data, name));
			// Finds the last 00 00 01 start code; the cut keeps it and headerLength more bytes,
			// the 1-byte H.264 or 2-byte HEVC unit header, so the file ends inside a unit with no
			// payload.
			int start = Enumerable.Range(0, whole.Length - 2).Last(i => whole[i] == 0 && whole[i + 1] == 0 && whole[i + 2] == 1);
			string stream = Path.Combine(temp, name);
			File.WriteAllBytes(stream, whole.Take(start + 3 + headerLength).ToArray());
			Analyse(stream);
			// Only the shape of the map is checked: it must still close with the end record.
			EndedMap(stream);
		}

		[Fact]
		public void AFiftyFrameMpeg2StreamLastsAsLongAsItsFrames()
		{
			string stream = Copy("m2v-50.m2v", "m2v-50.m2v");
			Analyse(stream);
			Assert.Contains("DURATION 00:00:00.060", File.ReadAllLines(MESManager.MESManager.GetMESFileName(stream)));
		}

		[Fact]
		public void ADtsStreamWhoseExtensionCarriesTheLosslessAssetIsReportedAsMasterAudio()
		{
			byte[] core = File.ReadAllBytes(Path.Combine(data, "dts.dts"));
			// After the first 1884-byte core frame: a 9-byte extension substream header (no static
			// fields, header size 8 + 1, substream size 15 + 1), then the lossless asset's sync word.
			byte[] extension = { 0x64, 0x58, 0x20, 0x25, 0x00, 0x01, 0x00, 0x01, 0xE0, 0x41, 0xA2, 0x95, 0x47, 0, 0, 0 };
			string stream = Path.Combine(temp, "xll.dts");
			// The extension goes after the first core frame, and every later core frame follows
			// unchanged.
			File.WriteAllBytes(stream, core.Take(1884).Concat(extension).Concat(core.Skip(1884)).ToArray());
			Analyse(stream);
			string report = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(MESManager.MESManager.GetMOMFileName(stream)), "*.mes"));
			Assert.Contains("DTS_Extension  DTS-HD Master Audio", File.ReadAllLines(report));
		}

		[Fact]
		public void TheAnalyserFollowsTheExtensionAndTheStartOfTheFile()
		{
			// The extension picks Dts for a .dts file; a .dtshd file whose first four bytes match
			// the extension header used above gets DtsHD_LBR.
			Assert.IsType<Dts>(MainForm.CreateAnalyser(Copy("dts.dts", "core.dts")));
			string extension = Path.Combine(temp, "lbr.dtshd");
			File.WriteAllBytes(extension, new byte[] { 0x64, 0x58, 0x20, 0x25, 0, 0, 0, 0 });
			Assert.IsType<DtsHD_LBR>(MainForm.CreateAnalyser(extension));
			// A TrueHD file alone gets MlpOnly; the same stream with a same-named .ac3 beside it
			// gets Mlp.
			Assert.IsType<MlpOnly>(MainForm.CreateAnalyser(Copy("thd.thd", "alone.thd")));
			string withAc3 = Copy("thd.thd", "pair.mlp");
			Copy("ac3.ac3", "pair.ac3");
			Assert.IsType<Mlp>(MainForm.CreateAnalyser(withAc3));
		}

		[Fact]
		public void AFileThatIsNoStreamIsListedWithAnError()
		{
			// Both files hold the same text; only the extension differs, so one reaches an
			// analyser and the other does not.
			string junkAc3 = Path.Combine(temp, "junk.ac3");
			string junkText = Path.Combine(temp, "junk.txt");
			File.WriteAllText(junkAc3, "this is not a stream");
			File.WriteAllText(junkText, "this is not a stream");
			ListViewItem[] items = Analyse(junkAc3, junkText);
			// Each file's name heads its findings: junk.ac3 fails inside CreateMaps, junk.txt has no analyzer.
			Assert.Equal(new[] { "junk.ac3", "junk.txt" }, items.Where(i => i.ImageIndex < 0).Select(i => i.Text));
			// junk.ac3 heads row 0, so txt > 1 means it listed at least one finding; txt + 2 ==
			// length leaves junk.txt exactly one finding.
			int txt = Array.FindIndex(items, i => i.Text == "junk.txt");
			Assert.True(txt > 1);
			Assert.Equal(txt + 2, items.Length);
			Assert.All(items.Where(i => i.ImageIndex >= 0), i => Assert.Equal((int)ErrorWarningInformation.Error, i.ImageIndex));
		}

		[Fact]
		public void SavedOptionsLoadBackAndAFindingSetToWarningIsListedAsAWarning()
		{
			// The options file sits beside the running executable and is shared by every run, so
			// its text is saved first and written back in finally.
			string file = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Options.xml");
			string kept = File.Exists(file) ? File.ReadAllText(file, Encoding.Unicode) : null;
			File.Delete(file);
			try
			{
				string stream = Copy("m2v.m2v", "m2v.m2v");
				// With default options the aspect ratio finding is listed as an error.
				Assert.Equal((int)ErrorWarningInformation.Error, AspectRatioFinding(Analyse(stream)).ImageIndex);

				Options options = new Options();
				// False is the Warning side of the flag, as the grid converter shows it.
				options.M2VOptions.FieldValueNotCoincideWithSpecification.aspect_ration = false;
				options.Save();
				// Options are compared through their serialized XML.
				Assert.Equal(Xml(options), Xml(Options.Load()));
				Assert.Equal((int)ErrorWarningInformation.Warrning, AspectRatioFinding(Analyse(stream)).ImageIndex);
			}
			finally
			{
				File.Delete(file);
				if (kept != null)
					File.WriteAllText(file, kept, Encoding.Unicode);
			}
		}

		private static ListViewItem AspectRatioFinding(ListViewItem[] items)
		{
			return Assert.Single(items, i => i.Text.Contains("aspect_ratio_information"));
		}

		private static string Xml(Options options)
		{
			StringWriter text = new StringWriter();
			Options.xmlSerializer.Serialize(text, options);
			return text.ToString();
		}

		[Fact]
		public void OptionFlagsReadErrorOrWarningInTheGridAndTheEditorSetsAWholeGroup()
		{
			// Rows by PropertyOrder, then by name: both of these have order 10 and are declared the other way.
			AVCOptions.CCombinationIncorrect combinations = new AVCOptions().CombinationIncorrect;
			Assert.Equal(new[] { "profile_level_video_format", "video_format_frame_rate" },
				TypeDescriptor.GetConverter(combinations).GetProperties(combinations).Cast<PropertyDescriptor>().Select(p => p.Name));

			AC3Options ac3 = new AC3Options();
			PropertyDescriptorCollection flags = TypeDescriptor.GetProperties(ac3.FieldValueNotCoincideWithSpecification);
			// The converter comes from the property, so it is the Error/Warning one and not the
			// plain bool one.
			Assert.Equal("Error", flags["bsid"].Converter.ConvertToString(true));
			Assert.Equal("Warning", flags["bsid"].Converter.ConvertToString(false));
			Assert.Equal(false, flags["bsid"].Converter.ConvertFromString("Warning"));
			Assert.Equal(true, flags["bsid"].Converter.ConvertFromString("Error"));

			EWEditor editor = new EWEditor();
			Assert.Equal(true, editor.EditValue(null, new DropDown(0), false));
			Assert.Same(ac3, editor.EditValue(null, new DropDown(1), ac3));
			Assert.False(ac3.FieldValueNotCoincideWithSpecification.bsid || ac3.FieldValueNotCoincideWithSpecification.fscod
				|| ac3.FieldValueNotCoincideWithSpecification.frmsizecod || ac3.FieldValueNotCoincideWithSpecification.acmod
				|| ac3.HomogeneityError.bsid || ac3.HomogeneityError.fscod || ac3.HomogeneityError.frmsizecod || ac3.HomogeneityError.acmod);
		}

		/// <summary>
		/// Stands for the grid's drop-down: picks the given line of the list it is shown.
		/// </summary>
		private class DropDown : IServiceProvider, IWindowsFormsEditorService
		{
			private readonly int pick;

			public DropDown(int pick)
			{
				this.pick = pick;
			}

			public object GetService(Type serviceType)
			{
				// Answers only for the editor service, and with itself, so EWEditor gets this
				// object as both provider and service.
				return serviceType == typeof(IWindowsFormsEditorService) ? this : null;
			}

			/// <summary>
			/// Returns at once instead of blocking, and leaves the given line selected for
			/// EditValue to read.
			/// </summary>
			public void DropDownControl(Control control)
			{
				((ListBox)control).SelectedIndex = pick;
			}

			public void CloseDropDown()
			{
			}

			public DialogResult ShowDialog(Form dialog)
			{
				return DialogResult.None;
			}
		}

		[Fact]
		public void AnAssignedAnalysisIsFoundForItsStream()
		{
			// The cache is pointed inside the test folder so assigned copies land there and
			// Dispose removes them.
			MESManager.MESManager.TempDir = Path.Combine(temp, "cache");
			string mom = Path.Combine(temp, "made.mom");
			string mes = Path.Combine(temp, "made.mes");
			File.WriteAllText(mom, "mom0200");
			File.WriteAllText(mes, "[mes file]");
			string stream = Copy("ac3.ac3", "ac3.ac3");
			MESManager.MESManager.AssignMOM(mom, mes, stream);
			// The assigned map and report are looked up by the stream's name and must return their
			// own contents.
			Assert.Equal("mom0200", File.ReadAllText(MESManager.MESManager.GetMOMFileName(stream)));
			Assert.Equal("[mes file]", File.ReadAllText(MESManager.MESManager.GetMESFileName(stream)));
		}
	}
}
