/*
 * Serializes a list of play items and sub-paths, writing both counts before the items. Mux
 * reserves a size slot, writes two zero bytes and the two 16-bit counts, lets each element write
 * itself, and then calls WriteSize with the same key after everything below it has been written.
 */
namespace Muxer.Playlist
{
    using Muxer.Utils;

    [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
    public class MoviePlayListFileMPLSPlayList : Muxer.ObjectEditorAttributes.FilterablePropertyBase, Muxer.ObjectEditorAttributes.IMuxer
    {
        private MoviePlayListFileMPLSPlayListPlayItem[] m_loop_PlayItem;
        private MoviePlayListFileMPLSPlayListSubPath[] m_loop_SubPath;

        /// <summary>
        /// Starting with empty arrays lets Mux run on a new object, writing zero counts and no
        /// elements. Setting either property to null makes Mux throw when it reads .Length.
        /// </summary>
        public MoviePlayListFileMPLSPlayList()
        {
            this.m_loop_PlayItem = new MoviePlayListFileMPLSPlayListPlayItem[0];
            this.m_loop_SubPath = new MoviePlayListFileMPLSPlayListSubPath[0];
        }

        [Muxer.ObjectEditorAttributes.PropertyOrder(10)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        public MoviePlayListFileMPLSPlayListPlayItem[] Loop_PlayItem
        {
            get
            {
                return this.m_loop_PlayItem;
            }
            set
            {
                this.m_loop_PlayItem = value;
            }
        }
        
        [Muxer.ObjectEditorAttributes.PropertyOrder(20)]
        [System.ComponentModel.TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
        public MoviePlayListFileMPLSPlayListSubPath[] Loop_SubPath
        {
            get
            {
                return this.m_loop_SubPath;
            }
            set
            {
                this.m_loop_SubPath = value;
            }
        }

        public void Mux(MyBitWriter bw)
        {
            // The slot is reserved before the body and closed by WriteSize after both loops, so
            // the two calls must stay paired with the same key around all the writes.
            bw.ReserveSize("PlayList_start_address", 4);
            bw.FillByByte(0, 2);
            // The counts come from the array lengths at write time, and they are written before
            // the elements so they match the number of Mux calls that follow.
            bw.SetBits(Loop_PlayItem.Length, 16);
            bw.SetBits(Loop_SubPath.Length, 16);
            foreach (var x in Loop_PlayItem)
                x.Mux(bw);
            foreach (var x in Loop_SubPath)
                x.Mux(bw);
            bw.WriteSize("PlayList_start_address");
        }
    }
}
