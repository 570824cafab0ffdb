/*
 * Models a movie-object table that can be edited in a property grid, saved to and loaded from XML,
 * and written out as binary. MovieObjectFile owns the top level and a static XmlSerializer shared
 * by LoadFromXML and SaveToXML. Mux walks the tree downward: each level writes its own fields to
 * the same MyBitWriter and then calls Mux on its children in array order. MuxToFile wraps this
 * with a fresh writer. The order of the SetBits and write calls inside each Mux is the binary
 * layout, so reordering them changes the output.
 */
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Text;
using Muxer.Utils;
using Muxer.ObjectEditorAttributes;

namespace Muxer.MovieObject
{
    [TypeConverter(typeof(PropertySorter))]
    public class MovieObjectFile : FilterablePropertyBase, IMuxer
    {
        /// <summary>
        /// The public property has no setter, so XmlSerializer neither writes nor reads it. It
        /// keeps the "MOBJ" set by the constructor, even after LoadFromXML.
        /// </summary>
        private string type_indicatorField;

        private string version_numberField;

        private MovieObjectFileMovieObjects movieObjectsField;

        private MovieObjectFileExtensionData extensionDataField;

        [PropertyOrder(10)]
        public string type_indicator
        {
            get
            {
                return this.type_indicatorField;
            }
        }

        /// <summary>
        /// The converter limits property-grid editing to two values. Code and XML can still assign
        /// any string, and Mux writes whatever is stored.
        /// </summary>
        [PropertyOrder(20)]
        [TypeConverter(typeof(VersionNumberTypeConverter))]
        public string version_number
        {
            get
            {
                return this.version_numberField;
            }
            set
            {
                this.version_numberField = value;
            }
        }

        [PropertyOrder(30)]
        public MovieObjectFileMovieObjects MovieObjects
        {
            get
            {
                return this.movieObjectsField;
            }
            set
            {
                this.movieObjectsField = value;
            }
        }

        /// <summary>
        /// Hidden from the property grid by Browsable(false) but still part of the XML. Mux does
        /// not write it.
        /// </summary>
        [PropertyOrder(40)]
        [Browsable(false)]
        public MovieObjectFileExtensionData ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        /// <summary>
        /// Built once in the static constructor and reused by LoadFromXML and SaveToXML, because
        /// creating an XmlSerializer for a type is costly.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer xmlSerializer;

        public static MovieObjectFile LoadFromXML(string fileName)
        {
            System.Xml.XmlTextReader xmlReader = new XmlTextReader(fileName);
            // With no resolver, the reader does not fetch external DTDs or entities that the XML
            // refers to.
            xmlReader.XmlResolver = null;
            // The serializer creates the object through the public constructor, so the defaults
            // set there remain for any element absent from the file.
            MovieObjectFile movieObjectFile = (MovieObjectFile)
                xmlSerializer.Deserialize(xmlReader);
            xmlReader.Close();
            return movieObjectFile;
        }

        public void SaveToXML(string fileName)
        {
            System.Xml.XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.IndentChars = "	";
            // Encoding.Unicode gives UTF-16 little-endian output, indented with tabs.
            xmlSettings.Encoding = System.Text.Encoding.Unicode;

            System.Xml.XmlWriter xmlWriter = XmlWriter.Create(fileName, xmlSettings);
            xmlSerializer.Serialize(xmlWriter, this);
            xmlWriter.Close();
        }

        /// <summary>
        /// The two header strings come first. With the defaults "MOBJ" and "0200" they take 8
        /// bytes, at one byte per ASCII character. Then come a reserved slot, zero padding and the
        /// movie-object table.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            bw.WriteASCIIString(type_indicator);
            bw.WriteASCIIString(version_number);

            // Reserves a slot of width 4 under this key, then FillByByte pads with zeros before
            // the movie-object table starts.
            bw.ReserveAddress("MOVIE_OBJECTS_DATA_START", 4);
            bw.FillByByte(0, 28);

            // Called without a null check, so MovieObjects must be non-null here; the constructor
            // guarantees this for a new instance.
            MovieObjects.Mux(bw);
        }

        /// <summary>
        /// Creates a new writer on each call, so nothing carries over between output files.
        /// </summary>
        public void MuxToFile(string fileName)
        {
            MyBitWriter bw = new MyBitWriter();
            Mux(bw);
            bw.WriteToFile(fileName);
        }

