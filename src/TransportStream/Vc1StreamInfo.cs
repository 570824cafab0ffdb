/*
 * Describes a VC-1 video stream whose single descriptor is a VC-1 registration descriptor built
 * from profile and level. GetRxMb picks a value from video format, frame rate and the maximum
 * number of fields per GOP. Unlike the AVC version, level plays no part in the table and nothing
 * is cached, so each call re-reads the inputs. Within a listed format and rate, a GOP at or under
 * the threshold gives the higher value and a longer one gives 1800. isPrimary matters only for
 * 720p, and combinations not listed fall back to the base class.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
    public class Vc1StreamInfo : VideoStreamInfo
    {
        #region クラスコンストラクタ
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vc1StreamInfo(MesReader mes, bool isPrimary)
            : base(mes, isPrimary)
        {
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override HDMV_descriptor[] GetHDMVDescriptors()
        {
            // This always returns exactly one descriptor; unlike the AVC class, it does not
            // include the base descriptors.
            return new HDMV_descriptor[] { 
				new VC_1_registration_descriptor(GetProfile(), GetLevel())
			};
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetRxMb()
        {
            switch (VideoFormat)
            {
                // Example: 480i at 29.97 gives 2400 with 60 fields and 1800 with 61. 480i at any
                // other rate breaks to the base value.
                case StreamCodingInfo.VideoFormat.vf480i:
                    if (FrameRate == StreamCodingInfo.FrameRate.fr29_97)
                    {
                        if (Getmax_numbers_of_fields_in_GOP() <= 60)
                        {
							return 2400;
                        }
                        else
                        {
							return 1800;
                        }
                    }
                    break;
                // The same rule applies at 25 fps, with a 50-field threshold.
                case StreamCodingInfo.VideoFormat.vf576i:
                    if (FrameRate == StreamCodingInfo.FrameRate.fr25)
                    {
                        if (Getmax_numbers_of_fields_in_GOP() <= 50)
                        {
							return 2400;
                        }
                        else
                        {
							return 1800;
                        }
                    }
                    break;
                // 1080i returns 4800 or 1800 directly, so only rates other than 25 and 29.97 reach
                // the break.
                case StreamCodingInfo.VideoFormat.vf1080i:
                    switch (FrameRate)
                    {
                        case StreamCodingInfo.FrameRate.fr25:
                            if (Getmax_numbers_of_fields_in_GOP() <= 50)
                            {
								return 4800;
                            }
                            else
                            {
								return 1800;
                            }
                        case StreamCodingInfo.FrameRate.fr29_97:
                            if (Getmax_numbers_of_fields_in_GOP() <= 60)
                            {
								return 4800;
                            }
                            else
                            {
								return 1800;
                            }
                    }
                    break;
                // Only 24 and 23.97 are handled, with a 24-field threshold; 1080p at 25 or 29.97
                // uses the base value.
                case StreamCodingInfo.VideoFormat.vf1080p:
                    switch (FrameRate)
                    {
                        case StreamCodingInfo.FrameRate.fr24: case StreamCodingInfo.FrameRate.fr23_97:
                            {
                                if (Getmax_numbers_of_fields_in_GOP() <= 24)
                                {
									return 4800;
                                }
                                else
                                {
									return 1800;
                                }
                            }
                    }
                    break;
                case StreamCodingInfo.VideoFormat.vf720p:
                    // Primary 720p returns from every path of this switch, so the secondary table
                    // below is reached only when isPrimary is false.
                    if (isPrimary == true)
                    {
                        switch (FrameRate)
                        {
                            case StreamCodingInfo.FrameRate.fr59_94:
                                if (Getmax_numbers_of_fields_in_GOP() <= 60)
                                {
									return 4800;
                                }
                                else
                                {
									return 1800;
                                }
                            case StreamCodingInfo.FrameRate.fr50:
                                if (Getmax_numbers_of_fields_in_GOP() <= 50)
                                {
									return 4800;
                                }
                                else
                                {
									return 1800;
                                }
                            case StreamCodingInfo.FrameRate.fr23_97:
                                if (Getmax_numbers_of_fields_in_GOP() <= 24)
                                {
									return 4800;
                                }
                                else
                                {
									return 1800;
                                }
                            case StreamCodingInfo.FrameRate.fr24:
                                if (Getmax_numbers_of_fields_in_GOP() <= 24)
                                {
									return 4800;
                                }
                                else
                                {
									return 1800;
                                }
                            // Primary 720p at a rate not listed, such as 29.97 or 25, goes
                            // straight to the base value.
                            default:
                                return base.GetRxMb();
                        }
                    }
                    // Non-primary 720p uses 2400 instead of 4800 and also covers 29.97 and 25,
                    // with thresholds of 30 and 25 fields. For example, 29.97 gives 2400 with 30
                    // fields and 1800 with 31, while 59.94 or 50 fall through to the base value.
                    switch (FrameRate)
                    {
                        case StreamCodingInfo.FrameRate.fr24:
                            if (Getmax_numbers_of_fields_in_GOP() <= 24)
                            {
								return 2400;
                            }
                            else
                            {
								return 1800;
                            }
                        case StreamCodingInfo.FrameRate.fr23_97:
                            if (Getmax_numbers_of_fields_in_GOP() <= 24)
                            {
								return 2400;
                            }
                            else
                            {
								return 1800;
                            }
                        case StreamCodingInfo.FrameRate.fr29_97:
                            if (Getmax_numbers_of_fields_in_GOP() <= 30)
                            {
								return 2400;
                            }
                            else
                            {
								return 1800;
                            }
                        case StreamCodingInfo.FrameRate.fr25:
                            if (Getmax_numbers_of_fields_in_GOP() <= 25)
                            {
								return 2400;
                            }
                            else
                            {
								return 1800;
                            }
                    }
                    break;
            }
            // Every combination not returned above ends here.
            return base.GetRxMb();
        }
    }
}
