/*
 * Models the terminal settings section and writes it as a 10-byte body after a reserved size. The
 * body is the 5-character font file name, then a 4-bit configuration id, four 1-bit flags, a 2-bit
 * output mode, a 4-bit frame rate and 26 reserved bits. The setter for default_font_file_name
 * enforces the 5-character length that both Mux and BDJO.parseTrminalInfo rely on, and the
 * constructor supplies a name that meets it. The parser reads the fields in this same order and
 * width.
 */
using System;
using System.ComponentModel;

using Muxer.BitStream;
using Muxer.Utils;
using Muxer.ClipInfo;
using Muxer.ObjectEditorAttributes;

namespace Muxer.BDJO
{
    [TypeConverter(typeof(PropertySorter))]
    public class TerminalInfo : FilterablePropertyBase, IMuxer
    {
        /// <summary>
        /// The members take the implicit values 0 to 3, which are exactly the 2-bit codes Mux
        /// writes and the parser casts back.
        /// </summary>
        public enum OutputMode
        {
            [Description("0 (2D Output Mode is used for this BD-J Object)")]
            om2D,
            [Description("1 (Previous Output Mode is preserved)")]
            omPrev,
            [Description("2 (Stereoscopic Output Mode is preferred for this BD-J Object)")]
            omStereo,
            [Description("3 (Reserved for future use )")]
            omReserved
        };

        private string m_default_font_file_name;
        private byte m_initial_HAVi_configuration_id;
        private bool m_menu_call_mask;
        private bool m_Title_search_mask;
        private bool m_mouse_supported;
        private bool m_mouse_interest;
        private OutputMode m_initial_output_mode;
        private ClipInfo.StreamCodingInfo.FrameRate m_initial_frame_rate;

        #region GUI properties

        [PropertyOrder(10)]
        public string default_font_file_name
        {
            get { return m_default_font_file_name; }
            set 
            {
                // Any other length throws, so the 5 bytes Mux writes are always the whole name. A
                // null value throws NullReferenceException when Length is read.
                if (value.Length != 5) throw new ArgumentOutOfRangeException("value.Length", "Length must be 5 characters.");
                m_default_font_file_name = value; 
            }
        }

        [PropertyOrder(20)]
        public byte initial_HAVi_configuration_id
        {
            get { return m_initial_HAVi_configuration_id; }
            set { m_initial_HAVi_configuration_id = value; }
        }

        [PropertyOrder(30)]
        public bool menu_call_mask
        {
            get { return m_menu_call_mask; }
            set { m_menu_call_mask = value; }
        }

        [PropertyOrder(40)]
        public bool Title_search_mask
        {
            get { return m_Title_search_mask; }
            set { m_Title_search_mask = value; }
        }

        [PropertyOrder(50)]
        public bool mouse_supported
        {
            get { return m_mouse_supported; }
            set { m_mouse_supported = value; }
        }

        [PropertyOrder(60)]
        public bool mouse_interest
        {
            get { return m_mouse_interest; }
            set { m_mouse_interest = value; }
        }

        [PropertyOrder(70)]
        public OutputMode initial_output_mode
        {
            get { return m_initial_output_mode; }
            set { m_initial_output_mode = value; }
        }

        [PropertyOrder(80)]
        public ClipInfo.StreamCodingInfo.FrameRate initial_frame_rate
        {
            get { return m_initial_frame_rate; }
            set { m_initial_frame_rate = value; }
        }

        #endregion
        

        public TerminalInfo()
        {
            // Gives a new object a font name that satisfies the 5-character rule, so it can be
            // written without first being edited.
            m_default_font_file_name = "00001";
            m_initial_frame_rate = ClipInfo.StreamCodingInfo.FrameRate.fr23_97;
        }

        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("TerminalInfo", 4);
            bw.WriteASCIIString(default_font_file_name);

            // The field is 4 bits wide while the property is a full byte, so only values 0 to 15
            // fit.
            bw.SetBits(initial_HAVi_configuration_id, 4);

            bw.SetBits(menu_call_mask ? 1 : 0, 1);
            bw.SetBits(Title_search_mask ? 1 : 0, 1);

            bw.SetBits(mouse_supported ? 1 : 0, 1);
            bw.SetBits(mouse_interest ? 1 : 0, 1);

            bw.SetBits((int)initial_output_mode, 2);
            // The frame rate is written as its enum's numeric value in 4 bits, and the parser
            // casts the same 4 bits back to the enum.
            bw.SetBits((int)initial_frame_rate, 4);

            // The 26 reserved bits bring the 14 bits of fields after the name up to 40, so the
            // body stays byte-aligned at 10 bytes.
            bw.SetBits(0, 26); // reserved
            bw.WriteSize("TerminalInfo");
        }

    }
}
