/*
 * Converts a BDJO structure between three forms: an object model edited through properties, an XML
 * document handled by XmlSerializer, and a binary layout that Mux writes and Parse reads. Mux
 * writes a fixed header that holds six section addresses. It then has each child section write
 * itself and fills each address just before that section begins. Parse loads the whole file, reads
 * the six addresses and seeks to each non-zero one, filling the child objects that the constructor
 * created. The binary writers and the parse methods must agree bit for bit on every field width
 * and every padding rule, or files will not round-trip.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Runtime.Serialization.Formatters;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using Muxer.BitStream;
using Muxer.Utils;
using Muxer.ObjectEditorAttributes;

namespace Muxer.BDJO
{
    /// <summary>
    /// Holds one child object per binary section plus the file-access path string. The section
    /// objects are written and read at the offsets stored in the header.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class BDJO : FilterablePropertyBase, IMuxer
    {
        /// <summary>
        /// Chooses the 4-character version string written after "BDJO". Parse sets it from that
        /// string and leaves it unchanged for any other string.
        /// </summary>
        public enum BDJOVERSION 
        {
            [Description("0200 (Blu-ray 2D or 3D)")]
            BDJO0200,
            [Description("0300 (Blu-ray UHD/4K)")]
            BDJO0300,
        };

        BDJOVERSION _BDJOVersion;
        /// <summary>
        /// Kept in the model and its XML form; neither Mux nor Parse reads or writes it.
        /// </summary>
        private uint _file_index;

        #region properties

        [PropertyOrder(1)]
        public BDJOVERSION BDJOVersion
        {
            get { return _BDJOVersion; }
            set { _BDJOVersion = value; }
        }

        [PropertyOrder(5)]
        public uint file_index
        {
            get { return _file_index; }
            set { _file_index = value; }
        }

        private TerminalInfo m_TerminalInfo;

        [PropertyOrder(10)]
        public TerminalInfo TerminalInfo
        {
            get { return m_TerminalInfo; }
            set { m_TerminalInfo = value; }
        }

        private AppCacheInfo m_AppCacheInfo;

        [PropertyOrder(20)]
        public AppCacheInfo AppCacheInfo
        {
            get { return m_AppCacheInfo; }
            set { m_AppCacheInfo = value; }
        }

        private TableOfAccessiblePlayLists m_TableOfAccessiblePlayLists;

        [PropertyOrder(30)]
        public TableOfAccessiblePlayLists TableOfAccessiblePlayLists
        {
            get { return m_TableOfAccessiblePlayLists; }
            set { m_TableOfAccessiblePlayLists = value; }
        }

        private ApplicationManagementTable m_ApplicationManagementTable;

        [PropertyOrder(40)]
        public ApplicationManagementTable ApplicationManagementTable
        {
            get { return m_ApplicationManagementTable; }
            set { m_ApplicationManagementTable = value; }
        }

        private KeyInterestTable m_KeyInterestTable;

        [PropertyOrder(50)]
        public KeyInterestTable KeyInterestTable
        {
            get { return m_KeyInterestTable; }
            set { m_KeyInterestTable = value; }
        }

        /// <summary>
        /// Stored in the binary form as a 16-bit character count followed by one byte per
        /// character.
        /// </summary>
        private string m_FileAccessInfo_directory_paths;

        [PropertyOrder(60)]
        public string FileAccessInfo_directory_paths
        {
            get { return m_FileAccessInfo_directory_paths; }
            set { m_FileAccessInfo_directory_paths = value; }
        }




        #endregion

        /// <summary>
        /// Creates every section object, so Mux and Parse can use them directly; Parse fills these
        /// same instances in place rather than replacing them.
        /// </summary>
        public BDJO()
        {
            m_TerminalInfo = new TerminalInfo();
            m_AppCacheInfo = new AppCacheInfo();
            m_TableOfAccessiblePlayLists = new TableOfAccessiblePlayLists();
            m_ApplicationManagementTable = new ApplicationManagementTable();
            m_KeyInterestTable = new KeyInterestTable();
            m_FileAccessInfo_directory_paths = "";
        }

        #region import/export + serializers
        /// <summary>
        /// One serializer for the type, built once when the class loads and shared by all load and
        /// save calls.
        /// </summary>
        static XmlSerializer xmlSerializer = new XmlSerializer(typeof(BDJO));

        public static BDJO LoadFromXML(string fileName)
        {
            XmlTextReader reader = new XmlTextReader(fileName);
            // Stops the reader from resolving external resources such as DTDs or entities
            // referenced by the file.
            reader.XmlResolver = null;

            BDJO newbdjo = (BDJO)xmlSerializer.Deserialize(reader);

            reader.Close();

            return newbdjo;
        }
        public void SaveToXML(string fileName)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.IndentChars = " "; // one space
            // Encoding.Unicode makes the XML file UTF-16.
            xmlSettings.Encoding = Encoding.Unicode;
            XmlWriter writer = XmlWriter.Create(fileName, xmlSettings);
            xmlSerializer.Serialize(writer, this);
            writer.Close();
        }

        public void SaveToXML(MemoryStream stream)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.IndentChars = " "; // one space
            xmlSettings.Encoding = Encoding.Unicode;
            // XmlWriter does not close a caller's stream by default, so the stream stays open and
            // positioned after the XML; rewind it before reading.
            XmlWriter writer = XmlWriter.Create(stream, xmlSettings);
            xmlSerializer.Serialize(writer, this);
            writer.Close();
        }

        #endregion

        #region muxing

        /// <summary>
        /// Writes an 8-byte header, six 4-byte address slots and 16 zero bytes, 48 bytes in all, so
        /// the first section starts at byte 48. The six sections follow in a fixed order.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            // 8-byte header: the "BDJO" type id and the version; parse reads both back as 4 raw
            // characters each.
            bw.WriteASCIIString("BDJO");
            if (BDJOVersion == BDJOVERSION.BDJO0200)
            {
                bw.WriteASCIIString("0200");
            }
            if (BDJOVersion == BDJOVERSION.BDJO0300)
            {
                bw.WriteASCIIString("0300");
            }

            // Reserves the address slots in the order Parse reads them back. Each slot is paired
            // by key with the WriteAddress call made just before its section is written, and Parse
            // treats the value as a byte offset from the start of the file.
            bw.ReserveAddress("TerminalInfo", 4);
            bw.ReserveAddress("AppCacheInfo", 4);
            bw.ReserveAddress("TableOfAccessiblePlayLists", 4);
            bw.ReserveAddress("ApplicationManagementTable", 4);
            bw.ReserveAddress("KeyInterestTable", 4);
            bw.ReserveAddress("fileAccessInfo", 4);

            // Parse never reads these 16 bytes, because it jumps straight to each section's
            // address.
            bw.FillByByte(0x00, 16);

            bw.WriteAddress("TerminalInfo");
            TerminalInfo.Mux(bw);

            bw.WriteAddress("AppCacheInfo");
            AppCacheInfo.Mux(bw);

            bw.WriteAddress("TableOfAccessiblePlayLists");
            TableOfAccessiblePlayLists.Mux(bw);

            bw.WriteAddress("ApplicationManagementTable");
            ApplicationManagementTable.Mux(bw);

            // KeyInterestTable writes a bare 32-bit word with no size prefix, unlike the sections
            // before it.
            bw.WriteAddress("KeyInterestTable");
            KeyInterestTable.Mux(bw);

            bw.WriteAddress("fileAccessInfo");
            // Records the writer length where the file-access block starts, so the block's own
            // size can be tested for oddness below.
            int pad = bw.Length;
            bw.SetBits(m_FileAccessInfo_directory_paths.Length, 16);
            bw.WriteASCIIString(m_FileAccessInfo_directory_paths);
            // Pads the block to an even size. The block is the 2-byte count plus the string, so a
            // 3-character path gives 5 and gets one zero byte, while a 4-character path gives 6
            // and gets none.
            if ((bw.Length - pad) % 2 != 0)
                bw.SetBits(0, 8);

        }

        /// <summary>
        /// Uses a fresh writer for each call, so the output begins at offset 0, the point Parse
        /// measures the header addresses from.
        /// </summary>
        public void MuxToFile(string fileName)
        {
            MyBitWriter bw = new MyBitWriter();

            Mux(bw);

            bw.WriteToFile(fileName);
        }
        #endregion 

        #region parsing

        // parse BDJO file
        public void Parse(string bdjoFileName)
        {
            // The entire file is loaded into memory and read through a BitStream, which lets each
            // section be reached by seeking to its byte offset.
            byte[] bdjoByteData;
            // read whole file to memory
            FileStream bdjoFileStream = new FileStream(bdjoFileName, FileMode.Open, FileAccess.Read, FileShare.None);
            bdjoByteData = new byte[bdjoFileStream.Length];
            bdjoFileStream.Read(bdjoByteData, 0, (int)bdjoFileStream.Length);
            bdjoFileStream.Close();
            bdjoFileStream = null;

            BitStream.BitStream bdjoBitStream = new BitStream.BitStream(bdjoByteData, bdjoByteData.Length, 0);

            // Reads the 4-byte file type ID
            char[] typeIndicator = new char[4];
            // These 4 bytes are read only to advance past them; their value is not compared or
            // stored.
            for (int i = 0; i < 4; i++)
                typeIndicator[i] = (char)bdjoBitStream.GetBits(8);

            // Reads the 4-byte version number - another string
            char[] versionNumber = new char[4];
            for (int i = 0; i < 4; i++)
                versionNumber[i] = (char)bdjoBitStream.GetBits(8);

            // Any other version string keeps BDJOVersion at its current value; on a new object
            // that is BDJO0200, the enum's first member.
            if (new string(versionNumber) == "0200") BDJOVersion = BDJOVERSION.BDJO0200;
            if (new string(versionNumber) == "0300") BDJOVersion = BDJOVERSION.BDJO0300;

            // Read in the order Mux reserves them; each is a byte offset from the start of the
            // file.
            uint terminal_info_start_addr = (UInt32)bdjoBitStream.GetBits(32);
            uint app_cache_info_start_addr = (UInt32)bdjoBitStream.GetBits(32);
            uint table_of_accessible_play_lists_start_addr = (UInt32)bdjoBitStream.GetBits(32);
            uint application_management_table_start_addr = (UInt32)bdjoBitStream.GetBits(32);
            uint key_interest_table_start_addr = (UInt32)bdjoBitStream.GetBits(32);
            uint file_access_info_start_addr = (UInt32)bdjoBitStream.GetBits(32);

            // An address of 0 skips the section, and the matching child object keeps whatever it
            // held before.
            if (terminal_info_start_addr > 0)
            {
                bdjoBitStream.SetByteIndex((int)terminal_info_start_addr);
                parseTrminalInfo(bdjoBitStream, TerminalInfo);
            }

            if (app_cache_info_start_addr > 0)
            {
                bdjoBitStream.SetByteIndex((int)app_cache_info_start_addr);
                parseAppCacheInfo(bdjoBitStream, AppCacheInfo);
            }

            if (table_of_accessible_play_lists_start_addr > 0)
            {
                bdjoBitStream.SetByteIndex((int)table_of_accessible_play_lists_start_addr);
                parseTableOfAccessiblePlayLists(bdjoBitStream, TableOfAccessiblePlayLists);
            }

            if (application_management_table_start_addr > 0)
            {
                bdjoBitStream.SetByteIndex((int)application_management_table_start_addr);
                parseApplicationManagementTable(bdjoBitStream, ApplicationManagementTable);
            }

            if (key_interest_table_start_addr > 0)
            {
                bdjoBitStream.SetByteIndex((int)key_interest_table_start_addr);
                parseKeyInterestTable(bdjoBitStream, KeyInterestTable);
            }

            if (file_access_info_start_addr > 0)
            {
                bdjoBitStream.SetByteIndex((int)file_access_info_start_addr);
                string dir_paths = "";
                // The string comes back through ref and is then copied to the property.
                parseFileAccessInfo(bdjoBitStream, ref dir_paths);
                FileAccessInfo_directory_paths = dir_paths;
            }
        }

        /// <summary>
        /// Skips the 32-bit size and reads 5 characters, then 4+1+1+1+1+2+4 bits and 26 reserved
        /// bits, a 10-byte body that matches TerminalInfo.Mux field for field.
        /// </summary>
        private void parseTrminalInfo(BitStream.BitStream bitReader, TerminalInfo table)
        {
            bitReader.GetBits(32); // length

            string font_file = "";
            for (int i = 0; i < 5; i++) font_file += ((char)bitReader.GetBits(8)).ToString();
            // Exactly 5 characters are always read, so the property setter's length check passes.
            table.default_font_file_name = font_file;
            table.initial_HAVi_configuration_id = (byte)bitReader.GetBits(4);

            table.menu_call_mask = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.Title_search_mask = ((byte)bitReader.GetBits(1) == 0 ? false : true);

            table.mouse_supported = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.mouse_interest = ((byte)bitReader.GetBits(1) == 0 ? false : true);

            // The 2-bit value maps directly onto the four OutputMode members, 0 to 3.
            table.initial_output_mode = (TerminalInfo.OutputMode)bitReader.GetBits(2);
            table.initial_frame_rate = (ClipInfo.StreamCodingInfo.FrameRate)bitReader.GetBits(4);

            bitReader.GetBits(26); // reserved
        }

        /// <summary>
        /// After the 32-bit size, an 8-bit count and a reserved byte come first. Each entry is then
        /// 12 bytes: 1 type byte, 5 name characters, 3 language characters and 3 reserved bytes, so
        /// a count of 2 covers 24 bytes.
        /// </summary>
        private void parseAppCacheInfo(BitStream.BitStream bitReader, AppCacheInfo table)
        {
            bitReader.GetBits(32);
            table.entrys = new AppCacheInfoEntry[(byte)bitReader.GetBits(8)];
            bitReader.GetBits(8);

            for (int i = 0; i < table.entrys.Length; i++)
            {
                table.entrys[i] = new AppCacheInfoEntry();

                table.entrys[i].entry_type = (byte)bitReader.GetBits(8);
                string ref_to_name = "";
                for (int j = 0; j < 5; j++) ref_to_name += ((char)bitReader.GetBits(8)).ToString();
                table.entrys[i].ref_to_name = ref_to_name;

                string language_code = "";
                for (int j = 0; j < 3; j++) language_code += ((char)bitReader.GetBits(8)).ToString();
                table.entrys[i].language_code = language_code;

                bitReader.GetBits(24); // reserved
            }
        }

        /// <summary>
        /// The header after the size is one 32-bit word: an 11-bit count (at most 2047), two flags
        /// and 19 reserved bits. Each entry is then exactly 5 name characters plus one padding
        /// byte.
        /// </summary>
        private void parseTableOfAccessiblePlayLists(BitStream.BitStream bitReader, TableOfAccessiblePlayLists table)
        {
            bitReader.GetBits(32);

            int numberOfTitles = (int)bitReader.GetBits(11);
            table.access_to_all_flag = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.autostart_first_PlayList_flag = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            bitReader.GetBits(19); // reserved

            string[] playlists = new string[numberOfTitles];

            for (int i = 0; i < numberOfTitles; i++)
            {
                playlists[i] = "";
                for (int j = 0; j < 5; j++)
                    playlists[i] += ((char)bitReader.GetBits(8)).ToString(); // playlist file name

                bitReader.GetBits(8); // padding
            }

            table.PlayList_file_names = playlists;
        }

        /// <summary>
        /// Applications are located by offsets computed from each one's declared descriptor size,
        /// not by how many bytes the field parsing below consumed.
        /// </summary>
        private void parseApplicationManagementTable(BitStream.BitStream bitReader, ApplicationManagementTable table)
        {
            bitReader.GetBits(32);

            table.applications = new MTApplication[(byte)bitReader.GetBits(8)];
            bitReader.GetBits(8);

            // Byte offset of the first application, just after the count and the reserved byte.
            int start_byte_of_application = bitReader.GetByteIndex();

            for (int i = 0; i < table.applications.Length; i++)
            {
                // Seeking here on every pass means bytes left unread in the previous application
                // cannot shift the next one.
                bitReader.SetByteIndex(start_byte_of_application);

                table.applications[i] = new MTApplication();
                table.applications[i].application_control_code = (byte)bitReader.GetBits(8);
                table.applications[i].application_type = (byte)bitReader.GetBits(4);
                bitReader.GetBits(4); // reserved

                table.applications[i].xlet_organization_id = (UInt32)bitReader.GetBits(32);

                table.applications[i].application_id = (ushort)bitReader.GetBits(16);

                table.applications[i].application_descriptor = new ApplicationDescriptor();
                // application descriptor
                table.applications[i].application_descriptor.descriptor_tag = (byte)bitReader.GetBits(8);
                bitReader.GetBits(8);
                UInt32 sizeOfAppDescriptor = (UInt32)bitReader.GetBits(32);
                // By this point 14 bytes of the application have been read (1 control, 1 type and
                // reserved, 4 organization id, 2 application id, 1 tag, 1 skipped, 4 size). The
                // next one therefore begins 14 plus the descriptor size after this one's start;
                // for example, a start of 20 with size 100 gives 134.
                start_byte_of_application += 14 + (int)sizeOfAppDescriptor;
                bitReader.GetBits(32);
                // ApplicationDescriptor.DVB_AIT bootstrap info
                table.applications[i].application_descriptor.Application_profiles = new ApplicationProfile[(byte)bitReader.GetBits(4)];
                bitReader.GetBits(12); // reserved

                for (int index = 0; index < table.applications[i].application_descriptor.Application_profiles.Length; index++)
                {
                    table.applications[i].application_descriptor.Application_profiles[index] = new ApplicationProfile();
                    table.applications[i].application_descriptor.Application_profiles[index].application_profile = (ushort)bitReader.GetBits(16);
                    table.applications[i].application_descriptor.Application_profiles[index].version_major = (byte)bitReader.GetBits(8);
                    table.applications[i].application_descriptor.Application_profiles[index].version_minor = (byte)bitReader.GetBits(8);
                    table.applications[i].application_descriptor.Application_profiles[index].version_micro = (byte)bitReader.GetBits(8);

                    bitReader.GetBits(8); // reserved
                }

                // Xlet Descriptor - Application descriptor
                table.applications[i].application_descriptor.application_priority = (byte)bitReader.GetBits(8);
                table.applications[i].application_descriptor.application_binding = (byte)bitReader.GetBits(2);
                table.applications[i].application_descriptor.visibility = (byte)bitReader.GetBits(2);

                bitReader.GetBits(4); // reserved

                // application name
                int application_profile = (int)bitReader.GetBits(16);
                int count_bytes_read_as_application_name = application_profile;
                // Loops while at least 3 bytes remain. For example, a total of 14 holding names of
                // 6 and 0 characters reads 10 bytes, then 4, and ends at 0; the array grows by one
                // element per entry.
                while (application_profile >= 3)
                {
                    int localOffset = bitReader.GetByteIndex();

                    if (table.applications[i].application_descriptor.Application_name_bytes == null)
                        table.applications[i].application_descriptor.Application_name_bytes = new ApplicationNameBytes[0];
                    ApplicationNameBytes[] newApplicationNames = table.applications[i].application_descriptor.Application_name_bytes;
                    Array.Resize(ref newApplicationNames, newApplicationNames.Length + 1);

                    newApplicationNames[newApplicationNames.Length - 1] = new ApplicationNameBytes();
                    newApplicationNames[newApplicationNames.Length - 1].application_language_code = "";
                    newApplicationNames[newApplicationNames.Length - 1].application_language_code = ((char)bitReader.GetBits(8)).ToString();
                    newApplicationNames[newApplicationNames.Length - 1].application_language_code += ((char)bitReader.GetBits(8)).ToString();
                    newApplicationNames[newApplicationNames.Length - 1].application_language_code += ((char)bitReader.GetBits(8)).ToString();

                    int nameLength = (byte)bitReader.GetBits(8);
                    newApplicationNames[newApplicationNames.Length - 1].application_name = "";
                    for (int j = 0; j < nameLength; j++)
                        newApplicationNames[newApplicationNames.Length - 1].application_name += ((char)bitReader.GetBits(8)).ToString();

                    // assign array with applicationnames to application
                    table.applications[i].application_descriptor.Application_name_bytes = newApplicationNames;

                    application_profile -= (nameLength + 4);
                }
                // An odd total after the 16-bit length gives an odd size, so one padding byte
                // follows; for example, a total of 9 is read as 10 bytes.
                if (count_bytes_read_as_application_name % 2 != 0)
                {
                    bitReader.GetBits(8); // padding
                }

                // icon locator
                int iconLocatorLength = (byte)bitReader.GetBits(8);
                if (iconLocatorLength > 0)
                {
                    table.applications[i].application_descriptor.application_icon_locator = "";
                    for (int j = 0; j < iconLocatorLength; j++)
                        table.applications[i].application_descriptor.application_icon_locator += ((char)bitReader.GetBits(8)).ToString();
                }
                if ((iconLocatorLength + 1) % 2 != 0)
                {
                    bitReader.GetBits(8); // padding
                }

                table.applications[i].application_descriptor.application_icon_flags = (ushort)bitReader.GetBits(16);

                // base directory
                int baseDirLength = (byte)bitReader.GetBits(8);
                if (baseDirLength > 0)
                {
                    table.applications[i].application_descriptor.base_directory = "";
                    for (int j = 0; j < baseDirLength; j++)
                        table.applications[i].application_descriptor.base_directory += ((char)bitReader.GetBits(8)).ToString();
                }
                if ((baseDirLength + 1) % 2 != 0)
                {
                    bitReader.GetBits(8); // padding
                }

                // classpath extension
                int classpathExtensionLength = (byte)bitReader.GetBits(8);
                if (classpathExtensionLength > 0)
                {
                    table.applications[i].application_descriptor.classpath_extension = "";
                    for (int j = 0; j < classpathExtensionLength; j++)
                        table.applications[i].application_descriptor.classpath_extension += ((char)bitReader.GetBits(8)).ToString();
                }
                if ((classpathExtensionLength + 1) % 2 != 0)
                {
                    bitReader.GetBits(8); // padding
                }

                // initial class name
                int initialClassLength = (byte)bitReader.GetBits(8);
                if (initialClassLength > 0)
                {
                    table.applications[i].application_descriptor.initial_class_name = "";
                    for (int j = 0; j < initialClassLength; j++)
                        table.applications[i].application_descriptor.initial_class_name += ((char)bitReader.GetBits(8)).ToString();
                }
                if ((initialClassLength + 1) % 2 != 0)
                {
                    bitReader.GetBits(8); // padding
                }

                // parameters
                int parameterLength = (byte)bitReader.GetBits(8);
                while (parameterLength > 0)
                {
                    if (table.applications[i].application_descriptor.parameter_bytes == null)
                        table.applications[i].application_descriptor.parameter_bytes = new string[0];
                    string[] newParams = table.applications[i].application_descriptor.parameter_bytes;
                    Array.Resize(ref newParams, newParams.Length + 1);

                    newParams[newParams.Length - 1] = "";
                    int nameLength = (int)bitReader.GetBits(8);
                    for (int j = 0; j < nameLength; j++)
                        newParams[newParams.Length - 1] += ((char)bitReader.GetBits(8)).ToString();

                    // assign array with parameters to application
                    table.applications[i].application_descriptor.parameter_bytes = newParams;

                    parameterLength -= (nameLength + 1);
                }
            }
        }

        /// <summary>
        /// Reads 32 bits and then moves back to the start.
        /// </summary>
        private void parseKeyInterestTable(BitStream.BitStream bitReader, KeyInterestTable table)
        {
            // Reads 11 one-bit flags and 21 reserved bits, matching KeyInterestTable.Mux, which
            // writes no size field. Restoring the position does not affect later sections, because
            // Parse seeks to each one by address.
            int starting_position = bitReader.GetByteIndex();

            table.VK_PLAY = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_STOP = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_FAST_FWD = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_REWIND = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_TRACK_NEXT = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_TRACK_PREV = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_PAUSE = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_STILL_OFF = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_SECONDARY_AUDIO_ENABLE_DISABLE = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_SECONDARY_VIDEO_ENABLE_DISABLE = ((byte)bitReader.GetBits(1) == 0 ? false : true);
            table.VK_PG_TEXTST_ENABLE_DISABLE = ((byte)bitReader.GetBits(1) == 0 ? false : true);

            bitReader.GetBits(21); // reserved

            bitReader.SetByteIndex(starting_position);
        }

        /// <summary>
        /// Reads a 16-bit character count and then that many 8-bit characters; the padding byte Mux
        /// may add is not read.
        /// </summary>
        private void parseFileAccessInfo(BitStream.BitStream bitReader, ref string directory_paths)
        {
            int directory_paths_length = (int)bitReader.GetBits(16);
            directory_paths = "";
            for (int i = 0; i < directory_paths_length; i++)
                directory_paths += ((char)bitReader.GetBits(8)).ToString();
        }

        #endregion
    }
}
