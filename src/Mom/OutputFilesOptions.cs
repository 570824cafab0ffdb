/*
 * Holds three on/off switches for the output files, each starting as true; Options keeps one
 * instance and writes it as an OutputFilesOptions element.
 */
namespace Muxer.Mom
{
    using Muxer.ObjectEditorAttributes;
    using System.ComponentModel;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    [TypeConverter(typeof(PropertySorter))]
    public class OutputFilesOptions : FilterablePropertyBase
    {
        private bool m_Mes;
        private bool m_Mom;
        private bool m_MomTxt;

        /// <summary>
        /// The PropertyOrder values 10, 20 and 30 show the switches in the order Mes, Mom, Mom.txt.
        /// </summary>
        [PropertyOrder(10)]
        public bool Mes
        {
            get { return m_Mes; }
            set { m_Mes = value; }
        }

        [PropertyOrder(20)]
        public bool Mom
        {
            get { return m_Mom; }
            set { m_Mom = value; }
        }

        [DisplayName("Mom.txt")]
        [PropertyOrder(30)]
        public bool MomTxt
        {
            get { return m_MomTxt; }
            set { m_MomTxt = value; }
        }

        /// <summary>
        /// All three start enabled, so fresh settings, including those Load returns when no file
        /// exists, have every switch on.
        /// </summary>
        public OutputFilesOptions()
        {
            m_Mes = true;
            m_Mom = true;
            m_MomTxt = true;
        }
    }
}
