/*
 * Keeps the program's settings as one object that holds an output-files options object and one
 * options object per stream format, and stores it as XML in Options.xml beside the executable.
 * Load and Save go through a shared XmlSerializer for Options, which hands control to WriteXml and
 * ReadXml. Those two methods write and read each child as its own element, in one fixed order,
 * using per-type serializers built in the static constructor.
 */
namespace Muxer.Mom
{
    using Muxer.ObjectEditorAttributes;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using Muxer.Utils;

    [Serializable, TypeConverter(typeof(PropertySorter))]
    public class Options : FilterablePropertyBase, IXmlSerializable
    {
        private OutputFilesOptions m_OutputFilesOptions;
        public M2VOptions m_M2VOptions;
        public HEVCOptions m_HEVCOptions;
        public AVCOptions m_AVCOptions;
        private VC1Options m_VC1Options;
        private AC3Options m_AC3Options;
        private EC3Options m_EC3Options;
        private MLPOptions m_MLPOptions;
        private DTSOptions m_DTSOptions;
        private WAVOptions m_WAVOptions;

        /// <summary>
        /// These are built once in the static constructor and shared by all instances, and WriteXml
        /// and ReadXml rely on them being set. Each XmlSerializer built with an XmlRootAttribute
        /// generates a new serialization assembly, so holding them in statics avoids paying that
        /// cost on every load or save.
        /// </summary>
        public static XmlSerializer xmlSerializer;
        public static XmlSerializer xmlOutputSerializer;
        public static XmlSerializer xmlM2VSerializer;
        public static XmlSerializer xmlHEVCSerializer;
        public static XmlSerializer xmlAVCSerializer;
        public static XmlSerializer xmlVC1Serializer;
        public static XmlSerializer xmlAC3Serializer;
        public static XmlSerializer xmlEC3Serializer;
        public static XmlSerializer xmlMLPSerializer;
        public static XmlSerializer xmlDTSSerializer;
        public static XmlSerializer xmlWAVSerializer;

        /// <summary>
        /// The PropertyOrder numbers feed the PropertySorter type converter declared on the class.
        /// The XmlElement attributes have no effect on the written order: because the class
        /// implements IXmlSerializable, XmlSerializer ignores member attributes and calls WriteXml
        /// instead.
        /// </summary>
        [DisplayName("Output"), Description("Output files formats.")]
        [XmlElement]
        [PropertyOrder(10)]
        public OutputFilesOptions OutputFilesOptions
        {
            get { return m_OutputFilesOptions; }
            set { m_OutputFilesOptions = value; }
        }

        [DisplayName("M2V"), Description("Options for M2V format.")]
        [XmlElement]
        [PropertyOrder(20)]
        public M2VOptions M2VOptions
        {
            get { return m_M2VOptions; }
            set { m_M2VOptions = value; }
        }

        [DisplayName("HEVC"), Description("Options for HEVC format.")]
        [XmlElement]
        [PropertyOrder(25)]
        public HEVCOptions HEVCOptions
        {
            get { return m_HEVCOptions; }
            set { m_HEVCOptions = value; }
        }

        [DisplayName("AVC"), Description("Options for AVC format.")]
        [XmlElement]
        [PropertyOrder(30)]
        public AVCOptions AVCOptions
        {
            get { return m_AVCOptions; }
            set { m_AVCOptions = value; }
        }

        [DisplayName("VC1"), Description("Options for VC1 format.")]
        [XmlElement]
        [PropertyOrder(40)]
        public VC1Options VC1Options
        {
            get { return m_VC1Options; }
            set { m_VC1Options = value; }
        }

        [DisplayName("AC3"), Description("Options for AC3 format.")]
        [XmlElement]
        [PropertyOrder(50)]
        public AC3Options AC3Options
        {
            get { return m_AC3Options; }
            set { m_AC3Options = value; }
        }

        [DisplayName("EC3"), Description("Options for EC3 format.")]
        [XmlElement]
        [PropertyOrder(50)]
        public EC3Options EC3Options
        {
            get { return m_EC3Options; }
            set { m_EC3Options = value; }
        }

        [DisplayName("MLP"), Description("Options for MLP format.")]
        [XmlElement]
        [PropertyOrder(60)]
        public MLPOptions MLPOptions
        {
            get { return m_MLPOptions; }
            set { m_MLPOptions = value; }
        }

        [DisplayName("DTS"), Description("Options for DTS format.")]
        [XmlElement]
        [PropertyOrder(70)]
        public DTSOptions DTSOptions
        {
            get { return m_DTSOptions; }
            set { m_DTSOptions = value; }
        }

        [DisplayName("WAV"), Description("Options for WAV format.")]
        [XmlElement]
        [PropertyOrder(80)]
        public WAVOptions WAVOptions
        {
            get { return m_WAVOptions; }
            set { m_WAVOptions = value; }
        }


        public void WriteXml(XmlWriter writer)
        {
            // Mapping the empty prefix to the empty namespace keeps each child element from
            // carrying the xsi and xsd namespace declarations that XmlSerializer adds by default.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add(string.Empty, string.Empty);
            // The order of these calls must match ReadXml exactly. Each element is named by its
            // serializer's XmlRootAttribute, so the AC3 child is written as an AC3Options element.
            xmlOutputSerializer.Serialize(writer, OutputFilesOptions, ns);
            xmlM2VSerializer.Serialize(writer, M2VOptions, ns);
            xmlHEVCSerializer.Serialize(writer, HEVCOptions, ns);
            xmlAVCSerializer.Serialize(writer, AVCOptions, ns);
            xmlVC1Serializer.Serialize(writer, VC1Options, ns);
            xmlAC3Serializer.Serialize(writer, AC3Options, ns);
            xmlEC3Serializer.Serialize(writer, EC3Options, ns);
            xmlMLPSerializer.Serialize(writer, MLPOptions, ns);
            xmlDTSSerializer.Serialize(writer, DTSOptions, ns);
            xmlWAVSerializer.Serialize(writer, WAVOptions, ns);
        }

