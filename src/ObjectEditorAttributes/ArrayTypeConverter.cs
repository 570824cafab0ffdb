/*
 * A property grid converter that expands array properties element by element in index order,
 * through PropertySorter.KeepOrder. When it is built with a non-array type, it keeps that type's
 * own converter in own, and every override forwards to it. One attribute can therefore sit on both
 * array and non-array properties. With no type, or with an array type, own stays null and each
 * call falls back to ArrayConverter.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Lets an array property expand as [0], [1] … in the grid, in that order. On a property that
	/// is not an array it acts as the property type's own converter.
	/// </summary>
	public class ArrayTypeConverter : ArrayConverter
	{
		/// <summary>
		/// Null means array mode; it is set only in the constructor.
		/// </summary>
		private readonly TypeConverter own;

		/// <summary>
		/// Leaves own null, so every call uses ArrayConverter.
		/// </summary>
		public ArrayTypeConverter()
		{
		}

		/// <summary>
		/// The component model passes the property type when it builds a converter named by an
		/// attribute. For int, own becomes Int32Converter, and the grid edits the value as a plain
		/// number.
		/// </summary>
		public ArrayTypeConverter(Type type)
		{
			if (type != null && !type.IsArray)
				own = TypeDescriptor.GetConverter(type);
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return own != null ? own.CanConvertFrom(context, sourceType) : base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return own != null ? own.CanConvertTo(context, destinationType) : base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return own != null ? own.ConvertFrom(context, culture, value) : base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			return own != null ? own.ConvertTo(context, culture, value, destinationType) : base.ConvertTo(context, culture, value, destinationType);
		}

		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return own != null ? own.GetPropertiesSupported(context) : base.GetPropertiesSupported(context);
		}

		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			// Only array mode reorders: KeepOrder keeps element rows as [0], [1] and so on, while
			// the wrapped converter's rows are returned as they are.
			return own != null ? own.GetProperties(context, value, attributes) : PropertySorter.KeepOrder(base.GetProperties(context, value, attributes));
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return own != null ? own.GetStandardValuesSupported(context) : base.GetStandardValuesSupported(context);
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return own != null ? own.GetStandardValuesExclusive(context) : base.GetStandardValuesExclusive(context);
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return own != null ? own.GetStandardValues(context) : base.GetStandardValues(context);
		}

		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
		{
			return own != null ? own.GetCreateInstanceSupported(context) : base.GetCreateInstanceSupported(context);
		}

		public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
		{
			return own != null ? own.CreateInstance(context, propertyValues) : base.CreateInstance(context, propertyValues);
		}
	}
}
