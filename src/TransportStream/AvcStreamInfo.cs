/*
 * Describes an AVC video stream. For primary streams with profile_idc 1 or 2, it appends an AVC
 * video descriptor built from profile, level and constraint flags to the base descriptors. It
 * derives a GetRxMb value from level, video format, frame rate and the maximum number of fields
 * per GOP, computing it once and keeping it in _cacheGetRxMb. Primary streams always use the
 * format table in GetPrimaryRxMb. Non-primary streams use that table only for levels 40 and 41,
 * take 960 for level 32, and otherwise defer to the base class.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Muxer.Playlist;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
	public class AvcStreamInfo : VideoStreamInfo
	{
		/// <summary>
		/// The value -1 means not yet computed. Once set, the value is returned for the object's
		/// lifetime, so later changes in the reader's values are not seen.
		/// </summary>
		private int _cacheGetRxMb;
		#region クラスコンストラクタ
		[MethodImpl(MethodImplOptions.NoInlining)]
		public AvcStreamInfo(MesReader mes, bool isPrimary)
			: base(mes, isPrimary)
		{
			this._cacheGetRxMb = -1;
		}
		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override HDMV_descriptor[] GetHDMVDescriptors()
		{
			HDMV_descriptor[] ret = base.GetHDMVDescriptors();
			if (isPrimary == true)
			{
				if (MesReader.GetInt("profile_idc") == 1 || MesReader.GetInt("profile_idc") == 2)
				{
					AVC_video_descriptor desc = new AVC_video_descriptor(GetProfile(), GetLevel(),
						GetConstraintSet0Flag(), GetConstraintSet1Flag(),
						GetConstraintSet2Flag(), GetConstraintSet3Flag());
					// When the base returns null, the new descriptor is dropped and null is
					// returned unchanged.
					if (ret != null)
					{
						Array.Resize(ref ret, ret.Length + 1);
						ret[ret.Length - 1] = desc;
					}
				}
			}
			return ret;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private Int32 GetPrimaryRxMb()
		{
			// This check runs first, so any GOP over 60 fields or any level above 41 yields 4800
			// whatever the format. For example, 1080p at 24 with 72 fields returns 4800 here, not
			// 1800.
			if (GetLevel() > 41 || Getmax_numbers_of_fields_in_GOP() > 60)
				return 4800;
			switch (VideoFormat)
			{
				// Example: 480i at 29.97 with level 31 and 60 fields gives 2016. An unlisted level
				// such as 20 breaks out to the base value.
				case StreamCodingInfo.VideoFormat.vf480i:
					if (FrameRate == StreamCodingInfo.FrameRate.fr29_97)
					{
						if (Getmax_numbers_of_fields_in_GOP() <= 60)
						{
							switch (GetLevel())
							{
								case 32: case 40: return 2880;
								case 31: return 2016;
								case 30: return 1440;
								case 41: return 4800;
							}
						}
						else
						{
							if (GetLevel() == 30)
								return 1440;
							else
								return 1800;
						}
					}
					break;
				case StreamCodingInfo.VideoFormat.vf576i:
					if (FrameRate == StreamCodingInfo.FrameRate.fr25)
					{
						if (Getmax_numbers_of_fields_in_GOP() <= 50)
						{
							switch (GetLevel())
							{
								case 32: case 40: return 2880;
								case 31: return 2016;
								case 30: return 1440;
								case 41: return 4800;
							}
						}
						else
						{
							if (GetLevel() == 30)
								return 1440;
							else
								return 1800;
						}
					}
					break;
				case StreamCodingInfo.VideoFormat.vf1080i:
					switch (FrameRate)
					{
						case StreamCodingInfo.FrameRate.fr25:
							if (Getmax_numbers_of_fields_in_GOP() <= 50)
							{
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
							}
							else
							{
								return 1800;
							}
							break;
						case StreamCodingInfo.FrameRate.fr29_97:
							if (Getmax_numbers_of_fields_in_GOP() <= 60)
							{
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
							}
							else
							{
								return 1800;
							}
							break;
					}
					break;
				case StreamCodingInfo.VideoFormat.vf1080p:
					if (Getmax_numbers_of_fields_in_GOP() <= 24)
					{
						switch (FrameRate)
						{
							case StreamCodingInfo.FrameRate.fr24:
							case StreamCodingInfo.FrameRate.fr23_97:
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
								break;
						}
					}
					else
					{
						// Given the early check, this branch is reached only for 25 to 60 fields.
						// At 24 or 23.97 fps it gives 1800; other rates give 1800 up to 48 fields
						// and 2880 above that, so 59.94 with 50 fields gives 2880.
						switch (FrameRate)
						{
							case StreamCodingInfo.FrameRate.fr24: case StreamCodingInfo.FrameRate.fr23_97:
								return 1800;
						}
						if (Getmax_numbers_of_fields_in_GOP() <= 48)
							return 1800;
						else
							return 2880;
					}
					break;
				case StreamCodingInfo.VideoFormat.vf720p:
					switch (FrameRate)
					{
						case StreamCodingInfo.FrameRate.fr59_94:
							if (Getmax_numbers_of_fields_in_GOP() <= 60)
							{
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
							}
							else
							{
								return 1800;
							}
							break;
						case StreamCodingInfo.FrameRate.fr50:
							if (Getmax_numbers_of_fields_in_GOP() <= 50)
							{
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
							}
							else
							{
								return 1800;
							}
							break;
						case StreamCodingInfo.FrameRate.fr23_97:
							if (Getmax_numbers_of_fields_in_GOP() <= 24)
							{
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
							}
							else
							{
								return 1800;
							}
							break;
						case StreamCodingInfo.FrameRate.fr24:
							if (Getmax_numbers_of_fields_in_GOP() <= 24)
							{
								switch (GetLevel())
								{
									case 40: return 2880;
									case 41: return 4800;
								}
							}
							else
							{
								return 1800;
							}
							break;
					}
					break;
			}
			// Unmatched combinations fall through to the base value, for example 720p at 29.97, or
			// 1080i at 29.97 with level 30.
			return base.GetRxMb();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override int GetRxMb()
		{
			if (this._cacheGetRxMb != -1)
			{
				return this._cacheGetRxMb;
			}

			if (isPrimary)
			{
				this._cacheGetRxMb = GetPrimaryRxMb();
			}
			else
			{
				switch (GetLevel())
				{
					// A non-primary stream at level 32 gives 960 regardless of format or frame
					// rate.
					case 32:
						this._cacheGetRxMb = 960;
						return this._cacheGetRxMb;
					case 40:
						this._cacheGetRxMb = GetPrimaryRxMb();
						return this._cacheGetRxMb;
					case 41:
						this._cacheGetRxMb = GetPrimaryRxMb();
						return this._cacheGetRxMb;
					default:
						this._cacheGetRxMb = base.GetRxMb();
						return this._cacheGetRxMb;
				}
			}

			return this._cacheGetRxMb;
		}

	}
}
