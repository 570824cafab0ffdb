/*
 * Models the objects of an index table as objects that can be edited in a property grid, and
 * writes them out through MyBitWriter. Each IMuxer class keeps its values in private fields behind
 * properties and writes them in its Mux method. The first-playback, top-menu and title classes
 * write their own fixed header and then hand the same writer to either their HDMV or their Bdjo
 * child, so the parent's bits always come before the child's. IndexTableFileExtensionData makes
 * two passes over its entries: first every entry header with a reserved data address, then each
 * data block once its address has been written back. BD_JTypeConverter maps between the Bdjo type
 * byte and the labels shown in the editor.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Collections.Specialized;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using Muxer.ObjectEditorAttributes;
using Muxer.Utils;


namespace Muxer.IndexTable {
    /// <summary>
    /// Gives the Bdjo type byte a fixed two-item drop-down in a property editor. The two labels
    /// from GetStandardValues map to byte 2 and byte 3 in ConvertFrom, and ConvertTo maps them
    /// back; any other value falls through to ByteConverter.
    /// </summary>
    class BD_JTypeConverter : ByteConverter
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Exclusive means the editor offers only the listed labels and no free typing. The
            // labels must match the case strings in ConvertFrom and ConvertTo character for
            // character, or the round trip breaks.
            return true;
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The list order is the drop-down order: the first label pairs with byte 2 and the
            // second with byte 3.
            return new TypeConverter.StandardValuesCollection(new StringCollection() { "5查/96", "7弣/64" });
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // The type is checked by name, so only a System.String takes the label path; a
            // non-string such as a boxed byte goes straight to ByteConverter. A null value throws
            // at GetType before either path is reached.
            if (value.GetType().Name == "String")
            {
                switch ((string)value)
                {
                    case "5查/96": return (byte)2;
                    case "7弣/64": return (byte)3;
                    // A string that is neither label, for example "3", is parsed by ByteConverter,
                    // so typing the bare number still yields a byte.
                    default: return base.ConvertFrom(context, culture, value);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType.Name == "String")
            {
                // A string is returned as is, so a value already in text form is not converted a
                // second time.
                if (value.GetType().Name == "String")
                {
                    return value;
                }

                // Matching is on the value's text: byte 2 gives "2" and shows the first label, and
                // byte 3 shows the second. Any other byte, such as 1, is shown by ByteConverter as
                // its plain number.
                switch (value.ToString())
                {
                    case "2": return "5查/96";
                    case "3": return "7弣/64";
                    default: return base.ConvertTo(context, culture, value, destinationType);
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

    }

     /// <summary>
     /// Holds a type byte that defaults to 1 and the 16-bit mobj_id_ref. Mux writes the same fixed
     /// layout whatever the values are, so a parent can place it directly after its own header.
     /// </summary>
     [TypeConverter(typeof(PropertySorter))]
    public class HDMV : FilterablePropertyBase, IMuxer {

        /// <summary>
        /// The field is protected so that the override in HDMVReadOnlyType reads the same storage.
        /// </summary>
        protected Byte HDMV_typeField;
        private ushort mobj_id_refField;

        [PropertyOrder(10)]
        [TypeConverter(typeof(HDMVTypeConverter))]
        public virtual byte HDMV_type {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.HDMV_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.HDMV_typeField = value;
            }
        }


        [PropertyOrder(20)]
        public ushort mobj_id_ref
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.mobj_id_refField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.mobj_id_refField = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {
            // The widths are 2 bits of type, 14 zero bits and 16 bits of mobj_id_ref, which make
            // 32 bits (4 bytes) before FillByByte is called with 0 and 4.
            bw.SetBits(this.HDMV_typeField, 2);
            bw.SetBits(0, 14);
            bw.SetBits(this.mobj_id_ref, 16);
            bw.FillByByte(0, 4);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public HDMV() {
            // The default of 1 is the value that every parent Mux tests to choose the HDMV branch.
            this.HDMV_typeField = ((byte)(1));
        }
    }

    /// <summary>
    /// The top-menu entry uses this variant. The type is marked ReadOnly for the editor and its
    /// setter drops every assignment, so HDMV_type keeps the 1 set by the base constructor unless
    /// code writes HDMV_typeField directly.
    /// </summary>
    public class HDMVReadOnlyType : HDMV
    {
        [ReadOnly(true)]
        public override byte HDMV_type
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return this.HDMV_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {}
        }
    }

    /// <summary>
    /// Holds a type byte, shown through BD_JTypeConverter, and a file name that the setter holds to
    /// five characters.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class Bdjo : FilterablePropertyBase, IMuxer {

        protected byte BD_J_typeField;
        private string bdjo_file_nameField;

        [PropertyOrder(10)]
        [TypeConverter(typeof(BD_JTypeConverter))]
        public virtual byte BD_J_type {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.BD_J_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.BD_J_typeField = value;
            }
        }


        [PropertyOrder(20)]
        public string bdjo_file_name
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.bdjo_file_nameField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                // The check runs before the assignment, so a rejected value leaves the old name in
                // place. A null value fails here on Length and never reaches the field. The name
                // passed to WriteASCIIString in Mux therefore always has five characters.
                if ((value.Length != 5))
                {
                    throw new Exception("bdjo_file_name must be 5 chars long!");
                }
                this.bdjo_file_nameField = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {
            // Two type bits and 14 zero bits fill 16 bits, followed by the name and then 8 zero
            // bits. BD_J_type is read through the property, so in BdjoReadOnlyType it still
            // returns the stored field.
            bw.SetBits(this.BD_J_type, 2);
            bw.SetBits(0, 14);
            bw.WriteASCIIString(this.bdjo_file_name);
            bw.SetBits(0, 8);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public Bdjo() {
            // Type 3 is the value that BD_JTypeConverter shows as its second label, and "00000"
            // passes the setter's five-character rule.
            this.BD_J_typeField = ((byte)(3));
            this.bdjo_file_nameField = "00000";
        }
    }

    /// <summary>
    /// The read-only counterpart of Bdjo for the top-menu entry. Assignments to BD_J_type are
    /// dropped, so the type stays at the 3 set by the base constructor.
    /// </summary>
    public class BdjoReadOnlyType : Bdjo
    {
        [ReadOnly(true)]
        public override byte BD_J_type
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return this.BD_J_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {}
        }
    }

    /// <summary>
    /// Chooses between its two children by FirstPlayback_object_type. Both children are created in
    /// the constructor and kept, so switching the type back and forth in the editor does not lose
    /// the other child's values; Mux writes only the chosen one.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class IndexTableFileIndexesFirstPlayback : FilterablePropertyBase, IMuxer {

        private byte firstPlayback_object_typeField;

        private HDMV HDMV_Title_playbackField;
        private Bdjo BD_J_Title_playbackField;

        [PropertyOrder(10)]
        [TypeConverter(typeof(ObjectTypeTypeConverter))]
        public byte FirstPlayback_object_type {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.firstPlayback_object_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.firstPlayback_object_typeField = value;
            }
        }

        /// <summary>
        /// The filter value "1" matches the Mux test that sends output to the HDMV child, and "2"
        /// below marks the Bdjo child.
        /// </summary>
        [PropertyOrder(20)]
        [DynamicPropertyFilter("FirstPlayback_object_type", "1")]
        public HDMV HDMV_Title_playback {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.HDMV_Title_playbackField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.HDMV_Title_playbackField = value;
            }
        }

        [PropertyOrder(30)]
        [DynamicPropertyFilter("FirstPlayback_object_type", "2")]
        public Bdjo BD_J_Title_playback {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.BD_J_Title_playbackField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.BD_J_Title_playbackField = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {
            // Type and padding make one 32-bit word (2 + 30). The test checks only for 1, so every
            // other value, including 0 and 2, takes the Bdjo branch. A child set to null through
            // its property throws at the call.
            bw.SetBits(this.FirstPlayback_object_type, 2);
            bw.SetBits(0, 30);
            if ((this.FirstPlayback_object_type == 1))
            {
                this.HDMV_Title_playback.Mux(bw);
            }
            else
            {
                this.BD_J_Title_playback.Mux(bw);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IndexTableFileIndexesFirstPlayback() {
            // Defaults to type 1, the HDMV branch.
            this.firstPlayback_object_typeField = ((byte)(1));
            this.HDMV_Title_playbackField = new HDMV();
            this.BD_J_Title_playbackField = new Bdjo();
        }
    }


    /// <summary>
    /// Has the same layout as the first-playback entry, but its children are the read-only
    /// variants. In the editor only the object type and the children's other fields can change, and
    /// the child type bytes stay at 1 and 3.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class IndexTableFileIndexesTopMenu : FilterablePropertyBase, IMuxer {

        private byte topMenu_object_typeField;

        private HDMVReadOnlyType HDMV_Title_playbackField;
        private BdjoReadOnlyType BD_J_Title_playbackField;

        [TypeConverter(typeof(ObjectTypeTypeConverter))]
        [PropertyOrder(10)]
        public byte TopMenu_object_type {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.topMenu_object_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.topMenu_object_typeField = value;
            }
        }

        [PropertyOrder(20)]
        [DynamicPropertyFilter("TopMenu_object_type", "1")]
        public HDMVReadOnlyType HDMV_Title_playback {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.HDMV_Title_playbackField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.HDMV_Title_playbackField = value;
            }
        }

        [PropertyOrder(30)]
        [DynamicPropertyFilter("TopMenu_object_type", "2")]
        public BdjoReadOnlyType BD_J_Title_playback {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.BD_J_Title_playbackField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.BD_J_Title_playbackField = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {
            // Reads the field instead of the property; both hold the same value, so the output is
            // the same. As in the first-playback entry, this is 2 + 30 bits.
            bw.SetBits(this.topMenu_object_typeField, 2);
            bw.SetBits(0, 30);
            if ((this.topMenu_object_typeField == 1))
            {
                this.HDMV_Title_playback.Mux(bw);
            }
            else
            {
                this.BD_J_Title_playback.Mux(bw);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IndexTableFileIndexesTopMenu() {
            this.topMenu_object_typeField = ((byte)(1));
            this.HDMV_Title_playbackField = new HDMVReadOnlyType();
            this.BD_J_Title_playbackField = new BdjoReadOnlyType();
        }
    }

    /// <summary>
    /// Like the first-playback entry, but it adds a 2-bit access type, shown through
    /// AccessTypeTypeConverter, between the object type and the padding.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class IndexTableFileIndexesTitle : FilterablePropertyBase, IMuxer {

        private byte Title_object_typeField;
        private byte Title_access_typeField;

        private HDMV HDMV_Title_playbackField;
        private Bdjo BD_J_Title_playbackField;

        [TypeConverter(typeof(ObjectTypeTypeConverter))]
        [PropertyOrder(10)]
        public byte Title_object_type {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.Title_object_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.Title_object_typeField = value;
            }
        }

        [TypeConverter(typeof(AccessTypeTypeConverter))]
        [PropertyOrder(20)]
        public byte Title_access_type {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.Title_access_typeField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.Title_access_typeField = value;
            }
        }

        [DynamicPropertyFilter("Title_object_type", "1")]
        [PropertyOrder(30)]
        public HDMV HDMV_Title_playback {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.HDMV_Title_playbackField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.HDMV_Title_playbackField = value;
            }
        }

        [DynamicPropertyFilter("Title_object_type", "2")]
        [PropertyOrder(40)]
        public Bdjo BD_J_Title_playback {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get {
                return this.BD_J_Title_playbackField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set {
                this.BD_J_Title_playbackField = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {
            // 2 + 2 + 28 = 32 bits, the same width as the other two entry headers, so each kind of
            // entry starts with one 32-bit word before its child's bits.
            bw.SetBits(this.Title_object_type, 2);
            bw.SetBits(this.Title_access_type, 2);
            bw.SetBits(0, 28);
            if ((this.Title_object_type == 1))
            {
                this.HDMV_Title_playback.Mux(bw);
            }
            else
            {
                this.BD_J_Title_playback.Mux(bw);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IndexTableFileIndexesTitle() {
            this.Title_object_typeField = ((byte)(1));
            this.HDMV_Title_playbackField = new HDMV();
            this.BD_J_Title_playbackField = new Bdjo();
        }
    }

    /// <summary>
    /// Plain fields with no editor attributes. ToArray packs them with a writer of its own and
    /// returns the bytes, which IndexTableFileExtensionData assigns to an entry's Data before
    /// muxing.
    /// </summary>
    public class ExtensionDataDisc_Info
    {
#region Members
        public int length;
        public byte disc_type;
        public byte uhd_content_exist_flag;
        public int HDR_content_exist_flags;
#endregion


        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public byte[] ToArray() {
            MyBitWriter bw = new MyBitWriter();

            // The widths are 32 + 4 + 3 + 1 + 16 + 40 = 96 bits, that is 12 bytes. The length
            // field is written from the length member as given and is not computed here.
            bw.SetBits(this.length, 32);
            bw.SetBits(this.disc_type, 4);
            bw.SetBits(0, 3);
            bw.SetBits(this.uhd_content_exist_flag, 1);
            bw.SetBits(this.HDR_content_exist_flags, 16);
            bw.SetBits(0, 40);

            byte[] ret;
            bw.GetResultBuffer(out ret);
            return ret;
        }
    }


    /// <summary>
    /// Entries may be null or zero-length; in either case IsEmpty is true and Mux writes nothing at
    /// all.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class IndexTableFileExtensionData : FilterablePropertyBase, IMuxer {

        private ExtensionDataEntry[] EntriesField;

        [PropertyOrder(10)]
        public ExtensionDataEntry[] Entries
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return this.EntriesField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                this.EntriesField = value;
            }
        }

        public bool IsEmpty
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return (Entries == null) || (Entries.Length == 0);
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {

            // no push entry
            if (this.IsEmpty)
            {
                return;
            }

            #region Header
            // StartPos is the negated writer length taken before any header byte. The same value
            // is passed to each WriteAddress below, so all of those calls receive one shared
            // offset.
            int StartPos = -bw.Length;
            // The 4-byte size slot is reserved first and filled by WriteSize at the very end,
            // after every data block. The name must be identical in both calls.
            bw.ReserveSize(@"start of ExtensionData()", 4);
            bw.ReserveAddress(@"data_block_start_address", 4);
            // 24 zero bits plus the 8-bit entry count finish the fixed header. The count is
            // Entries.Length, for example 2 for two entries.
            bw.SetBits(0, 24);

            bw.SetBits(this.Entries.Length, 8);
            #endregion Header


            #region Entries
            // MUX the extension_data_entry content
            foreach (var item in this.Entries)
            {
                // First pass writes only the fixed entry headers. Each one reserves its own data
                // address, so all headers come before any data block. An entry with ID1 3 and ID2 1
                // that has Disc_Info gets its Data rebuilt from Disc_Info first, so that its header
                // gives the rebuilt length.
                if ((item.ID1 == 3) && (item.ID2 == 1) && (item.Disc_Info != null))
                {
                    item.Data = item.Disc_Info.ToArray();
                }
                item.Mux(bw);
            }

            // Write back the data_block_start_address
            bw.WriteAddress(@"data_block_start_address", StartPos);

            foreach (var item in this.Entries)
            {
                // Each address is written back just before its own data, with the name built
                // exactly as in ExtensionDataEntry.Mux. An entry's Data must not change between
                // the two loops, or the length in its header will not match the bytes added here.
                bw.WriteAddress(@"data_start_address_for_entry_" + item.ID1.ToString() + "_" + item.ID2.ToString(), StartPos);
                bw.AddBuffer(item.Data);
            }
            #endregion Entries

            // Write back the length
            bw.WriteSize(@"start of ExtensionData()");
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IndexTableFileExtensionData() {
            // Starts with zero entries, so a new object is IsEmpty and writes nothing.
            this.EntriesField = new ExtensionDataEntry[0];
        }

    }


    /// <summary>
    /// One entry: two 16-bit ids, its raw Data, and an optional Disc_Info that the parent turns
    /// into Data when ID1 is 3 and ID2 is 1.
    /// </summary>
    [TypeConverter(typeof(PropertySorter))]
    public class ExtensionDataEntry : FilterablePropertyBase, IMuxer {

        private ushort ID1Field;

        private ushort ID2Field;

        private byte[] DataField;

        /// <summary>
        /// A public field rather than a property, so it carries no PropertyOrder and is set only
        /// from code.
        /// </summary>
        public ExtensionDataDisc_Info Disc_Info;

        [PropertyOrder(10)]
        public ushort ID1
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return this.ID1Field;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                this.ID1Field = value;
            }
        }

        [PropertyOrder(20)]
        public ushort ID2
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return this.ID2Field;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                this.ID2Field = value;
            }
        }

        [PropertyOrder(30)]
        public byte[] Data
        {
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            get
            {
                return this.DataField;
            }
            [MethodImplAttribute(MethodImplOptions.NoInlining)]
            set
            {
                this.DataField = value;
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void Mux(MyBitWriter bw) {
            // The header is a fixed 12 bytes: 16 + 16 bits of ids, a 4-byte reserved address and
            // 32 bits of Data.Length. The default empty Data gives a length of 0, and a null Data
            // throws here.
            bw.SetBits(ID1, 16);
            bw.SetBits(ID2, 16);
            bw.ReserveAddress(@"data_start_address_for_entry_" + this.ID1.ToString() + "_" + this.ID2.ToString(), 4);
            bw.SetBits(this.Data.Length, 32);
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public ExtensionDataEntry() {
            // An empty array rather than null, so Data.Length reads 0 in Mux.
            this.DataField = new byte[0];
        }
    }
}
