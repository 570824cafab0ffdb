/*
 * Offers recursive folder copy and clear, a file-size query, and a process-wide Options instance
 * loaded by the static constructor the first time the class is used.
 */
namespace Muxer.Utils
{
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml.Serialization;
    using Muxer;
    using Muxer.ObjectEditorAttributes;

    public class Utils
    {
        public static Options options;

        /// <summary>
        /// Files already in the destination are overwritten. Each subfolder's destination is the
        /// destination root plus the part of the subfolder's path after the source prefix.
        /// </summary>
        public static void CopyFolder(string sourceDirName, string destDirName)
        {
            Directory.CreateDirectory(destDirName);
            foreach (string path in Directory.GetFiles(sourceDirName))
            {
                File.Copy(path, destDirName + Path.DirectorySeparatorChar + Path.GetFileName(path), true);
            }
            foreach (string str in Directory.GetDirectories(sourceDirName))
            {
                CopyFolder(str, destDirName + str.Substring(sourceDirName.Length));
            }
        }

        /// <summary>
        /// Read-only flags are cleared before deleting, and each subfolder is emptied before it is
        /// removed; dirName itself stays in place, empty.
        /// </summary>
        public static void ClearFolder(string dirName)
        {
            foreach (string str in Directory.GetFiles(dirName))
            {
                FileAttributes attributes = File.GetAttributes(str);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(str, attributes);
                }
                File.Delete(str);
            }
            foreach (string str2 in Directory.GetDirectories(dirName))
            {
                ClearFolder(str2);
                Directory.Delete(str2);
            }
        }

        public static void FolderToUDFImage(string sourceDirName, string imageFileName)
        {
        }

        /// <summary>
        /// Any error, such as a missing file, yields 0.
        /// </summary>
        public static ulong GetFileSize(string fileName)
        {
            try
            {
                return (ulong) new FileInfo(fileName).Length;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// An exception from Options.Load here surfaces as a TypeInitializationException on first
        /// use of the class.
        /// </summary>
        static Utils()
        {
            options = Options.Load();
        }
    }
}
