/*
 * Holds two groups of on/off flags for a property grid, each a nested object built by the
 * constructor and exposed as a property with a display name and description. Unlike AC3Options and
 * EC3Options, the two groups here hold different flags. CFieldValueNotCoincideWithSpecification
 * has audio_sampling_frequency and bitrate_is_not_variable, while CHomogeneityError has
 * audio_sampling_frequency, variable_rate, substreams and substream_info. Every flag starts true.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Muxer.Mom
{
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    public class MLPOptions : FilterablePropertyBase
    {
        #region Поля

        /// <summary>
        /// The constructor builds this group. The setter stores any instance, null included, and
        /// that replaces the constructor's object.
        /// </summary>
        private CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;
        private CHomogeneityError m_HomogeneityError;

        #endregion //Поля

        #region Свойства

        /// <summary>
        /// PropertyOrder uses 10 and 20 here instead of the 50 and 60 in AC3Options and EC3Options.
        /// The two groups keep the same relative order.
        /// </summary>
        [PropertyOrder(10),
        DisplayName("Field value incorrect"),
        Description("Field value not coincide with the instructions in the specification.")]
        public CFieldValueNotCoincideWithSpecification FieldValueNotCoincideWithSpecification
        {
            get { return m_FieldValueNotCoincideWithSpecification; }
            set { m_FieldValueNotCoincideWithSpecification = value; }
        }

        [PropertyOrder(20), 
        DisplayName("Field value changed"),
        Description("Field value not identical on all file length.")]
        public CHomogeneityError HomogeneityError
        {
            get { return m_HomogeneityError; }
            set { m_HomogeneityError = value; }
        }
        #endregion //Свойства

        #region Конструктор

        /// <summary>
        /// Creating both groups here means a new MLPOptions has no null group, and all six flags
        /// across the two groups start true.
        /// </summary>
        public MLPOptions()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
        }

        #endregion //Конструктор

        #region Вложенные типы

        /// <summary>
        /// This group has only two flags, fewer than CHomogeneityError, so the two nested classes
        /// cannot be treated as interchangeable lists.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CFieldValueNotCoincideWithSpecification : FilterablePropertyBase
        {
            #region Поля

            private bool m_audio_sampling_frequency;
            private bool m_bitrate_is_not_variable;

            #endregion //Поля

            #region Свойства

            /// <summary>
            /// audio_sampling_frequency also exists in CHomogeneityError as a separate field.
            /// Setting it here leaves that one unchanged.
            /// </summary>
            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool audio_sampling_frequency
            {
                get { return m_audio_sampling_frequency; }
                set { m_audio_sampling_frequency = value; }
            }

            [PropertyOrder(20)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool bitrate_is_not_variable
            {
                get { return m_bitrate_is_not_variable; }
                set { m_bitrate_is_not_variable = value; }
            }

            #endregion //Свойства

            #region Конструкторы

            /// <summary>
            /// Without these assignments both flags would keep bool's default of false.
            /// </summary>
            public CFieldValueNotCoincideWithSpecification()
            {
                m_audio_sampling_frequency = true;
                m_bitrate_is_not_variable = true;
            }

            #endregion //Конструкторы

        } //class CFieldValueNotCoincideWithSpecification


        /// <summary>
        /// This group has four flags, and only audio_sampling_frequency shares a name with the
        /// other group.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CHomogeneityError : FilterablePropertyBase
        {
            #region Поля

            private bool m_audio_sampling_frequency;
            private bool m_variable_rate;
            private bool m_substreams;
            private bool m_substream_info;

            #endregion //Поля

            #region Свойства

            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool audio_sampling_frequency
            {
                get { return m_audio_sampling_frequency; }
                set { m_audio_sampling_frequency = value; }
            }

            /// <summary>
            /// variable_rate and bitrate_is_not_variable in the other group are separate fields,
            /// and neither setter touches the other.
            /// </summary>
            [PropertyOrder(20)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool variable_rate
            {
                get { return m_variable_rate; }
                set { m_variable_rate = value; }
            }

            [PropertyOrder(30)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool substreams
            {
                get { return m_substreams; }
                set { m_substreams = value; }
            }

            [PropertyOrder(40)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool substream_info
            {
                get { return m_substream_info; }
                set { m_substream_info = value; }
            }

            #endregion //Свойства

            #region Конструкторы

            /// <summary>
            /// All four flags start true, set apart from the other group's constructor.
            /// </summary>
            public CHomogeneityError()
            {
                m_audio_sampling_frequency = true;
                m_variable_rate = true;
                m_substreams = true;
                m_substream_info = true;
            }

            #endregion //Конструкторы
        } //class CHomogeneityError

        #endregion //Вложенные типы
    } //клас MLPOptions
} //namespace Muxer.Mom
