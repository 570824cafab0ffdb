/*
 * Holds boolean switches for two sets of video stream field checks, arranged as a two-level tree
 * for a property editor. Each outer options class owns one instance of each of its nested group
 * classes, and each group exposes one bool per stream field. The outer classes, the groups and the
 * group leaves carry the shared BooleanErrorsWarningsListTypeConverter or
 * BooleanErrorWarningTypeConverter together with EWEditor. Constructors create every group and set
 * every flag to true, so a newly built object starts with all listed switches on. Nothing here
 * reads the flags; other code reads them through the public properties.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Windows.Forms;
using Muxer.Mom;
using System.Drawing.Design;

namespace Muxer.Mom
{
    #region M2VOptions

    /// <summary>
    /// Top-level switch set for the M2V checks, with five group properties at PropertyOrder 50, 60,
    /// 70, 80 and 90. Each group is its own nested FilterablePropertyBase subclass carrying the
    /// same converter and editor attributes as this class.
    /// </summary>
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    public class M2VOptions : FilterablePropertyBase
    {
        #region m_FieldValueNotCoincideWithSpecification

        /// <summary>
        /// Backing field for the wrong-value group. The M2VOptions constructor fills it, so it is
        /// null only if a caller assigns null through the setter.
        /// </summary>
        CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;
        /// <summary>
        /// DisplayName and Description come from System.ComponentModel: DisplayName is the label
        /// shown in place of the property name, and Description is the help text for it.
        /// </summary>
        [Description("Field value not coincide with the instructions in the specification.")]
        [DisplayName("Field value incorrect")]
        [PropertyOrder(50)]
        public CFieldValueNotCoincideWithSpecification FieldValueNotCoincideWithSpecification
        {
            get { return m_FieldValueNotCoincideWithSpecification; }
            set { m_FieldValueNotCoincideWithSpecification = value; }
        }

        /// <summary>
        /// Seven flags, one per header field whose value is checked against the specification. The
        /// PropertyOrder values run 10, 40, 50, 60, 70, 80, 90, which places low_delay first.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CFieldValueNotCoincideWithSpecification : FilterablePropertyBase
        {
            /// <summary>
            /// Starts false by the C# default for bool and becomes true only in the constructor
            /// below; the same holds for every m_ flag in these groups.
            /// </summary>
            bool m_low_delay;
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(10)]
            public bool low_delay
            {
                get { return m_low_delay; }
                set { m_low_delay = value; }
            }
            bool m_frame_rate_code;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(40)]
            public bool frame_rate_code
            {
                get { return m_frame_rate_code; }
                set { m_frame_rate_code = value; }
            }
            bool m_aspect_ration;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(50)]
            public bool aspect_ration
            {
                get { return m_aspect_ration; }
                set { m_aspect_ration = value; }
            }
            bool m_display_horisontal_size;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(60)]
            public bool display_horisontal_size
            {
                get { return m_display_horisontal_size; }
                set { m_display_horisontal_size = value; }
            }
            bool m_display_vertical_size;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(70)]
            public bool display_vertical_size
            {
                get { return m_display_vertical_size; }
                set { m_display_vertical_size = value; }
            }
            bool m_profile_and_level_indicator;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(80)]
            public bool profile_and_level_indicator
            {
                get { return m_profile_and_level_indicator; }
                set { m_profile_and_level_indicator = value; }
            }
            bool m_display_extension_parameters;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(90)]
            public bool display_extension_parameters
            {
                get { return m_display_extension_parameters; }
                set { m_display_extension_parameters = value; }
            }
            /// <summary>
            /// Sets all seven flags to true, so a new group has every check enabled until the
            /// editor or a caller clears one.
            /// </summary>
            public CFieldValueNotCoincideWithSpecification()
            {
                m_low_delay = true;
                m_frame_rate_code = true;
                m_aspect_ration = true;
                m_display_horisontal_size = true;
                m_display_vertical_size = true;
                m_profile_and_level_indicator = true;
                m_display_extension_parameters = true;
            }
        }
        #endregion //FieldValueNotCoincideWithSpecification

        #region m_HomogeneityError
        /// <summary>
        /// Group for fields whose value must stay the same over the whole file, per its
        /// Description; PropertyOrder 60 places it right after the wrong-value group.
        /// </summary>
        CHomogeneityError m_HomogeneityError;
        [Description("Field value not identical on all file length.")]
        [DisplayName("Field value changed")]
        [PropertyOrder(60)]
        public CHomogeneityError HomogeneityError
        {
            get { return m_HomogeneityError; }
            set { m_HomogeneityError = value; }
        }

        /// <summary>
        /// Ten flags, ordered 10 through 100 in steps of 10. The bit rate and VBV buffer size each
        /// have separate _value and _extension flags, so the two parts can be switched on and off
        /// independently.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CHomogeneityError : FilterablePropertyBase
        {
            bool m_profile_and_level_indicator;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(10)]
            public bool profile_and_level_indicator
            {
                get { return m_profile_and_level_indicator; }
                set { m_profile_and_level_indicator = value; }
            }
            bool m_horizontal_size_value;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(20)]
            public bool horizontal_size_value
            {
                get { return m_horizontal_size_value; }
                set { m_horizontal_size_value = value; }
            }
            bool m_vertical_size_value;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(30)]
            public bool vertical_size_value
            {
                get { return m_vertical_size_value; }
                set { m_vertical_size_value = value; }
            }
            bool m_aspect_ratio_information;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(40)]
            public bool aspect_ratio_information
            {
                get { return m_aspect_ratio_information; }
                set { m_aspect_ratio_information = value; }
            }
            bool m_frame_rate_code;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(50)]
            public bool frame_rate_code
            {
                get { return m_frame_rate_code; }
                set { m_frame_rate_code = value; }
            }
            bool m_bit_rate_value;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(60)]
            public bool bit_rate_value
            {
                get { return m_bit_rate_value; }
                set { m_bit_rate_value = value; }
            }
            bool m_bit_rate_extension;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(70)]
            public bool bit_rate_extension
            {
                get { return m_bit_rate_extension; }
                set { m_bit_rate_extension = value; }
            }
            bool m_vbv_buffer_size_value;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(80)]
            public bool vbv_buffer_size_value
            {
                get { return m_vbv_buffer_size_value; }
                set { m_vbv_buffer_size_value = value; }
            }
            bool m_vbv_buffer_size_extension;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(90)]
            public bool vbv_buffer_size_extension
            {
                get { return m_vbv_buffer_size_extension; }
                set { m_vbv_buffer_size_extension = value; }
            }
            bool m_progressive_sequence;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(100)]
            public bool progressive_sequence
            {
                get { return m_progressive_sequence; }
                set { m_progressive_sequence = value; }
            }
            /// <summary>
            /// Turns on all ten flags; a field added to this group also needs a line here, or it
            /// will start false.
            /// </summary>
            public CHomogeneityError()
            {
                m_profile_and_level_indicator = true;
                m_horizontal_size_value = true;
                m_vertical_size_value = true;
                m_aspect_ratio_information = true;
                m_frame_rate_code = true;
                m_bit_rate_value = true;
                m_bit_rate_extension = true;
                m_vbv_buffer_size_value = true;
                m_vbv_buffer_size_extension = true;
                m_progressive_sequence = true;
            }
        }
        #endregion //HomogeneityError

        #region m_IndefiniteValueForField
        /// <summary>
        /// The type here is the CIndefiniteValueForField nested in M2VOptions. It is a different
        /// class from the one of the same name inside HEVCOptions, because a nested type name is
        /// scoped to its outer class.
        /// </summary>
        CIndefiniteValueForField m_IndefiniteValueForField;
        [Description("Indefinite value for field.")]
        [DisplayName("Indefinite value for field")]
        [PropertyOrder(70)]
        public CIndefiniteValueForField IndefiniteValueForField
        {
            get { return m_IndefiniteValueForField; }
            set { m_IndefiniteValueForField = value; }
        }

        /// <summary>
        /// Holds only video_format, while the HEVC group of the same name also has frame_rate and
        /// aspect_ration.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CIndefiniteValueForField : FilterablePropertyBase
        {
            bool m_video_format;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(10)]
            public bool video_format
            {
                get { return m_video_format; }
                set { m_video_format = value; }
            }
            public CIndefiniteValueForField()
            {
                m_video_format = true;
            }
        }
        #endregion //IndefiniteValueForField

        #region m_BigValue
        /// <summary>
        /// Group for values above a limit, placed at PropertyOrder 80 after the undefined-value
        /// group.
        /// </summary>
        CBigValue m_BigValue;
        [Description("Field value more then must be by BD specification.")]
        [DisplayName("Field value is big")]
        [PropertyOrder(80)]
        public CBigValue BigValue
        {
            get { return m_BigValue; }
            set { m_BigValue = value; }
        }

        /// <summary>
        /// Four flags ordered 10 to 40: field count in a GOP, B-frame count, bit rate and VBV
        /// buffer size.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CBigValue : FilterablePropertyBase
        {
            bool m_number_of_field_in_GOP;
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(10)]
            public bool number_of_field_in_GOP
            {
                get { return m_number_of_field_in_GOP; }
                set { m_number_of_field_in_GOP = value; }
            }
            bool m_number_of_B_frames;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(20)]
            public bool number_of_B_frames
            {
                get { return m_number_of_B_frames; }
                set { m_number_of_B_frames = value; }
            }
            bool m_bit_rate;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(30)]
            public bool bit_rate
            {
                get { return m_bit_rate; }
                set { m_bit_rate = value; }
            }
            bool m_vbv_buffer_size;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(40)]
            public bool vbv_buffer_size
            {
                get { return m_vbv_buffer_size; }
                set { m_vbv_buffer_size = value; }
            }
            /// <summary>
            /// All four flags start true.
            /// </summary>
            public CBigValue()
            {
                m_number_of_field_in_GOP = true;
                m_number_of_B_frames = true;
                m_bit_rate = true;
                m_vbv_buffer_size = true;
            }
        }
        #endregion //BigValue

        #region m_CombinationIncorrect
        /// <summary>
        /// Last M2V group, at PropertyOrder 90, for values that are legal alone but invalid
        /// together.
        /// </summary>
        CCombinationIncorrect m_CombinationIncorrect;
        [Description("Incorrect combination of parametrs values.")]
        [DisplayName("Incorrect combination")]
        [PropertyOrder(90)]
        public CCombinationIncorrect CombinationIncorrect
        {
            get { return m_CombinationIncorrect; }
            set { m_CombinationIncorrect = value; }
        }

        /// <summary>
        /// Only one pairing is listed so far, as a single flag; further pairings would be added as
        /// more bool properties in the same style.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CCombinationIncorrect : FilterablePropertyBase
        {
            bool m_video_format_frame_rate;
            /// <summary>
            /// A C# identifier cannot hold a semicolon, so the property is named with an underscore
            /// while this DisplayName shows the pair as video_format;frame_rate.
            /// </summary>
            [DisplayName("video_format;frame_rate")]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(10)]
            public bool video_format_frame_rate
            {
                get { return m_video_format_frame_rate; }
                set { m_video_format_frame_rate = value; }
            }
            /// <summary>
            /// Sets the single pairing flag to true.
            /// </summary>
            public CCombinationIncorrect()
            {
                m_video_format_frame_rate = true;
            }
        }
        #endregion //CombinationIncorrect

        /// <summary>
        /// Creates all five groups, each with its own all-true defaults. The group setters take any
        /// instance, including null, so code reading these properties cannot rely on this
        /// constructor alone for non-null groups.
        /// </summary>
        public M2VOptions()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
            m_IndefiniteValueForField = new CIndefiniteValueForField();
            m_BigValue = new CBigValue();
            m_CombinationIncorrect = new CCombinationIncorrect();
        }
    }
    #endregion //M2VOptions


    #region HEVCOptions

    /// <summary>
    /// Switch set for the HEVC checks. It has one group of undefined-value flags at PropertyOrder
    /// 80 and one top-level bool at 200.
    /// </summary>
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    public class HEVCOptions : FilterablePropertyBase
    {
        #region m_IndefiniteValueForField
        /// <summary>
        /// Refers to HEVCOptions.CIndefiniteValueForField, the nested class below, not the M2V type
        /// of the same name.
        /// </summary>
        CIndefiniteValueForField m_IndefiniteValueForField;
        [PropertyOrder(80)]
        [DisplayName("Indefinite value for field")]
        [Description("Indefinite value for field.")]
        public CIndefiniteValueForField IndefiniteValueForField
        {
            get { return m_IndefiniteValueForField; }
            set { m_IndefiniteValueForField = value; }
        }

        /// <summary>
        /// Three flags ordered 10, 20, 30: video format, frame rate and aspect_ration.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CIndefiniteValueForField : FilterablePropertyBase
        {
            bool m_video_format;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(10)]
            public bool video_format
            {
                get { return m_video_format; }
                set { m_video_format = value; }
            }
            bool m_frame_rate;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(20)]
            public bool frame_rate
            {
                get { return m_frame_rate; }
                set { m_frame_rate = value; }
            }
            bool m_aspect_ration;
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(30)]
            public bool aspect_ration
            {
                get { return m_aspect_ration; }
                set { m_aspect_ration = value; }
            }
            /// <summary>
            /// All three flags start true.
            /// </summary>
            public CIndefiniteValueForField()
            {
                m_video_format = true;
                m_frame_rate = true;
                m_aspect_ration = true;
            }
        }
        #endregion //IndefiniteValueForField

        #region m_shiftDTSForBPyramides
        /// <summary>
        /// Unlike the group leaves, this bool has no TypeConverter or Editor attribute. It
        /// therefore does not go through BooleanErrorWarningTypeConverter or EWEditor and keeps the
        /// default handling for a bool property.
        /// </summary>
        bool m_shiftDTSForBPyramides;

        /// <summary>
        /// PropertyOrder 200 is higher than the group's 80, so this switch follows the group.
        /// </summary>
        [PropertyOrder(200)]
        [DisplayName("Shift DTS For B Pyramides")]
        [Description("Shift DTS For B Pyramides")]
        public bool ShiftDTSForBPyramides
        {
            get { return m_shiftDTSForBPyramides; }
            set { m_shiftDTSForBPyramides = value; }
        }
        #endregion //shiftDTSForBPyramides

        /// <summary>
        /// Creates the single group and sets the DTS shift switch to true, so both are on for a new
        /// instance.
        /// </summary>
        public HEVCOptions()
        {
            m_IndefiniteValueForField = new CIndefiniteValueForField();
            m_shiftDTSForBPyramides = true;
        }
    }
    #endregion //HEVCOptions
}
