/*
 * Holds one ATC delta entry of a clip information record and writes it with MyBitWriter: a 32-bit
 * delta, the 5-character following file name, the codec identifier and one zero byte. ClipInfo
 * creates, updates and muxes these entries.
 */
using System;
using System.ComponentModel;

using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.ClipInfo
{
	using Muxer.Utils;

	[TypeConverter (typeof(PropertySorter))]
	public class ATC_delta : FilterablePropertyBase, IMuxer
	{
		private uint _atc_delta;
		private string _following_Clip_Information_file_name;
		private string _Clip_codec_identifier;

		[PropertyOrder(10)]
		public uint atc_delta {
			get {
				return this._atc_delta;
			}
			set {
				this._atc_delta = value;
			}
		}

		[PropertyOrder(20)]
		public string following_Clip_Information_file_name {
			get {
				return this._following_Clip_Information_file_name;
			}
			set {
				// A null value throws NullReferenceException here, and any length other than 5 is
				// refused, which keeps the name field written by Mux at 5 characters.
				if (value.Length != 5) {
					throw new ArgumentOutOfRangeException ("following_Clip_Information_file_name.Length", "following_Clip_Information_file_name must be 5 chars length");
				}
				this._following_Clip_Information_file_name = value;
			}
		}

		[PropertyOrder(30)]
		public string Clip_codec_identifier {
			get {
				return this._Clip_codec_identifier;
			}
		}

		public void Mux (MyBitWriter bw)
		{
			bw.SetBits (atc_delta, 32);
			bw.WriteASCIIString (following_Clip_Information_file_name);
			bw.WriteASCIIString (Clip_codec_identifier);
			bw.FillByByte (0, 1);
		}


		public ATC_delta ()
		{
			//Defaults
			this._following_Clip_Information_file_name = "00000";
			this._Clip_codec_identifier = "M2TS";
		}
	}
}
