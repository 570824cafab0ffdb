/*
 * Abstract base for input media files, holding the file name and a progress callback; subclasses
 * supply MaxProgress and CreateMaps. The static helpers turn numeric codes into display labels,
 * falling back to the number as a decimal string.
 */
using System.Runtime.CompilerServices;

namespace Muxer.Mom {
 public abstract class MediaFile {
  /// <summary>
  /// The out parameter abort lets the callback hand back a stop request.
  /// </summary>
  public delegate void OnProgressDelegate(int value, out bool abort, ErrorWarningList ewl);
  protected string FileName;
  public OnProgressDelegate progress;

  public abstract int MaxProgress();
  public abstract void CreateMaps(Options options, bool UseMESManager, string MESManagerDir);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public MediaFile(string FileName) {
   this.FileName = FileName;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static string VideoFormatText(int value) {
   switch (value) {
    case 1: return "Component";
    case 2: return "PAL";
    case 3: return "NTSC";
    case 4: return "SECAM";
    case 5: return "MAC";
    case 6: return "Unspecified";
    case 7: return "Reserved";
    case 8: return "Reserved";
    default: return value.ToString();
   }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static string FrameRateText(int value) {
   switch (value) {
    // Code 5 has no label and comes back as "5".
    case 1: return "23.976";
    case 2: return "24.000";
    case 3: return "25";
    case 4: return "29.970";
    case 6: return "50";
    case 7: return "59.940";
    case 8: return "60";
    default: return value.ToString();
   }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public static string AspectRatioText(int value) {
   switch (value) {
    // Only codes 2 and 3 have labels.
    case 2: return "4:3";
    case 3: return "16:9";
    default: return value.ToString();
   }
  }
 }
}
