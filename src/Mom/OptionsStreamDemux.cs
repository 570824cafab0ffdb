/*
 * Holds user-editable option sets for stream checks, organised as nested objects for a property
 * grid. DTSOptions groups two categories of checks, values that disagree with the specification
 * and values that change across the file, and WAVOptions groups one category for indefinite field
 * values. Each category is a nested class holding one bool per stream field. Each outer
 * constructor creates its category objects, and each category constructor sets every flag to true,
 * so a fresh options object starts with all flags set. Display names, descriptions, ordering and
 * the EWEditor and converter attributes shape how these objects appear and are edited; the flags
 * themselves carry no logic.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Drawing.Design;

namespace Muxer.Mom
{
    /// <summary>
    /// Editor and TypeConverter are System.ComponentModel attributes. They tell a property grid to
    /// edit this object with EWEditor and to convert it with
    /// BooleanErrorsWarningsListTypeConverter. The same pair is repeated on each nested category
    /// class.
    /// </summary>
    [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    public class DTSOptions
        : FilterablePropertyBase
    {
        /// <summary>
        /// DisplayName is the label the grid shows and Description is its help text; both come from
        /// System.ComponentModel and do not affect the stored value.
        /// </summary>
        [PropertyOrder(10)]
        [DisplayName("Field value incorrect")]
        [Description("Field value not coincide with the instructions in the specification.")]
        public CFieldValueNotCoincideWithSpecification FieldValueNotCoincideWithSpecification
        {
            get { return m_FieldValueNotCoincideWithSpecification; }
            set { m_FieldValueNotCoincideWithSpecification = value; }
        }
        private CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;

        [PropertyOrder(20)]
        [DisplayName("Field value changed")]
        [Description("Field value not identical on all file length.")]
        public CHomogeneityError HomogeneityError
        {
            get { return m_HomogeneityError; }
            set { m_HomogeneityError = value; }
        }
        private CHomogeneityError m_HomogeneityError;

        /// <summary>
        /// Both categories are created here, so a new DTSOptions never exposes a null category. The
        /// setters still accept null if a caller assigns one.
        /// </summary>
        public DTSOptions()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
        }

        /// <summary>
        /// One flag per field whose value is compared against the specification. It has five flags
        /// here, without extension_assignment.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CFieldValueNotCoincideWithSpecification
            : FilterablePropertyBase
        {
            /// <summary>
            /// Each flag is a plain bool. How it is displayed is left to
            /// BooleanErrorWarningTypeConverter and EWEditor. Passed to a log item's bool
            /// constructor, true would select Error and false Warrning.
            /// </summary>
            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Duration of synchronized frame")]
            public bool duration_of_synchronized_frame
            {
                get { return m_duration_of_synchronized_frame; }
                set { m_duration_of_synchronized_frame = value; }
            }
            private bool m_duration_of_synchronized_frame;
            
            [PropertyOrder(20)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Sampling frequency")]
            public bool sampling_frequency
            {
                get { return m_sampling_frequency; }
                set { m_sampling_frequency = value; }
            }
            private bool m_sampling_frequency;

            [PropertyOrder(30)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Bit rate")]
            public bool bitrate
            {
                get { return m_bitrate; }
                set { m_bitrate = value; }
            }
            private bool m_bitrate;

            /// <summary>
            /// The ordering values in this class run 10, 20, 30, 50 and 60, and that ordering is
            /// set by these numbers, not by the type of each flag.
            /// </summary>
            [PropertyOrder(50)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Audio channel arrangement")]
            public bool audio_channel_arrangement
            {
                get { return m_audio_channel_arrangement; }
                set { m_audio_channel_arrangement = value; }
            }
            private bool m_audio_channel_arrangement;

            [PropertyOrder(60)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Low frequency effects flag")]
            public bool low_frequency_effects_flag
            {
                get { return m_low_frequency_effects_flag; }
                set { m_low_frequency_effects_flag = value; }
            }
            private bool m_low_frequency_effects_flag;

            /// <summary>
            /// Every flag starts as true. Code that builds options without this constructor would
            /// see the bool default of false instead.
            /// </summary>
            public CFieldValueNotCoincideWithSpecification()
            {
                m_duration_of_synchronized_frame = true;
                m_sampling_frequency = true;
                m_bitrate = true;
                m_audio_channel_arrangement = true;
                m_low_frequency_effects_flag = true;
            }
        }

        /// <summary>
        /// Flags for fields whose value is expected to stay the same over the whole file, as the
        /// Description on HomogeneityError says. This class has six flags.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CHomogeneityError
            : FilterablePropertyBase
        {
            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Duration of synchronized frame")]
            public bool duration_of_synchronized_frame
            {
                get { return m_duration_of_synchronized_frame; }
                set { m_duration_of_synchronized_frame = value; }
            }
            private bool m_duration_of_synchronized_frame;

            /// <summary>
            /// Here bitrate has order 20 and sampling_frequency has 30, the reverse of their
            /// numbers in CFieldValueNotCoincideWithSpecification.
            /// </summary>
            [PropertyOrder(20)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Bit rate")]
            public bool bitrate
            {
                get { return m_bitrate; }
                set { m_bitrate = value; }
            }
            private bool m_bitrate;

            [PropertyOrder(30)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Sampling frequency")]
            public bool sampling_frequency
            {
                get { return m_sampling_frequency; }
                set { m_sampling_frequency = value; }
            }
            private bool m_sampling_frequency;

            [PropertyOrder(40)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Audio channel arrangement")]
            public bool audio_channel_arrangement
            {
                get { return m_audio_channel_arrangement; }
                set { m_audio_channel_arrangement = value; }
            }
            private bool m_audio_channel_arrangement;

            [PropertyOrder(50)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Low frequency effects flag")]
            public bool low_frequency_effects_flag
            {
                get { return m_low_frequency_effects_flag; }
                set { m_low_frequency_effects_flag = value; }
            }
            private bool m_low_frequency_effects_flag;

            /// <summary>
            /// extension_assignment exists only in this category, not in
            /// CFieldValueNotCoincideWithSpecification.
            /// </summary>
            [PropertyOrder(60)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            [DisplayName("Extension assignment")]
            public bool extension_assignment
            {
                get { return m_extension_assignment; }
                set { m_extension_assignment = value; }
            }
            private bool m_extension_assignment;

            /// <summary>
            /// Sets all six flags to true, matching the all-true start of the other categories.
            /// </summary>
            public CHomogeneityError()
            {
                m_duration_of_synchronized_frame = true;
                m_bitrate = true;
                m_sampling_frequency = true;
                m_audio_channel_arrangement = true;
                m_low_frequency_effects_flag = true;
                m_extension_assignment = true;
            }
        }

    }

    /// <summary>
    /// Uses the same editor and converter attributes as DTSOptions. It holds a single category.
    /// </summary>
    [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    public class WAVOptions
        : FilterablePropertyBase
    {
        /// <summary>
        /// The only category here carries order 30. That value orders it among this object's own
        /// properties only.
        /// </summary>
        [PropertyOrder(30)]
        [DisplayName("Indefinite value for field")]
        [Description("Indefinite value for field.")]
        public CIndefiniteValueForField IndefiniteValueForField
        {
            get { return m_IndefiniteValueForField; }
            set { m_IndefiniteValueForField = value; }
        }
        private CIndefiniteValueForField m_IndefiniteValueForField;        

        /// <summary>
        /// Creates the category so the grid has a non-null object to expand.
        /// </summary>
        public WAVOptions()
        {
            m_IndefiniteValueForField = new CIndefiniteValueForField();
        }

        [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CIndefiniteValueForField
            : FilterablePropertyBase
        {
            /// <summary>
            /// No DisplayName is given, so a property grid falls back to the property name
            /// audio_data_payload_size as its label.
            /// </summary>
            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(System.Drawing.Design.UITypeEditor))]
            public bool audio_data_payload_size
            {
                get { return m_audio_data_payload_size; }
                set { m_audio_data_payload_size = value; }
            }
            private bool m_audio_data_payload_size;

            /// <summary>
            /// The single flag starts as true, like every flag in the DTS categories.
            /// </summary>
            public CIndefiniteValueForField()
            {
                m_audio_data_payload_size = true;
            }
        }

    }
}
