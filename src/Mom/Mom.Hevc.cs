/*
 * Splits an HEVC elementary stream into groups of pictures and works out a decode index and a
 * presentation index for each picture. GOPsMaker reads the stream through FillBuffer, which stops
 * at each delimiter or VPS start code. GetNextNalUnit cuts that chunk into nal_unit objects.
 * GetNextGOP gathers chunks until the next unit carrying a sequence parameter set. Each chunk
 * becomes a frame_info through ParseRbspes, whose DeltaTfiDivisor advances a running decode
 * counter, and counts of non-reference pictures after each reference give the presentation index.
 * The buffer, its write index, the pending GOP-start unit and the counters live in GOPsMaker
 * fields and carry over between calls, so one instance must be called repeatedly while not_finish
 * comes back true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Muxer.Mom
{
   public partial class Hevc : MediaFile
   {
      private partial class video_sequence
      {
         private partial class frame_info
         {
            /// <summary>
            /// Compared between consecutive non-reference frames in GetNextGOP to decide whether
            /// their p_index values are swapped.
            /// </summary>
            public ulong dpb_output_delay
            {
               [MethodImpl(MethodImplOptions.NoInlining)]
               get { return 0; }
            }

            /// <summary>
            /// Step added to the running decode counter after each picture, chosen from pic_struct:
            /// 1 for values 1 and 2, 2 for 0, 3 and 4, 3 for 5 and 6, 4 for 7, 6 for 8, and 2 for
            /// anything else. A pair of pictures with pic_struct 1 and 2 therefore moves the
            /// counter by 2, the same as one picture with pic_struct 0.
            /// </summary>
            public byte DeltaTfiDivisor
            {
               [MethodImpl(MethodImplOptions.NoInlining)]
               get
               {
                  switch (pic_struct)
                  {
                     case 1:
                     case 2:
                        return 1;
                     case 0:
                     case 3:
                     case 4:
                        return 2;
                     case 5:
                     case 6:
                        return 3;
                     case 7:
                        return 4;
                     case 8:
                        return 6;
                     default:
                        return 2;
                  }
               }
            }

            /// <summary>
            /// Combines the delimiter's primary_pic_type with pic_struct. For pic_struct 1 or 2 the
            /// result is type*2 + pic_struct + 3, so type 1 with pic_struct 2 gives 7; for any
            /// other pic_struct it is type + 1, so type 0 gives 1. It needs access_unit_delimiter
            /// set, which ParseRbspes does once a slice has been parsed.
            /// </summary>
            public byte MuiPicType
            {
               [MethodImpl(MethodImplOptions.NoInlining)]
               get
               {
                  if (pic_struct == 1 || pic_struct == 2)
                  {
                     return (byte) (access_unit_delimiter.primary_pic_type*2 + pic_struct + 3);
                  }
                  return (byte) (access_unit_delimiter.primary_pic_type + 1);
               }
            }


            /// <summary>
            /// Returns a new default TimeWithFrames on each read; no frame data goes into it.
            /// </summary>
            public TimeWithFrames time
            {
               [MethodImpl(MethodImplOptions.NoInlining)]
               get { return new TimeWithFrames(); }
            }
         }

         /// <summary>
         /// Turns the byte stream into GOPs of frame_info. One instance owns the read buffer and
         /// every counter that must persist from one GetNextGOP call to the next, so a single
         /// instance has to serve a whole stream from its start.
         /// </summary>
         private class GOPsMaker
         {
            /// <summary>
            /// One access unit as cut from the stream: its NAL units, file offset and byte size,
            /// plus what GetNextGOP fills in (GOP start, delimiter picture type, count of following
            /// non-reference units, end-of-stream marker).
            /// </summary>
            private class FrameNals
            {
               public List<nal_unit> rbspes;
               public long offset;
               public long size;
               public bool GOPstart;
               public byte pic_type;
               public int BAfterCount;
               public bool end_of_stream;

               /// <summary>
               /// Sums the buffer lengths of the NAL units before nalIdx, giving the byte distance
               /// from the unit's first NAL to NAL nalIdx; nalIdx 0 gives 0, and a nalIdx above
               /// Count makes the List indexer throw.
               /// </summary>
               [MethodImpl(MethodImplOptions.NoInlining)]
               public long GetOffset(int nalIdx)
               {
                  long offset = 0;
                  for (int i = 0; i < nalIdx; i++)
                  {
                     offset += rbspes[i].bitReader.buffer.Length;
                  }
                  return offset;
               }

               /// <summary>
               /// Looks only at the first seven NAL units for a slice that begins a picture and
               /// maps that slice's type to a picture type. Returns -1 when none is found, which
               /// GetNextGOP's counting pass treats as a reference because -1 &lt; 2.
               /// </summary>
               [MethodImpl(MethodImplOptions.NoInlining)]
               public int GetPicType()
               {
                  int result = -1;
                  for (int i = 0; i < Math.Min(rbspes.Count, 7); i++)
                  {
                     if (rbspes[i].IsSlice() && rbspes[i].first_slice_segment_in_pic_flag)
                     {
                        result = rbspes[i].SliceTypeToPicType(rbspes[i].GetSlice_type());
                        return result;
                     }
                  }
                  return result;
               }
            }

            /// <summary>
            /// Capacity is tracked apart from buffer.Length so FillBuffer knows when to grow the
            /// array by 100 KiB.
            /// </summary>
            private int bufferCurrentLength = 1024*1024;
            private byte[] buffer = new byte[1024*1024];
            /// <summary>
            /// Next write index into buffer. After each split it is reset to 5, leaving
            /// buffer[0..4] in place; FillBuffer's offset and size arithmetic counts those 5 bytes
            /// as the already-read head of the next unit.
            /// </summary>
            private int bufferPosition;
            /// <summary>
            /// Decode-counter base of the current GOP; it takes in the counter value reached at the
            /// end of the previous GOP so d_index keeps rising across GOPs.
            /// </summary>
            private long start_gop;
            /// <summary>
            /// Running decode counter, raised by DeltaTfiDivisor per picture and set to 0 by
            /// ParseRbspes at a GOP start.
            /// </summary>
            private int dts_offset;
            /// <summary>
            /// Bytes FillBuffer inserted before the stream's first unit (0, 1 or 7), captured on
            /// the first call only and subtracted when computing NAL file positions; -1 means not
            /// yet captured.
            /// </summary>
            private int incFirstBuffer = -1;
            private BufferedStream bsr;
            private video_sequence owner;

            /// <summary>
            /// GOP-start unit read at the end of one GetNextGOP call; it becomes the first unit of
            /// the next GOP.
            /// </summary>
            private FrameNals buffered_frame_nals;
            private List<FrameNals> GOPFrames;
            private vui_parameters vui_parameters;
            /// <summary>
            /// Whole-stream counts of GOP starts and of units with pic_type 0, used at end of file
            /// to flag an open GOP.
            /// </summary>
            private int GOPStartCount = 0;
            private int IFrameCount = 0;

            private bool lastFrameIsSingleIFrame = false;
            private bool alreadyFinished = false;

            [MethodImpl(MethodImplOptions.NoInlining)]
            private bool FillBuffer(BufferedStream bsr, out long fileOffset, out long size, out int incBuffer)
            {
               incBuffer = 0;

               long a, b, e;
               // Only on the first read of a stream longer than 7 bytes: peeks five bytes, then
               // seeks back so they are read again into buffer. A 3-byte start code before a
               // delimiter gets one extra 0 in front so it matches the 4-byte pattern. A stream
               // opening straight on a VPS gets a 7-byte delimiter placed before it. incBuffer
               // reports how many bytes were added.
               if ((bsr.Position == 0) && (bsr.Length > 7))
               {
                  byte[] buff = new byte[6];
                  buff[0] = (byte) bsr.ReadByte();
                  buff[1] = (byte) bsr.ReadByte();
                  buff[2] = (byte) bsr.ReadByte();
                  buff[3] = (byte) bsr.ReadByte();
                  buff[4] = (byte) bsr.ReadByte();
                  bool good = false;
                  if (buff[0] == 0 && buff[1] == 0 && buff[2] == 1 && buff[3] == 0x46)
                  {
                     buffer[0] = 0;
                     bufferPosition = 1;
                     good = true;
                     bsr.Seek(0, SeekOrigin.Begin);
                     incBuffer = 1;
                  }
                  if (buff[0] == 0 && buff[1] == 0 && buff[2] == 0 && buff[3] == 1 && buff[4] == 0x40)
                  {
                     buffer[0] = 0;
                     buffer[1] = 0;
                     buffer[2] = 0;
                     buffer[3] = 1;

                     buffer[4] = 0x46;
                     buffer[5] = 0x01;
                     buffer[6] = 0x10;

                     bufferPosition = 7;
                     good = true;
                     bsr.Seek(0, SeekOrigin.Begin);
                     incBuffer = 7;
                  }

                  if (!good)
                     bsr.Seek(0, SeekOrigin.Begin);
               }

               // After the first read, the 5 bytes at buffer[0..4] stand for the start code and
               // header byte read at the end of the previous call, so the unit's offset is 5 bytes
               // before the current position.
               b = bsr.Position;
               fileOffset = bsr.Position;
               if (bsr.Position != 0)
                  fileOffset -= 5;
               e = bsr.Length;
               // a is the stream position that buffer[0] corresponds to, so Position - a is the
               // count of bytes buffered so far.
               a = b - bufferPosition;
               while (b < e)
               {
                  // Grows capacity by 100 KiB whenever the write index reaches it, so a unit can
                  // be of any length.
                  if (bufferPosition == bufferCurrentLength)
                  {
                     bufferCurrentLength += 100*1024;
                     Array.Resize(ref buffer, bufferCurrentLength);
                  }
                  buffer[bufferPosition] = (byte) bsr.ReadByte();
                  b++;

                  // A delimiter start is matched only above index 4, so the unit's own leading
                  // delimiter never matches. bufferPosition is moved past the header byte so
                  // GetNextNalUnit's scan, which stops 3 short of it, still reaches the new start
                  // code.
                  if (bufferPosition > 4 && buffer[bufferPosition - 4] == 0 && buffer[bufferPosition - 3] == 0 &&
                      buffer[bufferPosition - 2] == 0 && buffer[bufferPosition - 1] == 1 && buffer[bufferPosition] == 70)
                  {
                     // aud 
                     bufferPosition++;
                     size = bsr.Position - a - 5;
                     return true;
                  }
                  // A VPS start needs an index above 11. With a 7-byte delimiter at buffer[0..6],
                  // a VPS start code at 7..10 puts its header byte at 11, so a VPS right after the
                  // delimiter stays in the unit while a later one splits.
                  if (bufferPosition > 11 && buffer[bufferPosition - 4] == 0 && buffer[bufferPosition - 3] == 0 &&
                      buffer[bufferPosition - 2] == 0 && buffer[bufferPosition - 1] == 1 && buffer[bufferPosition] == 64)
                  {
                     // VPS
                     bufferPosition++;
                     size = bsr.Position - a - 5;
                     return true;
                  }

                  if (bufferPosition > 100000)
                  {
                     // может быть I кадр без AUD
                     if (buffer[bufferPosition - 5] == 0 && buffer[bufferPosition - 4] == 0 &&
                         buffer[bufferPosition - 3] == 1 && (buffer[bufferPosition - 1] == 1))
                     {
                        byte[] temp = new byte[6];
                        Array.Copy(buffer, bufferPosition - 5, temp, 0, 6);
                        nal_unit nal = new nal_unit(temp);
                        if (nal.IsSlice() && nal.first_slice_segment_in_pic_flag && nal.SliceTypeToPicType(nal.GetSlice_type()) == 0)
                        {
                           // On a match the unit ends before this start code: size leaves out the
                           // 6 bytes read of it. The stream is rewound 6 bytes, plus one more when
                           // the byte before is 0, so a 4-byte start code is read again whole on
                           // the next call.
                           bufferPosition++;
                           size = bsr.Position - a - 6;
                           bsr.Position = bsr.Position - 6;

                           bsr.Position--;
                           if (bsr.ReadByte() == 0)
                              bsr.Position--;

                           // When buffer[5] is not 1, the bytes from index 5 are shifted two
                           // places right, growing the array if needed, and 1 and 0x10 are written
                           // at indexes 5 and 6.
                           if (buffer[0+5] != 1)
                           {
                              if (buffer.Length < size + 2)
                                 Array.Resize(ref buffer, (int) size + 2);

                              bufferPosition += 2;
                              Array.Copy(buffer, 0 + 5, buffer, 0 + 7, size);

                              buffer[0+5] = 1;
                              buffer[1+5] = 0x10;                              
                           }

                           nal = null;
                           return true;
                        }
                        nal = null;
                     }
                  }

                  bufferPosition++;
               }
               // End of stream: everything buffered belongs to the last unit.
               size = bsr.Position - a;
               return false;
            }

            /// <summary>
            /// Fills the buffer with one access unit and splits it into nal_unit objects at each
            /// 3-byte start code from index 5 on; the start code's leading 0, when present, goes
            /// with the NAL that follows. With buffer 00 00 00 01 46 01 10 00 00 00 01 40, the
            /// match at index 8 has a 0 before it, so the cut is at 7 and the first NAL is bytes
            /// 0..6. Returns FillBuffer's result, so false marks the last unit.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private bool GetNextNalUnit(BufferedStream bsr, out List<nal_unit> rbspes, out long offset, out long size)
            {
               long start = bsr.Position;
               int incBuffer;
               bool res = FillBuffer(bsr, out offset, out size, out incBuffer);
               // Only the first call's insertion count is kept, since FillBuffer inserts bytes
               // only at the stream head.
               if (incFirstBuffer == -1)
                  incFirstBuffer = incBuffer;
               
               rbspes = new List<nal_unit>();
               int n = 0;
               int j = 0;
               int l = 0;
               byte[] arr;
               for (int i = 5; i < (bufferPosition) - 3; i++)
               {
                  if (buffer[i] == 0 && buffer[i + 1] == 0 && buffer[i + 2] == 1)
                  {
                     if (buffer[i - 1] == 0)
                        j = i - 1;
                     else
                        j = i;
                     l = j - n;
                     arr = new byte[l];
                     Array.Copy(buffer, n, arr, 0, l);
                     rbspes.Add(new nal_unit(arr));
                     // A NAL's file position is the stream position before this fill plus the
                     // NAL's buffer index, less incFirstBuffer, clamped at 0.
                     rbspes[rbspes.Count - 1].FilePos = Math.Max(0, start + n - incFirstBuffer);
                     n = j;
                  }
               }
               // At end of stream no further start code closes the last NAL, so the bytes after
               // the last cut are added as one more NAL, with 2 subtracted instead of
               // incFirstBuffer.
               if (!res && n < bufferPosition)
               {
                  l = bufferPosition - n;
                  arr = new byte[l];
                  Array.Copy(buffer, n, arr, 0, l);
                  rbspes.Add(new nal_unit(arr));
                  rbspes[rbspes.Count - 1].FilePos = Math.Max(0, start + n - 2);
               }

               // After a split, writing resumes at index 5 and the bytes already at buffer[0..4]
               // are reused as the next unit's head.
               if (res)
                  bufferPosition = 5;

               return res;
            }

            /// <summary>
            /// Builds one frame_info from an access unit's NAL list. Caller-given SPS and PPS are
            /// set first, so parameter sets inside the unit only fill what is still null. For VPS,
            /// SPS, PPS and delimiter only the first of each kind is kept. dts_offset is passed by
            /// reference and set to 0 when a GOP-start unit holds an SEI or a slice NAL.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private frame_info ParseRbspes(List<nal_unit> inList, vui_parameters vui_parameters,
                                             seq_parameter_set_rbsp sps, pic_parameter_set_rbsp pps, ref int dts_offset,
                                             bool GOPstart)
            {
               frame_info result = new frame_info();

               if (sps != null)
                  result.seq_parameter_set = sps;
               if (pps != null)
                  result.pic_parameter_set = pps;

               foreach (nal_unit item in inList)
               {
                  switch (item.nal_unit_type)
                  {
                     case 39: //Prefix SEI
                        if (result.sei == null)
                           result.sei = new List<sei_rbsp>();
                        // The SEI is parsed with the caller's VUI, or with the SPS's VUI when none
                        // is given, so result.seq_parameter_set must already be set in that case.
                        result.sei.Add(new sei_rbsp(item, vui_parameters == null ? result.seq_parameter_set.vui_parameters: vui_parameters));
                        if (GOPstart && dts_offset != 0)
                        {
                           dts_offset = 0;
                        }
                        break;
                     case 32:
                        if (result.video_parameter_set == null)
                           result.video_parameter_set = new video_parameter_set_rbsp(item);
                        result.PresentVPS = true;
                        break;
                     case 33: //sequence parameter set.
                        if (result.seq_parameter_set == null)
                           result.seq_parameter_set = new seq_parameter_set_rbsp(item);
                        result.PresentSPS = true;
                        break;
                     case 34: //pic parameter set
                        if (result.pic_parameter_set == null)
                           result.pic_parameter_set = new pic_parameter_set_rbsp(item);
                        break;
                     case 35: //AUD
                        if (result.access_unit_delimiter == null)
                           result.access_unit_delimiter = new access_unit_delimiter_rbsp(item);
                        break;
                     case 0:
                     case 1:
                     case 2:
                     case 3:
                     case 4:
                     case 5:
                     case 6:
                     case 7:
                     case 8:
                     case 9:
                     case 16:
                     case 17:
                     case 18:
                     case 19:
                     case 20:
                     case 21: // pic
                        if (GOPstart && dts_offset != 0)
                        {
                           dts_offset = 0;
                        }

                        // Slices are parsed only while the delimiter or slice header is still
                        // missing, so usually just the first slice of the picture is used and
                        // later ones pass through.
                        if (result.access_unit_delimiter == null || result.sliceheader == null)
                        {
                           // Missing parameter sets fall back to the SPS and PPS held by owner.
                           if (result.seq_parameter_set == null)
                              result.seq_parameter_set = this.owner.SPS;
                           if (result.pic_parameter_set == null)
                              result.pic_parameter_set = this.owner.PPS;

                           slice_header slice_Header = new slice_header(item, result.seq_parameter_set, result.pic_parameter_set, this.owner);
                           if (result.sliceheader == null)
                              result.sliceheader = slice_Header;
                           if (result.access_unit_delimiter == null)
                              result.access_unit_delimiter = slice_Header.ToAccessUnitDelimiterRbsp();
                           item.WasConsiderAsFrame = true;

                           // The picture type derived from the slice replaces a delimiter type
                           // that disagrees with it, and the frame gets ErrorWarn_PicTypeNotSame.
                           access_unit_delimiter_rbsp aud = slice_Header.ToAccessUnitDelimiterRbsp();
                           if (result.access_unit_delimiter.primary_pic_type != aud.primary_pic_type)
                           {
                              result.access_unit_delimiter = aud;
                              result.ErrorWarn_PicTypeNotSame = true;
                           }
                        }

                        break;
                  }
               }

               return result;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public GOPsMaker(BufferedStream bsr, video_sequence owner)
            {
               this.bsr = bsr;
               this.owner = owner;
            }

            /// <summary>
            /// True when the unit holds an SPS NAL (type 33); GetNextGOP treats such a unit as the
            /// start of a GOP.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private bool HaveSeqParameterSet(FrameNals frameNals)
            {
               foreach (nal_unit item in frameNals.rbspes)
               {
                  if (item.nal_unit_type == 33)
                  {
                     return true;
                  }
               }
               return false;
            }

            /// <summary>
            /// Reads access units up to the next GOP-start unit and returns the GOP before it as
            /// frame_info with d_index and p_index set, keeping the new GOP-start unit for the next
            /// call. not_finish is true while more data remains. Null is returned on abort through
            /// the progress callback, or when LastGOPDefective or UeofException is thrown, which
            /// also sets not_finish to false.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public frame_info[] GetNextGOP(out bool not_finish)
            {
               GOPFrames = new List<FrameNals>();
               not_finish = false;
               List<frame_info> framesTogop = new List<frame_info>();

               if (this.buffered_frame_nals != null)
                  GOPFrames.Add(this.buffered_frame_nals);

               bool AUD_UnitMissing = false;
               bool openGOP = false;
               int k = 0;
               frame_info f = null;
               try
               {
                  int cou = 0;
                  do
                  {
                     cou++;
                     FrameNals fbf = new FrameNals();
                     not_finish = GetNextNalUnit(bsr, out fbf.rbspes, out fbf.offset, out fbf.size);

                     // pic_type is the top three bits of the first buffer byte of a leading
                     // delimiter. Units that do not start with a delimiter keep 0 and so are
                     // counted in IFrameCount.
                     if (fbf.rbspes[0].nal_unit_type == 35 && fbf.rbspes[0].bitReader.buffer.Length > 0)
                        fbf.pic_type = (byte) (fbf.rbspes[0].bitReader.buffer[0] >> 5);
                     fbf.GOPstart = HaveSeqParameterSet(fbf);
                     if (fbf.GOPstart)
                        GOPStartCount++;
                     if (fbf.pic_type == 0)
                        IFrameCount++;
                     fbf.end_of_stream = fbf.rbspes[fbf.rbspes.Count - 1].nal_unit_type == 36 ||
                                         fbf.rbspes[fbf.rbspes.Count - 1].nal_unit_type == 37;
                     // Until a GOP-start unit has been buffered, every unit is added. After that,
                     // a GOP-start unit is not added here; it ends the loop below and is held for
                     // the next call.
                     if ((this.buffered_frame_nals == null) || (fbf.GOPstart == false))
                     {
                        GOPFrames.Add(fbf);
                     }
                     else
                     {
                        if (fbf.end_of_stream && fbf.GOPstart && fbf.pic_type == 0 && not_finish == false && lastFrameIsSingleIFrame == false)
                        {
                           // опа - GOP из одного I кадра
                           lastFrameIsSingleIFrame = true;
                        }
                     }

                     // Необходимо детектить спрятанный кадр в пакете с несколькими NAL

                     bool firstCheck = true;
                     // Looks for a second picture-starting slice inside one unit, as when pictures
                     // are not separated by a delimiter. The first such slice only clears
                     // firstCheck. Each later one starts a new FrameNals covering the NALs from
                     // there to the end of the unit, ends the preceding frame's size at that
                     // slice's file position, and sets AUD_UnitMissing for every frame of the GOP.
                     for (int i = 0; i < fbf.rbspes.Count; i++)
                     {
                        nal_unit nalItem = fbf.rbspes[i];
                        if (nalItem.IsSlice() && (nalItem.WasConsiderAsFrame == false) && (firstCheck == false) &&
                            nalItem.first_slice_segment_in_pic_flag == true)
                        {
                           // нашли доп слайс
                           FrameNals fbf2 = new FrameNals();
                           fbf2.rbspes = fbf.rbspes.GetRange(i, fbf.rbspes.Count - i);
                           fbf2.pic_type = (byte) nalItem.SliceTypeToPicType(nalItem.GetSlice_type());
                           fbf2.offset = nalItem.FilePos;
                           GOPFrames[GOPFrames.Count - 1].size = fbf2.offset - Math.Max(0, GOPFrames[GOPFrames.Count - 1].offset);
                           GOPFrames.Add(fbf2);

                           AUD_UnitMissing = true;
                        }

                        if (nalItem.IsSlice() && (nalItem.WasConsiderAsFrame == false) && nalItem.first_slice_segment_in_pic_flag)
                        {
                           firstCheck = false;
                        }

                        // On the last NAL, a frame whose size is still 0 and which has more than
                        // two NALs takes its size from the current stream position.
                        if (i == fbf.rbspes.Count - 1 && GOPFrames[GOPFrames.Count - 1].size == 0 && i > 1)
                        {
                           GOPFrames[GOPFrames.Count - 1].size = bsr.Position - GOPFrames[GOPFrames.Count - 1].offset;
                        }
                     }

                     // Every 200 collected frames, reports the stream position in MiB (Position >>
                     // 20) to owner.progress; an abort returns null at once, and
                     // Application.DoEvents lets the UI handle messages during the long read.
                     if (GOPFrames.Count/200 > k && owner.progress != null)
                     {
                        k = GOPFrames.Count/200;
                        bool abort;
                        ErrorWarningList ewl = new ErrorWarningList();
                        owner.progress((int) (bsr.Position >> 20), out abort, ewl);
                        if (abort)
                           return null;
                        Application.DoEvents();
                     }
                     // Past 1,200,000 frames the unit is forced to act as a GOP start and end of
                     // stream, which ends the loop below and caps the GOP's size.
                     if (GOPFrames.Count > 1200000)
                     {
                        fbf.GOPstart = true;
                        fbf.end_of_stream = true;
                     }
                     // On the first GOP start the unit is only buffered and reading goes on; on a
                     // later one, or when data runs out, it is buffered and the loop ends. A first
                     // GOP-start unit that also ends the stream ends the loop without being
                     // buffered.
                     if ((fbf.GOPstart == true) || (not_finish == false))
                     {
                        if (this.buffered_frame_nals == null)
                        {
                           if (fbf.end_of_stream == true)
                           {
                              break;
                           }
                           else
                           {
                              this.buffered_frame_nals = fbf;
                           }
                        }
                        else
                        {
                           this.buffered_frame_nals = fbf;
                           break;
                        }
                     }
                  } while (not_finish == true);

                  // At end of file, a stream with exactly one GOP start but more than one unit
                  // with pic_type 0 is flagged as an open GOP on every frame of this GOP.
                  if (bsr.Position == bsr.Length && GOPStartCount == 1 && GOPFrames.Count > 0 && IFrameCount > 1)
                     openGOP = true;

                  // считаем B после каждого реф кадра   
                  int l1 = 0;
                  int n1 = 0;
                  for (int i = 1; i < this.GOPFrames.Count; i++)
                  {
                     if (GOPFrames[i].GetPicType() < 2)
                     {
                        GOPFrames[l1].BAfterCount = n1;
                        l1 = i;
                        n1 = 0;
                     }
                     else
                     {
                        GOPFrames[i].BAfterCount = -1;
                        n1++;
                     }
                  }
                  GOPFrames[l1].BAfterCount = n1;


                  // Second pass: parses each unit, assigns decode indexes and a fractional count
                  // of following non-reference pictures.
                  l1 = 0;
                  double m1 = 0d;
                  for (int i = 0; i < this.GOPFrames.Count; i++)
                  {
                     FrameNals fnls = this.GOPFrames[i];
                     seq_parameter_set_rbsp seqP = null;
                     pic_parameter_set_rbsp picP = null;
                     // SPS, PPS and VUI come from the first parsed frame of this GOP and are
                     // handed to the later ones.
                     if (framesTogop.Count > 0)
                     {
                        if (framesTogop[0].seq_parameter_set != null)
                        {
                           seqP = framesTogop[0].seq_parameter_set;
                           if (framesTogop[0].seq_parameter_set.vui_parameters != null)
                           {
                              vui_parameters = framesTogop[0].seq_parameter_set.vui_parameters;
                           }
                        }
                        if (framesTogop[0].pic_parameter_set != null)
                        {
                           picP = framesTogop[0].pic_parameter_set;
                        }
                     }

                     // dtsDt is the counter before this picture; ParseRbspes may reset the counter
                     // at a GOP start, then the divisor is added. Three pictures with pic_struct 0
                     // leave the counter at 6; in the next GOP the first picture gets d_index =
                     // start_gop + 6, start_gop grows by 6, the counter restarts at 0 + 2, and the
                     // second picture gets the new start_gop + 2.
                     int dtsDt = this.dts_offset;
                     f = ParseRbspes(fnls.rbspes, vui_parameters, seqP, picP, ref this.dts_offset, fnls.GOPstart);
                     f.size = fnls.size;
                     f.offset = fnls.offset;
                     f.end_of_stream = fnls.end_of_stream;
                     f.ErrorWarn_AUDUnitMissing = AUD_UnitMissing;
                     f.ErrorWarn_OpenGOPDetectd = openGOP;

                     byte divisor = 2;
                     divisor = f.DeltaTfiDivisor;
                     dts_offset += divisor;

                     f.d_index = this.start_gop + dtsDt;
                     f.BAfterCount = fnls.BAfterCount;
                     if (i == 0)
                        this.start_gop += dtsDt;
                     framesTogop.Add(f);
                     // b_after_count follows the same rule from the delimiter types, but counts
                     // pictures with pic_struct 1 or 2 as 0.5, so two of them between references
                     // add up to 1.
                     if ((f.access_unit_delimiter.primary_pic_type) < 2)
                     {
                        framesTogop[l1].b_after_count = m1;
                        l1 = i;
                        m1 = 0d;
                     }
                     else
                     {

                        f.b_after_count = -1;
                        m1 += f.pic_struct == 1 || f.pic_struct == 2 ? 0.5 : 1.0;
                     }
                  }
                  framesTogop[l1].b_after_count = m1;

                  frame_info[] fi = framesTogop.ToArray();

                  // Walks frames in pairs (0,1), (2,3) and so on. When both have pic_struct 1 or
                  // 2, and the first has no following non-reference units while the second has
                  // some, the count is split: with 3 on the second, the first gets 3/2 = 1 and the
                  // second keeps 2.
                  for (int i = 0; i < (fi.Length / 2); i++)
                  {
                     if (fi[i * 2].pic_struct == 1 || fi[i * 2].pic_struct == 2)
                     {
                        if (fi[i * 2 + 1].pic_struct == 1 || fi[i * 2 + 1].pic_struct == 2)
                        {
                           if (fi[i * 2].BAfterCount == 0 && fi[i * 2 + 1].BAfterCount > 0)
                           {
                              // первый кадр это ref поле, а второй это ref поле
                              // и второй больше не имеет B между собой (хотя уже приписаны в GOP после ref?)
                              // значит они идут B ref B
                              fi[i * 2].BAfterCount = fi[i * 2 + 1].BAfterCount/2;
                              fi[i * 2 + 1].BAfterCount = fi[i * 2 + 1].BAfterCount - fi[i * 2].BAfterCount;
                           }
                        }
                     }
                  }

                  // p_index = d_index + (shift + 1)*2, where shift is BAfterCount, tripled for
                  // pic_struct 7 or above unless it is -1. A reference with 2 following units and
                  // pic_struct 0 gets d_index + 6; a non-reference frame (-1) gets p_index equal
                  // to d_index.
                  for (int i = 0; i < fi.Length; i++)
                  {
                     long shiftPoints = fi[i].BAfterCount*(((fi[i].pic_struct >= 7) && (fi[i].BAfterCount != -1)) ? 3 : 1);

                     fi[i].p_index = fi[i].d_index + (shiftPoints + 1)*2;
                  }

                  // Within each run of non-reference frames, frames are taken in pairs. When the
                  // first of a pair has the larger dpb_output_delay, their p_index values are
                  // swapped and fi[0].dec_d is set. A reference frame restarts the pairing.
                  bool prev = false;
                  for (int i = 0; i < fi.Length; i++)
                  {
                     if (fi[i].access_unit_delimiter.primary_pic_type == (byte) 0 ||
                         fi[i].access_unit_delimiter.primary_pic_type == (byte) 1)
                        prev = false;
                     else if (prev == true)
                     {
                        if (fi[i - 1].dpb_output_delay > fi[i].dpb_output_delay)
                        {
                           long a = fi[i - 1].p_index;
                           fi[i - 1].p_index = fi[i].p_index;
                           fi[i].p_index = a;
                           fi[0].dec_d = true;
                        }
                        prev = false;
                     }
                     else
                        prev = true;
                  }
                  // Forces one more call after the single-I GOP was seen, so its buffered unit
                  // comes back as a GOP of its own.
                  if (lastFrameIsSingleIFrame == true && alreadyFinished == false)
                  {
                     not_finish = true;
                     alreadyFinished = true;
                  }
                  return fi;
               }
               catch (LastGOPDefective)
               {
               }
               catch (UeofException)
               {
               }
               // Reached only through the caught exceptions: the read counts as finished with no
               // GOP.
               not_finish = false;
               return null;
            }
         }

         /// <summary>
         /// Holds a frame number, picture order and depth; a new instance starts at depth 1.
         /// </summary>
         private class BPyrDetection
         {
            public long frameNum;
            public long fullPicOrder;
            public long frameDepth;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public BPyrDetection()
            {
               this.frameDepth = 1;
            }
         }

         /// <summary>
         /// Progress callback as GetNextGOP uses it: value is the stream position in MiB, abort set
         /// to true stops the read, and ewl receives a new, empty ErrorWarningList.
         /// </summary>
         public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
      }

      /// <summary>
      /// Per-unit record of SPS presence, picture type, a DTS flag, byte size and offset, DTS, PTS
      /// and end of stream.
      /// </summary>
      private struct MOMTxtItem
      {
         public bool SPSPresent;
         public byte primary_pic_type;
         public byte needDTS;
         public long size;
         public long offset;
         public ulong DTS;
         public ulong PTS;
         public bool end_of_stream;
      }
   }
}
