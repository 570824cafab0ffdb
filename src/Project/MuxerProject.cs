/*
 * Holds a project for a BDMV disc tree, loads and saves it as XML through one shared
 * XmlSerializer, and builds that tree under a root path in Mux. Mux first pairs main-eye and
 * second-eye clips from sp08 subpaths. It then muxes M2TS clips on the calling thread and on one
 * or two worker threads. These threads share each Clip's InProcess and IsMuxed flags, claim clips
 * through claimClip, and queue log lines in stringsOnLog for OnProgress to flush. Each muxed pair
 * then gets matching extent start points and an interleaved .ssif file. Clip info, playlist, BDJO,
 * movie object and index files follow, and the shared abort_flag cuts most loops short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using System.Threading;
using Muxer;
using Muxer.Events;
using Muxer.ObjectEditorAttributes;
using Muxer.ClipInfo;
using System.Text;
using Muxer.Playlist;
using Muxer.BDJO;

namespace Muxer.Project
{
	/// <summary>
	/// The XML document is made of the public properties plus the public fields TS_recording_rate,
	/// Disc_type, ip and hid; members marked XmlIgnore and every private field hold runtime state
	/// that a save does not keep.
	/// </summary>
	[TypeConverter(typeof(Muxer.ObjectEditorAttributes.PropertySorter))]
	public class MuxerProject
	{
		private String m_MESManagerDir;
		[PropertyOrder(1)]
		public String MESManagerDir
		{
			get { return m_MESManagerDir; }
			// The setter also writes the static MESManager.TempDir, so assigning this on any
			// instance changes that setting for every project, and so does XmlSerializer when it
			// fills a loaded project through this setter.
			set
			{
				m_MESManagerDir = value;
				MESManager.MESManager.TempDir = value;
			}
		}

		/// <summary>
		/// Clips are matched to ClipInfos by file_index; Mux replaces this array with a reordered
		/// copy in sortClipsForProgress, so a project saved after muxing lists its clips in the new
		/// order.
		/// </summary>
		private Clip[] m_clips;
		[PropertyOrder(10)]
		[TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
		public Clip[] Clips
		{
			get { return m_clips; }
			set { m_clips = value; }
		}

		private Clpi[] m_clipInfos;
		[PropertyOrder(20)]
		[TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
		public Clpi[] ClipInfos
		{
			get { return m_clipInfos; }
			set { m_clipInfos = value; }
		}

		private MoviePlayListFileMPLS[] m_moviePlayLists;
		[PropertyOrder(30)]
		[TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
		public MoviePlayListFileMPLS[] MoviePlayLists
		{
			get { return m_moviePlayLists; }
			set { m_moviePlayLists = value; }
		}

		private Muxer.BDJO.BDJO[] m_Bdjos;
		[PropertyOrder(35)]
		[TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
		public Muxer.BDJO.BDJO[] Bdjos
		{
			get { return m_Bdjos; }
			set { m_Bdjos = value; }
		}

		private Muxer.MovieObject.MovieObjectFile m_movieObject;
		[PropertyOrder(40)]
		public Muxer.MovieObject.MovieObjectFile MovieObject
		{
			get { return m_movieObject; }
			set { m_movieObject = value; }
		}

		private Muxer.IndexTable.IndexTableFile m_indexTable;
		[PropertyOrder(50)]
		public Muxer.IndexTable.IndexTableFile IndexTable
		{
			get { return m_indexTable; }
			set { m_indexTable = value; }
		}

		private FilesForCopy[] m_otherFiles;
		[PropertyOrder(60)]
		[TypeConverter(typeof(Muxer.ObjectEditorAttributes.ArrayTypeConverter))]
		public FilesForCopy[] OtherFiles
		{
			get { return m_otherFiles; }
			set { m_otherFiles = value; }
		}

		/// <summary>
		/// Polled by OnProgress and OnProgress2; each call writes its out value straight into
		/// abort_flag, so while a delegate is set its latest answer replaces the flag value that
		/// was there before.
		/// </summary>
		[XmlIgnore]
		public OnAbortDelegate abortDelegate;

		[XmlIgnore]
		public OnBufferUnderflow OnBufferUnderflow;

		[XmlIgnore]
		public OnUnrecognizedStream OnUnrecognizedStream;

		[XmlIgnore]
		public OnWriteTSPack OnWriteTSPack;

		/// <summary>
		/// These are public fields, so XmlSerializer saves them like the properties; the
		/// constructor starts TS_recording_rate at 6000000.
		/// </summary>
		public uint TS_recording_rate;
		public int Disc_type;

		/// <summary>
		/// Built once and shared by both loaders and SaveToXML, because constructing an
		/// XmlSerializer for a type is costly.
		/// </summary>
		public static XmlSerializer xmlSerializer = new XmlSerializer(typeof(MuxerProject));

		/// <summary>
		/// Shared stop signal read by the loops of every muxing thread; abortDelegate or a queued
		/// "!ERR: " line sets it, and Mux clears it at the start and at the end of each run.
		/// </summary>
		private bool abort_flag;

		/// <summary>
		/// XmlSerializer calls this constructor before filling in the elements it finds, so a
		/// document that omits a collection still leaves an empty array rather than null for the
		/// loops below to walk.
		/// </summary>
		public MuxerProject()
		{
			TS_recording_rate = 6000000;

			m_clips = new Muxer.Project.Clip[0];
			m_clipInfos = new Muxer.ClipInfo.Clpi[0];
			m_moviePlayLists = new Muxer.Playlist.MoviePlayListFileMPLS[0];
			m_Bdjos = new Muxer.BDJO.BDJO[0];
			m_movieObject = new Muxer.MovieObject.MovieObjectFile();
			m_indexTable = new Muxer.IndexTable.IndexTableFile();
			m_otherFiles = new FilesForCopy[0];

			Path = "";

			// The list must exist before any thread starts, because the worker threads, OnProgress
			// and Mux all lock on this list object.
			stringsOnLog = new List<string>();

			ip = "";
			hid = "";
		}

		/// <summary>
		/// Setting XmlResolver to null stops the reader from fetching any external DTD or entity
		/// that the file references; the reader is closed once deserialization returns.
		/// </summary>
		public static MuxerProject LoadFromXML(String fileName)
		{
			XmlTextReader reader = new XmlTextReader(fileName);
			reader.XmlResolver = null;

			MuxerProject result = (MuxerProject)xmlSerializer.Deserialize(reader);
			reader.Close();

			return result;
		}

		public static MuxerProject LoadFromXML(Stream stream)
		{
			XmlTextReader reader = new XmlTextReader(stream);
			reader.XmlResolver = null;

			MuxerProject result = (MuxerProject)xmlSerializer.Deserialize(reader);
			reader.Close();

			return result;
		}

		/// <summary>
		/// Writes the whole project as tab-indented UTF-16 XML and replaces any existing file of
		/// that name.
		/// </summary>
		public void SaveToXML(String fileName)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "	";
			settings.Encoding = Encoding.Unicode;

			XmlWriter writer = XmlWriter.Create(fileName, settings);
			xmlSerializer.Serialize(writer, this);
			writer.Close();
		}

		/// <summary>
		/// Progress callback given to clips muxed by the calling thread, and also called by
		/// createSSIF. The value runs from 0 to 1 and is scaled to localProgress.Maximum, which Mux
		/// sets to 1000, while fullProgress adds 1000 for every finished unit. For example, value
		/// 0.25 with currentClipForProgress 2 gives a local value of 250 and a full value of 2250.
		/// The method also flushes the lines that worker threads queued in stringsOnLog.
		/// </summary>
		public void OnProgress(float value, out bool abort)
		{
			localProgress.Value = (int)(value * localProgress.Maximum);
			fullProgress.Value = currentClipForProgress * 1000 + localProgress.Value;

			// The worker threads add to stringsOnLog while this thread flushes it.
			lock (stringsOnLog)
			if (stringsOnLog.Count > 0)
			{
				if (logCompile != null)
				{
					for (int i = 0; i < stringsOnLog.Count; i++)
					{
						int r = 1;

						// A leading "!ERR: " marks a worker failure: the prefix is stripped, the
						// line is logged at level 3, abort_flag is set, and the exception ends the
						// flush before Clear runs.
						if (stringsOnLog[i].IndexOf("!ERR: ") == 0)
						{
							stringsOnLog[i] = stringsOnLog[i].Replace("!ERR: ", "");
							r = 3;
						}

						logCompile(r, stringsOnLog[i], 60, 60, 60, false, true);

						if (r == 3)
						{
							abort_flag = true;
							throw new Exception(stringsOnLog[i]);
						}
					}
				}

				stringsOnLog.Clear();
			}

			// An error line never reaches this point, because it throws first; otherwise
			// abortDelegate, if set, decides the value handed back to the caller.
			if (abortDelegate != null)
				abortDelegate(out abort_flag);
			
			abort = abort_flag;
		}

		/// <summary>
		/// Progress callback given to clips muxed on worker threads: it ignores value, touches no
		/// progress bar and no log list, and only polls abortDelegate for the stop flag.
		/// </summary>
		public void OnProgress2(float value, out bool abort)
		{
			if (abortDelegate != null)
				abortDelegate(out abort_flag);
			abort = abort_flag;
		}

		/// <summary>
		/// Returns the position in ClipInfos of the first entry with that file_index, or -1 when no
		/// entry matches.
		/// </summary>
		public int GetClipIndexInListByID(int file_index)
		{
			for (int i = 0; i < ClipInfos.Length; i++)
				if ((int)ClipInfos[i].file_index == file_index) return i;
			return -1;
		}

		public Muxer.ClipInfo.Clpi GetClipInfoByID(UInt32 file_index)
		{
			foreach (Muxer.ClipInfo.Clpi Clip in ClipInfos)
			{
				if (Clip.file_index == file_index)
				{
					return Clip;
				}
			}
			return null;
		}

		/// <summary>
		/// Takes the requested indexes in order and, for each, adds the first matching ClipInfos
		/// entry that is not yet in the result. Repeated requests collapse: asking for [5, 5] when
		/// there is one entry 5 yields one item, while two entries with index 5 would both be
		/// returned. An empty result comes back as null, not as an empty list.
		/// </summary>
		public List<Muxer.ClipInfo.Clpi> GetClipInfoByID(List<int> file_index)
		{
			List<Muxer.ClipInfo.Clpi> resList = new List<Muxer.ClipInfo.Clpi>();
			for (int i = 0; i < file_index.Count; i++)
			{
				foreach (Muxer.ClipInfo.Clpi Clip in ClipInfos)
				{
					if (Clip.file_index == file_index[i])
					{
						if (!resList.Contains(Clip))
						{
							resList.Add(Clip);
							break;
						}
					}
				}
			}
			if (resList.Count == 0)
			{
				return null;
			}
			return resList;
		}

		public Muxer.Project.Clip GetClipM2TSByID(UInt32 file_index)
		{
			// 4294967295 is UInt32.MaxValue; that value returns null at once, without searching
			// Clips.
			if (file_index == 4294967295) return null;
			foreach (Muxer.Project.Clip Clip in Clips)
			{
				if (Clip.file_index == file_index)
				{
					return Clip;
				}
			}
			return null;
		}

		/// <summary>
		/// Same rules as the ClipInfos overload: request order, no duplicates, and null in place of
		/// an empty list.
		/// </summary>
		public List<Muxer.Project.Clip> GetClipM2TSByID(List<int> file_index)
		{
			List<Muxer.Project.Clip> resList = new List<Muxer.Project.Clip>();
			for (int i = 0; i < file_index.Count; i++)
			{
				foreach (Muxer.Project.Clip Clip in Clips)
				{
					if (Clip.file_index == file_index[i])
					{
						if (!resList.Contains(Clip))
						{
							resList.Add(Clip);
							break;
						}
					}
				}
			}
			if (resList.Count == 0)
			{
				return null;
			}
			return resList;
		}
		 
		//SSIF muxing

		private int startFineIdx1;
		/// <summary>
		/// Search hints for getFineIdx, one for each clip of a pair (startFineIdx1 and
		/// startFineIdx2): connectClipsSS resets both to 0, and the two-clip getNextBufferIndex
		/// moves them forward as it accepts boundaries.
		/// </summary>
		private int startFineIdx2;

		/// <summary>
		/// Mux sets this to an empty array; isInMVCThreadMux treats any clip listed here as handled
		/// elsewhere, which keeps it out of both mux loops and out of the largest-clip choice.
		/// </summary>
		Clip[] mvcClips;
		/// <summary>
		/// Output root set by Mux. Paths are built by plain concatenation, such as Path +
		/// "BDMV\STREAM", so the root needs a trailing separator.
		/// </summary>
		string Path;
		/// <summary>
		/// Set by Mux for the run; worker threads pass it on to Clip.Mux but put their own status
		/// lines into stringsOnLog instead of calling it.
		/// </summary>
		OnLogOutputEvent logCompile;
		/// <summary>
		/// Queue of worker log lines and also the lock object that guards it; lines that begin with
		/// "!ERR: " are failures.
		/// </summary>
		List<String> stringsOnLog;

		public String ip;
		public String hid;

		/// <summary>
		/// One pair: clipBDID_AVC is the clip of the main PlayItem, and clipBDID_MVC is the clip of
		/// the SubPlayItem synchronised to it.
		/// </summary>
		public struct SSIF
		{
			public int clipBDID_AVC;
			public int clipBDID_MVC;
		}

		/// <summary>
		/// Filled at the start of Mux, before any thread starts, and afterwards only read by the
		/// worker and interleaving threads.
		/// </summary>
		SSIF[] ssifs;

		/// <summary>
		/// Returns 0 when the file is missing or cannot be opened; because of FileShare.None, a
		/// file that is open elsewhere also gives 0.
		/// </summary>
		private long fileSize(String fileName)
		{
			if (!File.Exists(fileName)) return 0;

			try
			{
				FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
				long result = fs.Length;
				fs.Close();

				return result;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Filters two sets of parallel arrays in place. Each element of list 1 is paired with the
		/// first element of list 2 whose id is not smaller, searching from the last matched
		/// position. A pair is kept only if neither id repeats the last kept pair, and the ids are
		/// taken to be ascending. For ids1 [1,3,5] and ids2 [2,3,6] the kept pairs are (1,2), (3,3)
		/// and (5,6). For ids1 [1,2] and ids2 [4] only (1,4) stays, because 4 would repeat.
		/// </summary>
		private void sortOutBlocks(ref Int64[] off1, ref UInt64[] ids1, ref UInt64[] arr1, ref UInt64[] arrP1, ref Int64[] off2, ref UInt64[] ids2, ref UInt64[] arr2, ref UInt64[] arrP2)
		{
			// If any offset list or id list is null, the method returns with every array left as
			// it was.
			if (off1 == null) return;
			if (off2 == null) return;
			if (ids1 == null) return;
			if (ids2 == null) return;

			Int64[] off1_1 = new Int64[] { };
			Int64[] off2_1 = new Int64[] { };

			UInt64[] ids1_1 = new UInt64[] { };
			UInt64[] ids2_1 = new UInt64[] { };

			UInt64[] arr1_1 = new UInt64[] { };
			UInt64[] arr2_1 = new UInt64[] { };

			UInt64[] arrP1_1 = new UInt64[] { };
			UInt64[] arrP2_1 = new UInt64[] { };

			Boolean change = false;

			// The inputs are kept in the *_1 locals, and the ref arguments are rebuilt from empty,
			// growing by one element per kept pair; the offset, id, arr and arrP values for the
			// same index move together.
			off1_1 = off1;
			ids1_1 = ids1;
			off2_1 = off2;
			ids2_1 = ids2;

			arr1_1 = arr1;
			arr2_1 = arr2;
			arrP1_1 = arrP1;
			arrP2_1 = arrP2;

			off1 = new Int64[] { };
			off2 = new Int64[] { };

			ids1 = new UInt64[] { };
			ids2 = new UInt64[] { };

			arr1 = new UInt64[] { };
			arr2 = new UInt64[] { };

			arrP1 = new UInt64[] { };
			arrP2 = new UInt64[] { };

			int startFine1 = 0;

			int k1;

			for (int i = 0; i < off1_1.Length; i++)
			{
				for (int k = startFine1; k < off2_1.Length; k++)
				{
					if (ids1_1[i] <= ids2_1[k])
					{
						// The first match is always kept; later matches are kept only if both ids
						// differ from the last kept pair.
						if (ids1.Length == 0)
						{
							Array.Resize<Int64>(ref off1, off1.Length + 1);
							off1[off1.Length - 1] = off1_1[i];

							Array.Resize<Int64>(ref off2, off2.Length + 1);
							off2[off2.Length - 1] = off2_1[k];

							Array.Resize<UInt64>(ref ids1, ids1.Length + 1);
							ids1[ids1.Length - 1] = ids1_1[i];

							Array.Resize<UInt64>(ref ids2, ids2.Length + 1);
							ids2[ids2.Length - 1] = ids2_1[k];

							Array.Resize<UInt64>(ref arr1, arr1.Length + 1);
							arr1[arr1.Length - 1] = arr1_1[i];

							Array.Resize<UInt64>(ref arr2, arr2.Length + 1);
							arr2[arr2.Length - 1] = arr2_1[k];

							Array.Resize<UInt64>(ref arrP1, arrP1.Length + 1);
							arrP1[arrP1.Length - 1] = arrP1_1[i];

							Array.Resize<UInt64>(ref arrP2, arrP2.Length + 1);
							arrP2[arrP2.Length - 1] = arrP2_1[k];
						}
						else if (ids1[ids1.Length - 1] != ids1_1[i] && ids2[ids2.Length - 1] != ids2_1[k])
						{
							Array.Resize<Int64>(ref off1, off1.Length + 1);
							off1[off1.Length - 1] = off1_1[i];

							Array.Resize<Int64>(ref off2, off2.Length + 1);
							off2[off2.Length - 1] = off2_1[k];

							Array.Resize<UInt64>(ref ids1, ids1.Length + 1);
							ids1[ids1.Length - 1] = ids1_1[i];

							Array.Resize<UInt64>(ref ids2, ids2.Length + 1);
							ids2[ids2.Length - 1] = ids2_1[k];

							Array.Resize<UInt64>(ref arr1, arr1.Length + 1);
							arr1[arr1.Length - 1] = arr1_1[i];

							Array.Resize<UInt64>(ref arr2, arr2.Length + 1);
							arr2[arr2.Length - 1] = arr2_1[k];

							Array.Resize<UInt64>(ref arrP1, arrP1.Length + 1);
							arrP1[arrP1.Length - 1] = arrP1_1[i];

							Array.Resize<UInt64>(ref arrP2, arrP2.Length + 1);
							arrP2[arrP2.Length - 1] = arrP2_1[k];

						}

						// The next element of list 1 starts its scan at this k, so list 2 is
						// walked only forward.
						k1 = k;
						startFine1 = k1;

						break;
					}
					else
					{
						if (ids2_1[k] > ids1_1[i])
						{
							break;
						}
					}
				}
			}

			if (change)
			{
				UInt64[] mass1;
				Int64[] mass2;

				mass1 = ids1;
				mass2 = off1;
				UInt64[] mass3 = arr1;
				UInt64[] mass3_P = arrP1;

				ids1 = ids2;
				off1 = off2;
				arr1 = arr2;

				ids2 = mass1;
				off2 = mass2;
				arr2 = mass3;
				arrP2 = mass3_P;
			}
		}

		/// <summary>
		/// Returns the index of the first ep_fine entry of the first ep_map stream whose SPN_real
		/// reaches SPN while the entry before it is still below SPN; the scan starts two entries
		/// before the hint. For SPN_real [0,100,200,300], SPN 150 and hint 3, the scan starts at 1
		/// and returns 2. If no entry qualifies, which includes a hint more than two entries past
		/// the answer, the last index is returned.
		/// </summary>
		private int getFineIdx(Clpi clip, int startFineIdx, Int64 SPN)
		{
			for (int i = Math.Max(0, startFineIdx - 2); i < clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine.Length; i++)
			{
				if (i == 0)
				{
					if (clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[i].SPN_real >= SPN) return i;
				}
				else
				{
					if (clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[i].SPN_real >= SPN && clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[i - 1].SPN_real < SPN) return i;
				}
			}
			return clip.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine.Length - 1;
		}

		//Минимальное кол-во битов, которое должно прейти до того,
		//как следующая видеодорожка начнётся декодироваться
		//+ 1 s для задержки при vbr-битрейте
		private Int64 getMinExtendSize1(Int64 bitRate)
		{
			// k is 1.0946 below 20,000,000 and 1.03522 from there up; the product is multiplied by
			// 0.125 and rounded up. For bitRate 10,000,000 the middle term is 2,020,248,000 /
			// 8,232,000,000 ≈ 0.2454; adding 1.0946, multiplying by 10,212,766 and then by 0.125
			// gives about 1,710,657. The denominator stays positive only for bitRate below
			// 52,875,000.
			double r = (double)bitRate;
			double k = 1.03522;
			if (bitRate < 20000000) k = 1.0946;
			return (Int64)Math.Ceiling((1.0212765957446808d*r) * ((10746000 * 188.0d/(10152000000.0d - r*192.0d) + k)) *0.125);
		}

		/// <summary>
		/// Scans the pack indexes after startIdx for the next place to end an extent pair,
		/// measuring the bytes of both clips since startIdx. It returns the first index that passes
		/// the size tests and, when wasErr is false, also the fine-entry alignment tests. If no
		/// index qualifies the result is c1.SSPacks.Length, and startIdx itself is never returned.
		/// As a side effect it moves startFineIdx1 and startFineIdx2.
		/// </summary>
		private int getNextBufferIndex(Clpi c1, Clpi c2, int startIdx, Boolean wasErr, Boolean seamless)
		{
			Int64 delta1 = 0;
			Int64 delta2 = 0;
			UInt64 delta3 = 0;
			Int64 delta4 = (Int64)50688;
			int res = startIdx;
			int resFine = -1;

			int fineErr = 0;
			int allFine = 0;

			Boolean find = false;

			for (int i = startIdx + 1; i < c1.SSPacks.Length; i++)
			{
				// Each SSPacks value counts units of 32 packets of 192 bytes, so 10 packs since
				// startIdx are 61,440 bytes.
				delta2 = (Int64)(c2.SSPacks[i] - c2.SSPacks[startIdx]) * Int64.Parse("32") * Int64.Parse("192");
				Int64 dtsDelta2 = (Int64)(c2.SSPacks[i - 1] - c2.SSPacks[startIdx]);

				delta1 = (Int64)(c1.SSPacks[i] - c1.SSPacks[startIdx]) * Int64.Parse("32") * Int64.Parse("192");
				Int64 dtsDelta1 = (Int64)(c1.SSPacks[i - 1] - c1.SSPacks[startIdx]);

				delta3 = c1.SSPackPTS[i] - c1.SSPackPTS[startIdx];
				Int64 avgBitrate = (Int64)Math.Ceiling((Int64)delta1 / ((double)delta3));

				// The size in bits at 188 bytes per packet, divided by the seconds between the
				// previous pack's arrival and the arrival at startIdx (27e6 ticks per second),
				// gives the rate of c1. For example, 100 packs over 13,500,000 ticks are 4,812,800
				// bits in 0.5 s, about 9,625,600 bits per second. No time or no size gives 0.
				Int64 sizeOfStream1 = (Int64)(c1.SSPacks[i] - c1.SSPacks[startIdx]) * 32 * 188 * 8;
				Double timeBetween = (c1.SSPackArrPrev[i] - c1.SSPackArr[startIdx]) / 27e6;
				if (timeBetween != 0 && sizeOfStream1 != 0)
				{
					sizeOfStream1 = (Int64)Math.Ceiling(sizeOfStream1 / timeBetween);
				}
				else
				{
					sizeOfStream1 = 0;
				}

				Double r_x = 10746000 * (188.0 / (10152000000 - sizeOfStream1 * 192.0));
				r_x = ((double)(r_x + 0.185)) * 0.125;
				r_x = Math.Ceiling(55148936.17021276 * r_x);
				r_x *= 1.36001;
				delta4 = (Int64)(r_x);

				// delta4, the size that c1 must exceed in the first test below, comes from
				// getMinExtendSize1 at the measured rate.
				delta4 = getMinExtendSize1(sizeOfStream1);

				if (resFine == -1)
				{
					if (delta1 >= 1184 * 6144)
					{
						resFine = allFine;
					}
				}

				int MaxFine = 3168;
				int MinFine = 1312;

				// 6144 bytes is one pack (32 × 192). MaxFine caps c1 at 3168 packs, and MinFine
				// caps c2 at 1312 packs, or at 1056 when the recording rate of c2 is at most
				// 4,000,000.
				if (c2.clip_info.TS_recording_rate <= 4000000)
				{
					MinFine = 1056;
				}

				// A boundary becomes a candidate once c2 has at least 500,000 bytes and c1 exceeds
				// delta4, or once either clip passes its cap.
				if ((delta2 >= 500000 && delta1 > delta4) || (delta1 > MaxFine * 6144) || (delta2 > MinFine * 6144))
				{
					if (!wasErr)
					{
						// Looks up the fine entries at the packet number where the previous pack
						// starts in each clip, and advances the hints to them.
						int fineIdx1 = getFineIdx(c1, startFineIdx1, c1.SSPacks[i - 1] * 32);
						int fineIdx2 = getFineIdx(c2, startFineIdx2, c2.SSPacks[i - 1] * 32);

						Int64 fineSPN1 = c1.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[fineIdx1].SPN_real;
						Int64 fineSPN2 = c2.cpi.ep_map.ep_map_entries[0].ep_map_for_one_stream_PIDs.ep_fine[fineIdx2].SPN_real;

						startFineIdx1 = fineIdx1;
						startFineIdx2 = fineIdx2;

						// fineErr counts over the whole scan, so only the first three mismatched
						// fine indexes skip a candidate; from the fourth on, a mismatch alone no
						// longer does.
						if (fineIdx1 != fineIdx2)
						{
							fineErr++;
							if (fineErr <= 3)
							{
								continue;
							}
						}

						// A candidate is also skipped when either fine entry lies before the pack
						// start, or when the two arrival times differ while both clips are still
						// under their caps.
						if (fineSPN1 < c1.SSPacks[i - 1] * 32 || fineSPN2 < c2.SSPacks[i - 1] * 32 || (c1.SSPackArrPrev[i - 1] != c2.SSPackArrPrev[i - 1] && delta1 <= MaxFine * 6144 && delta2 <= MinFine * 6144))
						{
							continue;
						}
					}

					find = true;
					res = i;
					break;
				}
				allFine++;
			}

			if (!find)
			{
				return c1.SSPacks.Length;
			}

			// The result always moves past startIdx, so the caller's loop keeps making progress.
			if (res == startIdx)
			{
				res = startIdx + 1;
			}

			return res;
		}

		/// <summary>
		/// Returns the first value in c1.SSIndexMux, in array order, that is greater than startIdx,
		/// or c1.SSPacks.Length when there is none. With SSIndexMux [4, 9, 15], startIdx 4 gives 9
		/// and startIdx 15 gives SSPacks.Length.
		/// </summary>
		private int getNextBufferIndex(Clpi c1, int startIdx)
		{
			for (int i = 0; i < c1.SSIndexMux.Length; i++)
				if (c1.SSIndexMux[i] > startIdx)
					return (int)c1.SSIndexMux[i];
			return c1.SSPacks.Length;
		}

		/// <summary>
		/// Builds matching extent start lists for a pair whose .m2ts files are already muxed. The
		/// boundaries come from the SSIndexMux of c1, and each is written as a packet number in
		/// both clips. createSSIF reads these lists, so it must run after this method.
		/// </summary>
		private void connectClipsSS(Clpi c1, Clpi c2, OnLogOutputEvent logCompile)
		{
			if (c1.SSPacks.Length == 0) return;
			if (c2.SSPacks.Length == 0) return;

			// Mismatched pack counts or pack times are only logged at level 0; the method goes on,
			// and the loop below stops at the shorter count.
			if (c1.SSPacks.Length != c2.SSPacks.Length)
			{
				if (logCompile != null) logCompile(0, "The sizes of SSPacks of first clip (" + c1.file_index.ToString("00000") + ") and second clip (" + c2.file_index.ToString("00000"), 0, 0, 0, false, true);
			}
			else
			{
				for (int j = 0; j < c1.SSPacks.Length; j++)
				{
					if (c1.SSPackPTS[j] != c2.SSPackPTS[j])
					{
						if (logCompile != null) logCompile(0, "The sizes of SSPacks (packetization unit times) of first clip (" + c1.file_index.ToString("00000") + ") and second clip (" + c2.file_index.ToString("00000") + ")are not the same. Correct work isn't guaranteed.PTS1:" + c1.SSPackPTS[j], 0, 0, 0, false, true);
						break;
					}
				}
			}

			if (c1.extensionData == null) c1.extensionData = new Muxer.ClipInfo.ExtensionData();
			// Структура ExtentStartPoint
			// Чисто теоретически, в ext_data может не быть структуры ExtentStartPoint
			// В таком случае, устанавливаем второй порядок из полиэкстентов к единственному
			// экстенту SS.
			c1.extensionData.ExtentStartPoint = new Muxer.ClipInfo.ExtentStartPoint();
			// Any earlier list is replaced, not extended. Both lists start at packet 0 and gain
			// one entry per boundary together, so they always have the same length, which
			// createSSIF relies on when it indexes both with one i.
			c1.extensionData.ExtentStartPoint.SPN_extent_start = new int[1];
			c1.extensionData.ExtentStartPoint.SPN_extent_start[0] = 0;

			if (c2.extensionData == null) c2.extensionData = new Muxer.ClipInfo.ExtensionData();
			// Структура ExtentStartPoint
			// Чисто теоретически, в ext_data может не быть структуры ExtentStartPoint
			// В таком случае, устанавливаем второй порядок из полиэкстентов к единственному
			// экстенту SS.
			c2.extensionData.ExtentStartPoint = new Muxer.ClipInfo.ExtentStartPoint();
			c2.extensionData.ExtentStartPoint.SPN_extent_start = new int[1];
			c2.extensionData.ExtentStartPoint.SPN_extent_start[0] = 0;

			Boolean a_1 = c1.RecalcRealSPNInFines();
			Boolean a_2 = c2.RecalcRealSPNInFines();
			Boolean a = (a_1 == true ? !a_2 : true);

			// The fine-index hints belong to one pair, so they restart here.
			startFineIdx1 = 0;
			startFineIdx2 = 0;

			// The boundaries stop at the shorter clip's packs, after whose last start point each
			// clip's last extent runs to the end of its file.
			int i = getNextBufferIndex(c1, 0);
			for (; i < Math.Min(c1.SSPacks.Length, c2.SSPacks.Length); i = getNextBufferIndex(c1, i))
			{
				Array.Resize<Int32>(ref c1.extensionData.ExtentStartPoint.SPN_extent_start, c1.extensionData.ExtentStartPoint.SPN_extent_start.Length + 1);
				// Converts a pack index to a packet number: an SSPacks[i] of 100 becomes start
				// point 3200.
				c1.extensionData.ExtentStartPoint.SPN_extent_start[c1.extensionData.ExtentStartPoint.SPN_extent_start.Length - 1] = (int)c1.SSPacks[i] * 32;

				Array.Resize<Int32>(ref c2.extensionData.ExtentStartPoint.SPN_extent_start, c2.extensionData.ExtentStartPoint.SPN_extent_start.Length + 1);
				c2.extensionData.ExtentStartPoint.SPN_extent_start[c2.extensionData.ExtentStartPoint.SPN_extent_start.Length - 1] = (int)c2.SSPacks[i] * 32;
			}
		}

		/// <summary>
		/// Writes BDMV\STREAM\SSIF\NNNNN.ssif, named after c1, by alternating each extent of c2
		/// with the matching extent of c1. Missing .m2ts files or start lists are logged at level 0
		/// and skipped. FileMode.CreateNew throws when the .ssif already exists from an earlier
		/// run.
		/// </summary>
		private void createSSIF(Clpi c1, Clpi c2, String BDPath, OnLogOutputEvent logCompile)
		{
			Directory.CreateDirectory(BDPath + "BDMV\\STREAM\\SSIF\\");

			String AVCName = BDPath + "BDMV\\STREAM\\" + c1.file_index.ToString("00000") + ".m2ts";
			String MVCName = BDPath + "BDMV\\STREAM\\" + c2.file_index.ToString("00000") + ".m2ts";

			if (!System.IO.File.Exists(AVCName)) { if (logCompile != null) logCompile(0, "File " + AVCName, 0, 0, 0, false, true); return; }
			if (!System.IO.File.Exists(MVCName)) { if (logCompile != null) logCompile(0, "File " + MVCName, 0, 0, 0, false, true); return; }

			if (c1.extensionData.ExtentStartPoint == null) { if (logCompile != null) logCompile(0, "File " + AVCName + " is not SS", 0, 0, 0, false, true); return; }
			if (c2.extensionData.ExtentStartPoint == null) { if (logCompile != null) logCompile(0, "File " + MVCName + " is not SS", 0, 0, 0, false, true); return; }

			FileStream fs1 = new FileStream(AVCName, FileMode.Open);
			FileStream fs2 = new FileStream(MVCName, FileMode.Open);
			FileStream fs3 = new FileStream(BDPath + "\\BDMV\\STREAM\\SSIF\\" + c1.file_index.ToString("00000") + ".ssif", FileMode.CreateNew);

			if (logCompile != null) logCompile(1, "Creating SSIF " + c1.file_index.ToString("00000") + " started", 0, 0, 0, false, true);
			try
			{
				for (int i = 0; i < c1.extensionData.ExtentStartPoint.SPN_extent_start.Length; i++)
				{
					Int64 extSize1 = 0;
					// An extent's size in bytes is the gap to the next start times 192, and the
					// last extent runs to the end of the file.
					if (i == c1.extensionData.ExtentStartPoint.SPN_extent_start.Length - 1)
					{
						extSize1 = fs1.Length - c1.extensionData.ExtentStartPoint.SPN_extent_start[i] * 192L;
					}
					else
					{
						extSize1 = (c1.extensionData.ExtentStartPoint.SPN_extent_start[i + 1] - c1.extensionData.ExtentStartPoint.SPN_extent_start[i]) * 192;
					}

					Int64 extSize2 = 0;
					if (i == c2.extensionData.ExtentStartPoint.SPN_extent_start.Length - 1)
					{
						extSize2 = fs2.Length - c2.extensionData.ExtentStartPoint.SPN_extent_start[i] * 192L;
					}
					else
					{
						extSize2 = (c2.extensionData.ExtentStartPoint.SPN_extent_start[i + 1] - c2.extensionData.ExtentStartPoint.SPN_extent_start[i]) * 192;
					}

					// Buffer layout: the extent of c2 comes first at offset 0, then the extent of
					// c1 at offset extSize2. With starts [0, 3200] for c1 and [0, 1600] for c2,
					// extent 0 is 307,200 bytes of c2 followed by 614,400 bytes of c1.
					Byte[] buffer = new Byte[extSize1 + extSize2];

					extSize1 = fs1.Read(buffer, (int)extSize2, (int)extSize1);
					extSize2 = fs2.Read(buffer, 0, (int)extSize2);

					// Writes the byte counts that Read actually returned, so a short read at the
					// end of a file writes only what was read.
					fs3.Write(buffer, 0, (int)(extSize1 + extSize2));
					// Exceptions from OnProgress are swallowed, but an error line still sets
					// abort_flag before throwing, so the check below ends the loop.
					try { OnProgress((float)i / (float)c1.extensionData.ExtentStartPoint.SPN_extent_start.Length, out abort_flag); }
					catch { }
					Application.DoEvents();
					if (abort_flag) break;
				}
			}
			catch (Exception e) { if (logCompile != null) logCompile(0, "File " + AVCName + " has error: " + e.Message, 0, 0, 0, false, true); }

			fs1.Close();
			fs2.Close();
			fs3.Close();
		}

		/// <summary>
		/// Resolves baseDir (the current directory when it is empty) and tests whether fullPath
		/// starts with it plus a trailing separator, ignoring case. With base C:\out, C:\out\a.txt
		/// passes and C:\out2\a.txt fails because of that separator. fullPath must already be
		/// absolute and normalised.
		/// </summary>
		private static Boolean isInsideFolder(String baseDir, String fullPath)
		{
			String root = System.IO.Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
			if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				root += System.IO.Path.DirectorySeparatorChar;
			return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Note the parameter order: the second-eye id comes before the main-eye id.
		/// </summary>
		private Boolean isInList(SSIF[] ssifs, int MVCID, int AVCID)
		{
			for (int i = 0; i < ssifs.Length; i++)
			{
				if (ssifs[i].clipBDID_AVC == AVCID && ssifs[i].clipBDID_MVC == MVCID) return true;
			}
			return false;
		}

		/// <summary>
		/// Walks the extension subpaths of type sp08 in every playlist. Each SubPlayItem's clip
		/// name, parsed as a number, is the second eye, and the PlayItem named by its
		/// sync_PlayItem_id gives the main eye. A SubPlayItem "00002" synced to PlayItem 0 named
		/// "00001" yields the pair (1, 2). Names that do not parse and ids past the PlayItem list
		/// are skipped by the empty catch, and a pair that is already listed is not added again.
		/// </summary>
		private void getSSIFClipPairs(out SSIF[] ssifs)
		{
			ssifs = new SSIF[] { };

			for (int i = 0; i < MoviePlayLists.Length; i++)
			{
				if (MoviePlayLists[i].ExtensionData != null && MoviePlayLists[i].ExtensionData.subPathes != null)
				{
					for (int j = 0; j < MoviePlayLists[i].ExtensionData.subPathes.Length; j++)
					{
						if (MoviePlayLists[i].ExtensionData.subPathes[j].SubPath_type == MoviePlayListFileMPLSPlayListSubPath.SubPath.sp08 && MoviePlayLists[i].ExtensionData.subPathes[j].Loop_SubPlayItem != null)
						{
							for (int k = 0; k < MoviePlayLists[i].ExtensionData.subPathes[j].Loop_SubPlayItem.Length; k++)
							{
								try
								{
									int mvcID = Int32.Parse(MoviePlayLists[i].ExtensionData.subPathes[j].Loop_SubPlayItem[k].Clip_Information_file_name);
									int mainPlayItemID = MoviePlayLists[i].ExtensionData.subPathes[j].Loop_SubPlayItem[k].sync_PlayItem_id;
									int mainAvcID = Int32.Parse(MoviePlayLists[i].PlayList.Loop_PlayItem[mainPlayItemID].Clip_Information_file_name);

									if (!isInList(ssifs, mvcID, mainAvcID))
									{
										Array.Resize<SSIF>(ref ssifs, ssifs.Length + 1);

										ssifs[ssifs.Length - 1].clipBDID_AVC = mainAvcID;
										ssifs[ssifs.Length - 1].clipBDID_MVC = mvcID;
									}
								}
								catch
								{ }
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the first ClipInfos entry with that file_index, or null.
		/// </summary>
		private Clpi getClipInfo(int clipBDID)
		{
			for (int i = 0; i < ClipInfos.Length; i++)
				if (ClipInfos[i].file_index == clipBDID) return ClipInfos[i];

			return null;
		}

		/// <summary>
		/// Both lookups return the partner in the first pair that matches, or -1 when the clip is
		/// in no pair.
		/// </summary>
		private int getMainEyeClip(int BDID_secEye)
		{
			for (int i = 0; i < ssifs.Length; i++)
			{
				if (ssifs[i].clipBDID_MVC == BDID_secEye) return ssifs[i].clipBDID_AVC;
			}
			return -1;
		}

		private int getSecondEyeClip(int BDID_mainEye)
		{
			for (int i = 0; i < ssifs.Length; i++)
			{
				if (ssifs[i].clipBDID_AVC == BDID_mainEye) return ssifs[i].clipBDID_MVC;
			}
			return -1;
		}

		/// <summary>
		/// Worker loop run by Thread1 and, in high mux mode, by Thread2. It makes one pass over
		/// Clips and muxes every clip it can claim that is allowed in threads and is not waiting
		/// for its main eye. Results go to the log queue instead of the log callback, and any
		/// exception is queued with the "!ERR: " prefix instead of being rethrown.
		/// </summary>
		private void muxOnThread_M2TS()
		{
			// The thread name prefixes every queued line, so the log shows which worker wrote it.
			String name = System.Threading.Thread.CurrentThread.Name;			

			int i = 0;
			foreach (Clip Clip in Clips)
			{
				i++;
				// Skips the first clip, which sortClipsForProgress fills with the largest eligible
				// clip and marks as not allowed in threads, leaving it to the calling thread.
				if (i < 2) continue;
				if (abort_flag) break;

				// claimClip comes last so that the cheap flag checks filter first. It repeats the
				// InProcess and IsMuxed test under the lock, because another thread may claim the
				// clip between these checks and the claim.
				if (!isInMVCThreadMux((int)Clip.file_index) && !Clip.InProcess && !Clip.IsMuxed && Clip.AllowMuxInThread && !isMVCandShouldWaitMainEye((int)Clip.file_index) && claimClip(Clip))
				{
					Clpi mainEyeClip = null;

					if (Clip.IsSSIFClip)
					{
						int mainEyeClipIndex = getMainEyeClip((int)Clip.file_index);
						if (mainEyeClipIndex != -1)
						{
							// A second-eye clip waits here, pumping messages, until its main-eye
							// clip is muxed; the info of that main-eye clip is then handed to its
							// Mux.
							for (int j = 0; j < Clips.Length; j++)
							{
								if (Clips[j].file_index == mainEyeClipIndex)
								{
									while (!Clips[j].IsMuxed) Application.DoEvents();

									mainEyeClip = GetClipInfoByID((uint)mainEyeClipIndex);
									break;
								}
							}
						}
					}

					try
					{
						Clip.InProcess = true;

						Clpi secondEyeClip = null;

						// For a main-eye clip, the second-eye clip is muxed first into its own
						// .m2ts with the last argument true. That file is then deleted and its
						// IsMuxed reset to false, so this pre-pass does not count as the second
						// eye's mux, while its info is passed to this clip's Mux.
						if (Clip.IsSSIFClip)
						{
							int secondEyeClipIndex = getSecondEyeClip((int)Clip.file_index);
							if (secondEyeClipIndex != -1)
							{
								Clip secondEyeCLipM2TS = null;
								for (int j = 0; j < Clips.Length; j++)
								{
									if (Clips[j].file_index == secondEyeClipIndex)
									{
										secondEyeClip = GetClipInfoByID((uint)secondEyeClipIndex);
										secondEyeCLipM2TS = Clips[j];
										break;
									}
								}

								if (secondEyeClip != null && secondEyeCLipM2TS != null)
								{
									String secondEyeFilePath = Path + "BDMV\\STREAM\\" + secondEyeCLipM2TS.file_index.ToString("00000") + ".m2ts";
									
									secondEyeCLipM2TS.Mux(secondEyeFilePath, GetClipInfoByID(secondEyeCLipM2TS.file_index), logCompile, GetClipM2TSByID(secondEyeCLipM2TS.PrevClipBDID), GetClipInfoByID(secondEyeCLipM2TS.PrevClipBDID), 0, GetClipM2TSByID(secondEyeCLipM2TS.MainEyePrevClipID), null, null,true, 0/*mpls_hash*/);

									if (File.Exists(secondEyeFilePath)) File.Delete(secondEyeFilePath);
									secondEyeCLipM2TS.IsMuxed = false;
								}
							}
						}

						// Queued under the lock, because the calling thread flushes this list at
						// the same time.
						lock (stringsOnLog) stringsOnLog.Add(name + ": =================Mux M2TS. PLease wait. Clip: " + Clip.file_index.ToString("00000") + ".m2ts=================");

						// OnProgress2 is used instead of OnProgress, so the clip's progress
						// callback on this thread never touches the progress bars.
						Clip.progress = OnProgress2;
						Clip.Mux(Path + "BDMV\\STREAM\\" + Clip.file_index.ToString("00000") + ".m2ts", GetClipInfoByID(Clip.file_index), logCompile, 
							GetClipM2TSByID(Clip.PrevClipBDID), GetClipInfoByID(Clip.PrevClipBDID), 0, GetClipM2TSByID(Clip.MainEyePrevClipID),
							mainEyeClip, secondEyeClip, false, 0/*mpls_hash*/);
						
						Application.DoEvents();
						currentClipForProgress++;

						lock (stringsOnLog) stringsOnLog.Add(name + ": ============Mux M2TS: " + Clip.file_index.ToString("00000") + ".m2ts");
					}
					catch (Exception e)
					{
						// The "!ERR: " prefix makes the next flush log this line at level 3, set
						// abort_flag and throw on the calling thread.
						lock (stringsOnLog) stringsOnLog.Add("!ERR: " + name + ": Catched an error on Mux M2TS: " + Clip.file_index.ToString("00000") + ".m2ts: " + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Marks the clip as in process unless another thread has already taken it or muxed it,
		/// so that two threads never mux the same clip.
		/// </summary>
		private bool claimClip(Clip clip)
		{
			// All threads lock the same array object, because sortClipsForProgress replaces Clips
			// before any worker starts.
			lock (Clips)
			{
				if (clip.InProcess || clip.IsMuxed) return false;
				clip.InProcess = true;
				return true;
			}
		}

		/// <summary>
		/// Linear scan of mvcClips by file_index.
		/// </summary>
		private Boolean isInMVCThreadMux(int clipBDID)
		{
			for (int i = 0; i < mvcClips.Length; i++)
				if (mvcClips[i].file_index == clipBDID)
					return true;
			return false;
		}

		/// <summary>
		/// Finds the largest clip by GetSizeM2TS among those allowed in threads and not in
		/// mvcClips, moves it to the front and marks it as not allowed in threads. The calling
		/// thread then starts on it while the workers take the rest. Sizes [5, 9, 7] become [9, 5,
		/// 7]; ties keep the earliest, and when every size is 0 nothing moves.
		/// </summary>
		private void sortClipsForProgress()
		{
			UInt64 max = 0;
			int maxIndex = -1;

			for (int i = 0; i < Clips.Length; i++)
			{
				if (Clips[i].AllowMuxInThread)
				{
					if (Clips[i].GetSizeM2TS() > max)
					{
						if (isInMVCThreadMux((int)Clips[i].file_index))
							continue;

						max = Clips[i].GetSizeM2TS();
						maxIndex = i;
					}
				}
			}

			if (maxIndex != -1)
			{
				Clips[maxIndex].AllowMuxInThread = false;
				List<Clip> sortedClips = new List<Clip>(Clips);
				Clip sortingClip = Clips[maxIndex];
				sortedClips.Remove(sortingClip);
				sortedClips.Insert(0, sortingClip);

				// Replaces the array rather than reordering it in place, so this has to happen
				// before any thread locks on Clips.
				Clips = sortedClips.ToArray();
			}
		}

		/// <summary>
		/// Interleaving loop that keeps passing over all pairs; each pair whose two clips are muxed
		/// and not yet interleaved gets its extent lists and its .ssif file. A pass ends the loop
		/// once it finds both clips of every pair that has clip infos muxed. Pairs missing a clip
		/// info are skipped and do not hold the loop open.
		/// </summary>
		public void interleavedThread()
		{
			Boolean allFilesIsInterleaved = false;

			if (ssifs.Length == 0) return;
			while (!allFilesIsInterleaved)
			{
				allFilesIsInterleaved = true;

				for (int i = 0; i < ssifs.Length; i++)
				{
					if (abort_flag) break;

					Clpi AVCCLip = getClipInfo(ssifs[i].clipBDID_AVC);
					Clpi MVCCLip = getClipInfo(ssifs[i].clipBDID_MVC);

					if (AVCCLip == null || MVCCLip == null) continue;

					Clip AVCClipM2TS = GetClipM2TSByID(AVCCLip.file_index);
					Clip MVCCLipM2TS = GetClipM2TSByID(MVCCLip.file_index);

					// Setting IsInterleaved on both clips keeps a pair from being written twice
					// across passes.
					if (AVCClipM2TS.IsMuxed && MVCCLipM2TS.IsMuxed && !AVCClipM2TS.IsInterleaved && !MVCCLipM2TS.IsInterleaved)
					{
						connectClipsSS(AVCCLip, MVCCLip, logCompile);
						createSSIF(AVCCLip, MVCCLip, Path, logCompile);

						AVCClipM2TS.IsInterleaved = true;
						MVCCLipM2TS.IsInterleaved = true;
					}

					if (!AVCClipM2TS.IsMuxed || !MVCCLipM2TS.IsMuxed) allFilesIsInterleaved = false;
				}
			}
		}

		/// <summary>
		/// True only for a second-eye clip whose main-eye clip is not yet muxed. For pair (1, 2),
		/// clip 1 always gets false, and clip 2 gets true until IsMuxed is set on clip 1. If no
		/// Clip has the main-eye index, the result stays true, so neither mux loop takes that clip.
		/// </summary>
		private Boolean isMVCandShouldWaitMainEye(int clipBDID)
		{
			Boolean isMVC = false;

			for (int i = 0; i < ssifs.Length; i++)
			{
				if (ssifs[i].clipBDID_MVC == clipBDID)
				{
					isMVC = true;
					break;
				}
			}

			if (!isMVC) return false;

			int mainEyeClip = getMainEyeClip(clipBDID);
			if (mainEyeClip != -1)
			{
				for (int j = 0; j < Clips.Length; j++)
				{
					if (Clips[j].file_index == mainEyeClip)
					{
						if (Clips[j].IsMuxed) return false;
						else return true;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Count of finished clips and pairs; OnProgress multiplies it by 1000 to place the full
		/// bar.
		/// </summary>
		private int currentClipForProgress;
		private ProgressBar fullProgress;
		private ProgressBar localProgress;
		/// <summary>
		/// Sets its out argument to true to ask the mux to stop.
		/// </summary>
		public delegate void OnAbortDelegate(out bool abort);

		/// <summary>
		/// Builds the disc tree under Path: it pairs the clips, muxes every .m2ts across threads
		/// and interleaves the pairs. It then writes the info, playlist, BDJO, movie object and
		/// index files and copies them under Disc\BDMV. highMuxMode adds a second mux thread and a
		/// concurrent interleaving thread at above-normal priority.
		/// </summary>
		public void Mux(string Path, ProgressBar fullProgress, ProgressBar localProgress, OnLogOutputEvent logCompile, bool highMuxMode)
		{
			this.Path = Path;
			this.logCompile = logCompile;
			// A run that ended in an error leaves the flag set.
			abort_flag = false;

			// Start time for the elapsed time logged at the end.
			long T1 = DateTime.Now.Ticks;

			ssifs = new SSIF[] { };
			// The pairs are built before anything else, because the marking, waiting and
			// interleaving steps all read ssifs.
			getSSIFClipPairs(out ssifs);

			if (Clips != null && Clips.Length != 0)
			{
				Directory.CreateDirectory(Path + "BDMV\\STREAM");

				this.localProgress = localProgress;
				this.fullProgress = fullProgress;

				localProgress.Minimum = 0;
				localProgress.Maximum = 1000;
				localProgress.Value = 0;

				fullProgress.Minimum = 0;
				fullProgress.Value = 0;
				// One 1000-step unit per clip and per pair: 3 clips and 1 pair give a maximum of
				// 4000.
				fullProgress.Maximum = (Clips.Length + ssifs.Length) * 1000;
				currentClipForProgress = 0;

				//SSIF muxing

				mvcClips = new Clip[] { };

				// Both clips of each pair are barred from the worker threads, so only the calling
				// thread muxes them.
				foreach (SSIF ssif in ssifs)
				{
					foreach (Clip Clip in Clips)
					{
						if (ssif.clipBDID_AVC == Clip.file_index || ssif.clipBDID_MVC == Clip.file_index)
						{
							Clip.IsSSIFClip = true;
							Clip.AllowMuxInThread = false;
						}
					}
				}

				sortClipsForProgress();
				// Thread1 always runs; the workers start only after sorting, so they all lock the
				// final Clips array.
				Thread thread1 = new Thread(muxOnThread_M2TS);
				thread1.Name = "Thread1";
				if(highMuxMode) thread1.Priority = ThreadPriority.AboveNormal;
				thread1.Start();

				Thread thread2 = null;
				Thread thread3 = null;

				if (highMuxMode)
				{
					thread2 = new Thread(muxOnThread_M2TS);
					thread2.Name = "Thread2";
					thread2.Priority = ThreadPriority.AboveNormal;
					thread2.Start();

					thread3 = new Thread(interleavedThread);
					thread3.Name = "ThreadOfInterleaving";
					thread3.Priority = ThreadPriority.AboveNormal;
					thread3.Start();
				}

				// The calling thread's own pass over the same array, where claimClip settles which
				// thread takes each clip. Unlike the workers, it passes OnProgress, logs directly
				// and rethrows errors.
				foreach (Clip Clip in Clips)
				{
					if (abort_flag) break;

					if (!isInMVCThreadMux((int)Clip.file_index) && !Clip.InProcess && !Clip.IsMuxed && !isMVCandShouldWaitMainEye((int)Clip.file_index) && claimClip(Clip))
					{
						Clpi mainEyeClip = null;

						if (Clip.IsSSIFClip)
						{
							int mainEyeClipIndex = getMainEyeClip((int)Clip.file_index);
							if (mainEyeClipIndex != -1)
							{
								// Waits for the main-eye clip with DoEvents, which keeps the form
								// processing messages in the meantime.
								for (int j = 0; j < Clips.Length; j++)
								{
									if (Clips[j].file_index == mainEyeClipIndex)
									{
										while (!Clips[j].IsMuxed) Application.DoEvents();

										mainEyeClip = GetClipInfoByID((uint)mainEyeClipIndex);
										break;
									}
								}
							}
						}

						try
						{
							Clip.InProcess = true;

							Clpi secondEyeClip = null;

							if (Clip.IsSSIFClip)
							{
								int secondEyeClipIndex = getSecondEyeClip((int)Clip.file_index);
								if (secondEyeClipIndex != -1)
								{
									Clip secondEyeCLipM2TS = null;
									for (int j = 0; j < Clips.Length; j++)
									{
										if (Clips[j].file_index == secondEyeClipIndex)
										{
											secondEyeClip = GetClipInfoByID((uint)secondEyeClipIndex);
											secondEyeCLipM2TS = Clips[j];
											break;
										}
									}

									// Here the main-eye clip is muxed twice. The first time uses
									// the last argument true, right after the second eye's
									// pre-pass. The second time is the normal mux below, after the
									// second eye's file is deleted and its IsMuxed reset.
									if (secondEyeClip != null && secondEyeCLipM2TS != null)
									{
										String secondEyeFilePath = Path + "BDMV\\STREAM\\" + secondEyeCLipM2TS.file_index.ToString("00000") + ".m2ts";

										secondEyeCLipM2TS.Mux(secondEyeFilePath, GetClipInfoByID(secondEyeCLipM2TS.file_index), logCompile, 
											GetClipM2TSByID(secondEyeCLipM2TS.PrevClipBDID), GetClipInfoByID(secondEyeCLipM2TS.PrevClipBDID), 0, GetClipM2TSByID(secondEyeCLipM2TS.MainEyePrevClipID),
											null, null,true,0 /*mpls_hash*/);

										Clip.Mux(Path + "BDMV\\STREAM\\" + Clip.file_index.ToString("00000") + ".m2ts", GetClipInfoByID(Clip.file_index), logCompile,
											GetClipM2TSByID(Clip.PrevClipBDID), GetClipInfoByID(Clip.PrevClipBDID), 0, GetClipM2TSByID(Clip.MainEyePrevClipID),
											mainEyeClip, secondEyeClip, true, 0 /*mpls_hash*/);

										if (File.Exists(secondEyeFilePath)) File.Delete(secondEyeFilePath);
										secondEyeCLipM2TS.IsMuxed = false;
									}
								}
							}
							
							if (logCompile != null) logCompile(1, "==================Mux M2TS. PLease wait. Clip: " + Clip.file_index.ToString("00000") + ".m2ts=================", 0, 0, 0, false, true);
							Clip.progress = OnProgress;
							Clip.Mux(Path + "BDMV\\STREAM\\" + Clip.file_index.ToString("00000") + ".m2ts", GetClipInfoByID(Clip.file_index),
								logCompile, GetClipM2TSByID(Clip.PrevClipBDID), GetClipInfoByID(Clip.PrevClipBDID), 0, GetClipM2TSByID(Clip.MainEyePrevClipID),
								mainEyeClip, secondEyeClip, false, 0 /*mpls_hash*/);

							// Resets the local bar for the next clip once Clip.Mux returns.
							localProgress.Value = 0;

							Application.DoEvents();
							currentClipForProgress++;

							if (logCompile != null) logCompile(1, "================Mux M2TS: " + Clip.file_index.ToString("00000") + ".m2ts", 0, 0, 0, false, true);
						}
						catch (Exception e)
						{
							// Errors on the calling thread are logged at level 3 and rethrown with
							// the clip number, which ends Mux.
							if (logCompile != null) logCompile(3, "Catched an error on Mux M2TS: " + Clip.file_index.ToString("00000") + ".m2ts", 100, 0, 0, false, true);
							throw new Exception(e.Message + "\nCatched an error on Mux M2TS: " + Clip.file_index.ToString("00000"), e);
						}
					}
				}

				int l = 0;
				l = 0;
				// Waits for Thread1 while its state is Running, pumping messages every tenth pass
				// and aborting the thread once abort_flag is set. Any other state, such as a
				// blocked thread, ends the poll, and Join does the rest of the wait.
				while (thread1.ThreadState == ThreadState.Running)
				{
					l++;
					if (l % 10 == 0) Application.DoEvents();

					if (abort_flag) thread1.Abort();
				}

				thread1.Join();
				if (thread2 != null)
				{
					l = 0;
					while (thread2.ThreadState == ThreadState.Running)
					{
						l++;
						if (l % 10 == 0) Application.DoEvents();

						if (abort_flag) thread2.Abort();
					}

					thread2.Join();
				}

				// Final flush of the lines the workers queued, done after both workers have
				// stopped, with the same "!ERR: " rule as OnProgress. An error thrown here skips
				// the wait for the interleaving thread and every later step.
				lock (stringsOnLog)
				if (stringsOnLog.Count > 0)
				{
					if (logCompile != null)
					{
						for (int i = 0; i < stringsOnLog.Count; i++)
						{
							int r = 1;

							if (stringsOnLog[i].IndexOf("!ERR: ") == 0)
							{
								stringsOnLog[i] = stringsOnLog[i].Replace("!ERR: ", "");
								r = 3;
							}

							logCompile(r, stringsOnLog[i], 60, 60, 60, false, true);

							if (r == 3)
							{
								abort_flag = true;
								throw new Exception(stringsOnLog[i]);
							}
						}
					}

					stringsOnLog.Clear();
				}

				if (thread3 != null)
				{
					l = 0;
					while (thread3.ThreadState == ThreadState.Running)
					{
						l++;
						if (l % 10 == 0) Application.DoEvents();

						if (abort_flag) thread3.Abort();
					}

					thread3.Join();
				}
			}

			// Sequential interleaving, used only outside high mux mode and only when the index
			// table's SS_content_exist_flag is 1; in high mux mode the interleaving thread has
			// already done this work.
			if (!highMuxMode && IndexTable.AppInfoBDMV.SS_content_exist_flag==1)
			{
				for (int i = 0; i < ssifs.Length; i++)
				{
					if (abort_flag) break;

					Clpi AVCCLip = getClipInfo(ssifs[i].clipBDID_AVC);
					Clpi MVCCLip = getClipInfo(ssifs[i].clipBDID_MVC);

					if (AVCCLip == null || MVCCLip == null) continue;

					connectClipsSS(AVCCLip, MVCCLip, logCompile);
					createSSIF(AVCCLip, MVCCLip, Path, logCompile);

					localProgress.Value = 0;
					currentClipForProgress++;
				}
			}

			if (highMuxMode)
			{
				Thread.CurrentThread.Priority = ThreadPriority.Normal;
			}

			// The clip info files are written only after interleaving, because connectClipsSS has
			// just filled their ExtentStartPoint lists.
			if (ClipInfos != null && ClipInfos.Length != 0)
			{
				Directory.CreateDirectory(Path + "BDMV\\CLIPINF\\");

				foreach (Clpi Clpi in ClipInfos)
				{
					if (abort_flag) break;
					Clpi.MuxToFile(Path + "BDMV\\CLIPINF\\" + Clpi.file_index.ToString("00000") + ".clpi");
				}

				// Each group of files is written under BDMV and then mirrored into Disc\BDMV.
				Muxer.Utils.Utils.CopyFolder(Path + "BDMV\\CLIPINF\\", Path + "Disc\\BDMV\\CLIPINF\\");
			}
			
			if (MoviePlayLists != null && MoviePlayLists.Length!=0)
			{
				Directory.CreateDirectory(Path + "BDMV\\PLAYLIST\\");

				foreach (MoviePlayListFileMPLS Playlist in MoviePlayLists)
				{
					if (abort_flag) break;
					Playlist.MuxToFile(Path + "BDMV\\PLAYLIST\\" + Playlist.file_index.ToString("00000") + ".mpls");
				}

				Muxer.Utils.Utils.CopyFolder(Path + "BDMV\\PLAYLIST\\", Path + "Disc\\BDMV\\PLAYLIST\\");
			}

			if (Bdjos!=null && Bdjos.Length != 0)
			{
				Directory.CreateDirectory(Path + "BDMV\\JAR\\");

				foreach (Muxer.BDJO.BDJO Bdjo in Bdjos)
				{
					if (abort_flag) break;
					Bdjo.MuxToFile(Path + "BDMV\\JAR\\" + Bdjo.file_index.ToString("00000") + ".bdjo");
				}

				// Copies the whole BDMV tree at this point; any error is ignored.
				try { Muxer.Utils.Utils.CopyFolder(Path + "BDMV\\", Path + "Disc\\BDMV\\"); }
				catch { }
			}

			// The movie object and the index table are written only when the run was not stopped,
			// and each is copied over any existing file under Disc\BDMV.
			if (!abort_flag)
			{
				Directory.CreateDirectory(Path + "BDMV");
				Directory.CreateDirectory(Path + "Disc\\BDMV");

				MovieObject.MuxToFile(Path + "BDMV\\MovieObject.bdmv");
				File.Copy(Path + "BDMV\\MovieObject.bdmv", Path + "Disc\\BDMV\\MovieObject.bdmv", true);

				IndexTable.MuxToFile(Path + "BDMV\\index.bdmv");
				File.Copy(Path + "BDMV\\index.bdmv", Path + "Disc\\BDMV\\index.bdmv", true);
			}

			if (OtherFiles != null && OtherFiles.Length != 0)
			{
				foreach (FilesForCopy other in OtherFiles)
				{
					if (abort_flag) break;

					try
					{
						// DestinationFile is resolved under Path, and a result outside Path is
						// skipped: with Path C:\out\, "..\a.txt" becomes C:\a.txt and is not
						// copied. A copy failure is ignored and the loop moves to the next file.
						String destinationFile = System.IO.Path.GetFullPath(Path + other.DestinationFile);
						if (!isInsideFolder(Path, destinationFile)) continue;

						Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationFile));
						File.Copy(other.SourceFile, destinationFile, true);
					}
					catch { }
				}
			}

			// A final copy of BDMV into Disc\BDMV, made after the extra files are in place; errors
			// are ignored.
			try { Muxer.Utils.Utils.CopyFolder(Path + "BDMV\\", Path + "Disc\\BDMV\\"); }
			catch { }

			// The flag is cleared on normal completion, so the project can run again.
			abort_flag = false;

			fullProgress.Value = 0;

			long T2 = DateTime.Now.Ticks;
			TimeSpan ts = new TimeSpan(T2 - T1);

			// The elapsed time is the tick difference as a TimeSpan, logged at level 1.
			if (logCompile != null) logCompile(1, String.Format("Mux time: {0}", ts.ToString()), 0, 0, 0, false, true);
		}
	}
}
