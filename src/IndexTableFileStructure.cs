/*
 * Models a disc index table as an editable object tree that can be saved to and loaded from XML
 * and written out as binary through MyBitWriter. IndexTableFile owns one AppInfoBDMV, one Indexes
 * and one ExtensionData part. Its Mux writes a fixed header and then calls each part's Mux in
 * turn, all on one shared writer. The writer uses pairs of Reserve… and Write… calls with matching
 * names around the data they bracket. The byte converters at the end show numeric codes under
 * names such as HDMV and BD-J in a property editor. Codes without a name fall back to plain
 * numbers.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Muxer.Utils;

namespace Muxer
{
    namespace IndexTable
    {
        /// <summary>
        /// Root of the tree. The constructor creates all three parts, but their setters accept any
        /// value, including null. Mux descends into each part without checks, so a null part makes
        /// it throw.
        /// </summary>
        [TypeConverterAttribute(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
        public class IndexTableFile: Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
        {
            /// <summary>
            /// Marked XmlIgnore, so SaveToXML never writes it and LoadFromXML never restores it; a
            /// loaded object always has 0 here.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public int disc_type = 0;
            /// <summary>
            /// Backs type_indicator, which has only a getter. XmlSerializer skips get-only
            /// properties, so this value is not written to XML, and after loading it stays at the
            /// constructor's "INDX".
            /// </summary>
            private string type_indicatorField;
        
            private string version_numberField;
        
            private IndexTableFileAppInfoBDMV appInfoBDMVField;
        
            private IndexTableFileIndexes indexesField;
        
            private IndexTableFileExtensionData extensionDataField;

            /// <summary>
            /// Gives version_number a closed drop-down of "0100" and "0200" in a property editor,
            /// because GetStandardValuesExclusive returns true. XmlSerializer does not consult type
            /// converters, so a value read by LoadFromXML is not checked against this list.
            /// </summary>
            private class VersionNumberTypeConverter : StringConverter
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
                {
                    return true;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
                {
                    return true;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
                {
                    return new StandardValuesCollection(
                          new System.Collections.Specialized.StringCollection { "0100", "0200" });
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
            public string type_indicator
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.type_indicatorField;
                }
            }

            [TypeConverterAttribute(typeof(VersionNumberTypeConverter))]
            [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
            public string version_number
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.version_numberField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.version_numberField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
            public IndexTableFileAppInfoBDMV AppInfoBDMV
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.appInfoBDMVField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.appInfoBDMVField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(40)]
            public IndexTableFileIndexes Indexes
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.indexesField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.indexesField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(50)]
            public IndexTableFileExtensionData ExtensionData
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.extensionDataField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.extensionDataField = value;
                }
            }

            /// <summary>
            /// Built once in the static constructor and shared by every LoadFromXML and SaveToXML
            /// call, since creating an XmlSerializer for a type is costly.
            /// </summary>
            private static XmlSerializer xmlSerializer;

            [MethodImpl(MethodImplOptions.NoInlining)]
            static IndexTableFile()
            {
                xmlSerializer = new XmlSerializer(typeof(IndexTableFile));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public IndexTableFile()
            {
                // "0200" is the second of the two editor choices. The three parts start as fresh
                // objects, so a new instance can be muxed at once.
                this.type_indicatorField = "INDX";
                this.version_numberField = "0200";
                this.appInfoBDMVField = new IndexTableFileAppInfoBDMV();
                this.indexesField = new IndexTableFileIndexes();
                this.extensionDataField = new IndexTableFileExtensionData();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static IndexTableFile LoadFromXML(string fileName)
            {
                // DTD processing is prohibited, so a file carrying a DTD makes the read throw.
                // Setting XmlResolver to null stops external resources from being fetched.
                System.Xml.XmlReader xmlReader = new System.Xml.XmlTextReader(fileName) { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };

                // The serializer first runs the public constructor, so elements missing from the
                // XML keep their defaults. content_provider_user_data is assigned through its
                // setter, so an array of any length other than 32 makes the load throw.
                IndexTableFile indexTableFile = (IndexTableFile)xmlSerializer.Deserialize(xmlReader);

                xmlReader.Close();

                return indexTableFile;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SaveToXML(string fileName)
            {
                System.Xml.XmlWriterSettings xmlWriterSettings = new System.Xml.XmlWriterSettings();
                xmlWriterSettings.Indent = true;
                xmlWriterSettings.IndentChars = "\t";
                xmlWriterSettings.Encoding = System.Text.Encoding.Unicode;//this codepage supports standard UTF-16. I use it because it's the native format of the .NET framework, and so there's no reason to perform any conversions.

                System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(fileName, xmlWriterSettings);

                xmlSerializer.Serialize(xmlWriter, this);

                // Close flushes the buffered output to the file; without it the written XML could
                // end up incomplete.
                xmlWriter.Close();
            }
            /// <summary>
            /// Writes the binary table in this order: the two header strings, two named four-byte
            /// address slots, 24 zero bytes, the AppInfo block, the Indexes block and, only when
            /// present, the extension data. The call order fixes the byte layout, so moving any
            /// step shifts every later offset.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Mux(MyBitWriter bw)
            {
                // The two four-character strings open the file; the default "INDX" and "0200" take
                // eight bytes together.
                bw.WriteASCIIString(this.type_indicator);
                // Written as stored. The editor offers only "0100" and "0200", but XML loading can
                // supply any string.
                bw.WriteASCIIString(this.version_number);
                // Each ReserveAddress here is matched by a WriteAddress with the same name further
                // down, so renaming one side breaks the pair.
                bw.ReserveAddress("appInfoBDMV", 4);
                bw.ReserveAddress("indexes", 4);
                // 24 zero bytes, given as six groups of four.
                bw.FillByByte(0, 6 * 4);
                this.appInfoBDMVField.Mux(bw);
                // Runs after the AppInfo block has been written and before Indexes starts writing.
                bw.WriteAddress("appInfoBDMV");
                this.Indexes.Mux(bw);
                // With empty extension data the method stops here. Neither the second WriteAddress
                // nor ExtensionData.Mux runs, and the output ends after the Indexes block.
                if (this.ExtensionData.IsEmpty)
                {
                    return;
                }
                bw.WriteAddress("indexes");
                this.ExtensionData.Mux(bw);
            }
            /// <summary>
            /// Creates a fresh MyBitWriter on each call, so names reserved during one Mux never
            /// meet those of another. Mux must finish before WriteToFile runs.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void MuxToFile(string fileName)
            {
                MyBitWriter bw = new MyBitWriter();

                this.Mux(bw);

                bw.WriteToFile(fileName);
            }

        }

        /// <summary>
        /// Application-info block: three flag fields and a fixed 32-byte user data array. Mux
        /// writes them inside a ReserveSize/WriteSize pair.
        /// </summary>
        [TypeConverterAttribute(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
        public class IndexTableFileAppInfoBDMV: Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
        {
            /// <summary>
            /// Declared as a ushort, but Mux hands it to SetBits with a width of one bit.
            /// </summary>
            private ushort reserve_for_future_useField;
            /// <summary>
            /// Like the next field, this is an int that Mux writes with a width of one bit.
            /// </summary>
            private int m_initial_output_mode_preference;
            private int m_SS_content_exist_flag;

            private byte[] content_provider_user_dataField;

            [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
            public ushort reserve_for_future_use
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.reserve_for_future_useField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.reserve_for_future_useField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(12)]
            public int Initial_output_mode_preference
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.m_initial_output_mode_preference;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.m_initial_output_mode_preference = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(15)]
            public int SS_content_exist_flag
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.m_SS_content_exist_flag;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.m_SS_content_exist_flag = value;
                }
            }

            /// <summary>
            /// ReadOnly keeps a property grid from editing the array as a whole. The setter still
            /// runs for code and for XML loading and demands exactly 32 bytes. A null value fails
            /// at value.Length with a NullReferenceException instead of the length message.
            /// </summary>
            [System.ComponentModel.ReadOnly(true)]
            [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
            public byte[] content_provider_user_data
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.content_provider_user_dataField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    if (value.Length != 32)
                    {
                        throw new Exception("Error while setting IndexTableFileAppInfoBDMV.content_provider_user_data array length!");
                    }
                    this.content_provider_user_dataField = value;
                }
            }

            /// <summary>
            /// Writes three flag bits plus five zero bits to fill one byte, then one zero byte,
            /// then the 32 user-data bytes. By default 1 + 1 + 32 = 34 bytes lie between
            /// ReserveSize and WriteSize.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Mux(MyBitWriter bw)
            {
                bw.ReserveSize("appInfoBDMVcontent", 4);
                bw.SetBits(this.reserve_for_future_use, 1);
                bw.SetBits(this.Initial_output_mode_preference, 1);
                bw.SetBits(this.SS_content_exist_flag, 1);
                // Pads the flags to a whole byte: 1 + 1 + 1 + 5 = 8 bits.
                bw.SetBits(0, 5);
                bw.FillByByte(0, 1);
                // Each element goes out as eight bits. The constructor and setter keep the array
                // at 32 entries, so this always emits 32 bytes.
                foreach (byte x in this.content_provider_user_data)
                {
                    bw.SetBits(x, 8);
                }
                bw.WriteSize("appInfoBDMVcontent");
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public IndexTableFileAppInfoBDMV()
            {
                // Starts with 32 zero bytes, so Mux writes a full-length array even when nothing
                // has been set.
                this.content_provider_user_dataField = new byte[32];
            }
        }

        /// <summary>
        /// Holds the first-playback entry, the top-menu entry and a variable list of titles. Mux
        /// writes them in that order inside a ReserveSize/WriteSize pair named "indexes".
        /// </summary>
        [TypeConverterAttribute(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
        public class IndexTableFileIndexes: Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
        {
            private IndexTableFileIndexesFirstPlayback firstPlaybackField;
            
            private IndexTableFileIndexesTopMenu topMenuField;
            
            /// <summary>
            /// Mux reads its Length and iterates it, so assigning null makes Mux throw.
            /// </summary>
            private IndexTableFileIndexesTitle[] loop_TitleField;

            [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
            public IndexTableFileIndexesFirstPlayback FirstPlayback
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.firstPlaybackField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.firstPlaybackField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
            public IndexTableFileIndexesTopMenu TopMenu
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.topMenuField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.topMenuField = value;
                }
            }

            [Muxer.ObjectEditorAttributes.PropertyOrder(30)]
            public IndexTableFileIndexesTitle[] Loop_Title
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.loop_TitleField;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.loop_TitleField = value;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Mux(MyBitWriter bw)
            {
                bw.ReserveSize("indexes", 4);
                this.FirstPlayback.Mux(bw);
                this.TopMenu.Mux(bw);
                // The title count goes out in 16 bits ahead of the titles, so the list has room
                // for at most 65535 entries. With three titles this writes 3, then three title
                // blocks in array order.
                bw.SetBits(this.Loop_Title.Length, 16);
                foreach (var x in this.Loop_Title)
                {
                    x.Mux(bw);
                }
                bw.WriteSize("indexes");
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public IndexTableFileIndexes()
            {
                this.firstPlaybackField = new IndexTableFileIndexesFirstPlayback();
                this.topMenuField = new IndexTableFileIndexesTopMenu();
                // An empty array, so a new object writes a count of 0 and no title blocks.
                this.loop_TitleField = new IndexTableFileIndexesTitle[0];
            }
        }
        /// <summary>
        /// Shows a byte as "HDMV" (1) or "BD-J" (2) in an editor and turns those names back into
        /// bytes. Other input goes to ByteConverter, so a numeric string such as "7" still
        /// converts, and a byte without a name is shown as its number.
        /// </summary>
        class ObjectTypeTypeConverter : ByteConverter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            /// <summary>
            /// The list holds names, not bytes. A name chosen from it passes through ConvertFrom to
            /// become 1 or 2.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(
                      new System.Collections.Specialized.StringCollection { "HDMV", "BD-J" });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                // Types are compared by simple name, so only a value whose type is named String
                // reaches the name switch.
                if (value.GetType().Name == "String")
                {
                    string str = (string)value;
                    switch (str)
                    {
                        case "HDMV":
                            {
                                return (byte)0x01;
                            }
                        case "BD-J":
                            {
                                return (byte)0x02;
                            }
                        default:
                            {
                                return base.ConvertFrom(context, culture, value);
                            }
                    }
                }
                else
                {
                    return base.ConvertFrom(context, culture, value);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // A string value is returned unchanged. Other values are matched through ToString,
                // so byte 1 becomes "HDMV", while byte 3 falls to ByteConverter and shows as "3".
                if (destinationType.Name == "String")
                {
                    if (value.GetType().Name == "String")
                    {
                        return value;
                    }
                    else
                    {
                        string str = value.ToString();
                        switch (str)
                        {
                            case @"1":
                                {
                                    return @"HDMV";
                                }
                            case @"2":
                                {
                                    return @"BD-J";
                                }
                            default:
                                {
                                    return base.ConvertTo(context, culture, value, destinationType);
                                }
                        }
                    }
                }
                else
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
            }

        }
        /// <summary>
        /// Same pattern for access codes 0, 2 and 3. Code 1 has no name here, so a stored 1 is
        /// displayed by ByteConverter as "1".
        /// </summary>
        class AccessTypeTypeConverter : ByteConverter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(
                      new System.Collections.Specialized.StringCollection { "PERSISTENT_AND_REMAIN_ON_TITLE_ACCESS", "RRRSM1", "RRRSM2" });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                if (value.GetType().Name == "String")
                {
                    string str = (string)value;
                    switch (str)
                    {
                        case "PERSISTENT_AND_REMAIN_ON_TITLE_ACCESS":
                            {
                                return (byte)0x00;
                            }
                        case "RRRSM1":
                            {
                                return (byte)0x02;
                            }
                        case "RRRSM2":
                            {
                                return (byte)0x03;
                            }
                        default:
                            {
                                return base.ConvertFrom(context, culture, value);
                            }
                    }
                }
                else
                {
                    return base.ConvertFrom(context, culture, value);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType.Name == "String")
                {
                    if (value.GetType().Name == "String")
                    {
                        return value;
                    }
                    else
                    {
                        string str = value.ToString();
                        // Matches on the decimal text of the value: byte 2 gives "2" and therefore
                        // "RRRSM1".
                        switch (str)
                        {
                            case @"0":
                                {
                                    return @"PERSISTENT_AND_REMAIN_ON_TITLE_ACCESS";
                                }
                            case @"2":
                                {
                                    return @"RRRSM1";
                                }
                            case @"3":
                                {
                                    return @"RRRSM2";
                                }
                            default:
                                {
                                    return base.ConvertTo(context, culture, value, destinationType);
                                }
                        }
                    }
                }
                else
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
            }

        }
        /// <summary>
        /// Same pattern with two names, for 0 and 1. Any other byte is shown as its plain number.
        /// </summary>
        class HDMVTypeConverter : ByteConverter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new StandardValuesCollection(
                      new System.Collections.Specialized.StringCollection { "PERSISTENT_AND_REMAIN_ON_TITLE_ACCESS", "REMAIN_PERSISTENT_ON_TITLE_ACCESS" });
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                if (value.GetType().Name == "String")
                {
                    string str = (string)value;
                    switch (str)
                    {
                        case "PERSISTENT_AND_REMAIN_ON_TITLE_ACCESS":
                            {
                                return (byte)0x00;
                            }
                        case "REMAIN_PERSISTENT_ON_TITLE_ACCESS":
                            {
                                return (byte)0x01;
                            }
                        default:
                            {
                                return base.ConvertFrom(context, culture, value);
                            }
                    }
                }
                else
                {
                    return base.ConvertFrom(context, culture, value);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType.Name == "String")
                {
                    if (value.GetType().Name == "String")
                    {
                        return value;
                    }
                    else
                    {
                        string str = value.ToString();
                        switch (str)
                        {
                            case @"0":
                                {
                                    return @"PERSISTENT_AND_REMAIN_ON_TITLE_ACCESS";
                                }
                            case @"1":
                                {
                                    return @"REMAIN_PERSISTENT_ON_TITLE_ACCESS";
                                }
                            default:
                                {
                                    return base.ConvertTo(context, culture, value, destinationType);
                                }
                        }
                    }
                }
                else
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
            }

        }
    }
}
