/*
 * Tracks buffer occupancy for a muxer. Each AudioBuffer pairs a TB4Buffer, which takes incoming
 * 188-byte packets as bit-sized pieces, with a B4Buffer, which holds frames keyed by output PTS.
 * On each AudioBuffer.Tick the arrival clock (27 MHz units, turned into 90 kHz units by *90/27000)
 * moves forward. B4 first drops the frames that are due, then TB4 leaks bits at Rx4 bits per
 * second, and the payload pieces (type 0) are appended to B4, where consecutive data with the same
 * PTS and type joins into one frame. B4Buffer keeps a running bit count that its add, remove and
 * merge methods adjust, and its front-removal paths assume the frames are in PTS order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Muxer.Buffers
{
    /// <summary>
    /// Ordered array of frames with a running size in bits. Add/AddIG grow the tail, and the Tick
    /// variants or RemoveData/RemoveFirst shrink the front.
    /// </summary>
    public class B4Buffer
    {
        /// <summary>
        /// Grows by one element per new frame through Array.Resize; index 0 is the oldest frame,
        /// and Tick and AddFramesFrom read the first and last entries as PTS bounds.
        /// </summary>
        public BFrame[] frames = new BFrame[0];
        /// <summary>
        /// Largest PTS gap between two neighbouring frames. It is only updated when a new frame
        /// starts, so the gap to the newest frame is measured only once a later frame arrives.
        /// </summary>
        public long maxFrameDuration = 0;
        /// <summary>
        /// Capacity in bytes; GetMainBufferSize100 divides the bit count by 8 and then by this
        /// value to get a percentage.
        /// </summary>
        public int SIZE = 18640;
        public ulong  emptyArrivalCount = 0;
        /// <summary>
        /// Rewritten by CorrectEmptyArrival from an absolute arrival into a distance from
        /// startArrival.
        /// </summary>
        public UInt64 emptyArrival = 0;
        public ulong  arrivalSet = 0;
        public ulong  arrivalGet = 0;
        /// <summary>
        /// Sum of frames[i].size; every path that adds or removes frame data changes it by the same
        /// amount, so GetSize needs no scan.
        /// </summary>
        private long    size = 0;     // bits
        /// <summary>
        /// Size of the first due 0x15 segment that TickIG removed. While it is nonzero, TickIG
        /// keeps later due 0x15 segments.
        /// </summary>
        public long DecodedObject = 0;
        /// <summary>
        /// Replaced by a new array on each TickVideo call and filled with the PTS values of the
        /// frames that call removed, in scan order.
        /// </summary>
        public long[] GoneFrames = new long[0];
        public int dbgObjCount;
        /// <summary>
        /// Linear scan for a frame whose output PTS equals the given value exactly; an empty buffer
        /// returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FramePresent(Int64 PTS)
        {
            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i].PTSOut == PTS)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Moves every frame's PTS by the offset, which may be negative, and zeroes addArrival, so
        /// later TickVideo calls see no arrival for shifted frames.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShiftPTS(Int64 PTStoShift)
        {
            for (int i = 0; i < frames.Length; i++)
            {
                frames[i].PTSOut += PTStoShift;
                frames[i].addArrival = 0;
            }
        }
        /// <summary>
        /// Turns emptyArrival into the distance from it to startArrival, clamped at 0. Example:
        /// emptyArrival 100 and startArrival 250 give 150; startArrival 50 gives 0 rather than an
        /// unsigned wrap.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CorrectEmptyArrival(UInt64 startArrival)
        {
            if (startArrival >= this.emptyArrival)
            {
                emptyArrival = startArrival - emptyArrival;
            }
            else
            {
                emptyArrival = 0;
            }
        }
        /// <summary>
        /// Appends dataSize bits to the newest frame, or starts a new frame when the PTS or type
        /// differs. Non-positive sizes are ignored entirely.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(Int64 dataSize, Int64 OutPTS, int type, UInt64 arrival)
        {
            if (dataSize > 0)
            {
                // On an empty buffer this seeds a frame with the same PTS and type, so the check
                // below is false and the data lands in it.
                if (frames.Length == 0)
                {
                    Array.Resize<BFrame>(ref frames, frames.Length + 1);
                    frames[frames.Length - 1] = new BFrame(OutPTS, type);
                    frames[frames.Length - 1].addArrival = arrival;
                }
                // A change of PTS or type ends the current frame; two chunks with equal PTS and
                // type, even if not adjacent in time, merge only when nothing else came between
                // them.
                if (frames[frames.Length - 1].PTSOut != OutPTS || frames[frames.Length - 1].type != type)
                {
                    if (frames.Length > 1)
                    { // calculate max duration
                        // Gap between the two frames already present, measured before the new one
                        // is appended. Example: frames at 0 and 1800 plus a new PTS 3600 record
                        // 1800.
                        long duration = frames[frames.Length - 1].PTSOut - frames[frames.Length - 2].PTSOut;
                        if (duration > maxFrameDuration)
                        {
                            maxFrameDuration = duration;
                        }
                    }
                    // add new frame
                    Array.Resize<BFrame>(ref frames, frames.Length + 1);
                    frames[frames.Length - 1] = new BFrame(OutPTS, type);
                    frames[frames.Length - 1].addArrival = arrival;
                }
                frames[frames.Length - 1].size += dataSize * 1;
                // addArrival ends up as the arrival of the most recent chunk merged into this
                // frame.
                frames[frames.Length - 1].addArrival = arrival;
                size += dataSize * 1;
            }
        }
        /// <summary>
        /// Same merge rule as Add, but segmentID also splits frames and no arrival is stored.
        /// TickIG relies on segmentID to treat 0x15 segments differently.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddIG(Int64 dataSize, Int64 OutPTS, int type, byte segmentID)
        {
            if (dataSize > 0)
            {
                if (frames.Length == 0)
                {
                    Array.Resize<BFrame>(ref frames, frames.Length + 1);
                    frames[frames.Length - 1] = new BFrame(OutPTS, type);
                    frames[frames.Length - 1].segmentID = segmentID;
                }
                if (frames[frames.Length - 1].PTSOut != OutPTS || frames[frames.Length - 1].type != type || frames[frames.Length - 1].segmentID != segmentID)
                {
                    if (frames.Length > 1)
                    { // calculate max duration
                        long duration = frames[frames.Length - 1].PTSOut - frames[frames.Length - 2].PTSOut;
                        if (duration > maxFrameDuration)
                        {
                            maxFrameDuration = duration;
                        }
                    }
                    // add new frame
                    Array.Resize<BFrame>(ref frames, frames.Length + 1);
                    frames[frames.Length - 1] = new BFrame(OutPTS, type);
                    frames[frames.Length - 1].segmentID = segmentID;
                }
                frames[frames.Length - 1].size += dataSize * 1;
                size += dataSize * 1;
            }
        }
        /// <summary>
        /// Smallest PTS over all frames, found by a full scan so order is not assumed. An empty
        /// buffer returns 0, as does one whose only values are Int64.MaxValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetMinFramePTS()
        {
            Int64 result = Int64.MaxValue;
            for (int i = 0; i < frames.Length; i++)
            {
                if (result > frames[i].PTSOut) { result = frames[i].PTSOut; }
            }
            if (result != Int64.MaxValue)
            {
                return result;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Largest PTS, starting from 0, so an empty buffer or one holding only non-positive PTS
        /// values returns 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetMaxFramePTS()
        {
            Int64 result = 0;
            for (int i = 0; i < frames.Length; i++)
            {
                if (result < frames[i].PTSOut) { result = frames[i].PTSOut; }
            }
            return result;
        }
        /// <summary>
        /// Size in bits of the oldest frame, or 0 when empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetFirstFrameSize()
        {
            if (frames.Length != 0)
            {
                return frames[0].size;
            }
            return 0;
        }
        /// <summary>
        /// Drops the leading frames whose PTS is at or before PTS and stops at the first frame that
        /// is not yet due, so it relies on PTS order. Example: PTS 100, 200, 300 ticked at 250
        /// remove two frames and keep 300.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(double PTS)
        {
            bool framesRemoved = false;
            int lastindex = 0;
            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i].PTSOut <= PTS)
                {
                    // Zeroing the PTS of a removed frame has no effect here, since the compaction
                    // below is by index; it only matters to holders of the same object.
                    frames[i].PTSOut = 0;
                    framesRemoved = true;
                    lastindex = i;
                    size -= frames[i].size;
                }
                else
                {
                    break;
                }
            }
            if (framesRemoved)
            {
                // lastindex is the last removed position; when it is the final element the array
                // is simply emptied, otherwise the survivors are moved to the front and the tail
                // is cut.
                if (lastindex + 1 >= frames.Length)
                {
                    Array.Resize<BFrame>(ref frames, 0);
                }
                else
                {
                    Array.Copy(frames, lastindex + 1, frames, 0, frames.Length - (lastindex + 1));
                    Array.Resize<BFrame>(ref frames, frames.Length - (lastindex + 1));
                }
            }
        }
        /// <summary>
        /// Removes every due frame within reach, not just a leading run, and reports through
        /// minAddArrival the smallest nonzero addArrival among the removed frames (0 if none
        /// qualify). Returns true when anything was removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TickVideo(double PTS, ulong currArrival, out ulong minAddArrival)
        {
            bool framesRemoved = false;
            int lastindex = -1;
            GoneFrames = new long[0];
            minAddArrival = 0;
            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i].PTSOut <= PTS)
                {
                    Array.Resize<Int64>(ref GoneFrames, GoneFrames.Length + 1);
                    GoneFrames[GoneFrames.Length - 1] = frames[i].PTSOut;
                    frames[i].PTSOut = 0;
                    framesRemoved = true;
                    lastindex = i;
                    size -= frames[i].size;
                    // Seeds the minimum from the first nonzero arrival; a removed frame with
                    // addArrival 0 leaves the minimum at 0 until a later frame supplies a value.
                    if (minAddArrival == 0) { minAddArrival = frames[i].addArrival; }
                    if (frames[i].addArrival < minAddArrival) { minAddArrival = frames[i].addArrival; }
                }
                // After the first removal, the scan stops once more than 9 frames in a row since
                // the last removal are not due. This bounds the work on a long buffer, so due
                // frames further out stay until a later tick.
                if (i - lastindex > 9 && lastindex != -1)
                {
                    break;
                }
            }
            // clear all
            if (framesRemoved)
            {
                // lastindex 0 means only the first frame was removed, so a front shift is enough.
                // Otherwise removals may have gaps, and the array is rebuilt keeping only entries
                // whose PTS is not 0, the mark set above.
                if (lastindex == 0)
                {
                    if (lastindex + 1 >= frames.Length)
                    {
                        Array.Resize<BFrame>(ref frames, 0);
                    }
                    else
                    {
                        Array.Copy(frames, lastindex + 1, frames, 0, frames.Length - (lastindex + 1));
                        Array.Resize<BFrame>(ref frames, frames.Length - (lastindex + 1));
                    }
                    return true;
                }
                else
                {
                    BFrame[] frames2 = new BFrame[0];
                    for (int i = 0; i < frames.Length; i++)
                    {
                        if (frames[i].PTSOut != 0)
                        {
                            Array.Resize<BFrame>(ref frames2, frames2.Length + 1);
                            frames2[frames2.Length - 1] = frames[i];
                        }
                    }
                    frames = frames2;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes due frames in any order, like TickVideo but without the scan limit. Segments
        /// with ID 0x15 are the exception: only the first due one is removed and its size is
        /// remembered in DecodedObject, and while that stays nonzero, other due 0x15 segments
        /// remain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickIG(double PTS)
        {
            int DecodedObjectIndex = -1;

            bool framesRemoved = false;
            int lastindex = -1;
            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i].PTSOut <= PTS)
                {
                    // The removal test comes before the recording below, so the 0x15 segment that
                    // gets recorded is also the one removed in the same pass.
                    if (frames[i].segmentID != 0x15 || (DecodedObjectIndex == -1 && DecodedObject == 0))
                    { 
                        frames[i].PTSOut = 0;
                        framesRemoved = true;
                        lastindex = i;
                        size -= frames[i].size;
                    }
                    // DecodedObjectIndex is local and starts at -1 on each call, so across calls
                    // only DecodedObject gates this.
                    if (frames[i].segmentID == 0x15 && (DecodedObjectIndex == -1 && DecodedObject == 0))
                    {
                        DecodedObjectIndex = i;
                        DecodedObject = frames[i].size;
                    }
                }
            }
            // clear all
            
            if (framesRemoved)
            {
                // Same compaction as TickVideo: a front shift when only index 0 went, otherwise a
                // rebuild that keeps entries whose PTS is not 0.
                if (lastindex == 0)
                {
                    if (lastindex + 1 >= frames.Length)
                    {
                        Array.Resize<BFrame>(ref frames, 0);
                    }
                    else
                    {
                        Array.Copy(frames, lastindex + 1, frames, 0, frames.Length - (lastindex + 1));
                        Array.Resize<BFrame>(ref frames, frames.Length - (lastindex + 1));
                    }
                }
                else
                {
                    BFrame[] frames2 = new BFrame[0];
                    for (int i = 0; i < frames.Length; i++)
                    {
                        if (frames[i].PTSOut != 0)
                        {
                            Array.Resize<BFrame>(ref frames2, frames2.Length + 1);
                            frames2[frames2.Length - 1] = frames[i];
                        }
                    }
                    frames = frames2;
                }
            }
            

        }
        /// <summary>
        /// Last PTS minus first PTS, so it is only meaningful while the frames are in PTS order;
        /// fewer than two frames give 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetDurationPTS()
        {
            if (frames.Length > 1)
            {
                return frames[frames.Length - 1].PTSOut - frames[0].PTSOut;
            }
            return 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetSize()
        {
            return this.size;
        }
        /// <summary>
        /// Pops the oldest frame and subtracts its bits from size. An empty buffer throws
        /// IndexOutOfRangeException at frames[0].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BFrame RemoveFirst()
        {
            BFrame frame = frames[0];
            size -= frames[0].size;
            Array.Copy(frames, 1, frames, 0, frames.Length - 1);
            Array.Resize<BFrame>(ref frames, frames.Length - 1);
            return frame;
        }
        /// <summary>
        /// Takes dataSize bits from the front. Whole frames are returned as they are, and a frame
        /// larger than what is left is split: a new piece with the remaining bits goes out, and the
        /// original keeps the rest. Example: sizes 100 and 50 with a request of 120 return the
        /// first frame plus a 20-bit piece, and leave a 30-bit frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<BFrame> RemoveData(Int32 dataSize)
        {
            List<BFrame> framesoutList = new List<BFrame>();
            int sizeLeft = dataSize;
            bool sizeGot = false;
            int lastForRemovedIndex = 0;
            for (int i = 0; i < frames.Length; i++)
            {
                // With dataSize 0 on a non-empty buffer, the first frame is larger than 0 bits, so
                // a zero-sized piece is returned and nothing is removed.
                if (frames[i].size > sizeLeft)
                {
                    BFrame frame = new BFrame(sizeLeft, frames[i].type, frames[i].PTSOut,0);
                    frame.addArrival = frames[i].addArrival;
                    framesoutList.Add(frame);
                    frames[i].size -= sizeLeft;
                    size -= sizeLeft;
                    sizeLeft = 0;
                    break;
                }
                else if (frames[i].size < sizeLeft)
                {
                    framesoutList.Add(frames[i]);
                    size -= frames[i].size;
                    // Frame sizes are long but sizeLeft is int; a frame smaller than sizeLeft
                    // always fits in int, so this cast cannot truncate.
                    sizeLeft -= (Int32)frames[i].size;
                    lastForRemovedIndex = i;
                    sizeGot=true;
                }
                else
                { // sizeLeft == size
                    framesoutList.Add(frames[i]);
                    size -= sizeLeft;
                    lastForRemovedIndex = i;
                    sizeGot = true;
                    break;

                }
                
            }
            // Only frames taken whole are cut from the array; a split frame stays in place with
            // its reduced size. If the request exceeds the buffer, every frame is taken and the
            // array becomes empty.
            if (sizeGot)
            {
                if (lastForRemovedIndex + 1 >= frames.Length) {
                    Array.Resize<BFrame>(ref frames, 0);
                }
                else {
                    Array.Copy(frames, lastForRemovedIndex + 1, frames, 0, frames.Length - (lastForRemovedIndex + 1));
                    Array.Resize<BFrame>(ref frames, frames.Length - (lastForRemovedIndex + 1));
                }
            }
            return framesoutList;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            frames = new BFrame[0];
            this.size = 0;
        }
        /// <summary>
        /// Deep copy: each frame goes through BFrame.Clone. DecodedObject is reset in the copy, and
        /// emptyArrivalCount, GoneFrames and dbgObjCount keep their defaults.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public B4Buffer Clone()
        {
            B4Buffer result = new B4Buffer();
            result.frames = new BFrame[this.frames.Length];
            for (int i = 0; i < this.frames.Length; i++)
            {
                result.frames[i] = this.frames[i].Clone();
            }
            result.maxFrameDuration = this.maxFrameDuration;
            result.SIZE = this.SIZE;
            result.emptyArrival = this.emptyArrival;
            result.arrivalSet = this.arrivalSet;
            result.arrivalGet = this.arrivalGet;
            result.size = this.size;
            result.DecodedObject = 0;
            return result;
        }
        /// <summary>
        /// Merges frames from another buffer without overlapping this one: source frames earlier
        /// than this buffer's first PTS are prepended, those later than its last PTS are appended,
        /// and those within the range are skipped. Sizes are added, but maxFrameDuration is not
        /// updated.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFramesFrom(B4Buffer buffer)
        {
            if (frames == null)
            {
                frames = new BFrame[0];
            }
            // Both bounds start at long.MaxValue, so on an empty buffer the first loop takes every
            // source frame and the second takes none.
            Int64 thisStart = long.MaxValue;
            Int64 thisEnd = long.MaxValue;
            if (frames.Length != 0)
            {
                thisStart = frames[0].PTSOut;
                thisEnd = frames[frames.Length - 1].PTSOut;
            }
            // Walking the source backwards while inserting at index 0 leaves the prepended frames
            // in their source order.
            for (int i = buffer.frames.Length - 1; i >= 0; i--)
            {
                if (buffer.frames[i].PTSOut < thisStart)
                {
                    if (frames.Length == 0)
                    {
                        frames = new BFrame[1];
                        frames[0] = buffer.frames[i].Clone();
                    }
                    else
                    {
                        Array.Resize<BFrame>(ref frames, frames.Length + 1);
                        Array.Copy(frames, 0, frames, 1, frames.Length - 1);
                        frames[0] = buffer.frames[i].Clone();
                    }
                    this.size += buffer.frames[i].size;
                }
            }
            for (int i = 0; i < buffer.frames.Length; i++)
            {
                // If this buffer started empty, thisEnd stays long.MaxValue, so the prepend pass
                // alone takes every source frame; start and end are captured before either loop
                // runs.
                if (buffer.frames[i].PTSOut > thisEnd)
                {
                    if (frames.Length == 0)
                    {
                        frames = new BFrame[1];
                        frames[0] = buffer.frames[i].Clone();
                    }
                    else
                    {
                        Array.Resize<BFrame>(ref frames, frames.Length + 1);
                        frames[frames.Length - 1] = buffer.frames[i].Clone();
                    }
                    this.size += buffer.frames[i].size;
                }
            }


        }
    }
    
    /// <summary>
    /// std t-buff (in bits)
    /// </summary>
    public class TB4Buffer
    {
        /// <summary>
        /// Common list
        /// </summary>
        public List<BFrame>  frames = new List<BFrame>();
        /// <summary>
        /// PTS given by the last call that supplied one; the continuation overloads of Add,
        /// AddVideo and AddIG stamp their pieces with it.
        /// </summary>
        public Int64         OutPTS;
        public UInt64        emptyArrival = 0;
        private Int64        size;

        /// <summary>
        /// Running sum in bits of all pieces in frames, kept in step by the Add, Remove and Clear
        /// methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetSize()
        {
            return this.size;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShiftPTS(Int64 PTStoShift)
        {
            for (int i = 0; i < this.frames.Count; i++)
            {
                frames[i].PTSOut += PTStoShift;
            }
        }
        /// <summary>
        /// Drains dataSize bits from the head of the list with the same split rule as
        /// B4Buffer.RemoveData. A split piece gets only size, type and PTS, so its addArrival is
        /// not carried over.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<BFrame> RemoveData(Int32 dataSize)
        {
            List<BFrame> framesoutList = new List<BFrame>();
            List<BFrame> toRemoveItems = new List<BFrame>();
            Int64 sizeLeft = dataSize;
            for (int i = 0; i < frames.Count; i++)
            {
                if (frames[i].size > sizeLeft)
                {
                    frames[i].size -= sizeLeft;
                    size -= sizeLeft;
                    BFrame frame = new BFrame(sizeLeft, frames[i].type, frames[i].PTSOut);
                    framesoutList.Add(frame);
                    sizeLeft = 0;
                    break;
                }
                else if (frames[i].size < sizeLeft)
                {
                    framesoutList.Add(frames[i]);
                    size -= frames[i].size;
                    sizeLeft -= frames[i].size;
                    toRemoveItems.Add(frames[i]);
                }
                else
                { // sizeLeft == size
                    framesoutList.Add(frames[i]);
                    size -= sizeLeft;
                    toRemoveItems.Add(frames[i]);
                    break;
                }

            }
            // Whole pieces are removed after the scan so the index loop is not disturbed while it
            // walks the list.
            for (int i = 0; i < toRemoveItems.Count; i++)
            {
                frames.Remove(toRemoveItems[i]);
            }
            return framesoutList;
        }
        /// <summary>
        /// Same as RemoveData, but a split piece also keeps the segmentID of the piece it was cut
        /// from.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<BFrame> RemoveDataIG(Int32 dataSize)
        {
            List<BFrame> framesoutList = new List<BFrame>();
            List<BFrame> toRemoveItems = new List<BFrame>();
            Int64 sizeLeft = dataSize;
            for (int i = 0; i < frames.Count; i++)
            {
                if (frames[i].size > sizeLeft)
                {
                    frames[i].size -= sizeLeft;
                    size -= sizeLeft;
                    BFrame frame = new BFrame(sizeLeft, frames[i].type, frames[i].PTSOut);
                    frame.segmentID = frames[i].segmentID;
                    framesoutList.Add(frame);
                    sizeLeft = 0;
                    break;
                }
                else if (frames[i].size < sizeLeft)
                {
                    framesoutList.Add(frames[i]);
                    size -= frames[i].size;
                    sizeLeft -= frames[i].size;
                    toRemoveItems.Add(frames[i]);
                }
                else
                { // sizeLeft == size
                    framesoutList.Add(frames[i]);
                    size -= sizeLeft;
                    toRemoveItems.Add(frames[i]);
                    break;
                }

            }
            for (int i = 0; i < toRemoveItems.Count; i++)
            {
                frames.Remove(toRemoveItems[i]);
            }
            return framesoutList;
        }
        /// <summary>
        /// Stores a packet start as a 32-bit type-1 piece and a 1472-bit type-0 piece (188*8 - 32),
        /// both tagged with the segment ID only on the payload. The two pieces always total 1504
        /// bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddIG(Int32 dataSize, Int64 OutPTS, byte segmentID)
        {
            this.OutPTS = OutPTS;
            BFrame frame1 = new BFrame(32, 1, OutPTS);
            size += frame1.size;
            this.frames.Add(frame1);
            BFrame frame2 = new BFrame(188 * 8 - 32, 0, OutPTS);
            frame2.segmentID = segmentID;
            size += frame2.size;
            this.frames.Add(frame2);
        }
        /// <summary>
        /// Packet start without a segment ID: a fixed 32-bit type-1 piece and a 1472-bit type-0
        /// piece, and OutPTS is stored for the continuation overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(Int32 dataSize, Int64 OutPTS)
        {
            this.OutPTS = OutPTS;
            BFrame frame1 = new BFrame(32, 1, OutPTS);
            size += frame1.size;
            this.frames.Add(frame1);
            BFrame frame2 = new BFrame(188 * 8 - 32, 0, OutPTS);
            size += frame2.size;
            this.frames.Add(frame2);
        }
        /// <summary>
        /// Continuation packet carrying dataSize payload bytes: the rest of the 188 bytes become a
        /// type-1 piece. Example: dataSize 184 gives 32 and 1472 bits, dataSize 150 gives 304 and
        /// 1200.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(Int32 dataSize)
        {
            BFrame frame1 = new BFrame((188 - dataSize) * 8, 1, OutPTS);
            size += frame1.size;
            this.frames.Add(frame1);
            BFrame frame2 = new BFrame(dataSize * 8, 0, OutPTS);
            size += frame2.size;
            this.frames.Add(frame2);
        }
        /// <summary>
        /// Video packet start split three ways: PES_data_size bytes as type 1, the rest of 184
        /// bytes as type 0, and a fixed 32-bit type-2 piece. Example: PES_data_size 14 gives 112 +
        /// 1360 + 32 = 1504 bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddVideo(Int32 dataSize,Int32 PES_data_size, Int64 OutPTS, UInt64 currentArrival)
        {
           
            this.OutPTS = OutPTS;
            BFrame frame1 = new BFrame(PES_data_size * 8, 1, OutPTS);
            frame1.addArrival = currentArrival;
            size += frame1.size;
            this.frames.Add(frame1);
            BFrame frame2 = new BFrame((184-PES_data_size) * 8, 0, OutPTS);
            frame2.addArrival = currentArrival;
            size += frame2.size;
            this.frames.Add(frame2);
            BFrame AF = new BFrame(4*8, 2, OutPTS);
            AF.addArrival = currentArrival;
            size += AF.size;
            this.frames.Add(AF);
        }
        /// <summary>
        /// Video continuation: (188 - dataSize) bytes as type 2 and dataSize bytes as type 0, both
        /// stamped with the stored OutPTS and the given arrival.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddVideo(Int32 dataSize, UInt64 currentArrival)
        {
            BFrame frame1 = new BFrame((188 - dataSize) * 8, 2, OutPTS);
            frame1.addArrival = currentArrival;
            size += frame1.size;
            this.frames.Add(frame1);
            BFrame frame2 = new BFrame(dataSize * 8, 0, OutPTS);
            frame2.addArrival = currentArrival;
            size += frame2.size;
            this.frames.Add(frame2);
        }
        /// <summary>
        /// Same three-way split as the starting AddVideo, with the segment ID on every piece and no
        /// arrival stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddIG(Int32 dataSize, Int32 PES_data_size, Int64 OutPTS, byte segemntID)
        {
            this.OutPTS = OutPTS;
            BFrame frame1 = new BFrame(PES_data_size * 8, 1, OutPTS, segemntID);
            
            size += frame1.size;
            this.frames.Add(frame1);
            BFrame frame2 = new BFrame((184 - PES_data_size) * 8, 0, OutPTS, (byte)segemntID);
            size += frame2.size;
            this.frames.Add(frame2);
            BFrame AF = new BFrame(4 * 8, 2, OutPTS, segemntID);
            size += AF.size;
            this.frames.Add(AF);
        }
        /// <summary>
        /// Continuation with a segment ID: (188 - dataSize) bytes as type 2 and dataSize bytes as
        /// type 0, stamped with the stored OutPTS.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddIG(Int32 dataSize, byte segemntID)
        {
            BFrame frame1 = new BFrame((188 - dataSize) * 8, 2, OutPTS, (byte)segemntID);
            size += frame1.size;
            frames.Add(frame1);
            BFrame frame2 = new BFrame((dataSize) * 8, 0, OutPTS, segemntID);
            size += frame2.size;
            frames.Add(frame2);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            this.frames.Clear();
            this.size = 0;
        }
        /// <summary>
        /// Largest PTS among the pieces, starting from 0, so an empty list returns 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetMaxFramePTS()
        {
            Int64 result = 0;
            for (int i = 0; i < frames.Count; i++)
            {
                if (result < frames[i].PTSOut) { result = frames[i].PTSOut; }
            }
            return result;
        }
        /// <summary>
        /// The list copy is immediately overwritten element by element with BFrame clones, so the
        /// result shares no piece objects with the source.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TB4Buffer Clone()
        {
            TB4Buffer result = new TB4Buffer();
            result.frames = new List<BFrame>(this.frames);
            for (int i = 0; i < this.frames.Count; i++)
            {
                result.frames[i] = this.frames[i].Clone();
            }
            result.OutPTS = this.OutPTS;
            result.emptyArrival = this.emptyArrival;
            result.size = this.size;
            return result;
        }
    }

    /// <summary>
    /// Base for per-PID buffers; subclasses implement Tick, which gets the current arrival time, a
    /// PTS and a packet count.
    /// </summary>
    public abstract class StreamBuffer
    {
        public   int    PID;
        /// <summary>
        /// Evaluates to 54,000,000; AudioBuffer.Tick takes PTS2 - START_PTS as the offset when it
        /// sets FirstSampleOUTTime.
        /// </summary>
        public  UInt64  START_PTS = 5400000 * 10;
        public  UInt64  prevArrival;
        protected  Double  PTSCurrent;
        public  Double FirstSampleOUTTime;
        protected  Double  prevBits;
        /// <summary>
        /// For an AudioBuffer, ShiftPTS and Clone cast this to AudioBuffer, so any other subtype
        /// here throws InvalidCastException there.
        /// </summary>
        public StreamBuffer BufferExt = null;
        public abstract void Tick(UInt64 currArrival, UInt64 PTS2, UInt64 SPNCount);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StreamBuffer(int PID)
        {
            this.PID = PID;
        }
        /// <summary>
        /// Picks the buffers to shift by runtime type: the three nested video buffers, or the audio
        /// TB4/B4 pair plus the same pair in BufferExt. Other subtypes are left unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShiftPTS(Int64 PTStoShift)
        {
            if (this is VideoBuffer)
            {
                VideoBuffer thisb = (VideoBuffer)this;
                thisb.TB1.ShiftPTS(PTStoShift);
                thisb.MB1.ShiftPTS(PTStoShift);
                thisb.EB1.ShiftPTS(PTStoShift);
            }
            if (this is AudioBuffer)
            {
                AudioBuffer thisb = (AudioBuffer)this;
                thisb.TB4.ShiftPTS(PTStoShift);
                thisb.B4.ShiftPTS(PTStoShift);
                if (thisb.BufferExt != null)
                {
                    AudioBuffer ext = (AudioBuffer)thisb.BufferExt;
                    ext.TB4.ShiftPTS(PTStoShift);
                    ext.B4.ShiftPTS(PTStoShift);
                }
            }
        }
    }
    /// <summary>
    /// Audio model: TB4 receives packets and leaks into B4 at Rx4 bits per second, and B4 releases
    /// frames once their PTS is reached.
    /// </summary>
    public class AudioBuffer : StreamBuffer
    {
        public TB4Buffer TB4;
        public B4Buffer B4;
        /// <summary>
        /// Leak rate from TB4 to B4 in bits per second; Tick scales it to the 27 MHz arrival clock.
        /// </summary>
        public Double Rx4 = 5000000;
        public int deltaForGone188 = 0;
        public int bitsGoneTBForTick = 0;
        /// <summary>
        /// Arrival time of the last Tick that found B4 empty after its due frames were dropped.
        /// </summary>
        public UInt64 LastTimeEmpty = 0;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioBuffer(int PID) : base(PID)
        {
            TB4 = new TB4Buffer();
            B4 = new B4Buffer();
        }
        /// <summary>
        /// A frame start uses the fixed 32/1472-bit split and records PTSOut; otherwise the split
        /// depends on dataSize and the stored PTS is reused.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(bool frameStart, int dataSize, Int64 PTSOut)
        {
            if (frameStart)
            {
                TB4.Add(dataSize, PTSOut);
            }
            else
            {
                TB4.Add(dataSize);
            }
        }
       
        /// <summary>
        /// One step of the model: work out the current 90 kHz time, drop due frames from B4, then
        /// move the bits that leaked from TB4 since the previous arrival into B4. B4 is drained
        /// before new data arrives in the same tick.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Tick(UInt64 currArrival, UInt64 PTS2, UInt64 SPNCount)
        {
            UInt64 deltaArrival = 0;
            // If the arrival goes backwards, deltaArrival stays 0 and PTSCurrent keeps its old
            // value, so this tick moves no bits.
            if (currArrival >= this.prevArrival)
            {
                deltaArrival = currArrival - this.prevArrival;
                if (PTS2 >= START_PTS)
                {
                    // currArrival*90/27000 converts 27 MHz ticks to 90 kHz: 27,000,000 gives
                    // 90,000. The subtraction is unsigned, and it is only done once PTS2 has
                    // reached START_PTS.
                    FirstSampleOUTTime = (currArrival * 90.0 / 27000) - (PTS2 - START_PTS);
                }
                PTSCurrent = (currArrival * 90.0 / 27000) - FirstSampleOUTTime + 131070;
            }
            else
            {
                this.prevArrival = currArrival;
            }
            prevArrival = currArrival;
            // Until FirstSampleOUTTime is positive, B4 holds every frame, because there is no
            // clock yet to compare PTS values with.
            if (FirstSampleOUTTime > 0)
            {
                this.B4.Tick(PTSCurrent);
            }
            if (B4.GetSize() == 0)
            {
                LastTimeEmpty = currArrival;
            }
            // The fractional bit is carried forward in prevBits. Example: Rx4 5,000,000 and a
            // delta of 100 ticks give 18.518..., so 18 bits move and 0.518 carries; a delta of
            // 27,000 ticks moves 5000 bits.
            Double moved = (Rx4 / 27000000) * deltaArrival + prevBits;
            Int64 movedInt = (Int64)moved;
            prevBits = moved - movedInt;
            Int64 toMove = 0;
            if (this.TB4.GetSize() >= movedInt)
            {
                toMove = movedInt;
            }
            else
            {
                // When TB4 holds fewer bits than the leak allows, it is emptied and the carried
                // fraction is dropped.
                toMove = this.TB4.GetSize();
                prevBits = 0;
            }

            List<BFrame> removedFrames = TB4.RemoveData((Int32)toMove);
            for (int i = 0; i < removedFrames.Count; i++)
            {
                // Only type-0 pieces (payload) reach B4; pieces of other types leave TB4 and are
                // no longer counted anywhere. Arrival 0 is passed, so B4 frames from this path
                // carry no arrival.
                if (removedFrames[i].type == 0)
                {
                    B4.Add(removedFrames[i].size, removedFrames[i].PTSOut, removedFrames[i].type, 0);
                }
            }
            if (TB4.GetSize() == 0)
            {
                TB4.emptyArrival = currArrival;
            }
        }
        /// <summary>
        /// B4 fill level as an integer percentage of SIZE bytes, truncated at each division.
        /// Example: 74,560 bits * 100 / 8 / 18640 = 50.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int64 GetMainBufferSize100()
        {
            return B4.GetSize() * 100 / 8 /  B4.SIZE;
        }
        /// <summary>
        /// Copies the timing state and deep-copies both buffers and, recursively, BufferExt.
        /// LastTimeEmpty is not copied and starts at 0 in the clone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioBuffer Clone()
        {
            AudioBuffer clone = new AudioBuffer(PID);

            clone.START_PTS = START_PTS;
            clone.prevArrival = this.prevArrival;
            clone.PTSCurrent = this.PTSCurrent;
            clone.FirstSampleOUTTime = this.FirstSampleOUTTime;
            clone.prevBits = this.prevBits;
            clone.Rx4 = this.Rx4;
            clone.deltaForGone188 = this.deltaForGone188;
            clone.bitsGoneTBForTick = this.bitsGoneTBForTick;

            clone.TB4 = TB4.Clone();
            clone.B4 = B4.Clone();
            if (BufferExt != null)
            {
                clone.BufferExt = ((AudioBuffer)BufferExt).Clone();
            }
            return clone;
        }
        /// <summary>
        /// Merges only the B4 frames from the other buffer; TB4 and all timing fields stay as they
        /// are.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFramesFrom(AudioBuffer aBuffer)
        {
            B4.AddFramesFrom(aBuffer.B4);
        }
    }
}
