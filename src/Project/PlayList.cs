/*
 * Holds an ordered array of play items for the property editor; the constructor starts it as an
 * empty array rather than null.
 */
using System.ComponentModel;
using Muxer.ObjectEditorAttributes;

namespace Muxer.Project
{
	/// <summary>
	/// Summary description for PlayList.
	/// </summary>
	/// 
	[TypeConverter(typeof(PropertySorter))]
	public class PlayList : FilterablePropertyBase
	{
		private PlayItem[] m_Items;

		[PropertyOrder(10)]
		[TypeConverter(typeof(ArrayTypeConverter))]
		public PlayItem[] Items
		{
			get
			{
				return m_Items;
			}
			set
			{
				m_Items = value;
			}
		}

		public PlayList()
		{
			m_Items = new PlayItem[0];
		}
	}
}
