/*
 * Serializes a program table into a bit writer as a tree. ProgramInfo opens a named length
 * placeholder, writes its sequence count, and hands the writer to each program_sequence. Each
 * program_sequence writes its own header and then each streams_in_ps entry with its coding info.
 * WriteSize closes the placeholder under the same "ProgramInfo" key, so the reserve and write
 * calls must pair up with matching names. Every constructor starts with empty arrays, so an
 * untouched object muxes as zero entries.
 */
namespace Muxer.ClipInfo {
	using System.ComponentModel;
	using Muxer.ObjectEditorAttributes;
	using Muxer.Utils;

	[TypeConverter(typeof(PropertySorter))]
	public class ProgramInfo : FilterablePropertyBase, IMuxer {
		private program_sequence[] _program_sequences;
		[TypeConverter(typeof(ArrayTypeConverter))]
		[PropertyOrder(10)]
		public program_sequence[] program_sequences {
			get => _program_sequences;
			set => _program_sequences = value;
		}

		public void Mux(MyBitWriter bw) {
			bw.ReserveSize("ProgramInfo", 4); // // // length
			bw.FillByByte(0,1); // // // reserved_for_word_align
			// The count field is 8 bits wide, so it can describe at most 255 sequences.
			bw.SetBits(program_sequences.Length, 8);

			foreach (program_sequence seq in program_sequences) {
				seq.Mux(bw);
			}
			bw.WriteSize("ProgramInfo");
		}

		/// <summary>
		/// This has the same layout as the other overload, but when skipWriteSize is true the
		/// reserved length is not filled here and stays pending under the "ProgramInfo" key.
		/// </summary>
		public void Mux(MyBitWriter bw, bool skipWriteSize) {
			bw.ReserveSize("ProgramInfo", 4); // // // length
			bw.FillByByte(0, 1); // // // reserved_for_word_align
			bw.SetBits(program_sequences.Length, 8);

			foreach (program_sequence seq in program_sequences) {
				seq.Mux(bw);
			}
			if (!skipWriteSize) {
				bw.WriteSize("ProgramInfo");
			}
		}

		public ProgramInfo() {
			_program_sequences = new program_sequence[0];
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class program_sequence : FilterablePropertyBase, IMuxer {
		private uint _SPN_program_sequence_start; // // // Clip relative
		private ushort _program_map_PID;
		private streams_in_ps[] _streams;

		[PropertyOrder(10)]
		public uint SPN_program_sequence_start {
			get => _SPN_program_sequence_start;
			set => _SPN_program_sequence_start = value;
		}

		[PropertyOrder(20)]
		public ushort program_map_PID { get => _program_map_PID; set => _program_map_PID = value; }

		[TypeConverter(typeof(ArrayTypeConverter))]
		[PropertyOrder(30)]
		public streams_in_ps[] streams {
			get => _streams;
			set => _streams = value;
		}

		/// <summary>
		/// Writes 64 header bits (32 start, 16 PID, 8 count, 8 filler), then each stream in array
		/// order.
		/// </summary>
		public void Mux(MyBitWriter bw) {
			bw.SetBits(SPN_program_sequence_start, 32);
			bw.SetBits(program_map_PID, 16);
			bw.SetBits(streams.Length, 8); // num_of_streams_in_ps
			bw.FillByByte(0, 1); // reserved_for_word_align

			foreach (var x in streams) {
				x.Mux(bw);
			}
		}

		public program_sequence() {
			_program_map_PID = 0x100;
			_streams = new streams_in_ps[0];
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class streams_in_ps : FilterablePropertyBase, IMuxer {
		private ushort _stream_PID;
		private StreamCodingInfo _stream_coding_info;

		[PropertyOrder(10)]
		public ushort stream_PID { get => _stream_PID; set => _stream_PID = value; }

		[PropertyOrder(20)]
		public StreamCodingInfo stream_coding_info { get => _stream_coding_info; set => _stream_coding_info = value; }

		public void Mux(MyBitWriter bw) {
			bw.SetBits(stream_PID, 16);
			stream_coding_info.Mux(bw);
		}

		public streams_in_ps() {
			_stream_coding_info = new StreamCodingInfo();
		}
	}
}
