using System.Windows.Forms;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;

namespace Muxer.TransportStream
{
    /*---------- definition of HDMV_descriptor and inherited classes -------------------*/

    public abstract class HDMV_descriptor : Transport_stream_member
    {

        public abstract byte descriptor_tag();

        protected abstract void DoWriteToBitstream(MyBitWriter bw);

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override uint WriteToBitstream(MyBitWriter bw)
        {
            /* memo start position of the whole transport_stream_member in current BitWriter's buffer */
            this.SaveBwLength(bw);

            /* MUX the header */
            bw.SetBits(this.descriptor_tag(), 8); // descriptor_tag -====- const

            /* reserve descriptor_length */
            bw.ReserveSize("descriptor_length", 1);

            /* give derived classes a chance to add specific content (direct to base.DoWriteToBitstream(bw) or not) . */
            this.DoWriteToBitstream(bw);


            /* write back descriptor_length */
            bw.WriteSize("descriptor_length");


            return this.GetBwLengthDifferents(bw);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override uint WriteToBitstream(MyBitWriter bw, bool ignore_PES_packet_length)
        {
            // This overload writes nothing and reports 0 bytes.
            return 0;
        }

    }

    public class HDMV_registration_descriptor : HDMV_descriptor
    {

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override byte descriptor_tag()
        {
            return (byte)DESCR_TAG.REGISTRATION_DESCRIPTOR;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            bw.SetBits(0x48444D56, 32); // format_identifier -====- const  "HDMV"
        }

    }

    public class HDMV_video_registration_descriptor : HDMV_registration_descriptor
    {

        /*- member variables for restore the constructor parameters -*/
        byte stream_coding_type;
        byte video_format;
        byte frame_rate;
        byte aspect_ratio;

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public HDMV_video_registration_descriptor(byte stream_coding_type, byte video_format, byte frame_rate, byte aspect_ratio)
        {
            this.stream_coding_type = stream_coding_type;
            this.video_format = video_format;
            this.frame_rate = frame_rate;
            this.aspect_ratio = aspect_ratio;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            // The base call puts the 32-bit format identifier first. Leaving it out would shift
            // every field after it.
            base.DoWriteToBitstream(bw); // keep the derivation HDMV_registration_descriptor -  to ommit this calling, if needed.

            // continue write specific _parameters_:
            bw.SetBits(0xff, 8); //ES_Info_length -====- const  0xff
            // Derived content is 32+8+8+4+4+4+4 = 64 bits, so descriptor_length comes out as 8.
            bw.SetBits(this.stream_coding_type, 8);
            bw.SetBits(this.video_format, 4);
            bw.SetBits(this.frame_rate, 4);
            bw.SetBits(this.aspect_ratio, 4);
            bw.SetBits(0xff, 4); // reserved -====- const  0xff
        }

    }

    public class HDMV_copy_control_descriptor : HDMV_descriptor
    {

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override byte descriptor_tag()
        {
            return (byte)DESCR_TAG.HDMV_COPY_CONTROL_DESCRIPTOR;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        protected override void DoWriteToBitstream(MyBitWriter bw)
        {
            // Both fields are 16 bits, so descriptor_length comes out as 4.
            bw.SetBits(0xfff, 16); // copy_permission_indicator -====- const  0xfff
            bw.SetBits(0xfffc, 16); // CA_Information_Length -====- const  0xfffc
        }
    }
}
