/*
 * Serializes a tree of editable settings objects into a MyBitWriter as fixed-width bit fields and
 * strings. Each class's Mux writes its own fields in a fixed order and then calls Mux on its
 * children: ApplicationManagementTable drives MTApplication, which drives ApplicationDescriptor,
 * which in turn drives ApplicationProfile and ApplicationNameBytes. AppCacheInfo and
 * TableOfAccessiblePlayLists follow the same pattern of a count followed by entries. Several Mux
 * methods wrap their body between ReserveSize and WriteSize calls that use one shared key, so the
 * child content must be written between those two calls and the keys must match. PropertyOrder
 * attributes give each property a rank for the PropertySorter type converter.
 */
using System;
using System.ComponentModel;
using System.Text;
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.BDJO
{
    /// <summary>
    /// One entry with a fixed layout: an 8-bit type, a 5-character name, a 3-character language
    /// code and 24 zero bits.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class AppCacheInfoEntry : FilterablePropertyBase, IMuxer
    {
        byte m_entry_type;
        [PropertyOrder(10)]
        public byte entry_type
        {
            get { return m_entry_type; }
            set { m_entry_type = value; }
        }

        /// <summary>
        /// The default already meets the 5-character rule that the setter enforces, so an entry
        /// whose name is never set still writes a name of the right width.
        /// </summary>
        string m_ref_to_name = "ABCDE";
        [PropertyOrder(20)]
        public string ref_to_name
        {
            get { return m_ref_to_name; }
            set 
            {
                // Length is checked in characters. A null value throws NullReferenceException at
                // value.Length instead of the range exception.
                if(value.Length!=5)throw new System.ArgumentOutOfRangeException("ref_to_name length", "ref_to_name must be 5 bytes");
                m_ref_to_name = value;
            }
        }

        string m_language_code = "fra";
        [PropertyOrder(30)]
        public string language_code
        {
            get { return m_language_code; }
            set
            {
                // Same rule as ref_to_name, with a width of 3. The default "fra" already meets it.
                if(value.Length!=3)throw new System.ArgumentOutOfRangeException("language_code length", "language_code must be 3 bytes");
                m_language_code = value;
            }
        }

        /// <summary>
        /// Fields are written in a fixed order. With one byte per character, an entry spans 1 + 5 +
        /// 3 + 3 = 12 bytes.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(entry_type, 8);
            bw.WriteASCIIString(ref_to_name);
            bw.WriteASCIIString(language_code);
            bw.SetBits(0,24);
        }
    }

    /// <summary>
    /// A count-prefixed list of AppCacheInfoEntry, wrapped in a reserved 4-byte length field.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class AppCacheInfo : FilterablePropertyBase, IMuxer
    {
        AppCacheInfoEntry[] m_entrys = new AppCacheInfoEntry[0];
        [PropertyOrder(10)]
        public AppCacheInfoEntry[] entrys
        {
            get { return m_entrys; }
            set { m_entrys = value; }
        }
        public void Mux(MyBitWriter bw)
        {
            // The 4-byte length field is reserved before the count and handed to WriteSize under
            // the same key after the last entry.
            bw.ReserveSize("app_cache_info_length", 4);
            // The count takes 8 bits and is followed by 8 zero bits, so more than 255 entries do
            // not fit in the field.
            bw.SetBits(this.entrys.Length, 8);
            bw.SetBits(0, 8);
            foreach (AppCacheInfoEntry e in this.entrys) e.Mux(bw);
            bw.WriteSize("app_cache_info_length");
        }
    }

    /// <summary>
    /// Writes the playlist access flags and the list of playlist names. Names are normalized by the
    /// PlayList_file_names setter before they are written.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class TableOfAccessiblePlayLists : FilterablePropertyBase, IMuxer
    {
        bool m_access_to_all_flag;
        [PropertyOrder(10)]
        public bool access_to_all_flag
        {
            get { return m_access_to_all_flag; }
            set { m_access_to_all_flag = value; }
        }

        bool m_autostart_first_PlayList_flag;
        [PropertyOrder(20)]
        public bool autostart_first_PlayList_flag
        {
            get { return m_autostart_first_PlayList_flag; }
            set { m_autostart_first_PlayList_flag = value; }
        }

        /// <summary>
        /// Accepts only the ASCII characters '0' to '9', not other Unicode digits.
        /// </summary>
        private bool isDigit(char value)
        {
            if (value == '0') return true;
            if (value == '1') return true;
            if (value == '2') return true;
            if (value == '3') return true;
            if (value == '4') return true;
            if (value == '5') return true;
            if (value == '6') return true;
            if (value == '7') return true;
            if (value == '8') return true;
            if (value == '9') return true;
            return false;
        }

        /// <summary>
        /// Checks exactly the first five characters, so it must be called only with strings of at
        /// least five characters. The setter ensures this by testing Length first.
        /// </summary>
        private bool isDigits(string value)
        {
            if (!isDigit(value[0])) return false;
            if (!isDigit(value[1])) return false;
            if (!isDigit(value[2])) return false;
            if (!isDigit(value[3])) return false;
            if (!isDigit(value[4])) return false;
            return true;
        }

        string[] m_PlayList_file_names = new string[0];
        [PropertyOrder(30)]
        public string[] PlayList_file_names
        {
            get { return m_PlayList_file_names; }
            // The setter rewrites the array's items in place, so the caller's array holds the
            // converted names afterwards. Null or empty items are left as they are. A name of any
            // length other than 5 must parse as a decimal integer, or int.Parse throws. It is then
            // stored as at least five decimal digits. For example, "123" becomes "00123".
            set
            {
                m_PlayList_file_names = value;
                if (m_PlayList_file_names == null) return;
                for (int a = 0; a < m_PlayList_file_names.Length; a++)
                {
                    if ((m_PlayList_file_names[a] == null) || (m_PlayList_file_names[a] == "")) continue;
                    if (m_PlayList_file_names[a].Length != 5)
                    {
                        m_PlayList_file_names[a] = int.Parse(m_PlayList_file_names[a]).ToString("D5");
                        continue;
                    }
                    try
                    {
                        if (!isDigits(m_PlayList_file_names[a])) //Its not in the ascii number range, so convert it to its int value.
                        {
                            // Only characters 1 to 4 go into the value, and character 0 is
                            // dropped. Each character is cut to its low byte and packed
                            // big-endian, then printed as lowercase hex with at least five digits.
                            // For example, "A0001" fails isDigits because of 'A', packs
                            // '0','0','0','1' into 0x30303031 and becomes "30303031". A
                            // five-character name made only of digits is kept unchanged.
                            int v = ((byte)m_PlayList_file_names[a][1] << 24) | ((byte)m_PlayList_file_names[a][2] << 16) | ((byte)m_PlayList_file_names[a][3] << 8) | ((byte)m_PlayList_file_names[a][4]);
                            m_PlayList_file_names[a] = v.ToString("x5");
                        }
                    }
                    catch
                    {
                        // Repeats the same packing as the try block.
                        int v = ((byte)m_PlayList_file_names[a][1] << 24) | ((byte)m_PlayList_file_names[a][2] << 16) | ((byte)m_PlayList_file_names[a][3] << 8) | ((byte)m_PlayList_file_names[a][4]);
                        m_PlayList_file_names[a] = v.ToString("x5");
                    }
                }
            }
        }

        public void Mux(MyBitWriter bw) 
        {
            bw.ReserveSize("table_of_accessible_play_lists_length", 4);
            // An 11-bit count, two 1-bit flags and 19 reserved bits make one 32-bit word, so more
            // than 2047 names do not fit in the count.
            bw.SetBits(this.PlayList_file_names.Length, 11);
            bw.SetBits((this.access_to_all_flag) ? 1 : 0, 1);
            bw.SetBits((this.autostart_first_PlayList_flag) ? 1 : 0, 1);
            bw.SetBits(0, 19);
            foreach (string ple in this.PlayList_file_names)
            {
                // Each name is followed by one zero byte.
                bw.WriteASCIIString(ple);
                bw.SetBits(0, 8);
            }
            bw.WriteSize("table_of_accessible_play_lists_length");
        }
    }

    /// <summary>
    /// One application entry in the management table. Control code and type both default to 1.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class MTApplication : FilterablePropertyBase, IMuxer
    {
        byte m_application_control_code = 1;
        [PropertyOrder(10)]
        public byte application_control_code
        {
            get { return m_application_control_code; }
            set { m_application_control_code = value; }
        }

        byte m_application_type = 1;
        [PropertyOrder(20)]
        public byte application_type
        {
            get { return m_application_type; }
            set { m_application_type = value; }
        }

        UInt32 m_xlet_organization_id;
        [PropertyOrder(30)]
        public UInt32 xlet_organization_id
        {
            get { return m_xlet_organization_id; }
            set { m_xlet_organization_id = value; }
        }

        UInt16 m_application_id;
        [PropertyOrder(40)]
        public UInt16 application_id
        {
            get { return m_application_id; }
            set { m_application_id = value; }
        }

        ApplicationDescriptor m_application_descriptor = new ApplicationDescriptor();
        [PropertyOrder(50)]
        public ApplicationDescriptor application_descriptor
        {
            get { return m_application_descriptor; }
            set { m_application_descriptor = value; }
        }

        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(application_control_code, 8);
            // The type has only 4 bits, so values above 15 do not fit. The 4 zero bits complete
            // the byte.
            bw.SetBits(application_type, 4);
            bw.SetBits(0, 4);
            bw.SetBits(xlet_organization_id, 32);
            bw.SetBits(application_id, 16);
            // The descriptor follows directly after the 8-byte header of 8 + 4 + 4 + 32 + 16 bits.
            application_descriptor.Mux(bw);
        }
    }

    [TypeConverter(typeof(PropertySorter))]
    public class ApplicationManagementTable : FilterablePropertyBase, IMuxer
    {
        MTApplication[] m_applications = new MTApplication[0];
        [PropertyOrder(10)]
        public MTApplication[] applications
        {
            get { return m_applications; }
            set { m_applications = value; }
        }
        public void Mux(MyBitWriter bw)
        {
            // Uses the same reserve, count, entries, WriteSize sequence as AppCacheInfo, under its
            // own key.
            bw.ReserveSize("application_management_table_length", 4);
            bw.SetBits(this.applications.Length, 8);
            bw.SetBits(0, 8);
            foreach (MTApplication e in this.applications) e.Mux(bw);
            bw.WriteSize("application_management_table_length");
        }
    }

    /// <summary>
    /// A fixed 6-byte record: 16-bit profile, three 8-bit version parts and one zero byte. The
    /// defaults give profile 5 with version 1.0.0.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ApplicationProfile : FilterablePropertyBase, IMuxer
    {
        UInt16 m_application_profile = 5;
        [PropertyOrder(10)]
        public UInt16 application_profile
        {
            get { return m_application_profile; }
            set { m_application_profile = value; }
        }

        byte m_version_major = 1;
        [PropertyOrder(20)]
        public byte version_major
        {
            get { return m_version_major; }
            set { m_version_major = value; }
        }

        byte m_version_minor;
        [PropertyOrder(30)]
        public byte version_minor
        {
            get { return m_version_minor; }
            set { m_version_minor = value; }
        }

        byte m_version_micro;
        [PropertyOrder(40)]
        public byte version_micro
        {
            get { return m_version_micro; }
            set { m_version_micro = value; }
        }
        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(application_profile, 16);
            bw.SetBits(version_major, 8);
            bw.SetBits(version_minor, 8);
            bw.SetBits(version_micro, 8);
            bw.SetBits(0, 8);
        }
    }

    /// <summary>
    /// A language code followed by a length-prefixed name. One or more of these are written inside
    /// the descriptor's name block.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ApplicationNameBytes : FilterablePropertyBase, IMuxer
    {
        string m_application_language_code = "fra";
        [PropertyOrder(10)]
        public string application_language_code
        {
            get { return m_application_language_code; }
            set
            {
                if (value.Length != 3) throw new System.ArgumentOutOfRangeException("application_language_code length", "application_language_code must be 3 bytes");
                m_application_language_code = value;
            }
        }

        string m_application_name = "";
        [PropertyOrder(20)]
        public string application_name
        {
            get { return m_application_name; }
            set { m_application_name = value; }
        }
        public void Mux(MyBitWriter bw)
        {
            bw.WriteASCIIString(application_language_code);
            // The length byte is the character count of application_name. The parameters below are
            // counted in UTF-8 bytes instead.
            bw.SetBits(application_name.Length, 8);
            bw.WriteASCIIString(application_name);
        }
    }

    /// <summary>
    /// Variable-length descriptor made of a header, the profiles, the flags, a name block, then
    /// several length-prefixed strings. Each of these sections is padded to an even size.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ApplicationDescriptor : FilterablePropertyBase, IMuxer
    {
        byte m_descriptor_tag;
        [PropertyOrder(10)]
        public byte descriptor_tag
        {
            get { return m_descriptor_tag; }
            set { m_descriptor_tag = value; }
        }

        ApplicationProfile[] m_Application_profiles = new ApplicationProfile[0];
        [PropertyOrder(20)]
        public ApplicationProfile[] Application_profiles
        {
            get { return m_Application_profiles; }
            set { m_Application_profiles = value; }
        }

        byte m_application_priority;
        [PropertyOrder(30)]
        public byte application_priority
        {
            get { return m_application_priority; }
            set { m_application_priority = value; }
        }

        byte m_application_binding;
        [PropertyOrder(40)]
        public byte application_binding
        {
            get { return m_application_binding; }
            set { m_application_binding = value; }
        }

        byte m_visibility;
        [PropertyOrder(50)]
        public byte visibility
        {
            get { return m_visibility; }
            set { m_visibility = value; }
        }
        ApplicationNameBytes[] m_Application_name_bytes = new ApplicationNameBytes[0];
        [PropertyOrder(60)]
        public ApplicationNameBytes[] Application_name_bytes
        {
            get { return m_Application_name_bytes; }
            set { m_Application_name_bytes = value; }
        }

        string m_application_icon_locator = "";
        [PropertyOrder(70)]
        public string application_icon_locator
        {
            get { return m_application_icon_locator; }
            set { m_application_icon_locator = value; }
        }

        UInt16 m_application_icon_flags;
        [PropertyOrder(80)]
        public UInt16 application_icon_flags
        {
            get { return m_application_icon_flags; }
            set { m_application_icon_flags = value; }
        }

        string m_base_directory = "";
        [PropertyOrder(90)]
        public string base_directory
        {
            get { return m_base_directory; }
            set { m_base_directory = value; }
        }

        string m_classpath_extension = "";
        [PropertyOrder(100)]
        public string classpath_extension
        {
            get { return m_classpath_extension; }
            set { m_classpath_extension = value; }
        }

        string m_initial_class_name = "";
        [PropertyOrder(110)]
        public string initial_class_name
        {
            get { return m_initial_class_name; }
            set { m_initial_class_name = value; }
        }

        string[] m_parameter_bytes = new string[0];
        [PropertyOrder(120)]
        public string[] parameter_bytes
        {
            get { return m_parameter_bytes; }
            set { m_parameter_bytes = value; }
        }

        public void Mux(MyBitWriter bw)
        {
            // start marks the descriptor's tag, so the first padding check covers everything from
            // the tag through the name block.
            int start = bw.Length;
            bw.SetBits(descriptor_tag, 8);
            bw.SetBits(0, 8);

            // The 4-byte descriptor length is reserved here and resolved only at the end of the
            // method, after the 32 zero bits and all later sections.
            bw.ReserveSize("application_descriptor_length", 4);
            bw.SetBits(0, 32);

            // The profile count has 4 bits, so at most 15 profiles fit. It is followed by 12 zero
            // bits.
            bw.SetBits(Application_profiles.Length, 4);
            bw.SetBits(0, 12);
            foreach (ApplicationProfile ap in Application_profiles) ap.Mux(bw);

            bw.SetBits(application_priority, 8);
            // Binding and visibility get 2 bits each, so values above 3 do not fit. With priority
            // and the 4 zero bits, these fields fill 16 bits.
            bw.SetBits(application_binding, 2);
            bw.SetBits(visibility, 2);
            bw.SetBits(0, 4);

            // The 2-byte name length is reserved before the name entries and resolved right after
            // them. This block sits inside the descriptor's own reserved length.
            bw.ReserveSize("application_name_length", 2);
            foreach(ApplicationNameBytes ap in Application_name_bytes)ap.Mux(bw);
            bw.WriteSize("application_name_length");

            // If the span written since start is odd, one zero byte is added. start then moves to
            // the current position, so each later section is padded on its own. For example, a
            // 4-character icon locator with one byte per character takes 1 + 4 = 5 bytes, which is
            // odd, so it is padded to 6.
            if ((bw.Length - start) % 2 != 0) bw.SetBits(0, 8);
            start = bw.Length;

            bw.SetBits(application_icon_locator.Length, 8);
            bw.WriteASCIIString(application_icon_locator);

            if ((bw.Length - start) % 2 != 0) bw.SetBits(0, 8);
            start = bw.Length;

            // This section is the 16-bit icon flags followed by the length-prefixed
            // base_directory. The 2 flag bytes do not change the section's parity.
            bw.SetBits(application_icon_flags, 16);
            bw.SetBits(base_directory.Length, 8);
            bw.WriteASCIIString(base_directory);

            if ((bw.Length - start) % 2 != 0) bw.SetBits(0, 8);
            start = bw.Length;

            // The classpath extension and the initial class name each get an 8-bit character
            // count, so strings longer than 255 characters do not fit.
            bw.SetBits(classpath_extension.Length, 8);
            bw.WriteASCIIString(classpath_extension);

            if ((bw.Length - start) % 2 != 0) bw.SetBits(0, 8);
            start = bw.Length;

            bw.SetBits(initial_class_name.Length, 8);
            bw.WriteASCIIString(initial_class_name);
            if ((bw.Length - start) % 2 != 0) bw.SetBits(0, 8);

            start = bw.Length;
            // The total counts one length byte per parameter plus each string's UTF-8 byte count.
            // For example, "ab" and "cde" give 2 + 2 + 3 = 7.
            int iTotalParams = parameter_bytes.Length;
            for (int a = 0; a < parameter_bytes.Length; a++)
            {
                iTotalParams += System.Text.Encoding.UTF8.GetByteCount(parameter_bytes[a]);
            }
            // The total is written in 8 bits, so a total above 255 does not fit.
            bw.SetBits(iTotalParams, 8);

            foreach (string p in parameter_bytes) 
            {
                byte[] textbytes = System.Text.Encoding.UTF8.GetBytes(p);
                // Each parameter gets its own length byte in UTF-8 bytes, which matches how the
                // total above was counted.
                bw.SetBits(textbytes.Length, 8);
                bw.AddBuffer(textbytes);
            }
            // Pads the parameter section in the same way as the other sections.
            if ((bw.Length - start) % 2 != 0) bw.SetBits(0, 8);

            // WriteSize runs only after the last padding byte has been written.
            bw.WriteSize("application_descriptor_length");
        }
    }
}
