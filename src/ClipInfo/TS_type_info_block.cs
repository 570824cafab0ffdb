/*
 * Writes the TS type info block: a 2-byte size slot, a 0x80 byte, the fixed Format_identifier as
 * ASCII and 25 zero bytes. WriteSize then fills the slot under the same name.
 */
using System.ComponentModel;

using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.ClipInfo
{
	using Muxer.Utils;

	[TypeConverter (typeof(PropertySorter))]
	public class TS_type_info_block : FilterablePropertyBase, IMuxer
	{
		private string _Format_identifier;

		public string Format_identifier {
			get {
				return this._Format_identifier;
			}
		}

		public void Mux (MyBitWriter bw)
		{
			bw.ReserveSize ("_TS_type_info_block_size", 2);
			bw.SetBits (0x80, 8);
			bw.WriteASCIIString (Format_identifier);
			bw.FillByByte (0, 9);
			bw.FillByByte (0, 16);

			bw.WriteSize ("_TS_type_info_block_size");
		}

		public TS_type_info_block ()
		{
			//Defaults
			this._Format_identifier = "HDMV";
		}
	}
}
