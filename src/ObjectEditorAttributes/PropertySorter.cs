using System;
using System.ComponentModel;
using System.Linq;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Expands an object in the grid with its properties ordered by PropertyOrder (0 when absent), then by name.
	/// </summary>
	public class PropertySorter : ExpandableObjectConverter
	{
		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			return Sort(TypeDescriptor.GetProperties(value, attributes));
		}

		public static PropertyDescriptorCollection Sort(PropertyDescriptorCollection properties)
		{
			string[] names = properties.Cast<PropertyDescriptor>()
				.OrderBy(pd => { PropertyOrderAttribute order = (PropertyOrderAttribute)pd.Attributes[typeof(PropertyOrderAttribute)]; return order == null ? 0 : order.Order; })
				.ThenBy(pd => pd.Name, StringComparer.Ordinal)
				.Select(pd => pd.Name).ToArray();
			return properties.Sort(names);
		}
	}
}
