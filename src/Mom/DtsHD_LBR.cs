/*
 * Indexes a DTS-HD LBR audio file by walking its frames, each of which begins with an
 * extension-substream header. For every frame it writes a record holding the frame's size, byte
 * offset and 90 kHz timestamp to a binary .mom map, a text .momtxt map, or both. After the last
 * frame it writes an end record carrying the final timestamp, and it can also write an _info.txt
 * summary. The constructor opens the input. CreateMaps then opens the outputs and hands all of
 * them to a nested audio_sequence, whose Load parses each header through GetDTSExtensionHeader and
 * AssetDescriptor. The first header fixes the timing used for every timestamp. Progress is
 * reported in MiB of input, and the collected errors are passed along with each report.
 */
using System;
using Muxer.Utils;
using System.IO;

namespace Muxer.Mom
{
    /// <summary>
    /// Owns the input stream from construction until CreateMaps closes it, so MaxProgress has to be
    /// called before CreateMaps.
    /// </summary>
    public class DtsHD_LBR : MediaFile
    {
        /// <summary>
        /// Opened in the constructor for shared reading and passed to audio_sequence.Load, which
        /// closes it in its finally block.
        /// </summary>
        protected FileStream InFile;

        /// <summary>
        /// Holds the parsing and timing state for one pass over the file; CreateMaps creates a new
        /// instance for each run.
        /// </summary>
        private class audio_sequence
        {
            /// <summary>
            /// Fields decoded from one extension-substream header, plus channel count, speaker
            /// mask, sample-rate index and core extension mask taken from the asset descriptors.
            /// </summary>
            public class DTSExtensionHeader
            {
                public int UserDefinedBits;
                public int nExtSSIndex;
                public byte bHeaderSizeType;
                public int nuBits4Header;
                public int nuBits4ExSSFsize;
                public int nuExtSSHeaderSize;
                public int nuExtSSFsize;
                public byte bStaticFieldsPresent;
                public int nuRefClockCode;
                public int nuExSSFrameDurationCode;
                public byte bTimeStampFlag;
                public long nuTimeStamp;
                public int nLSB;
                public int nuNumAssets;
                public int nuNumAudioPresent;

                /// <summary>
                /// These three, and nuCoreExtensionMask, come from the last asset descriptor that
                /// GetDTSExtensionHeader parses; when static fields are absent no descriptor is
                /// read and they keep 0.
                /// </summary>
                public int numberOfChannels;
                public int channelsMask;
                public int freqIndex;

                /// <summary>
                /// Filled by Load after parsing, from the 32 bits that directly follow the header,
                /// not from the header itself.
                /// </summary>
                public uint SyncWord;
                public int nuCoreExtensionMask;

                /// <summary>
                /// Copies every field into an existing target instead of returning a new object;
                /// the caller must allocate the target first, as Load does.
                /// </summary>
                public void Clone(DTSExtensionHeader value)
                {
                    value.UserDefinedBits = UserDefinedBits;
                    value.nExtSSIndex = nExtSSIndex;
                    value.bHeaderSizeType = bHeaderSizeType;
                    value.nuBits4Header = nuBits4Header;
                    value.nuBits4ExSSFsize = nuBits4ExSSFsize;
                    value.nuExtSSHeaderSize = nuExtSSHeaderSize;
                    value.nuExtSSFsize = nuExtSSFsize;
                    value.bStaticFieldsPresent = bStaticFieldsPresent;
                    value.nuRefClockCode = nuRefClockCode;
                    value.nuExSSFrameDurationCode = nuExSSFrameDurationCode;
                    value.bTimeStampFlag = bTimeStampFlag;
                    value.nuTimeStamp = nuTimeStamp;
                    value.nLSB = nLSB;
                    value.nuNumAssets = nuNumAssets;
                    value.nuNumAudioPresent = nuNumAudioPresent;
                    value.numberOfChannels = numberOfChannels;
                    value.channelsMask = channelsMask;
                    value.freqIndex = freqIndex;
                    value.SyncWord = SyncWord;
                    value.nuCoreExtensionMask = nuCoreExtensionMask;
                }
            }

            /// <summary>
            /// Errors and warnings gathered since the last progress report; each report hands over
            /// this list and then replaces it, so every list carries only new items.
            /// </summary>
            protected ErrorWarningList ewl = new ErrorWarningList();

            /// <summary>
            /// Set by CreateMaps to forward to the owning DtsHD_LBR; when left null, Load makes no
            /// progress calls.
            /// </summary>
            public OnProgressDelegate progress;

