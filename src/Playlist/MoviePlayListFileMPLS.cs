/*
 * Holds the fields of four kinds of playlist stream-table entries and writes them bit by bit into
 * a MyBitWriter through each class's Mux method. The IG and PG entry classes write a fixed header
 * of packed flags and offset references. When their is_ flags equal 1, they then write the nested
 * stream entries by calling each entry's own Mux. The two secondary stream classes call the base
 * class Mux first and then append counted byte lists of stream id references, padded by FillByByte
 * calls. Each Mux appends at the writer's current position, so the order of calls sets the order
 * in the output.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.Playlist
{
	/// <summary>
	/// Stores the IG to be muxed with the video/audio/PG streams
	/// </summary>
	[TypeConverter(typeof(PropertySorter))]
	public class IG_stream_entry_SS : MoviePlayListFileMPLSPlayListPlayItemSTN_tableIG_stream
	{
		#region M_ private fields
		/// <summary>
		/// Backing fields for the IG entry. The bytes are written at widths of 8, 1 or 7 bits by
		/// Mux, and the two stream entries are only read when m_is_SS_IG is 1, so they may stay
		/// null otherwise.
		/// </summary>
		private byte m_IG_offset_sequence_id_ref;
		private byte m_IG_Plane_offset_direction_during_BB_video_flag;
		private byte m_IG_Plane_offset_value_during_BB_video;
		private byte m_is_SS_IG;
		private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry m_stream_entry_for_Left_eye_IG;
		private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry m_stream_entry_for_Right_eye_IG;
		private byte m_SS_IG_offset_sequence_id_ref;
		#endregion
		#region public IG_stream_entry_SS properties
		/// <summary>
		/// The PropertyOrder numbers 10 to 70 on these properties follow the same order in which
		/// Mux writes the corresponding values.
		/// </summary>
		[PropertyOrder(10)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte IG_offset_sequence_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_IG_offset_sequence_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_IG_offset_sequence_id_ref = value; }
		}
		[PropertyOrder(20)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte IG_Plane_offset_direction_during_BB_video_flag
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_IG_Plane_offset_direction_during_BB_video_flag; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_IG_Plane_offset_direction_during_BB_video_flag = value; }
		}
		[PropertyOrder(30)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte IG_Plane_offset_value_during_BB_video
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_IG_Plane_offset_value_during_BB_video; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_IG_Plane_offset_value_during_BB_video = value; }
		}
		[PropertyOrder(40)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte is_SS_IG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_is_SS_IG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_is_SS_IG = value; }
		}
		[PropertyOrder(50)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry_for_Left_eye_IG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_stream_entry_for_Left_eye_IG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_stream_entry_for_Left_eye_IG = value; }
		}
		[PropertyOrder(60)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry_for_Right_eye_IG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_stream_entry_for_Right_eye_IG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_stream_entry_for_Right_eye_IG = value; }
		}
		[PropertyOrder(70)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte SS_IG_offset_sequence_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_SS_IG_offset_sequence_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_SS_IG_offset_sequence_id_ref = value; }
		}

		#endregion

		#region IG_stream_entry_SS methods
		/// <summary>
		/// Writes a 32-bit header, then the optional part gated by is_SS_IG.
		/// Fixed_offset_during_PopUp_flag replaces both offset sequence references with zero only
		/// when it equals exactly 1; any other value, including 2, writes the stored references.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void Mux(MyBitWriter bw, byte Fixed_offset_during_PopUp_flag)
		{
			// With the pop-up flag at 1 these 8 bits are zero whatever IG_offset_sequence_id_ref
			// holds; for example, a stored 5 is written as 0.
			if (Fixed_offset_during_PopUp_flag == 1)
				bw.SetBits(0, 8);
			else
				bw.SetBits((long)IG_offset_sequence_id_ref, 8);
			// The direction flag and the 7-bit value share one byte, so only 0 or 1 fits the flag
			// and only 0 to 127 fits the value.
			bw.SetBits((long)IG_Plane_offset_direction_during_BB_video_flag, 1);
			bw.SetBits((long)IG_Plane_offset_value_during_BB_video, 7);
			// Fifteen zero bits (8 then 7) sit between the offset byte and is_SS_IG, so the header
			// totals 8 + 1 + 7 + 8 + 7 + 1 = 32 bits.
			bw.SetBits(0, 8);
			bw.SetBits(0, 7);
			bw.SetBits((long)is_SS_IG, 1);

			// Only the exact value 1 triggers this block. Both entry properties must then be
			// non-null, or the Mux calls throw NullReferenceException. The left entry is always
			// written before the right.
			if (is_SS_IG == 1)
			{
				// Stream_entry for Left-eye IG
				stream_entry_for_Left_eye_IG.Mux(bw);  

				// Stream_entry for Right-eye IG
				stream_entry_for_Right_eye_IG.Mux(bw);  

				// Same pop-up rule as the first byte: a flag of 1 writes zero instead of
				// SS_IG_offset_sequence_id_ref.
				if (Fixed_offset_during_PopUp_flag == 1)
				{
					bw.SetBits((long)0, 8); // reserved
				}
				else
				{
					bw.SetBits((long)SS_IG_offset_sequence_id_ref, 8);
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// Stores the PG to be muxed with the video/audio/IG streams
	/// </summary>
	[TypeConverter(typeof(PropertySorter))]
	public class PG_stream_entry_SS : MoviePlayListFileMPLSPlayListPlayItemSTN_tablePG_textST_stream
	{
		#region M_ private fields
		/// <summary>
		/// The three is_ flags is_SS_PG, is_top_AS_PG and is_bottom_AS_PG each gate their own block
		/// in Mux. Stream entries whose flag is not 1 are never read and can stay null.
		/// </summary>
		private byte m_PG_offset_sequence_id_ref;
		private byte m_dialog_region_offset_valid_flag;
		private byte m_is_SS_PG;
		private byte m_is_top_AS_PG;
		private byte m_is_bottom_AS_PG;
		private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry m_stream_entry_for_Left_eye_PG;
		private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry m_stream_entry_for_Right_eye_PG;
		private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry m_stream_entry_for_Top_PG;
		private MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry m_stream_entry_for_Bottom_PG;
		private byte m_SS_PG_offset_sequence_id_ref;
		private byte m_top_AS_PG_offset_sequence_id_ref;
		private byte m_bottom_AS_PG_offset_sequence_id_ref;
		#endregion
		#region public PG_stream_entry_SS properties
		/// <summary>
		/// PropertyOrder values run from 10 to 100. The values 73 and 76 place the top and bottom
		/// entries between the right-eye entry and SS_PG_offset_sequence_id_ref, although Mux
		/// writes that reference before the top entry.
		/// </summary>
		[PropertyOrder(10)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte PG_offset_sequence_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_PG_offset_sequence_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_PG_offset_sequence_id_ref = value; }
		}
		[PropertyOrder(20)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte dialog_region_offset_valid_flag
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_dialog_region_offset_valid_flag; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_dialog_region_offset_valid_flag = value; }
		}
		[PropertyOrder(30)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte is_SS_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_is_SS_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_is_SS_PG = value; }
		}
		[PropertyOrder(40)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte is_top_AS_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_is_top_AS_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_is_top_AS_PG = value; }
		}
		[PropertyOrder(50)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte is_bottom_AS_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_is_bottom_AS_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_is_bottom_AS_PG = value; }
		}
		[PropertyOrder(60)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry_for_Left_eye_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_stream_entry_for_Left_eye_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_stream_entry_for_Left_eye_PG = value; }
		}
		[PropertyOrder(70)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry_for_Right_eye_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_stream_entry_for_Right_eye_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_stream_entry_for_Right_eye_PG = value; }
		}
		[PropertyOrder(73)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry_for_Top_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_stream_entry_for_Top_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_stream_entry_for_Top_PG = value; }
		}
		[PropertyOrder(76)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableStream_entry stream_entry_for_Bottom_PG
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_stream_entry_for_Bottom_PG; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_stream_entry_for_Bottom_PG = value; }
		}
		[PropertyOrder(80)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte SS_PG_offset_sequence_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_SS_PG_offset_sequence_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_SS_PG_offset_sequence_id_ref = value; }
		}
		[PropertyOrder(90)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte top_AS_PG_offset_sequence_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_top_AS_PG_offset_sequence_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_top_AS_PG_offset_sequence_id_ref = value; }
		}
		[PropertyOrder(100)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte bottom_AS_PG_offset_sequence_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_bottom_AS_PG_offset_sequence_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_bottom_AS_PG_offset_sequence_id_ref = value; }
		}
		#endregion

		#region PG_stream_entry_SS methods
		/// <summary>
		/// Writes a 16-bit header (8 + 4 + 1 + 1 + 1 + 1), then up to three optional blocks in
		/// fixed order: SS, top, bottom. There is no pop-up parameter here, so
		/// PG_offset_sequence_id_ref is always written as stored. With all three flags at 1, the
		/// output is the header, then the left and right entries plus 16 bits, the top entry plus
		/// 16 bits, and the bottom entry plus 16 bits.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void Mux(MyBitWriter bw)
		{
			bw.SetBits(PG_offset_sequence_id_ref, 8);
			// Four reserved zero bits precede the four one-bit flags, so the flags complete the
			// second byte of the header.
			bw.SetBits(0, 4); // reserved
			bw.SetBits(dialog_region_offset_valid_flag, 1);
			bw.SetBits(is_SS_PG, 1);
			bw.SetBits(is_top_AS_PG, 1);
			bw.SetBits(is_bottom_AS_PG, 1);

			// The three blocks are tested independently, so any combination of flags is written.
			// Each present block ends with a zero byte followed by its 8-bit offset reference.
			if (is_SS_PG == 1)
			{
				// Stream_entry for Left-eye PG
				stream_entry_for_Left_eye_PG.Mux(bw);  

				// Stream_entry for Right-eye PG
				stream_entry_for_Right_eye_PG.Mux(bw);

				// In the PG layout a reserved byte precedes the reference, whereas the IG layout
				// writes SS_IG_offset_sequence_id_ref directly after the right-eye entry.
				bw.SetBits(0, 8); // reserved
				bw.SetBits(SS_PG_offset_sequence_id_ref, 8);
			}

			// Only stream_entry_for_Top_PG has to be non-null when is_top_AS_PG is 1. The left,
			// right and bottom entries are not touched by this block.
			if (is_top_AS_PG == 1)
			{
				// Stream_entry for Top PG
				stream_entry_for_Top_PG.Mux(bw); 
				bw.SetBits(0, 8); // reserved
				bw.SetBits(top_AS_PG_offset_sequence_id_ref, 8);
			}

			// Same shape as the top block. With only this flag at 1, the output is the 16-bit
			// header, the bottom entry, a zero byte and bottom_AS_PG_offset_sequence_id_ref.
			if (is_bottom_AS_PG == 1)
			{
				// Stream_entry for Bottom PG
				stream_entry_for_Bottom_PG.Mux(bw);
				bw.SetBits(0, 8); // reserved			
				bw.SetBits(bottom_AS_PG_offset_sequence_id_ref, 8);
			}
		}
		#endregion
	}

	/// <summary>
	/// Adds a counted list of primary audio stream references after whatever the base class Mux
	/// writes.
	/// </summary>
	[TypeConverter(typeof(PropertySorter))]
	[SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId="Stream", Justification = "Name from spec we must follow the naming convention.")]
	public class MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream :
		MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop
	{
		#region M_ private fields
		/// <summary>
		/// Holds a value after construction, since the constructor assigns an empty array.
		/// Assigning null through the property makes Mux throw when it reads Length.
		/// </summary>
		private byte[] m_primary_audio_stream_id_ref;
		#endregion

		#region MoviePlayListSecondary_audio_stream properties
		[PropertyOrder(30)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte[] primary_audio_stream_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_primary_audio_stream_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_primary_audio_stream_id_ref = value; }
		}
		#endregion

		#region MoviePlayListSecondary_audio_stream methods
		/// <summary>
		/// Layout is: base fields, an 8-bit count, a FillByByte(0, 1) call, one byte per id, and
		/// another FillByByte(0, 1) call when the count is odd. For example, ids {3, 7, 9} give
		/// count 3, fill, 3, 7, 9, fill; ids {3, 7} give count 2, fill, 3, 7.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Mux(MyBitWriter bw)
		{
			// The base fields must precede the reference list in the output, so base.Mux runs
			// before anything this class adds.
			base.Mux(bw);
			// The count takes 8 bits, so only lists of up to 255 entries are representable.
			bw.SetBits((long)primary_audio_stream_id_ref.Length, 8);
			bw.FillByByte(0, 1);
			foreach (byte pasi in primary_audio_stream_id_ref)
				bw.SetBits((long)pasi, 8);
			// Zero is even, so an empty list gets no trailing fill.
			if (primary_audio_stream_id_ref.Length % 2 == 1)
			{
				bw.FillByByte(0, 1);
			}
		}
		#endregion

		#region MoviePlayListSecondary_audio_stream constructors
		/// <summary>
		/// Starting with an empty array lets Mux run on a fresh object, writing a zero count and
		/// one fill.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_audio_stream()
		{
			primary_audio_stream_id_ref = new byte[0];
		}
		#endregion
	}

	/// <summary>
	/// Writes base fields followed by two counted lists, secondary audio references and then PiP PG
	/// references. Each list uses the same count, fill, ids and odd-length fill layout as the
	/// secondary audio class.
	/// </summary>
	[TypeConverter(typeof(PropertySorter))]
	[SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId="Stream", Justification = "Name from spec we must follow the naming convention.")]
	public class MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream :
		MoviePlayListFileMPLSPlayListPlayItemSTN_tableLoop,
		IMuxer
	{
		#region M_ private fields
		/// <summary>
		/// Both arrays start empty from the constructor and must not be set to null, since Mux
		/// reads their Length.
		/// </summary>
		private byte[] m_secondary_audio_stream_id_ref;
		private byte[] m_PiP_PG_stream_id_ref;
		#endregion

		#region MoviePlayListSecondary_video_stream properties
		[PropertyOrder(30)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte[] secondary_audio_stream_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_secondary_audio_stream_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_secondary_audio_stream_id_ref = value; }
		}

		[PropertyOrder(40)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		[Editor(typeof(System.ComponentModel.Design.ArrayEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public byte[] PiP_PG_stream_id_ref
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_PiP_PG_stream_id_ref; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { m_PiP_PG_stream_id_ref = value; }
		}
		#endregion

		#region MoviePlayListSecondary_video_stream methods
		/// <summary>
		/// For example, secondary audio {1} and PiP PG {} give: base fields, count 1, fill, 1,
		/// fill, then count 0, fill.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Mux(MyBitWriter bw)
		{
			// The base fields come first, as in the secondary audio class.
			base.Mux(bw);
			bw.SetBits((long)secondary_audio_stream_id_ref.Length, 8);
			bw.FillByByte(0, 1);
			foreach (byte ssi in secondary_audio_stream_id_ref)
				bw.SetBits((long)ssi, 8);
			if (secondary_audio_stream_id_ref.Length % 2 == 1)
			{
				bw.FillByByte(0, 1);
			}

			// The second list starts right after the first list's padding. Its parity check is
			// separate, so each list is padded on its own and an odd first list does not affect
			// the second.
			bw.SetBits((long)PiP_PG_stream_id_ref.Length, 8);
			bw.FillByByte(0, 1);
			foreach (byte psi in PiP_PG_stream_id_ref)
				bw.SetBits((long)psi, 8);
			if (PiP_PG_stream_id_ref.Length % 2 == 1)
			{
				bw.FillByByte(0, 1);
			}
		}
		#endregion

		#region MoviePlayListSecondary_video_stream constructors
		/// <summary>
		/// Empty arrays mean a fresh object writes two zero counts after the base fields, each
		/// followed by one fill and no trailing padding.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public MoviePlayListFileMPLSPlayListPlayItemSTN_tableSecondary_video_stream()
		{
			secondary_audio_stream_id_ref = new byte[0];
			PiP_PG_stream_id_ref = new byte[0];
		}
		#endregion
	}
}
