/*
 * Serializes clip timing sequences. SequenceInfo wraps a length placeholder keyed "SequenceInfo"
 * around a count and each ATC_sequence. Each ATC_sequence writes its start, count and offset
 * before its STC_sequence entries. STC_sequence writes four fixed fields and also converts a time
 * span into a finer clock unit through GetSTC_delta. Empty arrays from the constructors let a
 * fresh tree mux as zero entries.
 */
namespace Muxer.ClipInfo {
	using System.ComponentModel;
	using Muxer.ObjectEditorAttributes;
	using Muxer.Utils;

	[TypeConverter(typeof(PropertySorter))]
	public class SequenceInfo : FilterablePropertyBase, IMuxer {
		private ATC_sequence[] _ATC_sequences;
		[TypeConverter(typeof(ArrayTypeConverter))]
		[PropertyOrder(10)]
		public ATC_sequence[] ATC_sequences {
			get => _ATC_sequences;
			set => _ATC_sequences = value;
		}

		public void Mux(MyBitWriter bw) {
			bw.ReserveSize("SequenceInfo", 4); // // // length
			bw.FillByByte(0,1); // // // reserved_for_word_align
			bw.SetBits(ATC_sequences.Length, 8); // // // num_of_ATC_sequences

			foreach (var x in ATC_sequences) {
				x.Mux(bw);
			}

			bw.WriteSize("SequenceInfo");
		}

		public SequenceInfo() {
			_ATC_sequences = new ATC_sequence[0];
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class ATC_sequence : FilterablePropertyBase, IMuxer {
		private uint _SPN_ATC_start;
		private byte _offset_STC_id;
		private STC_sequence[] _STC_sequences;

		[PropertyOrder(10)]
		public uint SPN_ATC_start { get => _SPN_ATC_start; set => _SPN_ATC_start = value; }

		[PropertyOrder(20)]
		public byte offset_STC_id { get => _offset_STC_id; set => _offset_STC_id = value; }

		[TypeConverter(typeof(ArrayTypeConverter))]
		[PropertyOrder(30)]
		public STC_sequence[] STC_sequences {
			get => _STC_sequences;
			set => _STC_sequences = value;
		}

		public void Mux(MyBitWriter bw) {
			bw.SetBits(SPN_ATC_start, 32);
			// The count goes out before offset_STC_id, the reverse of their property order, so
			// reordering these calls changes the binary layout.
			bw.SetBits(STC_sequences.Length, 8); // // // num_of_STC_sequences
			bw.SetBits(offset_STC_id, 8);

			foreach (var x in STC_sequences) {
				x.Mux(bw);
			}
		}

		public ATC_sequence() {
			_STC_sequences = new STC_sequence[0];
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class STC_sequence : FilterablePropertyBase, IMuxer {
		private ushort _PCR_PID;
		private uint _SPN_STC_start;
		private uint _presentation_start_time;
		private uint _presentation_end_time;

		[PropertyOrder(10)]
		public ushort PCR_PID { get => _PCR_PID; set => _PCR_PID = value; }

		[PropertyOrder(20)]
		public uint SPN_STC_start { get => _SPN_STC_start; set => _SPN_STC_start = value; }

		[PropertyOrder(30)]
		public uint presentation_start_time { get => _presentation_start_time; set => _presentation_start_time = value; }

		[PropertyOrder(40)]
		public uint presentation_end_time { get => _presentation_end_time; set => _presentation_end_time = value; }

		/// <summary>
		/// This is always 112 bits: 16 for PCR_PID, then three 32-bit values.
		/// </summary>
		public void Mux(MyBitWriter bw) {
			bw.SetBits(PCR_PID, 16);
			bw.SetBits(SPN_STC_start, 32);
			bw.SetBits(presentation_start_time, 32);
			bw.SetBits(presentation_end_time, 32);
		}

		public long GetSTC_delta(long start_time) {
			try {
				// presentation_end_time is widened to long before the subtraction, so a start_time
				// past the end gives a negative delta instead of wrapping. For example, end 45000
				// and start 0 give 45000 * 600 = 27000000.
				return ((presentation_end_time - start_time) * 2 /* Per 45kHz */ * 300 /* 27MHz */);
			} catch { return 0; }
		}

		public STC_sequence() {
			_PCR_PID = 0x1001;
		}
	}
}
