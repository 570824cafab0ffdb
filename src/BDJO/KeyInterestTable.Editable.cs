/*
 * Eleven key flags are kept as editable boolean properties and serialized by Mux into a fixed
 * 32-bit field. Each setter stores its value unchecked, and Mux reads the properties in one fixed
 * order, writing a single bit for each flag. It then pads the field with 21 zero bits.
 */
using System.ComponentModel;
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.BDJO
{
    [TypeConverter(typeof(PropertySorter))]
    public class KeyInterestTable : FilterablePropertyBase, IMuxer
    {
        // VK_PLAY
        private bool vkPlay;

        /// <summary>
        /// The PropertyOrder values rise in steps of 10 in the same order that Mux writes the bits.
        /// </summary>
        [PropertyOrder(10)]
        public bool VK_PLAY { get => vkPlay; set => vkPlay = value; }

        // VK_STOP
        private bool vkStop;

        [PropertyOrder(20)]
        public bool VK_STOP { get => vkStop; set => vkStop = value; }

        // VK_FAST_FWD
        private bool vkFastFwd;

        [PropertyOrder(30)]
        public bool VK_FAST_FWD { get => vkFastFwd; set => vkFastFwd = value; }

        // VK_REWIND
        private bool vkRewind;

        [PropertyOrder(40)]
        public bool VK_REWIND { get => vkRewind; set => vkRewind = value; }

        // VK_TRACK_NEXT
        private bool vkTrackNext;

        [PropertyOrder(50)]
        public bool VK_TRACK_NEXT { get => vkTrackNext; set => vkTrackNext = value; }

        // VK_TRACK_PREV
        private bool vkTrackPrev;

        [PropertyOrder(60)]
        public bool VK_TRACK_PREV { get => vkTrackPrev; set => vkTrackPrev = value; }

        // VK_PAUSE
        private bool vkPause;

        [PropertyOrder(70)]
        public bool VK_PAUSE { get => vkPause; set => vkPause = value; }

        // VK_STILL_OFF
        private bool vkStillOff;

        [PropertyOrder(80)]
        public bool VK_STILL_OFF { get => vkStillOff; set => vkStillOff = value; }

        // VK_SECONDARY_AUDIO_ENABLE_DISABLE
        private bool vkSecondaryAudioEnableDisable;

        [PropertyOrder(90)]
        public bool VK_SECONDARY_AUDIO_ENABLE_DISABLE { get => vkSecondaryAudioEnableDisable; set => vkSecondaryAudioEnableDisable = value; }

        // VK_SECONDARY_VIDEO_ENABLE_DISABLE
        private bool vkSecondaryVideoEnableDisable;

        [PropertyOrder(100)]
        public bool VK_SECONDARY_VIDEO_ENABLE_DISABLE { get => vkSecondaryVideoEnableDisable; set => vkSecondaryVideoEnableDisable = value; }

        // VK_PG_TEXTST_ENABLE_DISABLE
        private bool vkPgTextstEnableDisable;

        [PropertyOrder(110)]
        public bool VK_PG_TEXTST_ENABLE_DISABLE { get => vkPgTextstEnableDisable; set => vkPgTextstEnableDisable = value; }

        /// <summary>
        /// Each flag becomes 1 when true and 0 when false, and the write order fixes each flag's
        /// position in the output. For example, if only VK_PLAY and VK_PAUSE are set, the written
        /// sequence begins 1,0,0,0,0,0,1 and every later bit is 0.
        /// </summary>
        public void Mux(MyBitWriter bw)
        {
            bw.SetBits(VK_PLAY ? 1 : 0, 1);
            bw.SetBits(VK_STOP ? 1 : 0, 1);
            bw.SetBits(VK_FAST_FWD ? 1 : 0, 1);
            bw.SetBits(VK_REWIND ? 1 : 0, 1);
            bw.SetBits(VK_TRACK_NEXT ? 1 : 0, 1);
            bw.SetBits(VK_TRACK_PREV ? 1 : 0, 1);
            bw.SetBits(VK_PAUSE ? 1 : 0, 1);
            bw.SetBits(VK_STILL_OFF ? 1 : 0, 1);
            bw.SetBits(VK_SECONDARY_AUDIO_ENABLE_DISABLE ? 1 : 0, 1);
            bw.SetBits(VK_SECONDARY_VIDEO_ENABLE_DISABLE ? 1 : 0, 1);
            bw.SetBits(VK_PG_TEXTST_ENABLE_DISABLE ? 1 : 0, 1);
            // The 11 flag bits plus these 21 bits make 32 in total, so adding or removing a flag
            // means changing this count to keep the width.
            bw.SetBits(0, 21); // reserved bits
        }
    }
}
