/*
 * Holds four on/off settings, all true by default, and persists them as XML in a file beside the
 * executable. Load returns the deserialized settings when that file exists and fresh defaults
 * otherwise. Save writes the current instance back. Both go through one shared XmlSerializer,
 * which maps the public read-write properties.
 */
namespace Muxer.Utils
{
    using Muxer;
    using Muxer.ObjectEditorAttributes;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;

    [TypeConverter(typeof(PropertySorter))]
    public class Options
    {
        private bool m_create_clip_info = true;
        private bool m_create_clip_info_xml = true;
        private bool m_create_play_list = true;
        private bool m_create_play_list_xml = true;
        /// <summary>
        /// Built once for the type and shared by LoadFromXML and SaveToXML.
        /// </summary>
        public static XmlSerializer xmlSerializer = new XmlSerializer(typeof(Options));

        private static string fileName()
        {
            // The directory and file name are joined with a backslash, following Windows path
            // form.
            return (Path.GetDirectoryName(Application.ExecutablePath) + @"\D_Tools.ini");
        }

        public static Options Load()
        {
            string path = fileName();
            if (File.Exists(path))
            {
                return LoadFromXML(path);
            }
            return new Options();
        }

        /// <summary>
        /// The reader rejects documents that contain a DTD, and any deserialization error reaches
        /// the caller of Load.
        /// </summary>
        private static Options LoadFromXML(string fileName)
        {
            XmlReader reader = new XmlTextReader(fileName) { DtdProcessing = DtdProcessing.Prohibit };
            Options options = (Options) xmlSerializer.Deserialize(reader);
            reader.Close();
            return options;
        }

        public void Save()
        {
            this.SaveToXML(fileName());
        }

        /// <summary>
        /// Writes tab-indented UTF-16 XML, replacing any existing file at that path.
        /// </summary>
        private void SaveToXML(string fileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.Encoding = Encoding.Unicode;
            XmlWriter writer = XmlWriter.Create(fileName, settings);
            xmlSerializer.Serialize(writer, this);
            writer.Close();
        }
        
        /// <summary>
        /// The PropertyOrder numbers, 10 to 40 in steps of 10, rank these four properties for the
        /// PropertySorter converter declared on the class.
        /// </summary>
        [PropertyOrder(10)]
        public bool CreateClipInfo
        {
            get
            {
                return this.m_create_clip_info;
            }
            set
            {
                this.m_create_clip_info = value;
            }
        }
        [PropertyOrder(20)]
        public bool CreateClipInfoXml
        {
            get
            {
                return this.m_create_clip_info_xml;
            }
            set
            {
                this.m_create_clip_info_xml = value;
            }
        }
        [PropertyOrder(30)]
        public bool CreatePlayList
        {
            get
            {
                return this.m_create_play_list;
            }
            set
            {
                this.m_create_play_list = value;
            }
        }
        [PropertyOrder(40)]
        public bool CreatePlayListXml
        {
            get
            {
                return this.m_create_play_list_xml;
            }
            set
            {
                this.m_create_play_list_xml = value;
            }
        }
    }
}
