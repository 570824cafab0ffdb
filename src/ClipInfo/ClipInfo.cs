/*
 * Models the clip info block of a clip information file for a property editor and writes it
 * through Mux. Mux writes the fixed fields and the nested TS_type_info_block. It then adds the ATC
 * delta entries when is_ATC_delta is set and the font entries when application_type is 6, and
 * closes by filling the size slot it reserved first. Add_ATC_Delta keeps the entry array and the
 * flag in step, and MuxToFile runs Mux on a fresh writer.
 */
using System;
using System.ComponentModel;

using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.ClipInfo
{
	using Muxer.Utils;

	[TypeConverter (typeof(PropertySorter))]
	public class ClipInfo : FilterablePropertyBase, IMuxer
	{
		private byte _Clip_stream_type;
		private byte _application_type;
		private bool _is_ATC_delta;
		private uint _TS_recording_rate;
		private uint _number_of_source_packets;

		/// <summary>
		/// Has no setter, so its value comes only from the constructor's default and XmlSerializer
		/// leaves it out of saved XML.
		/// </summary>
		[PropertyOrder(10)]
		public byte Clip_stream_type {
			get {
				return this._Clip_stream_type;
			}
		}

		[PropertyOrder(20)]
		[TypeConverter (typeof(ApplicationTypeConverter))]
		public byte application_type {
			get {
				return this._application_type;
			}
			set {
				this._application_type = value;
			}
		}

		[PropertyOrder(30)]
		public bool is_ATC_delta {
			get {
				return this._is_ATC_delta;
			}
			set {
				this._is_ATC_delta = value;
			}
		}

		[PropertyOrder(40)]
		public uint TS_recording_rate {
			get {
				return this._TS_recording_rate;
			}
			set {
				this._TS_recording_rate = value;
			}
		}

		[PropertyOrder(50)]
		public uint number_of_source_packets {
			get {
				return this._number_of_source_packets;
			}
			set {
				this._number_of_source_packets = value;
			}
		}



		private TS_type_info_block _ts_type_info_block;

		[PropertyOrder(60)]
		public TS_type_info_block ts_type_info_block {
			get {
				return this._ts_type_info_block;
			}
			set {
				this._ts_type_info_block = value;
			}
		}

		private ATC_delta[] _atc_delta_entries;

		[DynamicPropertyFilter ("is_ATC_delta", "True")]
		[PropertyOrder(70)]
		[TypeConverter (typeof(ArrayTypeConverter))]
		public ATC_delta[] atc_delta_entries {
			get {
				return this._atc_delta_entries;
			}
			set {
				this._atc_delta_entries = value;
			}
		}

		private ClipInfoFont[] _font_files;

		[DynamicPropertyFilter ("application_type", "6")]
		[PropertyOrder(80)]
		[TypeConverter (typeof(ArrayTypeConverter))]
		public ClipInfoFont[] font_files {
			get {
				return this._font_files;
			}
			set {
				this._font_files = value;
			}
		}

		public void Mux (MyBitWriter bw)
		{
			// WriteSize at the end fills this slot under the same name, so the two names must
			// match and the reserve must come first.
			bw.ReserveSize ("ClipInfoSize", 4);
			bw.FillByByte (0, 2);
			bw.SetBits (Clip_stream_type, 8);
			bw.SetBits (application_type, 8);
			bw.SetBits (is_ATC_delta ? 1 : 0, 32);
			bw.SetBits (TS_recording_rate, 32);
			bw.SetBits (number_of_source_packets, 32);
			bw.FillByByte (0, 128);

			ts_type_info_block.Mux (bw);

			// The entry array must not be null when the flag is set; the constructor and
			// Add_ATC_Delta both leave it as an array. The count goes in 8 bits, so only up to 255
			// entries fit.
			if (is_ATC_delta) {
				bw.FillByByte (0, 1);
				bw.SetBits (atc_delta_entries.Length, 8);
				foreach (ATC_delta _ATC_delta_entry in atc_delta_entries) {
					_ATC_delta_entry.Mux (bw);	
				}
			}

			// Fonts are written only for application type 6, which the converter labels as fonts.
			// font_files must then be non-null and hold at most 255 entries for the 8-bit count.
			if (application_type == 6) {
				bw.FillByByte (0, 1);
				bw.SetBits (font_files.Length, 8);
				foreach (ClipInfoFont _font in font_files) {
					_font.Mux (bw);
				}
			}

			bw.WriteSize ("ClipInfoSize");
		}

		public void MuxToFile (string fileName)
		{
			MyBitWriter tbw = new MyBitWriter ();
			this.Mux (tbw);
			tbw.WriteToFile (fileName);
		}

		/// <summary>
		/// Entries are keyed by the following clip id as five digits, so 12 becomes "00012".
		/// Returns true when an existing entry was updated and false when one was appended. Either
		/// way is_ATC_delta is set, so Mux writes the entries.
		/// </summary>
		public bool Add_ATC_Delta (uint ATC_delta_value, uint following_ClipID)
		{
			if (this.atc_delta_entries == null) {
				this.atc_delta_entries = new ATC_delta[0];
			}
			this.is_ATC_delta = true;

			foreach (ATC_delta ATC_delta_entry in this.atc_delta_entries) {
				// An id above 99999 formats to six or more digits, so it never matches, and the
				// name setter below throws. By then is_ATC_delta is already set, but the stored
				// array is left unchanged.
				if (ATC_delta_entry.following_Clip_Information_file_name == following_ClipID.ToString ("00000")) {
					ATC_delta_entry.atc_delta = ATC_delta_value;
					return true;
				}
			}

			ATC_delta[] _atc_delta_entries = this.atc_delta_entries;
			// Array.Resize puts a larger copy into the local, so the property is reassigned
			// afterwards for the new entry to take effect.
			Array.Resize<ATC_delta> (ref _atc_delta_entries, _atc_delta_entries.Length + 1);
			_atc_delta_entries [_atc_delta_entries.Length - 1] = new ATC_delta ();
			_atc_delta_entries [_atc_delta_entries.Length - 1].atc_delta = ATC_delta_value;
			_atc_delta_entries [_atc_delta_entries.Length - 1].following_Clip_Information_file_name = following_ClipID.ToString ("00000");
			this.atc_delta_entries = _atc_delta_entries;

			return false;
		}

		public ClipInfo ()
		{
			//Defaults
			this._Clip_stream_type = 1;
			this._application_type = 1;
			this._TS_recording_rate = 6000000;
			this._number_of_source_packets = 1;

			this._ts_type_info_block = new TS_type_info_block ();

			this._atc_delta_entries = new ATC_delta[0];
			this._font_files = new ClipInfoFont[0];
		}

		/// <summary>
		/// Shows application_type as labelled choices in a property editor. The bytes 1 to 7 are
		/// the only standard values and the list is exclusive, so the editor offers no free entry.
		/// </summary>
		private class ApplicationTypeConverter : ByteConverter
		{
			public override object ConvertTo (ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
			{
				// destType is ignored and a label string always comes back. A byte outside 1 to 7,
				// including the 8 that Clpi checks, shows as <unknown>.
				switch ((byte)value) {
				case 1:
					return "1 (Main TS)";
				case 2:
					return "2 (Sub TS)";
				case 3:
					return "3 (Streaming TS)";
				case 4:
					return "4 (Interactive TS)";
				case 5:
					return "5 (TV-Anytime Root)";
				case 6:
					return "6 (OpenType Fonts)";
				case 7:
					return "7 (SSIF Stub)";
				default:
					return "<unknown>";
				}
			}

			public override object ConvertFrom (ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
			{
				// Only the exact labels map back; any other string yields 0, and a non-string
				// value makes the cast throw.
				string stringValue = (string)value;
				switch (stringValue) {
				case "1 (Main TS)":
					return (byte)1;
				case "2 (Sub TS)":
					return (byte)2;
				case "3 (Streaming TS)":
					return (byte)3;
				case "4 (Interactive TS)":
					return (byte)4;
				case "5 (TV-Anytime Root)":
					return (byte)5;
				case "6 (OpenType Fonts)":
					return (byte)6;
				case "7 (SSIF Stub)":
					return (byte)7;
				}
				return (byte)0;
			}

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
				return new StandardValuesCollection (new byte[] { 1, 2, 3, 4, 5, 6, 7 });
			}
		}




	}
}
