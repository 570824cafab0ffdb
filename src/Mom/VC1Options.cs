/*
 * Holds a tree of boolean switches, one per named check, grouped into five categories that are
 * each exposed as a property of the outer options object. The outer constructor builds one
 * instance of every category class, and each category constructor sets all of its own switches to
 * true, so a newly created object starts with every switch on. The properties only wrap their
 * fields, with no validation or change notification, so whatever reads the switches does so from
 * outside this code. Attributes from System.ComponentModel and the project's own attribute
 * namespace tell a property grid how to order, label, describe, convert and edit each entry.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Drawing.Design;

namespace Muxer.Mom
{
    /// <summary>
    /// The outer class and every nested category class carry the same editor and list converter.
    /// The individual switches use BooleanErrorWarningTypeConverter instead.
    /// </summary>
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    public class VC1Options : FilterablePropertyBase
    {
        /// <summary>
        /// These are the backing fields for the five categories. The constructor assigns each one,
        /// so they are non-null after construction unless a setter later stores null, which the
        /// setters accept without any check.
        /// </summary>
        CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;
        CHomogeneityError m_HomogeneityError;
        CIndefiniteValueForField m_IndefiniteValueForField;
        CBigValue m_BigValue;
        CCombinationIncorrect m_CombinationIncorrect;

        /// <summary>
        /// The outer PropertyOrder values step by ten from 60 to 100 and set the order in which the
        /// categories are listed. DisplayName replaces the property name in the grid, and
        /// Description supplies its help text.
        /// </summary>
        [PropertyOrder(60)]
        [DisplayName("Field value incorrect")]
        [Description("Field value not coincide with the instructions in the specification.")]
        public CFieldValueNotCoincideWithSpecification FieldValueNotCoincideWithSpecification { get { return m_FieldValueNotCoincideWithSpecification; } set { m_FieldValueNotCoincideWithSpecification = value; } }

        /// <summary>
        /// The attribute order within a block makes no difference to reflection. This category
        /// still sorts second by its PropertyOrder of 70.
        /// </summary>
        [DisplayName("Field value changed")]
        [PropertyOrder(70)]
        [Description("Field value not identical on all file length.")]
        public CHomogeneityError HomogeneityError { get { return m_HomogeneityError; } set { m_HomogeneityError = value; } }

        [DisplayName("Indefinite value for field")]
        [PropertyOrder(80)]
        [Description("Indefinite value for field.")]
        public CIndefiniteValueForField IndefiniteValueForField { get { return m_IndefiniteValueForField; } set { m_IndefiniteValueForField = value; } }

        [PropertyOrder(90)]
        [DisplayName("Field value is big")]
        [Description("Field value more then must be by BD specification.")]
        public CBigValue BigValue { get { return m_BigValue; } set { m_BigValue = value; } }

        /// <summary>
        /// This category sorts last by its PropertyOrder of 100, even though its attributes are
        /// written in a different order from the others.
        /// </summary>
        [Description("Incorrect combination of parametrs values.")]
        [DisplayName("Incorrect combination")]
        [PropertyOrder(100)]
        public CCombinationIncorrect CombinationIncorrect { get { return m_CombinationIncorrect; } set { m_CombinationIncorrect = value; } }

        /// <summary>
        /// Creates every category before the object is used. On a fresh instance, callers can read
        /// a switch through a chain such as BigValue.bit_rate without a null check.
        /// </summary>
        public VC1Options()
            : base()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
            m_IndefiniteValueForField = new CIndefiniteValueForField();
            m_BigValue = new CBigValue();
            m_CombinationIncorrect = new CCombinationIncorrect();
        }

        /// <summary>
        /// This category has six switches, one per field. None of them carry a DisplayName, so the
        /// grid shows the property names as written, including their upper-case and underscore
        /// spelling.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CFieldValueNotCoincideWithSpecification : FilterablePropertyBase
        {
            /// <summary>
            /// Each bool backs the public property of the same name below. All six are set in the
            /// constructor rather than left at the bool default of false.
            /// </summary>
            bool m_Profile;

            bool m_Level;

            bool m_FRAMERATENR;

            bool m_FRAMERATEDR;

            bool m_ASPECT_RATIO_FLAG;

            bool m_ASPECT_RATIO;

            /// <summary>
            /// The order values here are 10, 20, then 100 through 130. Profile and Level therefore
            /// sort ahead of the frame-rate and aspect-ratio switches, whatever the declaration
            /// order.
            /// </summary>
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool Profile { get { return m_Profile; } set { m_Profile = value; } }

            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool Level { get { return m_Level; } set { m_Level = value; } }

            [PropertyOrder(100)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool FRAMERATENR { get { return m_FRAMERATENR; } set { m_FRAMERATENR = value; } }

            [PropertyOrder(110)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool FRAMERATEDR { get { return m_FRAMERATEDR; } set { m_FRAMERATEDR = value; } }

            [PropertyOrder(120)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool ASPECT_RATIO_FLAG { get { return m_ASPECT_RATIO_FLAG; } set { m_ASPECT_RATIO_FLAG = value; } }

            [PropertyOrder(130)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool ASPECT_RATIO { get { return m_ASPECT_RATIO; } set { m_ASPECT_RATIO = value; } }

            /// <summary>
            /// Sets all six switches to true. Any switch added to this class needs its own line
            /// here, or it starts as false, which is the default for a bool field.
            /// </summary>
            public CFieldValueNotCoincideWithSpecification()
                : base()
            {
                m_Profile = true;
                m_Level = true;
                m_FRAMERATENR = true;
                m_FRAMERATEDR = true;
                m_ASPECT_RATIO_FLAG = true;
                m_ASPECT_RATIO = true;
            }
        }

        /// <summary>
        /// This category has nine switches ordered 10 through 90. ASPECT_RATIO, FRAMERATENR,
        /// FRAMERATEDR, bit_rate and buffer_size have the same names as switches in other
        /// categories, but they are separate fields, so changing one leaves the others alone.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CHomogeneityError : FilterablePropertyBase
        {
            bool m_MAX_CODED_WIDTH;

            bool m_MAX_CODED_HEIGHT;

            bool m_ASPECT_RATIO;

            bool m_FRAMERATE_FLAG;

            bool m_FRAMERATENR;

            bool m_FRAMERATEDR;

            bool m_bit_rate;

            bool m_buffer_size;

            bool m_INTERLACE;

            /// <summary>
            /// Every switch property carries its own editor and converter attributes, so each
            /// single flag is edited on its own line rather than through the category's list
            /// converter.
            /// </summary>
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool MAX_CODED_WIDTH { get { return m_MAX_CODED_WIDTH; } set { m_MAX_CODED_WIDTH = value; } }

            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool MAX_CODED_HEIGHT { get { return m_MAX_CODED_HEIGHT; } set { m_MAX_CODED_HEIGHT = value; } }

            [PropertyOrder(30)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool ASPECT_RATIO { get { return m_ASPECT_RATIO; } set { m_ASPECT_RATIO = value; } }

            [PropertyOrder(40)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool FRAMERATE_FLAG { get { return m_FRAMERATE_FLAG; } set { m_FRAMERATE_FLAG = value; } }

            [PropertyOrder(50)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool FRAMERATENR { get { return m_FRAMERATENR; } set { m_FRAMERATENR = value; } }

            [PropertyOrder(60)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool FRAMERATEDR { get { return m_FRAMERATEDR; } set { m_FRAMERATEDR = value; } }

            [PropertyOrder(70)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool bit_rate { get { return m_bit_rate; } set { m_bit_rate = value; } }

            [PropertyOrder(80)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool buffer_size { get { return m_buffer_size; } set { m_buffer_size = value; } }

            [PropertyOrder(90)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool INTERLACE { get { return m_INTERLACE; } set { m_INTERLACE = value; } }

            /// <summary>
            /// Turns all nine switches on. As with the other category constructors, the base
            /// constructor runs first, so the fields are assigned only after the base part of the
            /// object is initialised.
            /// </summary>
            public CHomogeneityError()
                : base()
            {
                m_MAX_CODED_WIDTH = true;
                m_MAX_CODED_HEIGHT = true;
                m_ASPECT_RATIO = true;
                m_FRAMERATE_FLAG = true;
                m_FRAMERATENR = true;
                m_FRAMERATEDR = true;
                m_bit_rate = true;
                m_buffer_size = true;
                m_INTERLACE = true;
            }
        }

        /// <summary>
        /// This category and CCombinationIncorrect are the smallest, with two switches each. Here
        /// they are ordered 10 and 20.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CIndefiniteValueForField : FilterablePropertyBase
        {
            bool m_video_format;

            bool m_frame_rate;

            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool video_format { get { return m_video_format; } set { m_video_format = value; } }

            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool frame_rate { get { return m_frame_rate; } set { m_frame_rate = value; } }

            /// <summary>
            /// Both switches start as true, the same default as every other category.
            /// </summary>
            public CIndefiniteValueForField()
                : base()
            {
                m_video_format = true;
                m_frame_rate = true;
            }
        }

        /// <summary>
        /// This category has four switches. bit_rate and buffer_size reuse names from
        /// CHomogeneityError, but each class keeps its own fields, so the two pairs are set
        /// independently.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CBigValue : FilterablePropertyBase
        {

            bool m_number_of_field_in_GOP;

            bool m_number_of_B_frames;

            bool m_bit_rate;

            bool m_buffer_size;

            /// <summary>
            /// The order values 10 to 40 follow the declaration order of the four switches.
            /// </summary>
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool number_of_field_in_GOP { get { return m_number_of_field_in_GOP; } set { m_number_of_field_in_GOP = value; } }

            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool number_of_B_frames { get { return m_number_of_B_frames; } set { m_number_of_B_frames = value; } }

            [PropertyOrder(30)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool bit_rate { get { return m_bit_rate; } set { m_bit_rate = value; } }

            [PropertyOrder(40)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool buffer_size { get { return m_buffer_size; } set { m_buffer_size = value; } }

            /// <summary>
            /// All four switches start as true, the same default used by every other category.
            /// </summary>
            public CBigValue()
                : base()
            {
                m_number_of_field_in_GOP = true;
                m_number_of_B_frames = true;
                m_bit_rate = true;
                m_buffer_size = true;
            }
        }

        /// <summary>
        /// Each switch here covers a pair of fields, as the display names below show, rather than a
        /// single field.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CCombinationIncorrect : FilterablePropertyBase
        {
            bool m_video_format_frame_rate;

            bool m_level_video_format;

            /// <summary>
            /// The display name joins the two field names with a semicolon and replaces the
            /// underscore-joined property name in the grid. Code and any lookup by property name
            /// still use video_format_frame_rate.
            /// </summary>
            [DisplayName("video_format;frame_rate")]
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool video_format_frame_rate { get { return m_video_format_frame_rate; } set { m_video_format_frame_rate = value; } }

            /// <summary>
            /// In the grid this switch appears as level;video_format, while code refers to it as
            /// level_video_format. Its PropertyOrder value of 10 is the same as the one above.
            /// </summary>
            [DisplayName("level;video_format")]
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool level_video_format { get { return m_level_video_format; } set { m_level_video_format = value; } }

            /// <summary>
            /// Both combination switches start as true. With this class, the all-on default of the
            /// whole tree built by the outer constructor is complete.
            /// </summary>
            public CCombinationIncorrect()
                : base()
            {
                m_video_format_frame_rate = true;
                m_level_video_format = true;
            }
        }
    }
}
