/*
 * Writes the list of play-list names after a reserved size field: an 11-bit count, two flags and
 * 19 reserved bits, then each name followed by one zero byte. The parser reads each name back as
 * exactly 5 characters, so names need that length to read back as written.
 */
using Muxer.BitStream;
using Muxer.Utils;

namespace Muxer.BDJO
{
    public class TableOfAccessiblePlayLists
    {
        private bool m_access_to_all_flag;
        private bool m_autostart_first_PlayList_flag;
        private string[] m_PlayList_file_names;

        public bool access_to_all_flag { get { return m_access_to_all_flag; } set { m_access_to_all_flag = value; } }
        public bool autostart_first_PlayList_flag { get { return m_autostart_first_PlayList_flag; } set { m_autostart_first_PlayList_flag = value; } }
        public string [] PlayList_file_names { get { return m_PlayList_file_names; } set { m_PlayList_file_names = value; } }

        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("TableOfAccessiblePlayLists", 4);

            // The count field is 11 bits wide, so it holds at most 2047.
            bw.SetBits(m_PlayList_file_names.Length, 11);
            bw.SetBits(m_access_to_all_flag ? 1 : 0, 1);
            bw.SetBits(m_autostart_first_PlayList_flag ? 1 : 0, 1);
            bw.SetBits(0, 19); // reserved

            foreach (string PlayList_file_name in m_PlayList_file_names)
            {
                bw.WriteASCIIString(PlayList_file_name);
                bw.SetBits(0, 8); // reserved
            }


            bw.WriteSize("TableOfAccessiblePlayLists");
        }
    }
}