        /// <summary>
        /// Runs with the reader on the Options start element. Each Deserialize call consumes one
        /// child element and leaves the reader on the next one. If a child is missing or out of
        /// order, the matching Deserialize throws, so this sequence must mirror WriteXml.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement();
            OutputFilesOptions = (OutputFilesOptions)xmlOutputSerializer.Deserialize(reader);
            M2VOptions = (M2VOptions)xmlM2VSerializer.Deserialize(reader);
            HEVCOptions = (HEVCOptions)xmlHEVCSerializer.Deserialize(reader);
            AVCOptions = (AVCOptions)xmlAVCSerializer.Deserialize(reader);
            VC1Options = (VC1Options)xmlVC1Serializer.Deserialize(reader);
            AC3Options = (AC3Options)xmlAC3Serializer.Deserialize(reader);
            EC3Options = (EC3Options)xmlEC3Serializer.Deserialize(reader);
            MLPOptions = (MLPOptions)xmlMLPSerializer.Deserialize(reader);
            DTSOptions = (DTSOptions)xmlDTSSerializer.Deserialize(reader);
            WAVOptions = (WAVOptions)xmlWAVSerializer.Deserialize(reader);
            // Consumes the closing Options tag so the outer serializer continues past this
            // element.
            reader.ReadEndElement();
        }

        /// <summary>
        /// IXmlSerializable requires this method, and returning null is the usual answer when no
        /// schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Every child starts filled with its type's defaults, so a fresh Options, such as the one
        /// Load returns when no file exists, has no null child.
        /// </summary>
        public Options()
        {
            m_OutputFilesOptions = new OutputFilesOptions();
            m_M2VOptions = new M2VOptions();
            m_HEVCOptions = new HEVCOptions();
            m_AVCOptions = new AVCOptions();
            m_VC1Options = new VC1Options();
            m_AC3Options = new AC3Options();
            m_EC3Options = new EC3Options();
            m_MLPOptions = new MLPOptions();
            m_DTSOptions = new DTSOptions();
            m_WAVOptions = new WAVOptions();
        }

        /// <summary>
        /// Runs once before the type is first used, so the serializers exist before any Load, Save,
        /// WriteXml or ReadXml call.
        /// </summary>
        static Options()
        {
            xmlSerializer = new XmlSerializer(typeof(Options));
            // These root names are the element names that WriteXml emits and ReadXml expects,
            // which keeps the two methods in step.
            xmlOutputSerializer = new XmlSerializer(typeof(OutputFilesOptions), new XmlRootAttribute("OutputFilesOptions"));
            xmlM2VSerializer = new XmlSerializer(typeof(M2VOptions), new XmlRootAttribute("M2VOptions"));
            xmlHEVCSerializer = new XmlSerializer(typeof(HEVCOptions), new XmlRootAttribute("HEVCOptions"));
            xmlAVCSerializer = new XmlSerializer(typeof(AVCOptions), new XmlRootAttribute("AVCOptions"));
            xmlVC1Serializer = new XmlSerializer(typeof(VC1Options), new XmlRootAttribute("VC1Options"));
            xmlAC3Serializer = new XmlSerializer(typeof(AC3Options), new XmlRootAttribute("AC3Options"));
            xmlEC3Serializer = new XmlSerializer(typeof(EC3Options), new XmlRootAttribute("EC3Options"));
            xmlMLPSerializer = new XmlSerializer(typeof(MLPOptions), new XmlRootAttribute("MLPOptions"));
            xmlDTSSerializer = new XmlSerializer(typeof(DTSOptions), new XmlRootAttribute("DTSOptions"));
            xmlWAVSerializer = new XmlSerializer(typeof(WAVOptions), new XmlRootAttribute("WAVOptions"));
        }

        /// <summary>
        /// The path is the executable's folder plus the file name; for example, C:\Tools\Muxer.exe
        /// gives C:\Tools\Options.xml.
        /// </summary>
        private static string fileName()
        {
            return Path.GetDirectoryName(Application.ExecutablePath) + "\\Options.xml";
        }

        public static Options Load()
        {
            string fileName = Options.fileName();
            // A missing file is not an error: the caller gets default settings, and nothing is
            // written until Save is called.
            if (File.Exists(fileName))
            {
                return LoadFromXML(fileName);
            }
            return new Options();
        }

        private static Options LoadFromXML(string fileName)
        {
            XmlTextReader reader = new XmlTextReader(fileName);
            // With DTDs prohibited, a file containing a DOCTYPE fails with an XmlException instead
            // of being processed.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            // XmlSerializer builds the instance with the parameterless constructor and then calls
            // ReadXml on it, so the default children are replaced by the ones read from the file.
            Options options = (Options)xmlSerializer.Deserialize(reader);
            reader.Close();
            return options;
        }

        public void Save()
        {
            SaveToXML(fileName());
        }

        /// <summary>
        /// The shared serializer writes an Options root element and calls WriteXml inside it; any
        /// existing file at the path is overwritten.
        /// </summary>
        private void SaveToXML(string fileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            // Encoding.Unicode produces UTF-16 little-endian output, and the XML declaration names
            // that encoding.
            settings.Encoding = Encoding.Unicode;
            XmlWriter writer = XmlWriter.Create(fileName, settings);
            xmlSerializer.Serialize(writer, this);
            // Closing the writer flushes its buffered output, so without this call the file could
            // be left empty or cut short.
            writer.Close();
        }
    }
}
