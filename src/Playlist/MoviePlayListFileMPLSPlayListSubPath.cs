/*
 * Serializes a playlist sub-path: a header with its type and repeat flag, an item count, then each
 * sub-play item's own Mux output, all framed by a 4-byte length reserved up front. The two Mux
 * overloads write the same bytes; the second can stop without writing the reserved length.
 */
using Muxer.Utils;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using Muxer.ObjectEditorAttributes;

namespace Muxer.Playlist
{
    [TypeConverter(typeof(PropertySorter))]
    public class MoviePlayListFileMPLSPlayListSubPath : FilterablePropertyBase, IMuxer
    {
        public enum SubPath
        {
            [Description("0x02 (Primary audio presentation path of the Browsable slideshow)")]
            sp02 = 0x02,
            [Description("0x03 (Interactive Graphics presentation menu)")]
            sp03 = 0x03,
            [Description("0x04 (Text subtitle presentation path)")]
            sp04 = 0x04,
            [Description("0x05 (Out-of-mux and Synchronous type ...)")]
            sp05 = 0x05,
            [Description("0x06 (Out-of-mux and Asynchronous type ...)")]
            sp06 = 0x06,
            [Description("0x07 (In-of-mux and Synchronous type ...)")]
            sp07 = 0x07,
            [Description("0x08 (MPEG-4 MVC Dependent view video stream for Stereoscopic Mode)")]
            sp08 = 0x08,
            [Description("0x09 (Stereoscopic Interactive Graphics presentation menu)")]
            sp09 = 0x09
        }

        /// <summary>
        /// Cast to a byte when written, so the listed enum values are the bytes emitted.
        /// </summary>
        private SubPath subPath_typeField;
        [PropertyOrder(10)]
        [TypeConverter(typeof(EnumTypeConverter))]
        public SubPath SubPath_type { get { return (subPath_typeField); } set { subPath_typeField = value; } }

        private bool is_repeat_SubPathField;
        [PropertyOrder(20)]
        public bool is_repeat_SubPath { get { return (is_repeat_SubPathField); } set { is_repeat_SubPathField = value; } }

        /// <summary>
        /// The constructor assigns an empty array, and Mux reads its Length for the item count, so
        /// a new sub-path writes a count of zero and no items.
        /// </summary>
        private MoviePlayListFileMPLSPlayListSubPathSubPlayItem[] loop_SubPlayItemField;
        [PropertyOrder(30)]
        [TypeConverter(typeof(ArrayTypeConverter))]
        public MoviePlayListFileMPLSPlayListSubPathSubPlayItem[] Loop_SubPlayItem { get { return (loop_SubPlayItemField); } set { loop_SubPlayItemField = value; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MoviePlayListFileMPLSPlayListSubPath()
        {
            subPath_typeField = SubPath.sp02;
            loop_SubPlayItemField = new MoviePlayListFileMPLSPlayListSubPathSubPlayItem[] { };
        }

        /// <summary>
        /// After the 4-byte length slot the header is a zero byte, the type byte, 15 zero bits plus
        /// the repeat flag bit, a zero byte and an 8-bit item count: 6 bytes before the items.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("SubPath_length", 4);
            bw.FillByByte(0, 1);
            bw.SetBits((byte)this.SubPath_type, 8);
            bw.SetBits(0L, 15);
            bw.SetBits(this.is_repeat_SubPath ? 1 : 0, 1);
            bw.FillByByte(0, 1);
            bw.SetBits(this.Loop_SubPlayItem.Length, 8);

            // Items are written in array order, each appending its bytes inside this sub-path's
            // length frame.
            foreach (MoviePlayListFileMPLSPlayListSubPathSubPlayItem entry in this.Loop_SubPlayItem)
                entry.Mux(bw);

            bw.WriteSize("SubPath_length");
        }

        /// <summary>
        /// Writes the same bytes as Mux(bw); with skipWriteSize true it returns before WriteSize,
        /// so this method does not fill the "SubPath_length" slot it reserved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw, bool skipWriteSize)
        {
            bw.ReserveSize("SubPath_length", 4);
            bw.FillByByte(0, 1);
            bw.SetBits((byte)this.SubPath_type, 8);
            bw.SetBits(0L, 15);
            bw.SetBits(this.is_repeat_SubPath ? 1 : 0, 1);
            bw.FillByByte(0, 1);
            bw.SetBits(this.Loop_SubPlayItem.Length, 8);

            foreach (MoviePlayListFileMPLSPlayListSubPathSubPlayItem entry in this.Loop_SubPlayItem)
                entry.Mux(bw);

            if (!skipWriteSize)
                bw.WriteSize("SubPath_length");
        }
    }
}
