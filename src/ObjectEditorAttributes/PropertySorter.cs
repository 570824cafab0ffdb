using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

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
			return KeepOrder(properties.Sort(names));
		}

		/// <summary>
		/// The Mono grid lists rows sorted by their label whatever the converter returns, so each
		/// label gets an invisible prefix that spells its place in binary: U+2060 (0) sorts before
		/// U+200B (1), and both before any letter, digit or bracket.
		/// </summary>
		public static PropertyDescriptorCollection KeepOrder(PropertyDescriptorCollection properties)
		{
			int width = 1;
			while ((1 << width) < properties.Count)
				width++;
			PropertyDescriptor[] ordered = new PropertyDescriptor[properties.Count];
			for (int i = 0; i < ordered.Length; i++)
			{
				StringBuilder prefix = new StringBuilder();
				for (int bit = width - 1; bit >= 0; bit--)
					prefix.Append(((i >> bit) & 1) == 0 ? '\u2060' : '\u200B');
				ordered[i] = new OrderedPropertyDescriptor(properties[i], prefix + properties[i].DisplayName);
			}
			return new PropertyDescriptorCollection(ordered);
		}

		/// <summary>
		/// A property shown under another label; everything else is the wrapped property's.
		/// </summary>
		private class OrderedPropertyDescriptor : PropertyDescriptor
		{
			private readonly PropertyDescriptor inner;
			private readonly string label;

			public OrderedPropertyDescriptor(PropertyDescriptor inner, string label)
				: base(inner)
			{
				this.inner = inner;
				this.label = label;
			}

			public override string DisplayName { get { return label; } }
			public override Type ComponentType { get { return inner.ComponentType; } }
			public override bool IsReadOnly { get { return inner.IsReadOnly; } }
			public override Type PropertyType { get { return inner.PropertyType; } }
			public override TypeConverter Converter { get { return inner.Converter; } }
			public override object GetEditor(Type editorBaseType) { return inner.GetEditor(editorBaseType); }
			public override bool CanResetValue(object component) { return inner.CanResetValue(component); }
			public override object GetValue(object component) { return inner.GetValue(component); }
			public override void ResetValue(object component) { inner.ResetValue(component); }
			public override void SetValue(object component, object value) { inner.SetValue(component, value); }
			public override bool ShouldSerializeValue(object component) { return inner.ShouldSerializeValue(component); }
		}
	}
}
