/*
 * Describes a secondary audio stream by reading named MesReader values on each access and building
 * a registration descriptor plus an AC-3 audio descriptor from them. The frame size comes from
 * frame_size_code as an int. The acmod and bsid values are read directly with no alternate source,
 * while langcod and bsmod fall back to 0. GetRxMb reports a fixed 200.
 */
using System.Diagnostics.CodeAnalysis;
using Muxer.ClipInfo;
using System.Runtime.CompilerServices;

namespace Muxer.TransportStream
{
    public class Ec3SecondaryStreamInfo : AudioStreamInfo
    {
        #region クラスコンストラクタ
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Ec3SecondaryStreamInfo(MesReader mes, bool isPrimary)
            : base(mes, isPrimary)
        {
        }
        #endregion

		public byte FrameSizeCode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Narrowing to byte keeps only the low 8 bits in an unchecked context, so a value
				// of 256 reads as 0.
				return (byte)MesReader.GetInt("frame_size_code");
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
                // A missing field and a throwing lookup both end in 0, so descriptors can still be
                // built.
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
            // Each property is read here, so all MesReader lookups happen when descriptors are
            // requested, not at construction.
            return new HDMV_descriptor[]{
				new AC_3_registration_descriptor(),
				new AC_3_audio_descriptor(BitStreamIdentification, FrameSizeCode, BSMode, AudioCodingMode, LangCod)
			};
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetRxMb()
        {
            return 200;
        }

    }
}
