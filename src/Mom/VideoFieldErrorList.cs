/*
 * Defines log entries for mismatches found in video and audio stream parameters, and a list that
 * collects them. Each entry class derives from ErrorWarningLogItem, passes its error-or-warning
 * flag to the base constructor, stores the offending field, value and position, and builds a
 * Russian-language message in GetText. Most entries take a GOP or frame number where -1 selects a
 * sample-level wording and any other value selects a wording about the stream history that cites
 * that number. ErrorWarningList gathers the entries, answers whether any errors, warnings or
 * entries of a given type are present, and fills a Windows Forms ListView or measures the widest
 * message for layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Muxer.Mom
{
    /// <summary>
    /// Reports a field whose value is not in an allowed set of discrete values; the allowed values
    /// are kept as plain objects and only turned into text when GetText runs.
    /// </summary>
    public class FieldValueNotCoincideWithSpecificationEnumLogItem : ErrorWarningLogItem
    {
        private string m_FieldName;
        private int m_GOPNumber;
        private object m_FieldValue;
        /// <summary>
        /// Filled from the params argument, so callers can list the allowed values inline after the
        /// GOP number.
        /// </summary>
        private object[] m_CorrectValues;

        public string FieldName { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldName; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldName = value; }
        public int GOPNumber { [MethodImpl(MethodImplOptions.NoInlining)] get => m_GOPNumber; [MethodImpl(MethodImplOptions.NoInlining)] set => m_GOPNumber = value; }
        public object FieldValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldValue = value; }
        public object[] CorrectValues { [MethodImpl(MethodImplOptions.NoInlining)] get => m_CorrectValues; [MethodImpl(MethodImplOptions.NoInlining)] set => m_CorrectValues = value; }

        /// <summary>
        /// Arguments are stored as given; nothing is checked or copied here, so the caller's array
        /// becomes this entry's CorrectValues.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FieldValueNotCoincideWithSpecificationEnumLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, int GOPNumber, params object[] correctValues) : base(ErrorOrWarning)
        {
            this.FieldName = fieldName;
            this.FieldValue = fieldValue;
            this.CorrectValues = correctValues;
            this.GOPNumber = GOPNumber;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            // Each allowed value is converted with ToString directly, with no null-conditional as
            // the NameValue-based entries use.
            List<string> l = new List<string>();
            foreach (object o in this.CorrectValues) l.Add(o.ToString());
            // The joined list always ends with a period; for correct values 1, 2 and 4 this yields
            // "1, 2, 4." which is placed into the message as {2}.
            string correct_list = string.Join(", ", l.ToArray()) + ".";
            // A GOP number of -1 picks the sample-level message; any other value, including 0,
            // picks the history message that ends with the GOP number.
            if (this.GOPNumber == -1)
                return string.Format("В выборке с именем '{0}' содержится значение {1}, не входящее в множество {2}", this.FieldName, this.FieldValue, correct_list);
            else
                return string.Format("В истории указано значение {1} в параметре '{0}', в то время как возможны только значения из множества {2} (номер GOP: {3})", this.FieldName, this.FieldValue, correct_list, this.GOPNumber);
        }
    }
    /// <summary>
    /// Reports a field value outside an inclusive range given by a minimum and a maximum, both kept
    /// as objects so any formattable type can be shown.
    /// </summary>
    public class FieldValueNotCoincideWithSpecificationRangeLogItem : ErrorWarningLogItem
    {
        private string m_FieldName;
        private int m_GOPNumber;
        private object m_FieldValue;
        private object m_MinCorrectValue;
        private object m_MaxCorrectValue;

        public string FieldName { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldName; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldName = value; }
        public int GOPNumber { [MethodImpl(MethodImplOptions.NoInlining)] get => m_GOPNumber; [MethodImpl(MethodImplOptions.NoInlining)] set => m_GOPNumber = value; }
        public object FieldValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldValue = value; }
        public object MinCorrectValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_MinCorrectValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_MinCorrectValue = value; }
        public object MaxCorrectValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_MaxCorrectValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_MaxCorrectValue = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FieldValueNotCoincideWithSpecificationRangeLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, int GOPNumber, object minCorrectValue, object maxCorrectValue) : base(ErrorOrWarning)
        {
            this.FieldName = fieldName;
            this.FieldValue = fieldValue;
            this.MinCorrectValue = minCorrectValue;
            this.MaxCorrectValue = maxCorrectValue;
            this.GOPNumber = GOPNumber;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            // The bounds are only printed, not compared; with min 0 and max 15 the range appears
            // as "[0..15]" in either message.
            if (this.GOPNumber == -1)
                return string.Format("В выборке с именем '{0}' содержится значение {1}, не входящее в диапазон [{2}..{3}]", this.FieldName, this.FieldValue, this.MinCorrectValue, this.MaxCorrectValue);
            else
                return string.Format("В истории указано значение {1} в параметре '{0}', в то время как допустимы только значения из диапазона [{2}..{3}] (номер GOP: {4})", this.FieldName, this.FieldValue, this.MinCorrectValue, this.MaxCorrectValue, this.GOPNumber);
        }
    }
    /// <summary>
    /// Reports that a field changed value where it is expected to stay the same, keeping both the
    /// value seen now and the earlier one.
    /// </summary>
    public class HomogeneityErrorLogItem: ErrorWarningLogItem
    {
        private string m_FieldName;
        private int m_GOPNumber;
        private object m_FieldValue;
        private object m_PrevValue;

        public string FieldName { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldName; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldName = value; }
        public int GOPNumber { [MethodImpl(MethodImplOptions.NoInlining)] get => m_GOPNumber; [MethodImpl(MethodImplOptions.NoInlining)] set => m_GOPNumber = value; }
        public object FieldValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldValue = value; }
        public object PrevValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_PrevValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_PrevValue = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HomogeneityErrorLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, int GOPNumber, object PrevValue) : base(ErrorOrWarning)
        {
            this.FieldName = fieldName;
            this.FieldValue = fieldValue;
            this.GOPNumber = GOPNumber;
            this.PrevValue = PrevValue;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            // In the sample-level text FieldValue fills the initial-value slot and PrevValue the
            // found-value slot; in the history text FieldValue is {1} and PrevValue is {2}, so
            // swapping the constructor arguments swaps their meaning in the output.
            if (this.GOPNumber == -1)
                return string.Format("В выборке с именем '{0}' имеется неоднородность параметров: первоначальное значение '{1}', найденное значение '{2}'", this.FieldName, this.FieldValue, this.PrevValue);
            else
                return string.Format("В истории вместо значения '{1}' в параметре '{0}' указано значение '{2}' (GOP номер: {3})", this.FieldName, this.FieldValue, this.PrevValue, this.GOPNumber);
        }
    }

    /// <summary>
    /// Same as HomogeneityErrorLogItem but located by a frame number instead of a GOP number, with
    /// -1 still meaning the sample-level wording.
    /// </summary>
    public class AudioHomogeneityErrorLogItem: ErrorWarningLogItem
    {
        private string m_FieldName;
        private int m_FrameNumber;
        private object m_FieldValue;
        private object m_PrevValue;
       

        public string FieldName { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldName; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldName = value; }
        public int FrameNumber { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FrameNumber; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FrameNumber = value; }
        public object FieldValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldValue = value; }
        public object PrevValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_PrevValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_PrevValue = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioHomogeneityErrorLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, int FrameNumber, object PrevValue) : base(ErrorOrWarning)
        {
            this.FieldName = fieldName;
            this.FieldValue = fieldValue;
            this.FrameNumber = FrameNumber;
            this.PrevValue = PrevValue;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            // FrameNumber -1 selects the sample-level text; any other value is printed after the
            // FRAME label.
            if (this.FrameNumber == -1)
                return string.Format("В выборке с именем '{0}' имеется неоднородность параметров: первоначальное значение '{1}', найденное значение '{2}'", this.FieldName, this.FieldValue, this.PrevValue);
            else
                return string.Format("В истории вместо значения '{1}' в параметре '{0}' указано значение '{2}' (FRAME номер: {3})", this.FieldName, this.FieldValue, this.PrevValue, this.FrameNumber);
        }
    }

    /// <summary>
    /// A name paired with an arbitrary value, used by several entries to list the related fields of
    /// one record as "name = value" pairs.
    /// </summary>
    public class NameValue
    {
        public string Name;
        public object Value;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NameValue(string Name, object Value)
        {
            this.Name = Name;
            this.Value = Value;
        }
    }

    /// <summary>
    /// Reports a field whose value is undefined in some records; as a warning it also names the
    /// default value that is used in its place.
    /// </summary>
    public class IndefiniteValueForFieldLogItem : ErrorWarningLogItem
    {
        private string m_FieldName;
        private int m_GOPNumber;
        private object m_DefaultValue;
        private NameValue[] m_NameValues;

        public string FieldName { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldName; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldName = value; }
        public int GOPNumber { [MethodImpl(MethodImplOptions.NoInlining)] get => m_GOPNumber; [MethodImpl(MethodImplOptions.NoInlining)] set => m_GOPNumber = value; }
        public object DefaultValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_DefaultValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_DefaultValue = value; }
        public NameValue[] NameValues { [MethodImpl(MethodImplOptions.NoInlining)] get => m_NameValues; [MethodImpl(MethodImplOptions.NoInlining)] set => m_NameValues = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IndefiniteValueForFieldLogItem(bool ErrorOrWarning, string fieldName, object defaultValue, int GOPNumber, params NameValue[] name_values) : base(ErrorOrWarning)
        {
            this.FieldName = fieldName;
            this.DefaultValue = defaultValue;
            this.GOPNumber = GOPNumber;
            // Holds the params array from the constructor; GetText iterates it directly, so it is
            // expected to be non-null.
            this.NameValues = name_values;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            List<string> l = new List<string>();
            // The null-conditional makes a null Value print as an empty string, so NameValue("a",
            // null) becomes "a = ".
            foreach (NameValue o in this.NameValues) l.Add(o.Name + " = " + o.Value?.ToString());
            string nv_list = string.Join(", ", l.ToArray()) + ".";

            // Only IsError from the base class decides whether DefaultValue is mentioned; the
            // error messages ignore it entirely.
            if (this.IsError)
            {
                if (this.GOPNumber == -1)
                    return string.Format("В выборке с именем '{0}' в следующих записях в истории параметр имеет неопределённое значение: {1}", this.FieldName, nv_list);
                else
                    return string.Format("В истории для параметра '{0}' указано неопределённое значение в следующих записях: {1} (номер GOP {2})", this.FieldName, nv_list, this.GOPNumber);
            }
            else
            {
                // In the history warning the placeholders are out of order: {3} carries the GOP
                // number and {2} the default value, matching the argument order after the format
                // string.
                if (this.GOPNumber == -1)
                    return string.Format("В выборке с именем '{0}' в следующих записях в истории параметр имеет неопределённое значение: {1}, поэтому для него используется значение по умолчанию ({2})", this.FieldName, nv_list, this.DefaultValue);
                else
                    return string.Format("В истории для параметра '{0}' указано неопределённое значение в следующих записях: {1} (номер GOP {3}), поэтому для него используется значение по умолчанию: {2}", this.FieldName, nv_list, this.DefaultValue, this.GOPNumber);
            }
        }
    }

    /// <summary>
    /// Reports a value that exceeds a configured maximum, optionally with the related record fields
    /// as name-value pairs.
    /// </summary>
    public class BigValueLogItem : ErrorWarningLogItem
    {
        private string m_FieldName;
        private int m_GOPNumber;
        private object m_FieldValue;
        private object m_MaxValue;
        private NameValue[] m_NameValues;

        public string FieldName { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldName; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldName = value; }
        public int GOPNumber { [MethodImpl(MethodImplOptions.NoInlining)] get => m_GOPNumber; [MethodImpl(MethodImplOptions.NoInlining)] set => m_GOPNumber = value; }
        public object FieldValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_FieldValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_FieldValue = value; }
        public object MaxValue { [MethodImpl(MethodImplOptions.NoInlining)] get => m_MaxValue; [MethodImpl(MethodImplOptions.NoInlining)] set => m_MaxValue = value; }
        public NameValue[] NameValues { [MethodImpl(MethodImplOptions.NoInlining)] get => m_NameValues; [MethodImpl(MethodImplOptions.NoInlining)] set => m_NameValues = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public BigValueLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, int GOPNumber, object MaxValue, params NameValue[] name_values) : base(ErrorOrWarning)
        {
            this.FieldName = fieldName;
            this.FieldValue = fieldValue;
            this.GOPNumber = GOPNumber;
            this.MaxValue = MaxValue;
            this.NameValues = name_values;
        }
        /// <summary>
        /// A call with exactly five arguments binds to this overload rather than the params form,
        /// so NameValues becomes null instead of an empty array, which GetText treats as "no
        /// pairs".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BigValueLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, int GOPNumber, object MaxValue) : this(ErrorOrWarning, fieldName, fieldValue, GOPNumber, MaxValue, null)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            // Null NameValues gives the short messages; a non-null but empty array skips this
            // branch and builds an nv_list of just ".".
            if (this.NameValues == null)
            {
                if (this.GOPNumber == -1)
                    return string.Format("В выборке '{0}' указано значение {1}, превышающее максимально установленное значение {2}", this.FieldName, this.FieldValue, this.MaxValue);
                else
                    return string.Format("В истории указано превышающее максимально установленное значение {1} в параметре '{0}' (номер GOP: {3}, значение максимума: {2})", this.FieldName, this.FieldValue, this.MaxValue, this.GOPNumber);
            }

            // Builds the same "name = value, ..." list as the other entries, ending with a period.
            List<string> l = new List<string>();
            foreach (NameValue o in this.NameValues) l.Add(o.Name + " = " + o.Value?.ToString());
            string nv_list = string.Join(", ", l.ToArray()) + ".";

            // Only the history format has a {4} slot, so the listed pairs show up in the text only
            // when GOPNumber is not -1.
            if (this.GOPNumber == -1)
                return string.Format("В выборке '{0}' указано значение {1}, превышающее максимально установленное значение {2}", this.FieldName, this.FieldValue, this.MaxValue, nv_list);
            else
                return string.Format("В истории указано превышающее максимально установленное значение {1} в параметре '{0}' (номер GOP: {3}, значение максимума: {2}, {4})", this.FieldName, this.FieldValue, this.MaxValue, this.GOPNumber, nv_list);

        }
    }

    /// <summary>
    /// Reports a set of field values that cannot occur together; all context comes from the
    /// name-value pairs.
    /// </summary>
    public class CombinationIncorrectLogItem : ErrorWarningLogItem
    {
        private NameValue[] m_NameValues;

        public NameValue[] NameValues { [MethodImpl(MethodImplOptions.NoInlining)] get => m_NameValues; [MethodImpl(MethodImplOptions.NoInlining)] set => m_NameValues = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CombinationIncorrectLogItem(bool ErrorOrWarning, params NameValue[] name_values) : base(ErrorOrWarning)
        {
            this.NameValues = name_values;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            List<string> l = new List<string>();
            // With pairs ("a", 1) and ("b", 2) the list becomes "a = 1, b = 2." and is the only
            // placeholder in the message.
            foreach (NameValue o in this.NameValues) l.Add(o.Name + " = " + o.Value?.ToString());
            string nv_list = string.Join(", ", l.ToArray()) + ".";

            return string.Format("Невозможная комбинация значений у параметров: {0}", nv_list);
        }
    }

    /// <summary>
    /// Reports that not every frame in a GOP is an I-frame; like the following small entries it
    /// stores just a GOP index as a long and appends it to a fixed message.
    /// </summary>
    public class PicTypeNotSameLogItem : ErrorWarningLogItem
    {
        long gopIndex;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PicTypeNotSameLogItem(bool ErrorOrWarning, long GOPIndex) : base(ErrorOrWarning)
        {
            gopIndex = GOPIndex;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            return "Не все фреймы являются I фреймами, GOP - с номером " + gopIndex.ToString();
        }
    }
    /// <summary>
    /// Reports a GOP that lacks an AUD unit, identified by its index.
    /// </summary>
    public class AUDUnitMissingLogItem : ErrorWarningLogItem
    {
        long gopIndex;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AUDUnitMissingLogItem(bool ErrorOrWarning, long GOPIndex) : base(ErrorOrWarning)
        {
            gopIndex = GOPIndex;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            return "Отсутствует AUD UNIT, GOP - с номером " + gopIndex.ToString();
        }
    }
    /// <summary>
    /// Reports a GOP flagged as open, identified by its index; the message is partly English and
    /// partly Russian.
    /// </summary>
    public class OpenGOPLogItem : ErrorWarningLogItem
    {
        long gopIndex;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OpenGOPLogItem(bool ErrorOrWarning, long GOPIndex) : base(ErrorOrWarning)
        {
            gopIndex = GOPIndex;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            return "Open GOP - с номером " + gopIndex.ToString();
        }
    }
    /// <summary>
    /// Reports a GOP where set_sequence_record_state is absent; the message names that element, not
    /// the aspect ratio in the class name.
    /// </summary>
    public class AspectRatioMissingLogItem : ErrorWarningLogItem
    {
        long gopIndex;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AspectRatioMissingLogItem(bool ErrorOrWarning, long GOPIndex) : base(ErrorOrWarning)
        {
            gopIndex = GOPIndex;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            return "Отсутствует set_sequence_record_state, GOP - с номером " + gopIndex.ToString();
        }
    }

    /// <summary>
    /// Reports a GOP where frame_rate_index is absent.
    /// </summary>
    public class FrameRateMissingLogItem : ErrorWarningLogItem
    {
        long gopIndex;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public FrameRateMissingLogItem(bool ErrorOrWarning, long GOPIndex) : base(ErrorOrWarning)
        {
            gopIndex = GOPIndex;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            return "Отсутствует frame_rate_index, GOP - с номером " + gopIndex.ToString();
        }
    }
    /// <summary>
    /// Reports a GOP whose I-frame has a wrong presentation timestamp.
    /// </summary>
    public class IFramePTSWrongLogItem : ErrorWarningLogItem
    {
        long gopIndex;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IFramePTSWrongLogItem(bool ErrorOrWarning, long GOPIndex) : base(ErrorOrWarning)
        {
            gopIndex = GOPIndex;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetText()
        {
            return "Wrong pts of I-frame, GOP - с номером " + gopIndex.ToString();
        }
    }


    /// <summary>
    /// Collects log entries in insertion order and answers queries over them; every method reads
    /// the list currently held in Values.
    /// </summary>
    public class ErrorWarningList
    {
        private List<ErrorWarningLogItem> m_Values;

        /// <summary>
        /// The setter can replace the whole list, and Add, the queries and the ListView fill then
        /// work on the new list.
        /// </summary>
        public List<ErrorWarningLogItem> Values { [MethodImpl(MethodImplOptions.NoInlining)] get => m_Values; [MethodImpl(MethodImplOptions.NoInlining)] set => m_Values = value; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(ErrorWarningLogItem eow)
        {
            this.Values.Add(eow);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HaveError() 
        {
            // Stops at the first entry whose IsError is true; an empty list returns false.
            foreach (ErrorWarningLogItem err in this.Values)
                if (err.IsError) return true;
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasWarning() 
        {
            // Any entry whose IsError is false counts as a warning, so a list holding only errors,
            // or nothing, returns false.
            foreach (ErrorWarningLogItem err in this.Values)
                if (!err.IsError) return true;
            return false;
        }
        /// <summary>
        /// Same result as HaveError; both names exist and give identical answers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasError() 
        {
            return HaveError();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsInList(Type type)
        {
            // Compares exact runtime types, so an entry of a subclass of the given type does not
            // match.
            foreach (ErrorWarningLogItem err in this.Values)
                if (err.GetType() == type) return true;
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddToLog(System.Windows.Forms.ListView lw)
        {
            // Each message becomes one ListView row in list order, with the base class Type value
            // cast to int used as the image index for the row's icon.
            foreach (ErrorWarningLogItem eow in m_Values)                
                lw.Items.Add(eow.GetText(), (int)eow.Type);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int TextWidts(Graphics gr, Font fn)
        {
            // Starts at 0, so an empty list reports a width of 0.
            int x = 0, x1;
            foreach (ErrorWarningLogItem eow in m_Values)
            {
                // The cast truncates the measured width before 20 is added; widths 130.7 and 88.2
                // give 150 and 108, and 150 is returned as the widest.
                x1 = (int)gr.MeasureString(eow.GetText(), fn).Width+20;
                if (x1 > x) x = x1;
            }
            return x;
        }
        /// <summary>
        /// Starts with an empty list so Add and the queries work without setting Values first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ErrorWarningList()
        {
            m_Values = new List<ErrorWarningLogItem>();
        }
    }
}
