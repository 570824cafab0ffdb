/*
 * Holds two groups of on/off flags for a property grid. Each group is a nested object that the
 * constructor builds and that is exposed as a property, so the outer object can expand into two
 * lists of booleans. Both groups carry the same four flags (bsid, fscod, frmsizecod and acmod),
 * and every flag starts as true. The TypeConverter and Editor attributes appear at the class,
 * group and flag levels, so each level names its own converter and UITypeEditor.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Muxer.Mom
{
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    public class AC3Options : FilterablePropertyBase
    {
        #region Поля

        /// <summary>
        /// The constructor builds this group. The setter stores whatever instance it receives, null
        /// included, and that replaces the constructor's object.
        /// </summary>
        private CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;
        private CHomogeneityError m_HomogeneityError;


        #endregion //Поля

        #region Свойства

        /// <summary>
        /// DisplayName and Description give the label and help text that a property grid shows
        /// instead of the property name. PropertyOrder 50 and 60 keep the same relative order of
        /// the two groups that MLPOptions gives with 10 and 20.
        /// </summary>
        [PropertyOrder(50),
        DisplayName("Field value incorrect"),
        Description("Field value not coincide with the instructions in the specification.")]
        public CFieldValueNotCoincideWithSpecification FieldValueNotCoincideWithSpecification
        {
            get { return m_FieldValueNotCoincideWithSpecification; }
            set { m_FieldValueNotCoincideWithSpecification = value; }
        }


        [PropertyOrder(60),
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
        /// Building both groups here means a new AC3Options never starts with a null group, and
        /// every flag in both groups starts true.
        /// </summary>
        public AC3Options()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
        }

        #endregion //Конструктор

        #region Вложенные типы

        /// <summary>
        /// This class is nested, so it is a separate type from the classes of the same name in
        /// EC3Options and MLPOptions, and an instance of one cannot be assigned to the other's
        /// property.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CFieldValueNotCoincideWithSpecification : FilterablePropertyBase
        {
            #region Поля

            private bool m_bsid;
            private bool m_fscod;
            private bool m_frmsizecod;
            private bool m_acmod;

            #endregion //Поля

            #region Свойства

            /// <summary>
            /// Each flag carries its own BooleanErrorWarningTypeConverter and EWEditor, apart from
            /// the list-level converter on the class. PropertyOrder 10 to 40 fixes the order of the
            /// four flags.
            /// </summary>
            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool bsid
            {
                get { return m_bsid; }
                set { m_bsid = value; }
            }

            [PropertyOrder(20)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool fscod
            {
                get { return m_fscod; }
                set { m_fscod = value; }
            }

            [PropertyOrder(30)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool frmsizecod
            {
                get { return m_frmsizecod; }
                set { m_frmsizecod = value; }
            }

            [PropertyOrder(40)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool acmod
            {
                get { return m_acmod; }
                set { m_acmod = value; }
            }

            #endregion //Свойства

            #region Конструкторы

            public CFieldValueNotCoincideWithSpecification()
            {
                // Without these assignments the fields would keep bool's default of false, so the
                // starting state of every flag depends on this constructor.
                m_bsid = true;
                m_fscod = true;
                m_frmsizecod = true;
                m_acmod = true;
            }

            #endregion //Конструкторы

        } //class CFieldValueNotCoincideWithSpecification


        /// <summary>
        /// This class has the same four flags as CFieldValueNotCoincideWithSpecification but is a
        /// separate type with its own fields, so changing a flag in one group leaves the same-named
        /// flag in the other unchanged.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CHomogeneityError : FilterablePropertyBase
        {
            #region Поля

            private bool m_bsid;
            private bool m_fscod;
            private bool m_frmsizecod;
            private bool m_acmod;

            #endregion //Поля

            #region Свойства

            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool bsid
            {
                get { return m_bsid; }
                set { m_bsid = value; }
            }

            [PropertyOrder(20)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool fscod
            {
                get { return m_fscod; }
                set { m_fscod = value; }
            }

            [PropertyOrder(30)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool frmsizecod
            {
                get { return m_frmsizecod; }
                set { m_frmsizecod = value; }
            }

            [PropertyOrder(40)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool acmod
            {
                get { return m_acmod; }
                set { m_acmod = value; }
            }

            #endregion //Свойства

            #region Конструкторы

            public CHomogeneityError()
            {
                // These defaults are set apart from the other group's constructor, so changing one
                // constructor's defaults does not carry over to the other.
                m_bsid = true;
                m_fscod = true;
                m_frmsizecod = true;
                m_acmod = true;
            }

            #endregion //Конструкторы
        } //class CHomogeneityError

        #endregion //Вложенные типы
    } //клас AC3Options
} //namespace Muxer.Mom
