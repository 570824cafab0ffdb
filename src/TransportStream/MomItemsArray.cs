/*
 * Reads a track index file made of a 7-byte ASCII signature followed by fixed 25-byte records,
 * fetching single records on demand by seeking. The constructor checks the signature and record
 * count, reads record 0 for the start PTS, then scans the file once to build an ascending table of
 * GOP boundaries relative to that PTS and to count the records in the first second. The lookup
 * methods snap a requested PTS or time to the nearest GOP start or end with a binary search over
 * that table; SetDuration can shorten the table afterwards.
 */
using Muxer.Utils;
using System;
using System.Text;
using System.IO;

namespace Muxer.TransportStream
{
    public class MomItemsArray
    {
        string MomFileName;
        FileStream MomFile;

        int length;
        long startPTS;
        /// <summary>
        /// Boundary PTS values minus startPTS, ascending; the last entry comes from the last-line
        /// record and closes the final block, so n entries describe n-1 blocks.
        /// </summary>
        long[] GOPsPTSArray;

        /// <summary>
        /// One more than the number of records whose PTS lies within 90000 ticks (one second at 90
        /// kHz) of the start; set by BuildGOPsPTSTable.
        /// </summary>
        int partsPerSec;

        public MomItemsArray(string fileName)
        {
            MomFileName = fileName;
            MomFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] signature = new byte[7];
            MomFile.Read(signature, 0, 7);
            string str = new System.Text.ASCIIEncoding().GetString(signature);
            if(str != "MEL_MOM" && str != "MEL_MDM" && str!="M2V_MOM")
                throw new MomException(string.Format(ExceptionMessages.ETrackFileIncorrect,fileName));
            // After the signature the size must be a whole number of records, e.g. 57 bytes gives
            // (57-7)/25 = 2 records; fewer than 2 is rejected.
            if ((MomFile.Length - 7) % 25 != 0)
                throw new MomException(string.Format(ExceptionMessages.ETrackLengthIncorrect,MomFile.Length,fileName));
            length = (int)((MomFile.Length - 7) / 25);
            if (length < 2)
                throw new MomException(string.Format(ExceptionMessages.ETrackIsVeryShort, fileName));
            // Read through the indexer, which leaves MomFile open.
            startPTS = this[0].pts;
            GOPsPTSArray = BuildGOPsPTSTable(fileName);
        }

        public void Close()
        { 
            if(MomFile != null)
            {
                MomFile.Close();
                MomFile = null;
            }
        }