        /// <summary>
        /// Exclusive standard values make the grid show a drop-down with only "0100" and "0200"
        /// instead of a free text box.
        /// </summary>
        class VersionNumberTypeConverter : StringConverter
        {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return true;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return new TypeConverter.StandardValuesCollection(
                    new System.Collections.Specialized.StringCollection() { "0100", "0200" });
            }
        }
        static MovieObjectFile()
        {
            xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(MovieObjectFile));
        }

        /// <summary>
        /// The defaults let a freshly created object be muxed at once, with an empty movie-object
        /// table.
        /// </summary>
        public MovieObjectFile()
        {
            type_indicatorField = "MOBJ";
            version_numberField = "0200";

            movieObjectsField = new MovieObjectFileMovieObjects();
            extensionDataField = new MovieObjectFileExtensionData();
        }
    }

    [TypeConverter(typeof(PropertySorter))]
    public class MovieObjectFileMovieObjects : FilterablePropertyBase, IMuxer
    {
        /// <summary>
        /// Starts as an empty array; Mux also treats null as zero objects.
        /// </summary>
        private MovieObjectFileMovieObjectsMovieObject[] loop_MovieObjectField = new MovieObjectFileMovieObjectsMovieObject[0];

        [PropertyOrder(10)]
        public MovieObjectFileMovieObjectsMovieObject[] Loop_MovieObject
        {
            get
            {
                return this.loop_MovieObjectField;
            }
            set
            {
                this.loop_MovieObjectField = value;
            }
        }

        public void Mux(MyBitWriter bw)
        {
            // Opens a size field under the "Movie_Objects" key; the WriteSize call at the end must
            // use the same key to close it.
            bw.ReserveSize("Movie_Objects", 4);
            bw.FillByByte(0, 4);

            // A 16-bit count, followed by each object's own output in array order.
            bw.SetBits(Loop_MovieObject != null ? Loop_MovieObject.Length : 0, 16);
            if (Loop_MovieObject != null)
            {
                foreach (var o in Loop_MovieObject)
                    o.Mux(bw);
            }

            bw.WriteSize("Movie_Objects");
        }
    }

    [TypeConverter(typeof(PropertySorter))]
    public class MovieObjectFileMovieObjectsMovieObject : FilterablePropertyBase, IMuxer
    {
        private MovieObjectFileMovieObjectsMovieObjectTerminalInfo terminalInfoField = new MovieObjectFileMovieObjectsMovieObjectTerminalInfo();

        /// <summary>
        /// Mux reads Length without a null check, so this must stay non-null. An empty array writes
        /// a count of 0.
        /// </summary>
        private MovieObjectFileMovieObjectsMovieObjectCommand[] loop_navigation_commandField = new MovieObjectFileMovieObjectsMovieObjectCommand[0];

        [PropertyOrder(10)]
        public MovieObjectFileMovieObjectsMovieObjectTerminalInfo TerminalInfo
        {
            get
            {
                return this.terminalInfoField;
            }
            set
            {
                this.terminalInfoField = value;
            }
        }

        [PropertyOrder(20)]
        public MovieObjectFileMovieObjectsMovieObjectCommand[] Loop_navigation_command
        {
            get
            {
                return this.loop_navigation_commandField;
            }
            set
            {
                this.loop_navigation_commandField = value;
            }
        }

        /// <summary>
        /// Layout per object: 16 bits of terminal info, a 16-bit command count, then each command's
        /// Mux output in order.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            this.TerminalInfo.Mux(bw);
            bw.SetBits(this.Loop_navigation_command.Length, 16);
            foreach (var nci in this.Loop_navigation_command)
            {
                nci.Mux(bw);
            }
        }
    }

    [TypeConverter(typeof(PropertySorter))]
    public class MovieObjectFileMovieObjectsMovieObjectTerminalInfo : FilterablePropertyBase, IMuxer
    {
        private bool resume_intention_flagField;

        private bool menu_call_maskField;

        private bool title_search_maskField;

        [PropertyOrder(10)]
        public bool resume_intention_flag
        {
            get
            {
                return this.resume_intention_flagField;
            }
            set
            {
                this.resume_intention_flagField = value;
            }
        }

        [PropertyOrder(20)]
        public bool menu_call_mask
        {
            get
            {
                return this.menu_call_maskField;
            }
            set
            {
                this.menu_call_maskField = value;
            }
        }

        [PropertyOrder(30)]
        public bool title_search_mask
        {
            get
            {
                return this.title_search_maskField;
            }
            set
            {
                this.title_search_maskField = value;
            }
        }

        public void Mux(MyBitWriter bw)
        {
            // Three flag bits plus 13 zero bits make exactly 16 bits, so the command count that
            // follows starts on a 16-bit boundary.
            bw.SetBits(this.resume_intention_flag ? 1 : 0, 1);
            bw.SetBits(this.menu_call_mask ? 1 : 0, 1);
            bw.SetBits(this.title_search_mask ? 1 : 0, 1);
            bw.SetBits(0, 13);
        }
    }
}