            /// <summary>
            /// Incremented once per parsed frame, so it equals the number of per-frame records
            /// written.
            /// </summary>
            public long units_count;
            /// <summary>
            /// Set at the end of Load from the timestamp one frame past the last one, minus the
            /// fixed offset.
            /// </summary>
            public TimeSpan duration;
            public bool first_extension_data_set;
            /// <summary>
            /// Copy of the first frame's header; Load sets the timing from it and CreateMaps reads
            /// it for the info summary.
            /// </summary>
            public DTSExtensionHeader firstDTSExtensionHeader = new DTSExtensionHeader();

            /// <summary>
            /// Expresses the stream length in MiB (shift by 20), the same unit Load uses for its
            /// progress values; for example, a 300 MiB file gives 300.
            /// </summary>
            static public int MaxProgress(BitStreamReader bsr)
            {
                return ((int)(bsr.Length >> 20));
            }

            /// <summary>
            /// The callee sets abort to stop Load, and it receives the list of items logged since
            /// the previous call.
            /// </summary>
            public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);

            /// <summary>
            /// Starting values only; Load replaces both from the first header before any timestamp
            /// is computed.
            /// </summary>
            private long FrameRateMultiplier =  46080000L;
            private long FrameRateDivisor =  1;

            private long first_frame_order_length;
            /// <summary>
            /// Converts a frame index into 90 kHz ticks as index × multiplier ÷ divisor + 131070,
            /// multiplying before dividing so no fraction is lost per frame. For example, duration
            /// code 2048 and divisor 48000 give a multiplier of 184320000, so frame 0 yields 131070
            /// and frame 1 yields 134910.
            /// </summary>
            private ulong CalculateTS(long frame_order)
            {
                return (((ulong)((frame_order - first_frame_order_length) * FrameRateMultiplier / FrameRateDivisor)) + 131070);
            }

