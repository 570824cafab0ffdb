/*
 * Describes an AVC video stream in a descriptor tagged 0x28. The constructor stores the profile,
 * the level and four constraint flags, and DoWriteToBitstream packs them with fixed flags into 32
 * bits.
 */
using Muxer.Utils;

namespace Muxer.TransportStream
{
    public class AVC_video_descriptor : HDMV_descriptor
    {
        private byte profile_idc;
        private byte constraint_set0_flag;
        private byte constraint_set1_flag;
        private byte constraint_set2_flag;
        private byte constraint_set3_flag;
        private byte constraint_set4_flag;
        private byte constraint_set5_flag;
        private byte AVC_compatible_flags;
        private byte level_idc;
        private byte AVC_still_present;
        private byte AVC_24_hour_picture_flag;
        private byte Frame_Packing_SEI_not_present_flag;

        public override byte descriptor_tag()
        {
            return (0x28);
        }

        public AVC_video_descriptor(int profile_idc, int level_idc, byte set0, byte set1, byte set2, byte set3)
        {
            // Both flags are 1 for every instance. The flags the constructor does not take stay
            // zero.
            AVC_still_present = 1;
            Frame_Packing_SEI_not_present_flag = 1;

            // In an unchecked context the cast keeps only the low 8 bits, so profile and level
            // must lie in 0–255.
            this.profile_idc = (byte)profile_idc;
            this.level_idc = (byte)level_idc;
            this.constraint_set0_flag = set0;
            this.constraint_set1_flag = set1;
            this.constraint_set2_flag = set2;
            this.constraint_set3_flag = set3;
        }

        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            bw.SetBits(profile_idc, 8);
            // Each flag takes one bit, so only 0 or 1 fits. The six flags and the 2-bit field fill
            // the byte after profile_idc.
            bw.SetBits(constraint_set0_flag, 1);
            bw.SetBits(constraint_set1_flag, 1);
            bw.SetBits(constraint_set2_flag, 1);
            bw.SetBits(constraint_set3_flag, 1);
            bw.SetBits(constraint_set4_flag, 1);
            bw.SetBits(constraint_set5_flag, 1);
            bw.SetBits(AVC_compatible_flags, 2);
            bw.SetBits(level_idc, 8);
            bw.SetBits(AVC_still_present, 1);
            bw.SetBits(AVC_24_hour_picture_flag, 1);
            bw.SetBits(Frame_Packing_SEI_not_present_flag, 1);
            // After 27 bits are used, these 5 reserved bits complete the last byte.
            bw.SetBits(0xff, 5);
        }
    }
}
