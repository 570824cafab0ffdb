/*
 * Builds the error and warning messages a check can record about a parsed stream. Each log item
 * stores a severity in the abstract base and produces its own text in GetText. Severity is set
 * once by a constructor, either from the enum or from a bool, and can later be changed through the
 * Type setter. Most items also carry a field name and a GOP number, where -1 means no GOP. GetText
 * picks the matching message layout when it is called, so it reads the property values current at
 * that moment.
 */
using System;

namespace Muxer.Mom
{
    /// <summary>
    /// Every item needs a severity at construction, so there is no parameterless constructor.
    /// IsError is derived from that severity rather than stored.
    /// </summary>
    public abstract class ErrorWarningLogItem
    {
        public ErrorWarningLogItem(ErrorWarningInformation Type)
        {
            m_Type = Type;
        }

        /// <summary>
        /// Maps a bool flag to a severity. For example, true gives Error and false gives Warrning,
        /// so callers can pass a per-check option value directly.
        /// </summary>
        public ErrorWarningLogItem(bool Type)
        {
            m_Type = Type ? ErrorWarningInformation.Error : ErrorWarningInformation.Warrning;   
        }

        public ErrorWarningInformation Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
        private ErrorWarningInformation m_Type;

        /// <summary>
        /// Reads the current Type, so it follows any later change made through the setter.
        /// </summary>
        public bool IsError
        {
            get { return Type == ErrorWarningInformation.Error; }
        }

        /// <summary>
        /// Each subclass builds its own message. Callers only see text, not the fields behind it.
        /// </summary>
        public abstract string GetText();
    }

    public class ExceptionLogItem
        : ErrorWarningLogItem
    {
        private string text = "";

        /// <summary>
        /// Only the exception's Message is copied, once, at construction, and the exception object
        /// itself is not kept. A null exc throws NullReferenceException here.
        /// </summary>
        public ExceptionLogItem(bool Type, Exception exc)
            : base(Type)
        {
            text = exc.Message;
        }
        
        public override string GetText()
        {
            return text;
        }
    }

    public class IncorrectFileFormatLogItem
        : ErrorWarningLogItem
    {
        private string text = "";

        /// <summary>
        /// Always a warning. This constructor stores a fixed default text.
        /// </summary>
        public IncorrectFileFormatLogItem()
            : base(ErrorWarningInformation.Warrning)
        {
            this.text = "Incorrect fileze format: ";
        }

        /// <summary>
        /// Runs the parameterless constructor first for the warning severity, then replaces the
        /// default text entirely, so the given text is returned unchanged by GetText.
        /// </summary>
        public IncorrectFileFormatLogItem(string text)
            : this()
        {
            this.text = text;
        }

        public override string GetText()
        {
            return text;
        }
    }

    public class FieldNotPresentButNeedForCalculateLogItem
        : ErrorWarningLogItem
    {
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }
        private string m_FieldName;

        public int GOPNumber
        {
            get { return m_GOPNumber; }
            set { m_GOPNumber = value; }
        }
        private int m_GOPNumber;

        /// <summary>
        /// With a GOP number the item is an Error; the one-argument overload below produces a
        /// Warning instead.
        /// </summary>
        public FieldNotPresentButNeedForCalculateLogItem(string fieldName, int GOPNumber)
            : base(ErrorWarningInformation.Error)
        {
            m_FieldName = fieldName;
            m_GOPNumber = GOPNumber;
        }

        /// <summary>
        /// Chains with GOP -1, which first sets Error, and then downgrades the item to Warrning.
        /// For example, ("bitrate") gives a warning without a GOP, while ("bitrate", 3) gives an
        /// error naming GOP 3.
        /// </summary>
        public FieldNotPresentButNeedForCalculateLogItem(string fieldName)
            : this(fieldName, -1)
        {
            Type = ErrorWarningInformation.Warrning;
        }