            /// <summary>
            /// Reads one extension-substream header field by field, in bitstream order. Every bit
            /// must be consumed, including those of fields that are discarded, because the asset
            /// descriptors that follow are read from the running bit position. Throws on a wrong
            /// sync word.
            /// </summary>
            static public DTSExtensionHeader GetDTSExtensionHeader(BitStreamReader BS) 
            {
                DTSExtensionHeader DTSExtensionHeader = new DTSExtensionHeader();
    
                // Any other 32-bit value at the current position means this is not a frame header,
                // and the exception ends Load's loop through its general catch.
                ulong SyncWord = BS.GetBits(32);
                if (SyncWord != 0x64582025)
                {
                    throw new IncorrectValueException("HD extension SyncWord", "Expected 0x64582025, got 0x" + SyncWord.ToString("x8"));
                }
                DTSExtensionHeader.UserDefinedBits = (int)BS.GetBits(8);
                DTSExtensionHeader.nExtSSIndex = (int)BS.GetBits(2);
                DTSExtensionHeader.bHeaderSizeType = (byte)BS.GetBits(1);
                DTSExtensionHeader.nuBits4Header = 0;
                DTSExtensionHeader.nuBits4ExSSFsize = 0;

                byte bMixMetadataEnbl = 0;
                int nuNumMixOutConfigs = 0;
                int[] nNumMixOutChCounts = new int[0];
                int[] nuMixOutChMask = new int[0];

                // The size-type flag selects the widths of the two size fields: 8 and 16 bits when
                // 0, 12 and 20 bits otherwise.
                if (DTSExtensionHeader.bHeaderSizeType == 0)
                {
                    DTSExtensionHeader.nuBits4Header = 8;
                    DTSExtensionHeader.nuBits4ExSSFsize = 16;
                }
                else
                {
                    DTSExtensionHeader.nuBits4Header = 12;
                    DTSExtensionHeader.nuBits4ExSSFsize = 20;
                }
                DTSExtensionHeader.nuExtSSHeaderSize = (int)BS.GetBits((byte)DTSExtensionHeader.nuBits4Header);
                // Both sizes are stored as one less than the byte count, which is why Load adds 1
                // to each when it seeks.
                DTSExtensionHeader.nuExtSSFsize = (int)BS.GetBits((byte)DTSExtensionHeader.nuBits4ExSSFsize);
                DTSExtensionHeader.bStaticFieldsPresent = (byte)BS.GetBits(1);
                DTSExtensionHeader.nuNumAssets = 0;
                DTSExtensionHeader.nuNumAudioPresent = 0;
                if (DTSExtensionHeader.bStaticFieldsPresent != 0)
                {
                    DTSExtensionHeader.nuRefClockCode = (int)BS.GetBits(2);
                    // The 3-bit code is turned into samples per frame as (n + 1) × 512; for
                    // example, 3 gives 2048.
                    DTSExtensionHeader.nuExSSFrameDurationCode = (int)((BS.GetBits(3) + 1) << 9);
                    DTSExtensionHeader.bTimeStampFlag = (byte)BS.GetBits(1);

                    // When present, the 32 high bits and 4 low bits form a 36-bit timestamp that
                    // is stored and not used further here.
                    if (DTSExtensionHeader.bTimeStampFlag != 0)
                    {
                        DTSExtensionHeader.nuTimeStamp = (long)BS.GetBits(32);
                        DTSExtensionHeader.nLSB = (int)BS.GetBits(4);
                        DTSExtensionHeader.nuTimeStamp = (DTSExtensionHeader.nuTimeStamp << 4) | (uint)DTSExtensionHeader.nLSB;
                    }
                    // Both counts are stored minus one, so each ranges from 1 to 8; without static
                    // fields nuNumAssets stays 0.
                    DTSExtensionHeader.nuNumAudioPresent = (int)BS.GetBits(3) + 1;
                    DTSExtensionHeader.nuNumAssets = (int)BS.GetBits(3) + 1;
                    // Each audio presentation has an active-substream mask that is nExtSSIndex + 1
                    // bits wide, so 1 to 4 bits.
                    int[] nuActiveExSSMask = new int[DTSExtensionHeader.nuNumAudioPresent];
                    for (int nAuPr = 0; nAuPr < DTSExtensionHeader.nuNumAudioPresent; nAuPr++)
                    {
                        nuActiveExSSMask[nAuPr] = (int)BS.GetBits((byte)(DTSExtensionHeader.nExtSSIndex + 1));
                    }
                    // An 8-bit asset mask is read only for substreams whose bit is set in that
                    // presentation's mask; the others are recorded as 0 without reading anything.
                    int[][] nuActiveAssetMask = new int[DTSExtensionHeader.nuNumAudioPresent][];
                    for (int nAuPr = 0; nAuPr < DTSExtensionHeader.nuNumAudioPresent; nAuPr++)
                    {
                        nuActiveAssetMask[nAuPr] = new int[DTSExtensionHeader.nExtSSIndex + 1];
                        for (int nSS = 0; nSS < DTSExtensionHeader.nExtSSIndex + 1; nSS++)
                        {
                            if (((nuActiveExSSMask[nAuPr] >> nSS) & 0x1) == 0x1)
                            {
                                nuActiveAssetMask[nAuPr][nSS] = (int)BS.GetBits(8);
                            }
                            else
                            {
                                nuActiveAssetMask[nAuPr][nSS] = 0;
                            }
                        }
                    }
                    bMixMetadataEnbl = (byte)BS.GetBits(1);
                    if (bMixMetadataEnbl != 0)
                    {
                        int nuMixMetadataAdjLevel = (int)BS.GetBits(2);
                        // The mix-out mask width is (n + 1) × 4 bits, so 4, 8, 12 or 16 bits.
                        int nuBits4MixOutMask = ((int)(BS.GetBits(2) + 1) << 2);
                        nuNumMixOutConfigs = (int)BS.GetBits(2) + 1;
                        nNumMixOutChCounts = new int[nuNumMixOutConfigs];
                        nuMixOutChMask = new int[nuNumMixOutConfigs];
                        for (int ns = 0; ns < nuNumMixOutConfigs; ns++)
                        {
                            nuMixOutChMask[ns] = (int)BS.GetBits((byte)nuBits4MixOutMask);
                            // The per-configuration channel counts are needed later, because
                            // AssetDescriptor reads one 6-bit value per channel when its
                            // speaker-mask flag is set.
                            nNumMixOutChCounts[ns] = Dts.CountMaskChannels(nuMixOutChMask[ns]);
                        }
                    }
                }
                // One asset size is read per asset using the frame-size width, all before any
                // descriptor, matching the order of the bitstream.
                int[] nuHDAssetFsize = new int[DTSExtensionHeader.nuNumAssets];
                for (int nAst = 0; nAst < DTSExtensionHeader.nuNumAssets; nAst++)
                {
                    nuHDAssetFsize[nAst] = (int)BS.GetBits((byte)DTSExtensionHeader.nuBits4ExSSFsize) + 1;
                }
                // Every asset writes into the same output fields, so the values from the last
                // asset are the ones kept.
                for (int nAst = 0; nAst < DTSExtensionHeader.nuNumAssets; nAst++)
                {
                    AssetDescriptor(BS, DTSExtensionHeader.bStaticFieldsPresent, bMixMetadataEnbl,
                        nuNumMixOutConfigs, nNumMixOutChCounts,
                        out DTSExtensionHeader.numberOfChannels, out DTSExtensionHeader.channelsMask, 
                        out DTSExtensionHeader.freqIndex, out DTSExtensionHeader.nuCoreExtensionMask);
                }
                return DTSExtensionHeader;
            }