        public MomItem this[int index]
        {
            get
            {
                if (index < 0 || index >= length)
                    throw new IndexOutOfRangeException();
                // Close only drops the stream, so a later read reopens the file here.
                if (MomFile == null)
                    MomFile = new FileStream(MomFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                MomFile.Seek(7 + 25 * index, SeekOrigin.Begin);
                return MomItem.Read(MomFile);
            }
        }

        public int Length
        {
            get { return length; }
        }

        long[] BuildGOPsPTSTable(string fileName)
        {
            long[] GOPsPTSTable = new long[length];
            int j = 0;
            partsPerSec = 1;
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            fs.Seek(7, SeekOrigin.Begin);
            BufferedStream bs = new BufferedStream(fs, 65536);
            try
            {
                for (int i = 0; i < length; i++)
                {
                    // The sequential read relies on each MomItem.Read consuming exactly one
                    // 25-byte record, the same stride the indexer seeks with.
                    MomItem item = MomItem.Read(bs);
                    if (item.IsGopStart || item.IsLastLine)
                    {
                        GOPsPTSTable[j] = item.pts - startPTS;
                        // The table must ascend for the binary search; at the first boundary lower
                        // than the one before, the scan stops, and since j is not advanced that
                        // entry and all later records are dropped.
                        if (j > 0 && GOPsPTSTable[j - 1] > GOPsPTSTable[j])
                        {
                            if (j > 0)
                                Array.Resize(ref GOPsPTSTable, j);
                            else
                                Array.Resize(ref GOPsPTSTable, 0);
                            break;
                        }
                        j++;
                    }
                    // Counts every record read, GOP start or not, whose relative PTS is at most
                    // one second.
                    if ((item.pts - startPTS) <= 90000)
                        partsPerSec++;
                }
            }
            catch (Exception ex)
            {
                // A read error is only shown, not rethrown, so the table keeps the j entries found
                // before it.
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
            finally
            {
                bs.Close();
                fs.Close();
            }
            Array.Resize(ref GOPsPTSTable, j);
            return GOPsPTSTable;
        }

        public int GetDeltaPTS()
        { 
            // E.g. 25 records in the first second give partsPerSec 26 and 90000/26 = 3461.5,
            // rounded to 3462.
            return (int)Math.Round(90000.0 / partsPerSec);
        }

        /// <summary>
        /// Binary search for the entry nearest PTS between two inclusive indexes of the ascending
        /// table; when two neighbours remain the closer wins, a tie going to startIndex. E.g. with
        /// [0, 45000, 90000] and PTS 60000 the midpoint 1 is lower, the range narrows to 1..2, and
        /// 15000 beats 30000, so 1 is returned.
        /// </summary>
        private int FindGOPNumber(long PTS, int startIndex, int endIndex)
        {
            if(startIndex == endIndex)
                return startIndex;
            if(endIndex - startIndex == 1)
            {
                long x = Math.Abs(GOPsPTSArray[startIndex] - PTS);
                if (Math.Abs(GOPsPTSArray[endIndex] - PTS) < x)
                    return endIndex;
                return startIndex;
            }
            int midIndex = (endIndex - startIndex) / 2 + startIndex;
            if (PTS == GOPsPTSArray[midIndex])
                return midIndex;
            if (PTS > GOPsPTSArray[midIndex])
                return FindGOPNumber(PTS,midIndex,endIndex);
            return FindGOPNumber(PTS, startIndex, midIndex);
        }

        public int ReturnGOPNumberStartNearPTSFromZero(ref long PTS)
        {
            int index = 0;
            if (PTS <= GOPsPTSArray[0])
            {
                PTS = GOPsPTSArray[0];
                return 0;
            }
            // The last entry only closes the final block, so Length-2 is the latest GOP that can
            // start; a PTS at or beyond it snaps there.
            if (PTS >= GOPsPTSArray[GOPsPTSArray.Length - 2])
            {
                PTS = GOPsPTSArray[GOPsPTSArray.Length - 2];
                return GOPsPTSArray.Length - 2;
            }
            index = FindGOPNumber(PTS, 0, GOPsPTSArray.Length - 2);
            PTS = GOPsPTSArray[index];
            return index;
        }

        public int ReturnGOPNumberStartNearTime(ref TimeSpan time)
        {
            // TimeSpan ticks are 100 ns and PTS runs at 90 kHz, so PTS = ticks*9/1000; ticks/100*9
            // keeps one extra digit, rounded half-up below. E.g. 1 second, 10,000,000 ticks, gives
            // 900000, remainder 0, PTS 90000.
            long PTS = time.Ticks / 100 * 9;
            long r = PTS % 10;
            long pts = PTS / 10;
            byte add = (r < 5) ? (byte)0 : (byte)1;
            PTS = pts + add;
            int index = ReturnGOPNumberStartNearPTSFromZero(ref PTS);
            // The snapped PTS goes back into time, e.g. 90000*1000/9 = 10,000,000 ticks.
            time = new TimeSpan(PTS * 1000/9);
            return index;
        }

        public int ReturnGOPNumberEndNearPTSFromZero(ref long PTS)
        {
            int index = 0;
            // Entries from 1 on are block ends; a PTS at or before the first end belongs to block
            // 0.
            if (PTS <= GOPsPTSArray[1])
            {
                PTS = GOPsPTSArray[1];
                return 0;
            }
            if (PTS >= GOPsPTSArray[GOPsPTSArray.Length - 1])
            {
                PTS = GOPsPTSArray[GOPsPTSArray.Length - 1];
                // The last entry ends block Length-2, the final block.
                return GOPsPTSArray.Length - 2;
            }
            index = FindGOPNumber(PTS, 1, GOPsPTSArray.Length-1);
            // The matched entry is the start of the following GOP, so the GOP that ends here is
            // index - 1. This PTS is written back as the matched end of that GOP.
            PTS = GOPsPTSArray[index];
            return index-1;
        }

        public int ReturnGOPNumberEndNearTime(ref TimeSpan time)
        {
            long PTS = time.Ticks / 100 * 9;
            long r = PTS % 10;
            long pts = PTS / 10;
            byte add = (r < 5) ? (byte)0 : (byte)1;
            PTS = pts + add;
            int index = ReturnGOPNumberEndNearPTSFromZero(ref PTS);
            time = new TimeSpan(PTS * 1000 / 9);
            return index;
        }

        public long DurationInPTS
        {
            // Relative to startPTS, so this is the span from the first record to the final
            // boundary.
            get{return GOPsPTSArray[GOPsPTSArray.Length-1];}
        }

        public TimeSpan DurationInTime
        {
            get { return new TimeSpan(DurationInPTS * 1000 / 9); }
        }

        public int BlocksCount
        {
            get { return GOPsPTSArray.Length - 1; }
        }

        public bool SetDuration(long durationPTS)
        {
            if(GOPsPTSArray == null)
                return false;
            // Only shortening is allowed; a longer duration leaves the table unchanged and returns
            // false.
            if(durationPTS > DurationInPTS)
                return false;
            for (int i = 0; i < GOPsPTSArray.Length - 1; i++)
            {
                // Keeps entries up to the first one at or above durationPTS-1, which becomes the
                // new final boundary; e.g. [0, 45000, 90000, 135000] with 90000 keeps [0, 45000,
                // 90000]. If only the last entry qualifies, the table stays as it is.
                if (GOPsPTSArray[i] >= durationPTS-1)
                {
                    Array.Resize(ref GOPsPTSArray, i + 1);
                    return true;
                }
            }
            return true;
        }

    }
}
