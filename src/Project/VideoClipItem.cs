/*
 * Defines the concrete clip kinds by overriding the ClipItem predicates that its mes_file_name
 * setter checks. These are video and audio, each with a secondary variant that reports not
 * primary, plus presentation and interactive graphics. The last three also carry a language code.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Muxer.ObjectEditorAttributes;

namespace Muxer.Project
{
	/// <summary>
	/// Summary description for VideoClipItem.
	/// </summary>
	/// 
	[TypeConverter(typeof(PropertySorter))]
	public class VideoClipItem : ClipItem
	{
		protected override bool IsVideo()
		{
			return true;
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class SecondaryVideoClipItem : VideoClipItem
	{
		/// <summary>
		/// Reporting false makes the mes_file_name setter require its second flag instead of the
		/// first.
		/// </summary>
		protected override bool IsPrimary()
		{
			return false;
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class AudioClipItem : ClipItem
	{
		protected override bool IsAudio()
		{
			return true;
		}

		private string
			m_language;

		[PropertyOrder(50)]
		public string language
		{
			get
			{
				return m_language;
			}
			set
			{
				// Only the length is checked: any three-character string passes, other lengths
				// throw, and null throws when Length is read.
				if (value.Length != 3)
				{
					throw new Exception(CryptString.ol99ukmDA(3500));
				}
				m_language = value;
			}
		}

		/// <summary>
		/// The default is assigned to the field directly, so it skips the length check.
		/// </summary>
		public AudioClipItem()
		{
			m_language = CryptString.ol99ukmDA(3590);
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class SecondaryAudioClipItem : AudioClipItem
	{
		/// <summary>
		/// As with secondary video, this reports not primary.
		/// </summary>
		protected override bool IsPrimary()
		{
			return false;
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class PresentationGraphicsClipItem : ClipItem
	{
		protected override bool IsPresentationGraphics()
		{
			return true;
		}

		private string
			m_language;

		[PropertyOrder(50)]
		public string language
		{
			get
			{
				return m_language;
			}
			set
			{
				// Same three-character rule as for audio clips.
				if (value.Length != 3)
				{
					throw new Exception(CryptString.ol99ukmDA(3500));
				}
				m_language = value;
			}
		}

		public PresentationGraphicsClipItem()
		{
			m_language = CryptString.ol99ukmDA(3590);
		}
	}

	[TypeConverter(typeof(PropertySorter))]
	public class InteractiveGraphicsClipItem : ClipItem
	{
		protected override bool IsInteractiveGraphics()
		{
			return true;
		}

		private string
			m_language;

		[PropertyOrder(50)]
		public string language
		{
			get
			{
				return m_language;
			}
			set
			{
				if (value.Length != 3)
				{
					// Same three-character rule as for audio clips.
					throw new Exception(CryptString.ol99ukmDA(3500));
				}
				m_language = value;
			}
		}

		public InteractiveGraphicsClipItem()
		{
			m_language = CryptString.ol99ukmDA(3590);
		}
	}
}