            /// <summary>
            /// Parses one asset descriptor and returns only its channel count, speaker mask,
            /// sample-rate index and core extension mask. Every other field is read only to move
            /// the bit position forward.
            /// </summary>
            static private void AssetDescriptor(BitStreamReader bitStream, byte bStaticFieldsPresent, byte bMixMetadataEnbl,
                int nuNumMixOutConfigs, int[] nNumMixOutCh, out int numberOfChannels, out int channelsMask, 
                out int freqIndex, out int nuCoreExtensionMask)
            {
                nuCoreExtensionMask = 0;
                // The descriptor size is read but not used to skip ahead, so the parsing below has
                // to match the layout exactly.
                short nuAssetDescriptFsize = (short)bitStream.GetBits(9);
                byte nuAssetIndex = (byte)bitStream.GetBits(3);
                int numberOfChannels_Temp = 0;
                int channelsMask_Temp = 0;
                int freqIndex_Temp = 0;
                byte bEmbeddedSTTracks = 0;
                // Without static fields, the channel, mask and frequency outputs stay 0.
                if (bStaticFieldsPresent != 0)
                {
                    byte bAssetTypeDescriptPresent = (byte)bitStream.GetBits(1);
                    if (bAssetTypeDescriptPresent != 0)
                    {
                        byte nuAssetTypeDescriptor = (byte)bitStream.GetBits(4);

                    }

                    byte bLanguageDescriptPresent = (byte)bitStream.GetBits(1);
                    if (bLanguageDescriptPresent != 0)
                    {
                        long nuLanguageDescriptor = (long)bitStream.GetBits(24);
                    }

                    byte bInfoTextPresent = (byte)bitStream.GetBits(1);
                    int nuInfoTextByteSize = 0;
                    if (bInfoTextPresent != 0)
                    {
                        // The text length is stored minus one, so it ranges from 1 to 1024 bytes.
                        nuInfoTextByteSize = (int)bitStream.GetBits(10) + 1;
                    }
                    // Info text is nuInfoTextByteSize bytes long. It is read one byte at a time.
                    if (bInfoTextPresent != 0)
                    {
                        for (int nb = 0; nb < nuInfoTextByteSize; nb++)
                        {
                            bitStream.GetBits(8);
                        }
                    }

                    byte nuBitResolution = (byte)bitStream.GetBits(5);


                    byte nuMaxSampleRate = (byte)bitStream.GetBits(4);
                    // The total channel count is stored minus one, so it ranges from 1 to 256.
                    int nuTotalNumChs = (int)bitStream.GetBits(8) + 1;
                    numberOfChannels_Temp = nuTotalNumChs;

                    // The speaker mask and embedded stereo flag are read only under one-to-one
                    // channel-to-speaker mapping; otherwise channelsMask stays 0.
                    byte bOne2OneMapChannels2Speakers = (byte)bitStream.GetBits(1);
                    if (bOne2OneMapChannels2Speakers != 0)
                    {
                        bEmbeddedSTTracks = 0;
                        if (nuTotalNumChs > 2)
                        {
                            bEmbeddedSTTracks = (byte)bitStream.GetBits(1);
                        }

                        if (nuTotalNumChs > 6)
                        {
                            bitStream.GetBits(1);
                        }
                        byte bSpkrMaskEnabled = (byte)bitStream.GetBits(1);
                        int nuBits4SpkrMask = 0;
                        if (bSpkrMaskEnabled != 0)
                        {
                            // The speaker mask width is (n + 1) × 4 bits; for example, 3 gives a
                            // 16-bit mask.
                            nuBits4SpkrMask = ((int)(bitStream.GetBits(2) + 1) << 2);
                        }
                        int nuSpkrMaskLayout = 0;
                        if (bSpkrMaskEnabled != 0)
                        {
                            nuSpkrMaskLayout = (int)bitStream.GetBits((byte)nuBits4SpkrMask);
                        }
                        channelsMask_Temp = nuSpkrMaskLayout;
                        
                        bitStream.GetBits(3);
                    }
                    // The 4-bit maximum sample-rate code is passed through unchanged; CreateMaps
                    // maps it to a rate in the info file.
                    freqIndex_Temp = (int)nuMaxSampleRate;
                }
                // The outputs are assigned before the remaining fields are read, so the out
                // parameters are set on every path that returns normally.
                numberOfChannels = numberOfChannels_Temp;
                channelsMask = channelsMask_Temp;
                freqIndex = freqIndex_Temp;

                // These trailing fields depend on flags read earlier, including the embedded
                // stereo flag, so they are read only in their conditional order.
                byte bOne2OneMapSpkrs2Headphones = (byte)bitStream.GetBits(1);
                if (bOne2OneMapSpkrs2Headphones != 0)
                {
                    bitStream.GetBits(8);
                }
                byte bASPFrameSizeNativePresent = (byte)bitStream.GetBits(1);
                if (bASPFrameSizeNativePresent != 0)
                {
                    bitStream.GetBits(5);
                }
                if (bOne2OneMapSpkrs2Headphones != 0)
                {
                    if (bEmbeddedSTTracks != 0)
                    {
                        bitStream.GetBits(8);
                    }
                }
                byte bMixMetadataAvail2Decode_sign;
                bMixMetadataAvail2Decode_sign = 0;
                // Per-asset mix metadata can be present only when the header enabled mix metadata.
                if (bMixMetadataEnbl != 0)
                {
                    bMixMetadataAvail2Decode_sign = (byte)bitStream.GetBits(1);
                }

                if (bMixMetadataAvail2Decode_sign != 0)
                {
                    bitStream.GetBits(1);
                    bitStream.GetBits(6);
                    byte nuMixOutMode = (byte)bitStream.GetBits(2);
                    if (nuMixOutMode < 3)
                    {
                        bitStream.GetBits(3);
                    }
                    if (nuMixOutMode == 3)
                    {
                        bitStream.GetBits(8);
                    }
                    byte bMixOutSpkrMaskEnabled = (byte)bitStream.GetBits(1);
                    // Each mix-out configuration reads either one 6-bit value per output channel
                    // or a single 6-bit value, depending on the flag.
                    for (int ns = 0; ns < nuNumMixOutConfigs; ns++)
                    {
                        if (bMixOutSpkrMaskEnabled != 0)
                        {
                            for (int nn = 0; nn < nNumMixOutCh[ns]; nn++)
                            {
                                bitStream.GetBits(6);
                            }
                        }
                        else
                        {
                            bitStream.GetBits(6);
                        }
                    }
                }
                // The 12-bit core extension mask is read only when this 2-bit field is 0;
                // otherwise it stays 0.
                byte bCoreExtensionMask_sign = (byte)bitStream.GetBits(2);
                if (bCoreExtensionMask_sign == 0)
                {
                    nuCoreExtensionMask = (int)bitStream.GetBits(12);
                }
            }

