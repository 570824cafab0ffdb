/*
 * An enum converter for the grid that swaps member names for their Description texts in both
 * directions. Members without a Description still show and parse by name through EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Shows an enum member by its Description, where it has one, and reads that text back.
	/// </summary>
	public class EnumTypeConverter : EnumConverter
	{
		public EnumTypeConverter(Type type)
			: base(type)
		{
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value != null && EnumType.IsInstanceOfType(value))
			{
				// GetName returns null for a value that is no single member, such as a combined or
				// out-of-range number; the empty name then finds no field, and base handles it.
				FieldInfo field = EnumType.GetField(Enum.GetName(EnumType, value) ?? "");
				DescriptionAttribute description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
				if (description != null)
					return description.Description;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text != null)
			{
				// An exact, case-sensitive match returns the first member whose Description equals
				// the text; any other text, such as a member name, goes to EnumConverter.
				foreach (FieldInfo field in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
				{
					DescriptionAttribute description = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
					if (description != null && description.Description == text)
						return field.GetValue(null);
				}
			}
			return base.ConvertFrom(context, culture, value);
		}
	}
}