        public override string GetText()
        {
            // -1 is reserved to mean "no GOP", so the shorter message is used. Any other value, 0
            // included, is printed as the GOP number.
            if (GOPNumber == -1)
                return string.Format("Поле \"{0}\" отсутствует но необходимо для расчета", FieldName);
            return string.Format("Поле \"{0}\" отсутствует в GOP {1}, но необходимо для расчета", FieldName, GOPNumber);
        }
    }

    public class FieldNotPresentButMustBeAccordingToSpecificationLogItem
        : ErrorWarningLogItem
    {
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }
        private string m_FieldName;

        public int GOPNumber
        {
            get { return m_GOPNumber; }
            set { m_GOPNumber = value; }
        }
        private int m_GOPNumber;

        /// <summary>
        /// Severity comes from the caller's bool. The GOP number follows the same -1 convention as
        /// the other items.
        /// </summary>
        public FieldNotPresentButMustBeAccordingToSpecificationLogItem(bool Type, string fieldName, int GOPNumber)
            : base(Type)
        {
            m_FieldName = fieldName;
            m_GOPNumber = GOPNumber;
        }

        public FieldNotPresentButMustBeAccordingToSpecificationLogItem(bool Type, string fieldName)
            : this(Type, fieldName, -1)
        {
        }

        public override string GetText()
        {
            if (GOPNumber == -1)
                return string.Format("Поле \"{0}\" всегда должно присутствовать", FieldName);
            return string.Format("Поле \"{0}\" отсутствует в GOP {1}, но должен всегда присутствовать", FieldName, GOPNumber);
        }
    }

    public class FieldValueNotCoincideWithSpecificationWithOutValueLogItem
        : ErrorWarningLogItem
    {
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }
        private string m_FieldName;

        public int GOPNumber
        {
            get { return m_GOPNumber; }
            set { m_GOPNumber = value; }
        }
        private int m_GOPNumber;

        public object FieldValue
        {
            get { return m_FieldValue; }
            set { m_FieldValue = value; }
        }
        private object m_FieldValue;


        /// <summary>
        /// Assigns through the properties. Because of that, the constructor parameter GOPNumber has
        /// to be qualified with this to reach the property.
        /// </summary>
        public FieldValueNotCoincideWithSpecificationWithOutValueLogItem(bool Type, string fieldName, object fieldValue, int GOPNumber)
            : base(Type)
        {
            FieldName = fieldName;
            FieldValue = fieldValue;
            this.GOPNumber = GOPNumber;
        }

        public FieldValueNotCoincideWithSpecificationWithOutValueLogItem(bool Type, string fieldName, object fieldValue)
            : this(Type, fieldName, fieldValue, -1)
        {
        }

        /// <summary>
        /// FieldValue is an object, so String.Format prints its ToString() result and a null value
        /// prints as an empty string. For example, ("bitrate", 384, 2) names the field, shows 384
        /// and cites GOP 2.
        /// </summary>
        public override string GetText()
        {
            if (GOPNumber == -1)
                return String.Format("Значение поля \"{0}\" = {1} не соответствует спецификации", FieldName, FieldValue);
            return String.Format("Значение поля \"{0}\" = {1} не соответствует спецификации в GOP {2}", FieldName, FieldValue, GOPNumber);
        }
    }

    public class FieldValueNotCoincideWithSpecificationLogItem
        : ErrorWarningLogItem
    {
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }
        private string m_FieldName;

        public int GOPNumber
        {
            get { return m_GOPNumber; }
            set { m_GOPNumber = value; }
        }
        private int m_GOPNumber;

        public object FieldValue
        {
            get { return m_FieldValue; }
            set { m_FieldValue = value; }
        }
        private object m_FieldValue;

        public object CorrectValue
        {
            get { return m_CorrectValue; }
            set { m_CorrectValue = value; }
        }
        private object m_CorrectValue;


        public FieldValueNotCoincideWithSpecificationLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, object correctValue, int GOPNumber)
            : base(ErrorOrWarning)
        {
            FieldName = fieldName;
            FieldValue = fieldValue;
            CorrectValue = correctValue;
            this.GOPNumber = GOPNumber;
        }

        public FieldValueNotCoincideWithSpecificationLogItem(bool ErrorOrWarning, string fieldName, object fieldValue, object correctValue)
            : this(ErrorOrWarning, fieldName, fieldValue, correctValue, -1)
        {
        }

        /// <summary>
        /// Shows both the observed FieldValue and the expected CorrectValue. Without a GOP the
        /// trailing GOP clause is dropped.
        /// </summary>
        public override string GetText()
        {
            if (GOPNumber == -1)
                return String.Format("Значение поля \"{0}\" = {1}. Ожидается {2}", FieldName, FieldValue, CorrectValue);
            return String.Format("Значение поля \"{0}\" = {1}. Ожидается {2} в GOP {3}", FieldName, FieldValue, CorrectValue, GOPNumber);
        }
    }
}