            /// <summary>
            /// Walks frames from the current position and writes one record per frame, followed by
            /// an end record. Any thrown exception, or an 8-byte marker seen with at least 8 bytes
            /// left, ends the walk and is logged or treated as the end. The input stream is closed
            /// before the end record is written.
            /// </summary>
            public void Load(FileStream bsr_, BinaryWriter mom, StreamWriter momtxt, Options options, string FileName)
            {
                BitStreamReader bsr = new BitStreamReader(bsr_);

                ulong frame_time_stamp = 0;
                long frame_ordernumber = 0;
                long frame_ordernumber_bytepos = 0;
                long filelen = bsr_.Length;

                // When the file begins with this 40-bit prefix, frames start after a later 64-bit
                // marker rather than at offset 0.
                if (bsr.NextBits(40) == 0x4454534844UL)
                {
                    int i;

                    // NextBits only peeks, so each pass tests the marker at offset i and then
                    // moves forward one byte, checking at most 1000 offsets.
                    for (i = 0; i < 1000; i++)
                    {
                        if (bsr.NextBits(64) == 0x5354524D44415441UL) break;
                        bsr.SkipBytes(1);
                    }

                    if (i == 1000)
                    {
                        throw (new Exception("MESH syncword not found in first 1000 bytes of file"));
                    }
                    // Frame data starts 16 bytes after the marker, so the byte offset of the first
                    // frame is i + 16.
                    bsr.SkipBytes(16);
                    frame_ordernumber_bytepos = i + 16;
                }

                try
                {
                    if (!bsr.Eof)
                    {
                        // The loop needs at least two bytes left, and it also ends through the
                        // break below or through an exception that the catches log.
                        while (frame_ordernumber_bytepos + 1 < filelen)
                        {
                            // Either of these two 64-bit values found where a frame would start is
                            // treated as the end of the frame data.
                            if (((filelen - frame_ordernumber_bytepos >= 8) && ((bsr.NextBits(64) == 0x4E4156492D54424CUL) || (bsr.NextBits(64) == 0x54494D45434F4445UL))))
                            {
                                break;
                            }
                            DTSExtensionHeader DTSExtensionHeader = GetDTSExtensionHeader(bsr);
                            // Seeks past the header, whose size is stored minus one: for example,
                            // a frame at offset 16 with stored size 15 places the position at 32.
                            bsr.Position = frame_ordernumber_bytepos + DTSExtensionHeader.nuExtSSHeaderSize + 1;
                            DTSExtensionHeader.SyncWord = (uint)bsr.GetBits(32);

                            // Timing comes only from the first frame, so every later frame uses
                            // the same fixed step per frame.
                            if (!first_extension_data_set)
                            {
                                firstDTSExtensionHeader = new DTSExtensionHeader();
                                DTSExtensionHeader.Clone(firstDTSExtensionHeader);
                                // Clock codes 0 to 2 select 32000, 44100 or 48000; any other code
                                // leaves the divisor at its starting value of 1.
                                switch (firstDTSExtensionHeader.nuRefClockCode)
                                {
                                    case 0:
                                        FrameRateDivisor = 32000;
                                        break;
                                    case 1:
                                        FrameRateDivisor = 44100;
                                        break;
                                    case 2:
                                        FrameRateDivisor = 48000;
                                        break;
                                }
                                // Samples per frame × 90000 ÷ clock rate gives 90 kHz ticks per
                                // frame; for example, 2048 × 90000 ÷ 48000 = 3840.
                                FrameRateMultiplier = firstDTSExtensionHeader.nuExSSFrameDurationCode * 90000;
                                first_extension_data_set = true;
                            }

                            // The post-increment stamps this frame with its own index, and the
                            // progress check below sees the already incremented count.
                            frame_time_stamp = CalculateTS(frame_ordernumber++);
                            units_count++;
                            if (mom != null)
                            {
                                // The 24-byte record holds a type byte of 0x10, a 0 byte, the size
                                // in bytes, the 64-bit offset, the timestamp twice as 40 bits
                                // (high byte, then low 32 bits) and a trailing 0 byte.
                                mom.Write((byte)0x10);
                                mom.Write((byte)0);
                                mom.Write((uint)DTSExtensionHeader.nuExtSSFsize + 1);
                                mom.Write((long)frame_ordernumber_bytepos);
                                mom.Write((byte)(frame_time_stamp >> 32));
                                mom.Write((uint)frame_time_stamp);
                                mom.Write((byte)(frame_time_stamp >> 32));
                                mom.Write((uint)frame_time_stamp);
                                mom.Write((byte)0);
                            }
                            if (momtxt != null)
                            {
                                // The text record carries the same values as the binary one, with
                                // the timestamps shown both space-padded and zero-padded to 13
                                // digits.
                                momtxt.WriteLine("MD" + (DTSExtensionHeader.nuExtSSFsize + 1).ToString().PadLeft(13) + " " + frame_ordernumber_bytepos.ToString().PadLeft(20) + " " + frame_time_stamp.ToString().PadLeft(13) + " " + frame_time_stamp.ToString("d13") + " " + frame_time_stamp.ToString().PadLeft(13) + " " + frame_time_stamp.ToString("d13") + " 00");
                            }
                            // Moves to the next frame by the full frame size, stored minus one,
                            // rather than by however many header bits were parsed.
                            frame_ordernumber_bytepos += DTSExtensionHeader.nuExtSSFsize + 1;
                            bsr.Position = frame_ordernumber_bytepos;
                            
                            // Progress
                            if ((progress != null) && ((frame_ordernumber & 0xFFF) == 0))
                            {
                                bool abort;
                                // Runs every 4096 frames and reports the current offset in MiB;
                                // returning on abort skips the end record and leaves duration
                                // unset.
                                progress((int)(frame_ordernumber_bytepos >> 20), out abort, ewl);
                                ewl = new ErrorWarningList();
                                if (abort) return;
                            }
                            // Lets the Windows Forms message loop run between frames so the
                            // interface stays responsive during a long scan.
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
                catch (UeofException e)
                {
                    // Running out of data is logged with a false flag, and every other exception
                    // with true; in both cases the frames already written are kept.
                    ewl.Add(new ExceptionLogItem(false, e));
                }
                catch (Exception e)
                {
                    ewl.Add(new ExceptionLogItem(true, e));
                }
                finally
                {
                    // Closes the input whether parsing ended normally or through an exception.
                    bsr_.Close();
                }

                // Progress
                if (progress != null)
                {
                    bool abort;
                    // The final progress call sends 0 together with any items logged by the catch
                    // blocks.
                    progress(0, out abort, ewl);
                    ewl = new ErrorWarningList();
                    if (abort) return;
                }
                System.Windows.Forms.Application.DoEvents();

                // Stamping the index one past the last frame gives the end time of the stream.
                frame_time_stamp = CalculateTS(frame_ordernumber);
                // Removes the 131070 offset and converts 90 kHz ticks to 100 ns TimeSpan ticks by
                // multiplying by 1000/9; for example, 3840000 ticks give about 42.67 s.
                duration = new TimeSpan((long)((frame_time_stamp-131070) * 1000) / 9);
                if (mom != null)
                {
                    // The end record has the same 24-byte layout as a frame record, with type
                    // 0x20, zeros in place of size, offset and first timestamp, and the end time
                    // in the second timestamp slot.
                    mom.Write((byte)0x20);
                    mom.Write((byte)0);
                    mom.Write((uint)0);
                    mom.Write((long)0);
                    mom.Write((byte)0);
                    mom.Write((uint)0);
                    mom.Write((byte)(frame_time_stamp >> 32));
                    mom.Write((uint)frame_time_stamp);
                    mom.Write((byte)0);
                }
                if (momtxt != null)
                {
                    momtxt.WriteLine("EN" + 0.ToString().PadLeft(13) + " " + 0.ToString().PadLeft(20) + " " + 0.ToString().PadLeft(13) + " " + 0.ToString("d13") + " " + frame_time_stamp.ToString().PadLeft(13) + " " + frame_time_stamp.ToString("d13") + " 00");
                }
            }
        }

        /// <summary>
        /// Opens the input for reading while letting others read it; the base constructor receives
        /// the name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public DtsHD_LBR(string FileName) : base(FileName) 
        {
            this.InFile = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int MaxProgress()
        {
            // Uses the same MiB unit as the progress values sent during Load.
            return ((int)(InFile.Length >> 20));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnProgress(int value, out bool abort, ErrorWarningList ewl)
        {
            abort = false;
            if (progress != null) progress(value, out abort, ewl);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void CreateMaps(Options options, bool UseMESManager, string MESManagerDir)
        {
            string OutFile = FileName;

            // In this mode the outputs go under the manager's temp directory, in a subdirectory
            // named after the first two characters of the hash file name.
            if (UseMESManager)
            {
                if (MESManagerDir != null)
                {
                    MESManager.MESManager.TempDir = MESManagerDir;
                }
                string hashfile = MESManager.MESManager.GetHashFileName(FileName);
                string subdir = hashfile.Substring(0, 2);
                Directory.CreateDirectory(MESManager.MESManager.TempDir + @"\" + subdir); // creates all directories automatically
                OutFile = MESManager.MESManager.TempDir + @"\" + subdir + @"\" + hashfile;
            }

            // The delegate binding has to happen before Load, because Load checks it to decide
            // whether to report progress.
            audio_sequence audio = new audio_sequence();
            audio.progress = OnProgress;

            FileStream strm_mmx = null;
            BinaryWriter strm_mom = null;
            FileStream strm_mmxtxt = null;
            StreamWriter strm_momtxt = null;
            if (options.OutputFilesOptions.Mom)
            {
                strm_mmx = new FileStream(OutFile + ".mom", FileMode.Create, FileAccess.Write, FileShare.Read);
                // Writes the seven-character header as single chars; with BinaryWriter's default
                // UTF-8 encoding each ASCII char takes one byte.
                strm_mom = new BinaryWriter(new BufferedStream(strm_mmx, 65536));
                strm_mom.Write('m');
                strm_mom.Write('o');
                strm_mom.Write('m');
                strm_mom.Write('0');
                strm_mom.Write('2');
                strm_mom.Write('0');
                strm_mom.Write('0');
            }

            if (options.OutputFilesOptions.MomTxt)
            {
                strm_mmxtxt = new FileStream(OutFile + ".momtxt", FileMode.Create, FileAccess.Write, FileShare.Read);
                // Writes a column-guide line first; the records that follow are laid out in the
                // columns it marks.
                strm_momtxt = new StreamWriter(new BufferedStream(strm_mmxtxt, 65536));
                strm_momtxt.WriteLine("---------/------------/-------------|-------------/-------------/-------------|------");
            }

            // A null writer turns off that output format inside Load.
            audio.Load(InFile, strm_mom, strm_momtxt, options, FileName);

            // Load has already closed this stream in its finally block.
            InFile.Close();
            if (options.OutputFilesOptions.Mom)
            {
                // Closing the writers flushes their buffered streams before the underlying file
                // streams are closed.
                strm_mom.Close();
                strm_mmx.Close();
            }
            if (options.OutputFilesOptions.MomTxt)
            {
                strm_momtxt.Close();
                strm_mmxtxt.Close();
            }

            // The summary is built from the counters and the first frame's header that Load left
            // in the audio_sequence.
            if (options.OutputFilesOptions.Mes)
            {
                using (StreamWriter strm_mmx_txt = new StreamWriter(OutFile + "_info.txt"))
                {
                    strm_mmx_txt.WriteLine("; Codec:            DTS-HD_LBR");
                    strm_mmx_txt.WriteLine("; Creation Utility: ");
                    strm_mmx_txt.WriteLine("; Creation Date:    ");
                    strm_mmx_txt.WriteLine("; File Source:      ");
                    strm_mmx_txt.WriteLine("; EOF offset:       N/A");
                    strm_mmx_txt.WriteLine("Units Count:        " + audio.units_count.ToString());
                    strm_mmx_txt.WriteLine("Duration 90 kHz:    " + audio.units_count.ToString());

                    // Sample-rate codes 12, 13 and 14 each get their own line, and every other
                    // code is written as 96000.
                    switch (audio.firstDTSExtensionHeader.freqIndex)
                    {
                        case 12:
                            strm_mmx_txt.WriteLine("Sample Rate:        96000");
                            break;
                        case 13:
                            strm_mmx_txt.WriteLine("Sample Rate:        192000");
                            break;
                        case 14:
                            strm_mmx_txt.WriteLine("Sample Rate:        11289600");
                            break;
                        default:
                            strm_mmx_txt.WriteLine("Sample Rate:        96000");
                            break;
                    }

                    // The channel count is written as 3 when the first header reports 2 channels,
                    // as 6 when it reports more than 2, and as 1 otherwise.
                    int numofchannels = 1;
                    if (audio.firstDTSExtensionHeader.numberOfChannels == 2)
                    {
                        numofchannels = 3;
                    }
                    else
                    {
                        if (audio.firstDTSExtensionHeader.numberOfChannels > 2)
                        {
                            numofchannels = 6;
                        }
                    }
                    strm_mmx_txt.WriteLine("Channel Count:      " + numofchannels.ToString());

                    strm_mmx_txt.WriteLine("nuRefClockCode:     " + audio.firstDTSExtensionHeader.nuRefClockCode.ToString());
                    strm_mmx_txt.WriteLine("nuExSSFrameDurationCode: " + audio.firstDTSExtensionHeader.nuExSSFrameDurationCode.ToString());
                    strm_mmx_txt.WriteLine("nuCoreExtensionMask:     " + audio.firstDTSExtensionHeader.nuCoreExtensionMask.ToString());
                    strm_mmx_txt.WriteLine("numberOfChannels:        " + audio.firstDTSExtensionHeader.numberOfChannels.ToString());
                    strm_mmx_txt.WriteLine("channelsMask:            " + audio.firstDTSExtensionHeader.channelsMask.ToString());
                    strm_mmx_txt.WriteLine("freqIndex:               " + audio.firstDTSExtensionHeader.freqIndex.ToString());
                    // The duration written here is the value Load computed from the timestamp one
                    // frame past the last.
                    strm_mmx_txt.WriteLine("Duration:           " + TimeSpanConverter.ToString(audio.duration));
                    strm_mmx_txt.WriteLine("Errors list:        *** Truncate strings to 30 symbols, if you need full version, look in muxer.info ***");
                    strm_mmx_txt.Close();
                }
            }
        }
    }
}
