/*
 * Writes one application entry of the management table inside a reserved size: an 8-bit control
 * code, a 4-bit type with 4 reserved bits, a 32-bit organization id and a 16-bit application id.
 * The descriptor follows inside its own reserved size. BDJO.parseApplicationManagementTable reads
 * these fields in the same order and uses the descriptor size to find the next entry.
 */
using System;

using Muxer.BitStream;
using Muxer.Utils;

namespace Muxer.BDJO
{
    public class MTApplication
    {
        private byte m_application_control_code;
        private byte m_application_type;
        private UInt32 m_xlet_organization_id;
        private ushort m_application_id;
        private ApplicationDescriptor m_application_descriptor;

        public byte application_control_code { get { return m_application_control_code; } set { m_application_control_code = value; } }
        public byte application_type { get { return m_application_type; } set { m_application_type = value; } }
        public UInt32 xlet_organization_id { get { return m_xlet_organization_id; } set { m_xlet_organization_id = value; } }
        public ushort application_id { get { return m_application_id; } set { m_application_id = value; } }
        public ApplicationDescriptor application_descriptor { get { return m_application_descriptor; } set { m_application_descriptor = value; } }

        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("MTApplication", 14); // 14 = size of thr following part ( including 4-bytes reserved)

            bw.SetBits(m_application_control_code, 8);
            bw.SetBits(m_application_type, 4);
            bw.SetBits(0, 4); // reserved
            bw.SetBits((int)m_xlet_organization_id, 32);
            bw.SetBits(m_application_id, 16);
            
            // application descriptor
            bw.ReserveSize("descriptor", 2);
            m_application_descriptor.Mux(bw);
            
            bw.WriteSize("descriptor");

            bw.WriteSize("MTApplication");
        }
    }
}
