using System.ComponentModel;
using Muxer.ObjectEditorAttributes;

namespace Muxer.Project
{
	/// <summary>
	/// Summary description for PlayItem.
	/// </summary>
	/// 
	[TypeConverter(typeof(PropertySorter))]
	public class PlayItem : FilterablePropertyBase
	{
		/// <summary>
		/// Holds no data of its own; it only appears in the property grid.
		/// </summary>
		public PlayItem()
		{
		}
	}
}
