/*
 * Describes one clip for the property editor and checks its companion file against the kind that a
 * subclass declares through the Is* predicates. Setting mes_file_name reads that file's header,
 * then loads a block array from a sibling file and sets start_block and end_block to cover all its
 * blocks. The block setters clamp to the last block and keep start no later than end. GetDeltaPTS
 * and GetDurationPTS need that array to be loaded first.
 */
using System;
using System.ComponentModel;
using MESManager;
using Muxer.ObjectEditorAttributes;
using Muxer.TransportStream;
using System.IO;
using System.Drawing.Design;
using System.Xml.Serialization;

namespace Muxer.Project
{
	/// <summary>
	/// Summary description for ClipItem.
	/// </summary>
	[TypeConverter(typeof(PropertySorter))]
	public class ClipItem : FilterablePropertyBase
	{
		private MomItemsArray momarr;

		/// <summary>
		/// Every kind predicate is false here; a subclass turns one on so that the header check
		/// demands the matching kind code.
		/// </summary>
		protected virtual bool IsVideo()
		{
			return false;
		}

		protected virtual bool IsAudio()
		{
			return false;
		}

		protected virtual bool IsPresentationGraphics()
		{
			return false;
		}

		protected virtual bool IsInteractiveGraphics()
		{
			return false;
		}

		protected virtual bool IsPrimary() // anything not extended from SecondaryVideoClipItem or SecondaryAudioClipItem
		{
			return true;
		}

		private string m_file_name;

		[PropertyOrder(5)]
		[Editor(typeof(MSFileEditor), typeof(UITypeEditor))]
		public string file_name
		{
			get
			{
				return m_file_name;
			}
			set
			{
				// Any exception while deriving or checking the companion name is ignored, so the
				// file name is stored either way.
				try
				{
					mes_file_name = MESManager.MESManager.GetMESFileName(value);
				}
				catch
				{
				}
				m_file_name = value;
			}
		}

		private string m_mes_file_name;

		[Editor(typeof(MesFileEditor), typeof(UITypeEditor))]
		[PropertyOrder(10)]
		[XmlIgnore]
		public string mes_file_name
		{
			get
			{
				return m_mes_file_name;
			}
			set
			{
				if (value != "")
				{
					MesReader mes = new MesReader(value);
					// The integer under this key must be 100, 200 or 300, otherwise the file is
					// rejected.
					if (mes.GetInt(CryptString.ol99ukmDA(3206)) != 100 && mes.GetInt(CryptString.ol99ukmDA(3206)) != 200 && mes.GetInt(CryptString.ol99ukmDA(3206)) != 300)
					{
						throw new Exception(CryptString.ol99ukmDA(3232));
					}
					// This byte is the kind code: video clips require 1, audio clips 2, and both
					// graphics kinds 3.
					byte @byte = mes.GetByte(CryptString.ol99ukmDA(3322));
					if (IsVideo() && @byte != 1)
					{
						throw new Exception(CryptString.ol99ukmDA(3334));
					}
					if (IsAudio() && @byte != 2)
					{
						throw new Exception(CryptString.ol99ukmDA(3334));
					}
					// For kinds 1 and 2, IsPrimary chooses which of the two flags must be set.
					if (@byte == 1 || @byte == 2)
					{
						bool @bool = mes.GetBool(CryptString.ol99ukmDA(3422));
						bool bool2 = mes.GetBool(CryptString.ol99ukmDA(3454));
						if (IsPrimary() && !@bool)
						{
							m_mes_file_name = value;
							throw new Exception(CryptString.ol99ukmDA(3334));
						}
						if (!IsPrimary() && !bool2)
						{
							throw new Exception(CryptString.ol99ukmDA(3334));
						}
					}
					if (IsPresentationGraphics() && @byte != 3)
					{
						throw new Exception(CryptString.ol99ukmDA(3334));
					}
					if (IsInteractiveGraphics() && @byte != 3)
					{
						throw new Exception(CryptString.ol99ukmDA(3334));
					}
					this.momarr = new MomItemsArray(Path.ChangeExtension(value, CryptString.ol99ukmDA(3490)));
					start_block = 0u;
					if (this.momarr.BlocksCount != 0)
					{
						end_block = (uint)(this.momarr.BlocksCount - 1);
					}
					else
					{
						_start_block = 0u;
						_end_block = 0u;
					}
					this.momarr.Close();
				}
				else
				{
					start_block = 0u;
					end_block = 0u;
				}
				m_mes_file_name = value;
			}
		}

		private long _offset_ms;

		[PropertyOrder(20)]
		public long offset_ms
		{
			get
			{
				return _offset_ms;
			}
			set
			{
				_offset_ms = value;
			}
		}

		private int m_PID;

		[PropertyOrder(30)]
		public int PID
		{
			get
			{
				return m_PID;
			}
			set
			{
				m_PID = value;
			}
		}

		private uint _start_block;

		[PropertyOrder(40)]
		public uint start_block
		{
			get
			{
				return _start_block;
			}
			set
			{
				// Clamps to the last block, so 15 becomes 9 when there are 10 blocks, and raises
				// end_block if it is now below the start.
				if (momarr != null && (long)value > momarr.BlocksCount - 1)
				{
					value = (uint)(momarr.BlocksCount - 1);
				}
				if (end_block < value)
				{
					end_block = value;
				}
				_start_block = value;
			}
		}

		private uint _end_block;

		[PropertyOrder(50)]
		public uint end_block
		{
			get
			{
				return _end_block;
			}
			set
			{
				if (momarr != null && (long)value > momarr.BlocksCount - 1)
				{
					value = (uint)(momarr.BlocksCount - 1);
				}
				// Lowers start_block to the new end. That nested call still sees the old end,
				// which is at least this value, so it does not call back.
				if (start_block > value)
				{
					start_block = value;
				}
				_end_block = value;
			}
		}

		public int GetDeltaPTS()
		{
			return momarr.GetDeltaPTS();
		}

		public long GetDurationPTS()
		{
			return momarr.DurationInPTS;
		}

		public bool SetDuration(long durationPTS)
		{
			// Returns false when no array is loaded or the duration is unchanged; on success,
			// end_block moves to the new last block.
			if (momarr == null)
			{
				return false;
			}
			if (durationPTS == momarr.DurationInPTS)
			{
				return false;
			}
			if (momarr.SetDuration(durationPTS))
			{
				end_block = (uint)(momarr.BlocksCount - 1);
				return true;
			}
			return false;
		}

		public ClipItem()
		{
			m_file_name = "";
			m_mes_file_name = "";
		}
	}
}
