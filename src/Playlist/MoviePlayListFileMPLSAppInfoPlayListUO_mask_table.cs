/*
 * Holds one on/off flag for each of 28 user operations and serializes them as a fixed 64-bit mask
 * through MyBitWriter. Mux writes every flag as a single bit in a fixed sequence, with zero bits
 * filling the reserved slots, so a flag's position depends only on where its SetBits call sits in
 * Mux. The PropertyOrder values follow that same layout: each equals ten times the flag's
 * zero-based bit index plus one, and numbers are skipped where a reserved bit sits. Properties
 * only store values, so any combination of flags is accepted, and the written size is always 64
 * bits.
 */
namespace Muxer.Playlist
{
    using Muxer.Utils;

    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSAppInfoPlayListUO_mask_table : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        /// <summary>
        /// One backing field per public property. All are plain bools that start false, so a
        /// freshly built table writes 64 zero bits until a caller sets a flag. Nothing checks or
        /// links the flags, so setting one never changes another.
        /// </summary>
        private bool chapter_search_maskField;
        private bool time_search_maskField;
        private bool skip_to_next_point_maskField;
        private bool skip_back_to_previous_point_maskField;
        private bool stop_maskField;
        private bool pause_on_maskField;
        private bool still_off_maskField;
        private bool forward_play_maskField;
        private bool backward_play_maskField;
        private bool resume_maskField;
        private bool move_up_selected_button_maskField;
        private bool move_down_selected_button_maskField;
        private bool move_left_selected_button_maskField;
        private bool move_right_selected_button_maskField;
        private bool select_button_maskField;
        private bool activate_button_maskField;
        private bool select_button_and_activate_maskField;
        private bool primary_audio_stream_number_change_maskField;
        private bool angle_number_change_maskField;
        private bool popup_on_maskField;
        private bool popup_off_maskField;
        private bool pG_textST_enable_disable_maskField;
        private bool pG_textST_stream_number_change_maskField;
        private bool secondary_video_enable_disable_maskField;
        private bool secondary_video_stream_number_change_maskField;
        private bool secondary_audio_enable_disable_maskField;
        private bool secondary_audio_stream_number_change_maskField;
        private bool piP_PG_textST_stream_number_change_maskField;

