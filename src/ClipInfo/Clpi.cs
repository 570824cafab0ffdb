/*
 * Top level of a clip information file. It holds the header fields and the ClipInfo, SequenceInfo,
 * ProgramInfo, CPI and ExtensionData blocks, loads and saves the whole tree as XML, and writes the
 * binary form through Mux. Mux writes a header with five reserved address slots, then the blocks
 * in order, filling the slots by name as it goes. RecalcRealSPNInFines fills SPN_real on the first
 * EP map entry's fine entries from their coarse entries.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.ComponentModel;

using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.ClipInfo
{
	using Muxer.Utils;

	[TypeConverter (typeof(PropertySorter))]
	public class Clpi : FilterablePropertyBase, IMuxer
	{
		private string _type_indicator;
		private uint _file_index;
		private string _version_number;

		[PropertyOrder(0)]
		public uint file_index {
			get {
				return this._file_index;
			}
			set {
				this._file_index = value;
			}
		}

		/// <summary>
		/// Get-only, so XmlSerializer skips it and a loaded object keeps the constructor's value.
		/// </summary>
		[PropertyOrder(10)]
		public string type_indicator {
			get {
				return this._type_indicator;
			}
		}

		[PropertyOrder(20)]
		[TypeConverter (typeof(VersionNumberTypeConverter))]
		public string version_number {
			get {
				return this._version_number;
			}
			set {
				this._version_number = value;
			}
		}

		private ClipInfo _clip_info;
		[PropertyOrder(30)]
		public ClipInfo clip_info {
			get {
				return this._clip_info;
			}
			set {
				this._clip_info = value;
			}
		}

		private SequenceInfo _sequence_info;
		[PropertyOrder(40)]
		public SequenceInfo sequence_info {
			get {
				return this._sequence_info;
			}
			set {
				this._sequence_info = value;
			}
		}

		private ProgramInfo _program_info;
		[PropertyOrder(50)]
		public ProgramInfo program_info {
			get {
				return this._program_info;
			}
			set {
				this._program_info = value;
			}
		}

		private CPI _cpi;
		[PropertyOrder(60)]
		public CPI cpi {
			get {
				return this._cpi;
			}
			set {
				this._cpi = value;
			}
		}

		private ExtensionData _extensionData;
        
		[PropertyOrder(70)]
		public ExtensionData extensionData {
			get {
				return this._extensionData;
			}
			set {
				this._extensionData = value;
			}
		}

		private static XmlSerializer xmlSerializer = new XmlSerializer (typeof(Clpi));

		public static Clpi LoadFromXML (string fileName)
		{
			XmlTextReader reader = new XmlTextReader (fileName);
			// With DTD processing prohibited, a file that contains a DTD makes the reader throw an
			// XmlException instead of being read.
			reader.DtdProcessing = DtdProcessing.Prohibit;
			Clpi tClpi;
			tClpi = (Clpi)xmlSerializer.Deserialize (reader);
			reader.Close ();
			return tClpi;
		}

		public void SaveToXML (string fileName)
		{
			XmlWriterSettings xmlSettings = new XmlWriterSettings ();
			xmlSettings.Indent = true;
			xmlSettings.IndentChars = " ";
			xmlSettings.Encoding = System.Text.Encoding.Unicode;
			XmlWriter writer = XmlWriter.Create (fileName, xmlSettings);
			xmlSerializer.Serialize (writer, this);
			writer.Close ();
		}

		public void Mux (MyBitWriter bw)
		{
			bw.WriteASCIIString (type_indicator);
			bw.WriteASCIIString (version_number);
			// WriteAddress fills these five 4-byte slots later under the same names, so each name
			// must be reserved here before it is written.
			bw.ReserveAddress ("ClipInfoStartAddress", 4);
			bw.ReserveAddress ("SequenceInfoStartAddress", 4);
			bw.ReserveAddress ("ProgramInfoStartAddress", 4);
			bw.ReserveAddress ("CPIStartAddress", 4);
			bw.ReserveAddress ("ExtensionDataStartAddress", 4);
			bw.FillByByte (0, 12);

			clip_info.Mux (bw);

			bw.WriteAddress ("ClipInfoStartAddress");
			sequence_info.Mux (bw);

			bw.WriteAddress ("SequenceInfoStartAddress");
			program_info.Mux (bw);

			bw.WriteAddress ("ProgramInfoStartAddress");
			// Application types 5, 6 and 8 get four zero bytes in place of the CPI block.
			if ((clip_info.application_type == 5) || (clip_info.application_type == 6) || (clip_info.application_type == 8)) {
				bw.FillByByte (0, 4);
			} else {
				cpi.Mux (bw);
			}

			bw.WriteAddress ("CPIStartAddress");
			bw.FillByByte (0, 4);
			// Type 8 hands its CPI to the extension data before the Present check. The extension
			// start slot is written only when Present returns true; otherwise it stays as
			// reserved.
			if (extensionData != null) {
				if (clip_info.application_type == 8) {
					extensionData.cpi = cpi;
				}
				
				if (extensionData.Present ()) {
					bw.WriteAddress ("ExtensionDataStartAddress");
					extensionData.Mux (bw);
				}
			}
		}

		public void MuxToFile (string fileName)
		{
			MyBitWriter tbw = new MyBitWriter ();
			this.Mux (tbw);
			tbw.WriteToFile (fileName);
		}

		
		public Clpi ()
		{
			//Defaults
			this._type_indicator = "HDMV";
			this._version_number = "0200";
			this._clip_info = new ClipInfo ();
			this._sequence_info = new SequenceInfo ();
			this._program_info = new ProgramInfo ();
			this._cpi = new CPI ();
			this._extensionData = new ExtensionData ();
		}

		private class VersionNumberTypeConverter : StringConverter
		{
			public override bool GetStandardValuesSupported (ITypeDescriptorContext context)
			{
				return true;
			}

			public override bool GetStandardValuesExclusive (ITypeDescriptorContext context)
			{
				return true;
			}

			public override TypeConverter.StandardValuesCollection GetStandardValues (ITypeDescriptorContext context)
			{
				return new StandardValuesCollection (new System.Collections.Specialized.StringCollection () { "0100", "0200" });
			}
		}

		public long[] SSPacks = new long[0];
		public long[] SSPacksStart = new long[0];
		public ulong[] SSPackPTS = new ulong[0];
		public ulong[] SSPackArr = new ulong[0];
		public ulong[] SSPackArrPrev = new ulong[0];
		public ulong[] SSPackArrStart = new ulong[0];
		public double[] timeDif = new double[0];
		public long[] SSIndexMux = new long[0];

		public long GetStartTime ()
		{
			// Returns -1 unless the first ATC sequence has at least one STC sequence. In that case
			// it returns the first presentation_start_time doubled, so 45000 gives 90000.
			long _out = -1;
			if (sequence_info != null) {
				if (sequence_info.ATC_sequences != null) {
					if (sequence_info.ATC_sequences.Length > 0) {
						if (sequence_info.ATC_sequences [0].STC_sequences != null) {
							if (sequence_info.ATC_sequences [0].STC_sequences.Length > 0) {
								return sequence_info.ATC_sequences [0].STC_sequences [0].presentation_start_time * 2;
							}
						}
					}
				}
			}
			return _out;
		}

		/// <summary>
		/// Returns false, changing nothing, when any link down to the first EP map entry's coarse
		/// and fine arrays is null or either array is empty.
		/// </summary>
		public bool RecalcRealSPNInFines ()
		{
			if (cpi == null) {
				return false;
			}
			if (cpi.ep_map == null) {
				return false;
			}
			if (cpi.ep_map.ep_map_entries == null) {
				return false;
			}
			if (cpi.ep_map.ep_map_entries.Length == 0) {
				return false;
			}
			if (cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs == null) {
				return false;
			}
			if (cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_coarses == null) {
				return false;
			}
			if (cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_fine == null) {
				return false; //если другая структура
			}
			if (cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_coarses.Length == 0 ||
				cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_fine.Length == 0) {
				return false; //если другая структура
			}

			int numCoarses = cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_coarses.Length;
			int num2D_Fines = cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_fine.Length;
			int idx_coarse = 0;
			long hiPart=0;
			for (int idx_fine = 0; idx_fine < num2D_Fines; idx_fine++) {
				// Moves to the next coarse entry once its ref_to_EP_fine_id equals the current
				// fine index. Only one step is taken per fine entry, so the coarse refs must rise
				// with the fine index.
				if (idx_coarse < numCoarses - 1 && cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_coarses [idx_coarse + 1].ref_to_EP_fine_id == idx_fine) {
					idx_coarse++;
				}


				// hiPart is taken only when the current coarse entry points at this fine entry and
				// is reused for the fine entries after it. If the first coarse ref is not 0, the
				// leading fine entries get a high part of 0.
				if (cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_coarses [idx_coarse].ref_to_EP_fine_id == idx_fine) {
					// The mask is 15 one bits above 17 zero bits, so only bit 17 and up of the
					// coarse SPN are kept. A coarse value of 0x53000 gives 0x40000, and a fine
					// value of 0x1234 then yields SPN_real 0x41234.
					hiPart = cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_coarses [idx_coarse].SPN_EP_coarse & Convert.ToInt32 ("11111111111111100000000000000000", 2);
				}
				cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_fine [idx_fine].SPN_real = hiPart | cpi.ep_map.ep_map_entries [0].ep_map_for_one_stream_PIDs.ep_fine [idx_fine].SPN_EP_fine;
			}
			return true;
		}

	}
}
