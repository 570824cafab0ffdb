/*
 * Writes the application list after a reserved size field: an 8-bit count, a zero reserved byte,
 * then each MTApplication in array order. BDJO.parseApplicationManagementTable reads the same
 * header and then finds each entry from its descriptor size.
 */
using Muxer.BitStream;
using Muxer.Utils;

namespace Muxer.BDJO
{
    public class ApplicationManagementTable
    {
        private MTApplication[] m_Applications;

        public MTApplication[] applications
        {
            get { return m_Applications; }
            set { m_Applications = value; }
        }

        public void Mux(MyBitWriter bw)
        {
            bw.ReserveSize("ApplicationManagementTable", 4);

            bw.SetBits(m_Applications.Length, 8);
            bw.SetBits(0, 8); // reserved

            foreach (MTApplication application in m_Applications)
            {
                application.Mux(bw);
            }

            bw.WriteSize("ApplicationManagementTable");
        }
    }
}
