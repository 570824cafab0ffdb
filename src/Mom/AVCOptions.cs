/*
 * Holds the settings for checks on an AVC video stream as a tree of boolean switches: five nested
 * groups, each a FilterablePropertyBase subclass that holds only bool flags, plus one top-level
 * ShiftDTSForBPyramides flag. The outer class and every group carry the same
 * BooleanErrorsWarningsListTypeConverter and EWEditor attributes, and every flag inside a group
 * carries BooleanErrorWarningTypeConverter and EWEditor, so a property-grid host shows and edits
 * the whole tree through those types. Defaults are set only in the constructors: AVCOptions builds
 * one instance of each group, and each group's constructor sets all of its flags to true. No code
 * here reads the flags or links one group to another, and the groups share no state.
 */
using Muxer.ObjectEditorAttributes;
using System.ComponentModel;
using System.Drawing.Design;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace Muxer.Mom
{
    /// <summary>
    /// The class-level converter and editor are the same pair placed on each nested group class, so
    /// the root object and its groups are presented through the same types.
    /// </summary>
    [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
    [Editor(typeof(EWEditor), typeof(UITypeEditor))]
    public class AVCOptions : FilterablePropertyBase
    {

        #region Fields
        /// <summary>
        /// Each group field is filled by the constructor and handed out by its property, so changes
        /// made through a returned group change this AVCOptions directly.
        /// </summary>
        CFieldValueNotCoincideWithSpecification m_FieldValueNotCoincideWithSpecification;
        CHomogeneityError m_HomogeneityError;
        CIndefiniteValueForField m_IndefiniteValueForField;
        CBigValue m_BigValue;
        CCombinationIncorrect m_CombinationIncorrect;
        #endregion
        #region Properties
        /// <summary>
        /// Description and DisplayName give the text shown for this group. PropertyOrder values 60,
        /// 70, 80, 90 and 100 give the five groups distinct order keys.
        /// </summary>
        [Description("Field value not coincide with the instructions in the specification.")]
        [DisplayName("Field value incorrect")]
        [PropertyOrder(60)]
        public CFieldValueNotCoincideWithSpecification FieldValueNotCoincideWithSpecification
        {
            // The getter returns the stored reference itself, not a copy, so a caller that toggles
            // a flag on the result edits these options.
            get
            {
                return (this.m_FieldValueNotCoincideWithSpecification);
            }
            // The setter stores whatever reference it is given, with no null check; assigning null
            // makes the getter return null from then on.
            set
            {
                this.m_FieldValueNotCoincideWithSpecification = value;
            }
        }
        /// <summary>
        /// This group holds ten flags, the largest group here. Its storage works like the property
        /// above; only the display text and order key differ.
        /// </summary>
        [DisplayName("Field value changed")]
        [PropertyOrder(70)]
        [Description("Field value not identical on all file length.")]
        public CHomogeneityError HomogeneityError
        {
            get
            {
                // Returns the group built by the constructor unless a caller has replaced it
                // through the setter.
                return (this.m_HomogeneityError);
            }
            set
            {
                this.m_HomogeneityError = value;
            }
        }
        /// <summary>
        /// This group holds three flags: video_format, frame_rate and aspect_ration.
        /// </summary>
        [Description("Indefinite value for field.")]
        [DisplayName("Indefinite value for field")]
        [PropertyOrder(80)]
        public CIndefiniteValueForField IndefiniteValueForField
        {
            get
            {
                return (this.m_IndefiniteValueForField);
            }
            set
            {
                this.m_IndefiniteValueForField = value;
            }
        }
        /// <summary>
        /// This group holds four flags. Two of them, bit_rate and cpb_size, share their names with
        /// flags in the homogeneity group but have separate storage.
        /// </summary>
        [Description("Field value more then must be by BD specification.")]
        [DisplayName("Field value is big")]
        [PropertyOrder(90)]
        public CBigValue BigValue
        {
            get
            {
                return (this.m_BigValue);
            }
            set
            {
                this.m_BigValue = value;
            }
        }
        /// <summary>
        /// This group holds two flags, each named after a combination of fields.
        /// </summary>
        [Description("Incorrect combination of parametrs values.")]
        [DisplayName("Incorrect combination")]
        [PropertyOrder(100)]
        public CCombinationIncorrect CombinationIncorrect
        {
            get
            {
                return (this.m_CombinationIncorrect);
            }
            set
            {
                // Replacing the group swaps all of its flags at once, because the flags live on
                // the group instance, not on AVCOptions.
                this.m_CombinationIncorrect = value;
            }
        }


        #endregion

        #region AVC Video Access Units To Fix
        /// <summary>
        /// This is the only flag declared directly on AVCOptions rather than inside a group. Unlike
        /// every flag in the groups, it has no BooleanErrorWarningTypeConverter or EWEditor
        /// attribute.
        /// </summary>
        private bool m_shiftDTSForBPyramides;
        /// <summary>
        /// PropertyOrder 200 is above the 60 to 100 range used by the group properties, so this
        /// flag has the highest order key in the class.
        /// </summary>
        [DisplayName("Shift DTS For B Pyramides")]
        [Description("Shift DTS For B Pyramides")]
        [PropertyOrder(200)]
        public bool ShiftDTSForBPyramides
        {
          // Reads and writes the backing field directly, with no side effects on any group.
          get { return this. m_shiftDTSForBPyramides;}
          set { m_shiftDTSForBPyramides = value;}
        }
        #endregion  
        /// <summary>
        /// Creates every group eagerly, so none of the five group properties returns null on a new
        /// object. Dropping one of these lines would leave that property null until a caller
        /// assigns a group.
        /// </summary>
        public AVCOptions()
        {
            m_FieldValueNotCoincideWithSpecification = new CFieldValueNotCoincideWithSpecification();
            m_HomogeneityError = new CHomogeneityError();
            m_IndefiniteValueForField = new CIndefiniteValueForField();
            m_BigValue = new CBigValue();
            m_CombinationIncorrect = new CCombinationIncorrect();
            // This flag also starts true, so a new AVCOptions has every boolean in the tree set to
            // true.
            m_shiftDTSForBPyramides = true;
        }
        #region CFieldValueNotCoincideWithSpecification subclass
        /// <summary>
        /// This group has five flags and is reached through FieldValueNotCoincideWithSpecification.
        /// Its class attributes match the outer class, so it can be expanded and edited the same
        /// way.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CFieldValueNotCoincideWithSpecification : FilterablePropertyBase
        {
            #region fields
            /// <summary>
            /// Each field backs the property of the matching name. Profile and Level use
            /// PascalCase, while the other three keep their underscore names as they stand.
            /// </summary>
            private bool m_Profile;
            private bool m_Level;
            private bool m_fixed_frame_rate_flag;
            private bool m_gaps_in_frame_num_value_allowed_flag;
            private bool m_low_delay_hrd_flag;
            #endregion
            #region Properties
            /// <summary>
            /// The order keys in this group are 10, 20, 60, 70 and 90. Only the relative order of
            /// these values matters, so a new flag can take an unused value such as 30 without
            /// renumbering.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool Profile
            {
                get
                {
                    // Plain field read; the getter does no validation or lookup.
                    return (this.m_Profile);
                }
                set
                {
                    this.m_Profile = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool Level
            {
                get
                {
                    return (this.m_Level);
                }
                set
                {
                    this.m_Level = value;
                }
            }
            /// <summary>
            /// Each flag here carries the same three attributes as Profile. Only the order key and
            /// the field differ.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(60)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool fixed_frame_rate_flag
            {
                get
                {
                    return (this.m_fixed_frame_rate_flag);
                }
                set
                {
                    this.m_fixed_frame_rate_flag = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(70)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool gaps_in_frame_num_value_allowed_flag
            {
                get
                {
                    return (this.m_gaps_in_frame_num_value_allowed_flag);
                }
                set
                {
                    this.m_gaps_in_frame_num_value_allowed_flag = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(90)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool low_delay_hrd_flag
            {
                get
                {
                    return (this.m_low_delay_hrd_flag);
                }
                set
                {
                    this.m_low_delay_hrd_flag = value;
                }
            }
            #endregion
            /// <summary>
            /// Every flag starts true, so a new group has all five switches on. A flag added to
            /// this class would default to false unless it is also set here.
            /// </summary>
            public CFieldValueNotCoincideWithSpecification()
            {
                m_Profile = true;
                m_Level = true;
                m_fixed_frame_rate_flag = true;
                m_gaps_in_frame_num_value_allowed_flag = true;
                m_low_delay_hrd_flag = true;
            }
        }
        #endregion
        #region CHomogeneityError subclass
        /// <summary>
        /// Ten flags, grouped in the Fields region under an existing comment marking them as
        /// sequence fields.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CHomogeneityError : FilterablePropertyBase
        {
            #region Fields
            /*
             * sequence fields
             */
            /*profile*/
            private bool m_profile_idc;
            /*level*/
            private bool m_level_idc;
            /*pic_width*/
            private bool m_pic_width_in_mbs_minus1;
            /*pic_height*/
            private bool m_pic_height_in_map_units_minus1;
            /*AspectRatioIdc*/
            private bool m_aspect_ratio_idc;
            /*frame_rate*/
            private bool m_frame_rate;
            /// <summary>
            /// These four fields continue the sequence fields above. bit_rate and cpb_size here are
            /// separate from the fields of the same names in CBigValue.
            /// </summary>
            private bool m_bit_rate;
            private bool m_cpb_size;
            private bool m_frame_mbs_only_flag;
            private bool m_entropy_coding_mode_flag;
            #endregion
            #region Properties
            /// <summary>
            /// Order keys in this group run from 10 to 100 in steps of 10 with no gaps, in the same
            /// sequence as the fields are declared.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(10)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool profile_idc
            {
                get
                {
                    return (this.m_profile_idc);
                }
                set
                {
                    this.m_profile_idc = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool level_idc
            {
                get
                {
                    return (this.m_level_idc);
                }
                set
                {
                    this.m_level_idc = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(30)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool pic_width_in_mbs_minus1
            {
                get
                {
                    return (this.m_pic_width_in_mbs_minus1);
                }
                set
                {
                    this.m_pic_width_in_mbs_minus1 = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(40)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool pic_height_in_map_units_minus1
            {
                get
                {
                    return (this.m_pic_height_in_map_units_minus1);
                }
                set
                {
                    this.m_pic_height_in_map_units_minus1 = value;
                }
            }
            /// <summary>
            /// The attribute order differs from the neighbouring properties, which makes no
            /// difference to how the attributes apply.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(50)]
            public bool aspect_ratio_idc
            {
                get
                {
                    return (this.m_aspect_ratio_idc);
                }
                set
                {
                    this.m_aspect_ratio_idc = value;
                }
            }
            /// <summary>
            /// The name frame_rate also appears in CIndefiniteValueForField. Each class has its own
            /// field, so setting one does not change the other.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(60)]
            public bool frame_rate
            {
                get
                {
                    return (this.m_frame_rate);
                }
                set
                {
                    this.m_frame_rate = value;
                }
            }
            
            /// <summary>
            /// Mirrors the bit_rate flag in CBigValue by name only; the two are stored and edited
            /// independently.
            /// </summary>
            [PropertyOrder(70)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool bit_rate
            {
                get
                {
                    return (this.m_bit_rate);
                }
                set
                {
                    this.m_bit_rate = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(80)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool cpb_size
            {
                get
                {
                    return (this.m_cpb_size);
                }
                set
                {
                    this.m_cpb_size = value;
                }
            }
            /// <summary>
            /// Keeps the same converter and editor pair as every other flag, so all ten flags in
            /// this group are edited the same way.
            /// </summary>
            [PropertyOrder(90)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool frame_mbs_only_flag
            {
                get
                {
                    return (this.m_frame_mbs_only_flag);
                }
                set
                {
                    this.m_frame_mbs_only_flag = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(100)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool entropy_coding_mode_flag
            {
                get
                {
                    return (this.m_entropy_coding_mode_flag);
                }
                set
                {
                    this.m_entropy_coding_mode_flag = value;
                }
            }

            #endregion

            /// <summary>
            /// Sets all ten flags to true. A new field left out of this list would start false,
            /// unlike every other flag in the class.
            /// </summary>
            public CHomogeneityError()
            {
                m_profile_idc = true;
                m_level_idc = true;
                m_pic_width_in_mbs_minus1 = true;
                m_pic_height_in_map_units_minus1 = true;
                m_aspect_ratio_idc = true;
                m_frame_rate = true;
                m_bit_rate = true;
                m_cpb_size = true;
                m_frame_mbs_only_flag = true;
                m_entropy_coding_mode_flag = true;
            }
        }
        #endregion
        #region CIndefiniteValueForField
        /// <summary>
        /// This group has three flags, reached through AVCOptions.IndefiniteValueForField, with the
        /// same class-level converter and editor as the other groups.
        /// </summary>
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        public class CIndefiniteValueForField : FilterablePropertyBase
        {
            #region Fields
            private bool m_video_format;
            private bool m_frame_rate;
            /// <summary>
            /// The name aspect_ration is used as written in both the field and the property.
            /// Renaming it changes the property name that any host or serializer sees.
            /// </summary>
            private bool m_aspect_ration;
            #endregion
            #region Properties
            /// <summary>
            /// Order keys 10, 20 and 30 follow the order in which the fields are declared.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(10)]
            public bool video_format
            {
                get
                {
                    return (this.m_video_format);
                }
                set
                {
                    this.m_video_format = value;
                }
            }
           
            [PropertyOrder(20)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool frame_rate
            {
                get
                {
                    return (this.m_frame_rate);
                }
                set
                {
                    this.m_frame_rate = value;
                }
            }
            [PropertyOrder(30)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool aspect_ration
            {
                get
                {
                    return (this.m_aspect_ration);
                }
                set
                {
                    this.m_aspect_ration = value;
                }
            }
            #endregion
            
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
        #endregion
        #region CBigValue
        /// <summary>
        /// This group has four flags, reached through AVCOptions.BigValue. The attribute order
        /// differs from the other group classes but the same pair is applied.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CBigValue : FilterablePropertyBase
        {
            #region Fields
            /// <summary>
            /// number_of_field_in_GOP and number_of_B_frames appear only in this group. bit_rate
            /// and cpb_size have namesakes in CHomogeneityError.
            /// </summary>
            private bool m_number_of_field_in_GOP;
            private bool m_number_of_B_frames;
            private bool m_bit_rate;
            private bool m_cpb_size;
            #endregion 
            #region Properties
            /// <summary>
            /// Order keys 10 to 40 in declaration order.
            /// </summary>
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(10)]
            public bool number_of_field_in_GOP
            {
                get
                {
                    return (this.m_number_of_field_in_GOP);
                }
                set
                {
                    this.m_number_of_field_in_GOP = value;
                }
            }
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(20)]
            public bool number_of_B_frames
            {
                get
                {
                    return (this.m_number_of_B_frames);
                }
                set
                {
                    this.m_number_of_B_frames = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(30)]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            public bool bit_rate
            {
                get
                {
                    return (this.m_bit_rate);
                }
                set
                {
                    this.m_bit_rate = value;
                }
            }
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [PropertyOrder(40)]
            public bool cpb_size
            {
                get
                {
                    return (this.m_cpb_size);
                }
                set
                {
                    this.m_cpb_size = value;
                }
            }
            #endregion
            /// <summary>
            /// Sets all four flags to true, so a new group has every switch on, matching the other
            /// groups.
            /// </summary>
            public CBigValue()
            {
                m_number_of_field_in_GOP = true;
                m_number_of_B_frames = true;
                m_bit_rate = true;
                m_cpb_size = true;
            }
        }
        
        #endregion
        #region CCombinationIncorrect
        /// <summary>
        /// Two flags, each named after a combination of fields and reached through
        /// AVCOptions.CombinationIncorrect.
        /// </summary>
        [Editor(typeof(EWEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(BooleanErrorsWarningsListTypeConverter))]
        public class CCombinationIncorrect : FilterablePropertyBase
        {
            #region Fields
            /// <summary>
            /// Each field name joins the names of the fields it combines with underscores. The
            /// properties' DisplayName shows the same names separated by semicolons.
            /// </summary>
            private bool m_video_format_frame_rate;
            private bool m_profile_level_video_format;
            #endregion
            #region Properties
            /// <summary>
            /// DisplayName replaces the member name with a semicolon-separated list of fields. For
            /// example, video_format_frame_rate is shown as video_format;frame_rate.
            /// </summary>
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [DisplayName("video_format;frame_rate")]
            [PropertyOrder(10)]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            public bool video_format_frame_rate
            {
                get
                {
                    return (this.m_video_format_frame_rate);
                }
                set
                {
                    this.m_video_format_frame_rate = value;
                }
            }
            /// <summary>
            /// Here profile_level_video_format is shown as profile;level;video_format, listing
            /// three fields where the property above lists two.
            /// </summary>
            [DisplayName("profile;level;video_format")]
            [Editor(typeof(EWEditor), typeof(UITypeEditor))]
            [TypeConverter(typeof(BooleanErrorWarningTypeConverter))]
            [PropertyOrder(10)]
            public bool profile_level_video_format
            {
                get
                {
                    return (this.m_profile_level_video_format);
                }
                set
                {
                    this.m_profile_level_video_format = value;
                }
            }
            #endregion
            /// <summary>
            /// Both flags start true, the same default used by every other group.
            /// </summary>
            public CCombinationIncorrect()
            {
                m_video_format_frame_rate = true;
                m_profile_level_video_format = true;
            }
        }

        #endregion
    }
}
