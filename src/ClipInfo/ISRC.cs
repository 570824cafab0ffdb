/*
 * Holds the four parts of an ISRC code as strings and writes them into the bit writer. Each setter
 * accepts only an empty string or one exact length: 2, 3, 2 and 5 characters. Mux writes the four
 * strings in order, or 12 zero-filled positions when any part is empty, so the output length is
 * the same either way.
 */
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;
using System;
using System.ComponentModel;
using RRR = Muxer.Resources.Resources;

namespace Muxer.ClipInfo
{
	[TypeConverter(typeof(PropertySorter))]
	public class ISRC : FilterablePropertyBase, IMuxer
	{
		string _country_code;
		string _copyright_holder;
		string _recording_year;
		string _recording_number;
		/// <summary>
		/// This is true when any one part is empty, not only when all are, so country_code "US"
		/// with the other parts empty still counts as empty.
		/// </summary>
		public bool IsEmpty =>
			country_code == "" || copyright_holder == "" || recording_year == "" || recording_number == "";
		[PropertyOrder(10)]
		public string country_code
		{
			get
			{
				return _country_code;
			}
			set
			{
				// A null value throws NullReferenceException at value.Length before this check.
				if (value.Length != 0 && value.Length != 2)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_country_code, RRR.ln_allowed_length_is_00_or_ab);
				}
				_country_code = value;
			}
		}
		[PropertyOrder(20)]
		public string copyright_holder
		{
			get
			{
				return _copyright_holder;
			}
			set
			{
				if (value.Length != 0 && value.Length != 3)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_copyright_holder, RRR.ln_allowed_length_is_000_or_abc);
				}
				_copyright_holder = value;
			}
		}
		[PropertyOrder(30)]
		public string recording_year
		{
			get
			{
				return _recording_year;
			}
			set
			{
				if (value.Length != 0 && value.Length != 2)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_recording_year, RRR.ln_allowed_length_is_00_or_ab);
				}
				_recording_year = value;
			}
		}
		[PropertyOrder(40)]
		public string recording_number
		{
			get
			{
				return _recording_number;
			}
			set
			{
				if (value.Length != 0 && value.Length != 5)
				{
					throw new ArgumentOutOfRangeException(RRR.ln_recording_number, RRR.ln_allowed_length_is_00000_or_abcde);
				}
				_recording_number = value;
			}
		}
		public ISRC()
		{
			_country_code = "";
			_copyright_holder = "";
			_recording_year = "";
			_recording_number = "";
		}


		public void Mux(MyBitWriter bw)
		{
			if (IsEmpty)
			{
				// Here 12 equals 2+3+2+5, the combined length of the four parts when all are set.
				bw.FillByByte(0, 12);
			}
			else
			{
				// Each part reaching this point is non-empty and so has its exact length, since
				// the setters reject other lengths.
				bw.WriteASCIIString(country_code);
				bw.WriteASCIIString(copyright_holder);
				bw.WriteASCIIString(recording_year);
				bw.WriteASCIIString(recording_number);
			}
		}
	}
}
