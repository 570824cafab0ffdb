/*
 * Loads the ".spi" text file that sits beside a given file name. The first line of that file sets
 * the slideshow type, and each later line gives one frame offset. The returned reader walks those
 * offsets with a cursor: Current gives the offset at the cursor, or -1 past the end, and
 * GetCurrentAndJumpToNext returns that value and then advances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Muxer.Mom
{
    public class SpiReader
    {
        public enum SlideShowType
        {
            NotSlideShow, TimeBasedSlideShow, BrowsableSlideShow
        }
        public SlideShowType Type { get; set; }

        long[] framesOffset;
        int currentIndex;

        public long Current
        {
            get
            {
                if (currentIndex >= framesOffset.Length) return -1;
                else return framesOffset[currentIndex];
            }
        }

        public long GetCurrentAndJumpToNext()
        {
            var ret = Current;
            currentIndex++;
            return ret;
        }

        public int Count { get { return framesOffset.Length; } }

        /// <summary>
        /// Becomes true at the last offset, not past it; with 3 offsets it is true at index 2 while
        /// Current still returns the third.
        /// </summary>
        public bool Finish { get { return currentIndex >= framesOffset.Length - 1; } }

        public static SpiReader TestSpiExistAndLoadIfIs(
            string FileName)
        {
            var spiFileName = FileName + ".spi";

            // A missing .spi file gives null rather than an exception.
            if (!File.Exists(spiFileName)) return null;

            var ret = new SpiReader();

            TextReader tr = new StreamReader(spiFileName);

            try
            {
                var firstLine = tr.ReadLine();
                if (firstLine == null) throw new Exception();
                switch (firstLine)
                {
                    case "TimeBasedSlideShowFile":
                        ret.Type = SlideShowType.TimeBasedSlideShow;
                        break;
                    case "BrowsableSlideShowFile":
                        ret.Type = SlideShowType.BrowsableSlideShow;
                        break;
                    default:
                        throw new Exception("spi File's Spi MagicString Header Description Not Found");
                }
                var line = tr.ReadLine();

                var offsets = new List<long>();

                // The second line is parsed before any null check, so a header-only file makes
                // uint.Parse throw; offsets must fit an unsigned 32-bit value.
                do
                {
                    var yo = uint.Parse(line);
                    offsets.Add(yo);
                    line = tr.ReadLine();
                }
                while (line != null);

                ret.framesOffset = offsets.ToArray();
            }
            catch
            {
                // Every failure, including a bad offset line, is reported with this same header
                // message.
                throw new Exception("spi File's Spi MagicString Header Description Not Found");
            }
            finally
            {
                tr.Close();
            }

            return ret;
        }
    }
}
