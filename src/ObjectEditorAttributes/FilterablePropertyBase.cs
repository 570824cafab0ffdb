/*
 * Lets a property grid hide properties depending on another property's value. Each time the grid
 * asks, GetProperties takes the reflected set and keeps each property without a
 * DynamicPropertyFilter. For the others, Matches checks whether the current value of the named
 * property is one of the filter's ShowOn tokens. The remaining members pass straight to
 * TypeDescriptor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Base of the grid-edited structures: hides each property whose DynamicPropertyFilter does not
	/// match the current value of the property it names.
	/// </summary>
	public class FilterablePropertyBase : ICustomTypeDescriptor
	{
		/// <summary>
		/// Passing true skips this class's own ICustomTypeDescriptor, so these calls read the
		/// reflected metadata instead of calling back into themselves.
		/// </summary>
		public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
		public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }
		public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
		public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
		public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
		public PropertyDescriptor GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
		public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
		public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }
		public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
		public object GetPropertyOwner(PropertyDescriptor pd) { return this; }

		public PropertyDescriptorCollection GetProperties()
		{
			return GetProperties(new Attribute[0]);
		}

		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			PropertyDescriptorCollection all = TypeDescriptor.GetProperties(this, attributes, true);
			List<PropertyDescriptor> shown = new List<PropertyDescriptor>();
			foreach (PropertyDescriptor pd in all)
			{
				DynamicPropertyFilterAttribute filter = (DynamicPropertyFilterAttribute)pd.Attributes[typeof(DynamicPropertyFilterAttribute)];
				if (filter == null || Matches(all[filter.PropertyName], filter.ShowOn))
					shown.Add(pd);
			}
			return new PropertyDescriptorCollection(shown.ToArray());
		}

		private bool Matches(PropertyDescriptor control, string showOn)
		{
			// A filter naming no property in this set, including one removed by the attributes
			// argument, keeps its row shown.
			if (control == null)
				return true;
			object value = control.GetValue(this);
			// A null value matches no token, so the row is hidden.
			if (value == null)
				return false;
			foreach (string item in showOn.Split(','))
			{
				string token = item.Trim();
				if (string.Equals(token, value.ToString(), StringComparison.OrdinalIgnoreCase))
					return true;
				long number;
				// A token can also match as 0x hex against an enum or numeric value. With ShowOn
				// "cc5, 0x6", a ConnectionCondition of cc5 matches by name, and cc6 matches
				// because 0x6 parses to 6.
				if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
					&& long.TryParse(token.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number)
					&& (value is Enum || value is IConvertible && !(value is string) && !(value is bool))
					&& Convert.ToInt64(value, CultureInfo.InvariantCulture) == number)
					return true;
			}
			return false;
		}
	}
}
