/*
 * Holds two groups of on/off flags for a property grid, each a nested object created in the
 * constructor and exposed through a property with a display name and description. Both groups
 * carry the same six flags (bsid, fscod, acmod, numblkscod, strmtyp and substreamid), and every
 * one starts true. The layout follows AC3Options, except that the groups lack frmsizecod and add
 * numblkscod, strmtyp and substreamid.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Muxer.Mom
{
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    public class EC3Options : FilterablePropertyBase
    {
        #region Поля

        /// <summary>
        /// The constructor builds this group. The setter accepts any instance, null included, and
        /// replaces the constructor's object with it.
        /// </summary>
        private CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;
        private CHomogeneityError m_HomogeneityError;

        #endregion //Поля

        #region Свойства

        /// <summary>
        /// The label and help text match AC3Options, and PropertyOrder 50 and 60 give the same
        /// relative order of the two groups there.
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
        /// Both groups are created here, so a freshly built EC3Options has no null group and every
        /// one of the twelve flags starts true.
        /// </summary>
        public EC3Options()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
        }

        #endregion //Конструктор

        #region Вложенные типы

        /// <summary>
        /// This class is nested, so it is its own type. An AC3Options or MLPOptions group of the
        /// same name cannot be assigned to this property.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CFieldValueNotCoincideWithSpecification : FilterablePropertyBase
        {
            #region Поля

            private bool m_bsid;
            private bool m_fscod;
            private bool m_acmod;
            private bool m_numblkscod;
            private bool m_strmtype;
            private bool m_substreamid;
            #endregion //Поля

            #region Свойства

            /// <summary>
            /// As in AC3Options, each flag gets its own converter and editor attributes.
            /// PropertyOrder runs 10 to 60 across the six flags in steps of ten.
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
            public bool acmod
            {
                get { return m_acmod; }
                set { m_acmod = value; }
            }

            [PropertyOrder(40)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool numblkscod
            {
                get { return m_numblkscod; }
                set { m_numblkscod = value; }
            }

            /// <summary>
            /// The property is named strmtyp while its backing field is m_strmtype. Reflection,
            /// including the grid's default label, sees only the property name strmtyp.
            /// </summary>
            [PropertyOrder(50)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool strmtyp
            {
                get { return m_strmtype; }
                set { m_strmtype = value; }
            }

            /// <summary>
            /// substreamid is the last of the six flags by PropertyOrder.
            /// </summary>
            [PropertyOrder(60)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool substreamid
            {
                get { return m_substreamid; }
                set { m_substreamid = value; }
            }

            #endregion //Свойства

            #region Конструкторы

            /// <summary>
            /// Without these assignments all six fields would stay at bool's default of false.
            /// Adding a seventh flag needs a matching line here for it to start true like the rest.
            /// </summary>
            public CFieldValueNotCoincideWithSpecification()
            {
                m_bsid = true;
                m_fscod = true;
                m_acmod = true;
                m_numblkscod = true;
                m_strmtype = true;
                m_substreamid = true;             
            }

            #endregion //Конструкторы

        } //class CFieldValueNotCoincideWithSpecification


        /// <summary>
        /// This class has the same six flags, names and defaults as
        /// CFieldValueNotCoincideWithSpecification but separate fields. The two groups are edited
        /// independently, so setting bsid in one leaves bsid in the other unchanged.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CHomogeneityError : FilterablePropertyBase
        {
            #region Поля

            private bool m_bsid;
            private bool m_fscod;
            private bool m_acmod;
            private bool m_numblkscod;
            private bool m_strmtype;
            private bool m_substreamid;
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
            public bool acmod
            {
                get { return m_acmod; }
                set { m_acmod = value; }
            }

            [PropertyOrder(40)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool numblkscod
            {
                get { return m_numblkscod; }
                set { m_numblkscod = value; }
            }

            /// <summary>
            /// The same split applies here: the property is strmtyp and the field is m_strmtype.
            /// </summary>
            [PropertyOrder(50)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool strmtyp
            {
                get { return m_strmtype; }
                set { m_strmtype = value; }
            }

            [PropertyOrder(60)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool substreamid
            {
                get { return m_substreamid; }
                set { m_substreamid = value; }
            }

            #endregion //Свойства

            #region Конструкторы

            /// <summary>
            /// These defaults are set apart from the other group's constructor. Changing one
            /// constructor leaves the other group starting true.
            /// </summary>
            public CHomogeneityError()
            {
                m_bsid = true;
                m_fscod = true;
                m_acmod = true;
                m_numblkscod = true;
                m_strmtype = true;
                m_substreamid = true;
            }

            #endregion //Конструкторы
        } //class CHomogeneityError

        #endregion //Вложенные типы
    } //класс EC3Options
} //namespace Muxer.Mom
