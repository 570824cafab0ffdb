using System;

namespace Muxer.ObjectEditorAttributes
{
	/// <summary>
	/// Shows a property only while the property named propertyName holds one of the values of showOn
	/// (a comma list). FilterablePropertyBase applies it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class DynamicPropertyFilterAttribute : Attribute
	{
		private readonly string propertyName;
		private readonly string showOn;

		public DynamicPropertyFilterAttribute(string propertyName, string showOn)
		{
			this.propertyName = propertyName;
			this.showOn = showOn;
		}

		public string PropertyName
		{
			get { return propertyName; }
		}

		public string ShowOn
		{
			get { return showOn; }
		}
	}
}
