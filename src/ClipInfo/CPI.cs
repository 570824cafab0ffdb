/*
 * Writes a CPI block into the bit writer. It reserves a size slot keyed by RRR.ln_CPI, writes 12
 * zero bits and the 4-bit CPI_type, then the ep_map, and normally fills the size slot with
 * WriteSize.
 */
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;
using System.ComponentModel;
using RRR = Muxer.Resources.Resources;

namespace Muxer.ClipInfo
{
	[TypeConverter(typeof(PropertySorter))]
	public class CPI : FilterablePropertyBase, IMuxer
	{
		public byte CPI_type
		{
			get
			{
				return 1;
			}
		}
		EP_map _ep_map;
		[PropertyOrder(10)]
		public EP_map ep_map
		{
			get
			{
				return _ep_map;
			}
			set
			{
				_ep_map = value;
			}
		}

		public CPI()
		{
			_ep_map = new EP_map();
		}
		public void Mux(MyBitWriter bw)
		{
			bw.ReserveSize(RRR.ln_CPI, 4);
			// The 12 zero bits and the 4-bit type together make 16 bits ahead of ep_map.
			bw.SetBits(0, 12);//reserved_for_word_align
			bw.SetBits(CPI_type, 4);
			ep_map.Mux(bw);
			bw.WriteSize(RRR.ln_CPI);
		}

		/// <summary>
		/// Same output as Mux(bw), except that when skipWriteSize is true the size reserved under
		/// RRR.ln_CPI is not written here.
		/// </summary>
		public void Mux(MyBitWriter bw, bool skipWriteSize)
		{
			bw.ReserveSize(RRR.ln_CPI, 4);
			bw.SetBits(0, 12);//reserved_for_word_align
			bw.SetBits(CPI_type, 4);
			ep_map.Mux(bw);
			if (!skipWriteSize)
				bw.WriteSize(RRR.ln_CPI);
		}		
	}
}
