using System;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Place of a property in the property grid; PropertySorter orders by it, then by name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyOrderAttribute : Attribute
	{
		private readonly int order;

		public PropertyOrderAttribute(int order)
		{
			this.order = order;
		}

		public int Order
		{
			get { return order; }
		}
	}
}