        /// <summary>
        /// Order 30 matches bit index 2 in Mux: the two leading reserved bits take indexes 0 and 1,
        /// and (2 + 1) × 10 = 30.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
        public bool chapter_search_mask
        {
            get
            {
                return this.chapter_search_maskField;
            }
            set
            {
                this.chapter_search_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 3, so the order is (3 + 1) × 10 = 40. Changing an order value moves the row in
        /// the editor only; the written position comes from Mux alone.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
        public bool time_search_mask
        {
            get
            {
                return this.time_search_maskField;
            }
            set
            {
                this.time_search_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 4.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(50)]
        public bool skip_to_next_point_mask
        {
            get
            {
                return this.skip_to_next_point_maskField;
            }
            set
            {
                this.skip_to_next_point_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 5. The next order, 70, is skipped because index 6 is a reserved bit.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(60)]
        public bool skip_back_to_previous_point_mask
        {
            get
            {
                return this.skip_back_to_previous_point_maskField;
            }
            set
            {
                this.skip_back_to_previous_point_maskField = value;
            }
        }

        /// <summary>
        /// Order 80 is bit index 7 and comes right after the reserved bit at index 6 (the order 70
        /// gap).
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(80)]
        public bool stop_mask
        {
            get
            {
                return this.stop_maskField;
            }
            set
            {
                this.stop_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 8. Order 100 is skipped for the reserved bit at index 9.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(90)]
        public bool pause_on_mask
        {
            get
            {
                return this.pause_on_maskField;
            }
            set
            {
                this.pause_on_maskField = value;
            }
        }

        /// <summary>
        /// Bit index 10, written after the reserved bit at index 9, so the order jumps from 90 to
        /// 110.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(110)]
        public bool still_off_mask
        {
            get
            {
                return this.still_off_maskField;
            }
            set
            {
                this.still_off_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 11.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(120)]
        public bool forward_play_mask
        {
            get
            {
                return this.forward_play_maskField;
            }
            set
            {
                this.forward_play_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 12.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(130)]
        public bool backward_play_mask
        {
            get
            {
                return this.backward_play_maskField;
            }
            set
            {
                this.backward_play_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 13.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(140)]
        public bool resume_mask
        {
            get
            {
                return this.resume_maskField;
            }
            set
            {
                this.resume_maskField = value;
            }
        }

        /// <summary>
        /// The four move_*_selected_button flags fill bit indexes 14 to 17 in the order up, down,
        /// left, right. Their orders run from 150 to 180 to match.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(150)]
        public bool move_up_selected_button_mask
        {
            get
            {
                return this.move_up_selected_button_maskField;
            }
            set
            {
                this.move_up_selected_button_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(160)]
        public bool move_down_selected_button_mask
        {
            get
            {
                return this.move_down_selected_button_maskField;
            }
            set
            {
                this.move_down_selected_button_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(170)]
        public bool move_left_selected_button_mask
        {
            get
            {
                return this.move_left_selected_button_maskField;
            }
            set
            {
                this.move_left_selected_button_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(180)]
        public bool move_right_selected_button_mask
        {
            get
            {
                return this.move_right_selected_button_maskField;
            }
            set
            {
                this.move_right_selected_button_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 18.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(190)]
        public bool select_button_mask
        {
            get
            {
                return this.select_button_maskField;
            }
            set
            {
                this.select_button_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 19.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(200)]
        public bool activate_button_mask
        {
            get
            {
                return this.activate_button_maskField;
            }
            set
            {
                this.activate_button_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 20. This is its own bit, separate from the select and activate bits; setting
        /// it does not set those two, nor the other way round.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(210)]
        public bool select_button_and_activate_mask
        {
            get
            {
                return this.select_button_and_activate_maskField;
            }
            set
            {
                this.select_button_and_activate_maskField = value;
            }
        }

        /// <summary>
        /// Bit index 21. Order 230 is skipped for the reserved bit at index 22.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(220)]
        public bool primary_audio_stream_number_change_mask
        {
            get
            {
                return this.primary_audio_stream_number_change_maskField;
            }
            set
            {
                this.primary_audio_stream_number_change_maskField = value;
            }
        }

        /// <summary>
        /// Bit index 23, written after the reserved bit at index 22.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(240)]
        public bool angle_number_change_mask
        {
            get
            {
                return this.angle_number_change_maskField;
            }
            set
            {
                this.angle_number_change_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit indexes 24 and 25 hold popup_on and popup_off as two separate flags, so both can be
        /// set at once.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(250)]
        public bool popup_on_mask
        {
            get
            {
                return this.popup_on_maskField;
            }
            set
            {
                this.popup_on_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(260)]
        public bool popup_off_mask
        {
            get
            {
                return this.popup_off_maskField;
            }
            set
            {
                this.popup_off_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 26. The property is spelled with an upper-case PG, but its field uses a
        /// lower-case pG; keep the getter and setter on the same field if either name changes.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(270)]
        public bool PG_textST_enable_disable_mask
        {
            get
            {
                return this.pG_textST_enable_disable_maskField;
            }
            set
            {
                this.pG_textST_enable_disable_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 27.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(280)]
        public bool PG_textST_stream_number_change_mask
        {
            get
            {
                return this.pG_textST_stream_number_change_maskField;
            }
            set
            {
                this.pG_textST_stream_number_change_maskField = value;
            }
        }
        
        /// <summary>
        /// The four secondary video and secondary audio flags fill bit indexes 28 to 31, with
        /// orders 290 to 320.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(290)]
        public bool secondary_video_enable_disable_mask
        {
            get
            {
                return this.secondary_video_enable_disable_maskField;
            }
            set
            {
                this.secondary_video_enable_disable_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(300)]
        public bool secondary_video_stream_number_change_mask
        {
            get
            {
                return this.secondary_video_stream_number_change_maskField;
            }
            set
            {
                this.secondary_video_stream_number_change_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(310)]
        public bool secondary_audio_enable_disable_mask
        {
            get
            {
                return this.secondary_audio_enable_disable_maskField;
            }
            set
            {
                this.secondary_audio_enable_disable_maskField = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(320)]
        public bool secondary_audio_stream_number_change_mask
        {
            get
            {
                return this.secondary_audio_stream_number_change_maskField;
            }
            set
            {
                this.secondary_audio_stream_number_change_maskField = value;
            }
        }
        
        /// <summary>
        /// Bit index 33 and the last flag. Order 330 is skipped for the reserved bit at index 32,
        /// and bits 34 to 63 are trailing reserved zeros.
        /// </summary>
        [Muxer.ObjectEditorAttributes.PropertyOrder(340)]
        public bool PiP_PG_textST_stream_number_change_mask
        {
            get
            {
                return this.piP_PG_textST_stream_number_change_maskField;
            }
            set
            {
                this.piP_PG_textST_stream_number_change_maskField = value;
            }
        }

        /// <summary>
        /// Writes the whole mask in one pass. The statement order sets each flag's bit position, so
        /// inserting, removing or reordering a call shifts every later flag. The widths add up to 2
        /// + 4 + 1 + 2 + 1 + 12 + 1 + 10 + 1 + 30 = 64 bits.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            // The two leading zero bits push chapter_search_mask to bit index 2.
            bw.SetBits(0, 2); // Reserved
            // Each bool is turned into exactly 1 or 0 and written in a width of 1, so no flag can
            // spill into its neighbour's bit.
            bw.SetBits(chapter_search_mask ? 1 : 0, 1);
            bw.SetBits(time_search_mask ? 1 : 0, 1);
            bw.SetBits(skip_to_next_point_mask ? 1 : 0, 1);
            bw.SetBits(skip_back_to_previous_point_mask ? 1 : 0, 1);
            // Index 6. Without this bit, stop_mask and everything after it would move up by one
            // position.
            bw.SetBits(0, 1); // Reserved
            bw.SetBits(stop_mask ? 1 : 0, 1);
            bw.SetBits(pause_on_mask ? 1 : 0, 1);
            // Index 9, between pause_on_mask and still_off_mask.
            bw.SetBits(0, 1); // Reserved
            bw.SetBits(still_off_mask ? 1 : 0, 1);
            bw.SetBits(forward_play_mask ? 1 : 0, 1);
            bw.SetBits(backward_play_mask ? 1 : 0, 1);
            bw.SetBits(resume_mask ? 1 : 0, 1);
            bw.SetBits(move_up_selected_button_mask ? 1 : 0, 1);
            bw.SetBits(move_down_selected_button_mask ? 1 : 0, 1);
            bw.SetBits(move_left_selected_button_mask ? 1 : 0, 1);
            bw.SetBits(move_right_selected_button_mask ? 1 : 0, 1);
            bw.SetBits(select_button_mask ? 1 : 0, 1);
            bw.SetBits(activate_button_mask ? 1 : 0, 1);
            bw.SetBits(select_button_and_activate_mask ? 1 : 0, 1);
            bw.SetBits(primary_audio_stream_number_change_mask ? 1 : 0, 1);
            // Index 22, between primary_audio_stream_number_change_mask and
            // angle_number_change_mask.
            bw.SetBits(0, 1); // Reserved
            bw.SetBits(angle_number_change_mask ? 1 : 0, 1);
            bw.SetBits(popup_on_mask ? 1 : 0, 1);
            bw.SetBits(popup_off_mask ? 1 : 0, 1);
            bw.SetBits(PG_textST_enable_disable_mask ? 1 : 0, 1);
            bw.SetBits(PG_textST_stream_number_change_mask ? 1 : 0, 1);
            bw.SetBits(secondary_video_enable_disable_mask ? 1 : 0, 1);
            bw.SetBits(secondary_video_stream_number_change_mask ? 1 : 0, 1);
            bw.SetBits(secondary_audio_enable_disable_mask ? 1 : 0, 1);
            bw.SetBits(secondary_audio_stream_number_change_mask ? 1 : 0, 1);
            // Index 32, just before the final flag.
            bw.SetBits(0, 1); // Reserved
            bw.SetBits(PiP_PG_textST_stream_number_change_mask ? 1 : 0, 1);
            // Thirty zero bits after bit index 33 bring the mask up to exactly 64 bits, so the
            // caller's next field starts right after a full 8 bytes.
            bw.SetBits(0, 30); // Reserved
        }
    }
}
