/*
 * Holds one five-character font file name and writes it to a bit writer as the name followed by a
 * reserved filler. The setter fixes the name's length, so every entry written has the same width.
 */
namespace Muxer.ClipInfo {
	using System;
	using System.ComponentModel;
	using System.Drawing.Design;
	using Muxer.ObjectEditorAttributes;
	using Muxer.Utils;

	[TypeConverter(typeof(PropertySorter))]
	public class ClipInfoFont : FilterablePropertyBase, IMuxer {
		private string _font_file_name;

		[PropertyOrder(10)]
		public string font_file_name {
			get => _font_file_name;
			set {
				// This is checked on every assignment, and the constructor starts from a valid
				// value, so Mux never sees a name of another length.
				if (value.Length != 5) {
					throw new ArgumentOutOfRangeException(nameof(value), "Length must be 5");
				}
				_font_file_name = value;
			}
		}

		public void Mux(MyBitWriter bw) {
			// // // font_file_name
			bw.WriteASCIIString(font_file_name);
			bw.FillByByte(0, 1); // // // reserved_for_future_use
		}

		public ClipInfoFont() {
			_font_file_name = "00000"; // // // 5-bytes string.
		}
	}
}
