/*
 * Describes an audio stream whose descriptors are the same registration descriptor and AC-3 audio
 * descriptor that Ac3StreamInfo builds. They are filled from the frmsizecod, acmod, bsid, langcod
 * and bsmod values in the MesReader. All five are read on every access with no caching, and only
 * langcod and bsmod guard against absence by returning 0. GetRxMb reports a fixed 4800 rather than
 * the 200 of Ac3StreamInfo.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
    public class MlpStreamInfo : AudioStreamInfo
    {
        #region クラスコンストラクタ
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MlpStreamInfo(MesReader mes, bool isPrimary)
            : base(mes, isPrimary)
        {
        }
        #endregion

        public byte FrameSizeCode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // This is read directly as a byte, whereas the Ec3 classes read frame_size_code as
                // an int and narrow it.
                return MesReader.GetByte("frmsizecod");
            }
        }

        public byte AudioCodingMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return MesReader.GetByte("acmod");
            }
        }
        public byte BitStreamIdentification
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return MesReader.GetByte("bsid");
            }
        }
        public byte LangCod
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // A missing langcod and a throwing lookup both give 0.
                try
                {
                    if (MesReader.Exists("langcod") == true)
                    {
                        return MesReader.GetByte("langcod");
                    }
                }
                catch { }
                return 0;
            }
        }
        public byte BSMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                try
                {
                    if (MesReader.Exists("bsmod") == true)
                    {
                        return MesReader.GetByte("bsmod");
                    }
                }
                catch { }
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override HDMV_descriptor[] GetHDMVDescriptors()
        {
            // The argument order is bsid, frame size, bsmod, acmod, langcod, matching the
            // descriptor constructor's parameters.
            return new HDMV_descriptor[]{
				new AC_3_registration_descriptor(),
				new AC_3_audio_descriptor(BitStreamIdentification, FrameSizeCode, BSMode, AudioCodingMode, LangCod)
			};
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetRxMb()
        {
            return 4800;
        }

    }
}
