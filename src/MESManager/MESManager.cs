/*
 * Maps a data file to a key derived from its content, and keeps .mom and .mes companion files for
 * that key in a two-level cache folder. GetHashFileName builds the key from an MD5 of sampled file
 * bytes and optional sidecar files, plus a header flag and the file length. AssignMOM copies a
 * pair of companions into the slot for that key. GetMOMFileName and GetMESFileName later recompute
 * the key to find them. All paths hang off the shared TempDir, which defaults to a MESManager
 * folder under the user's roaming AppData.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace MESManager
{
    public static class MESManager
    {
        /// <summary>
        /// Runs before the class is first used, so the cache root is set before any lookup or copy
        /// builds a path from it.
        /// </summary>
        static MESManager()
        {
            m_TempDir = MyAppDataFolder;
        }

        // Creates an empty folder on current user's AppData Roaming folder
        private static string MyAppDataFolder
        {
            // Each read creates the folder if it is missing, so the default root exists whenever
            // it is assigned.
            get
            {
                string ret = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                ret += "\\MESManager"; 
                if (!Directory.Exists(ret))
                {
                    Directory.CreateDirectory(ret);
                }
                return ret;
            }
 
        }

        private static string m_TempDir;

        // Separator between the cache folder, a hash subfolder and a file name.
        public const string sMesGuiPath = "\\";

        public static string TempDir
        {
            get { return m_TempDir; }
            // Assigning null restores the default AppData folder instead of storing null.
            set
            {
                if (value == null)
                {
                    m_TempDir = MyAppDataFolder;
                }
                else
                {
                    m_TempDir = value;
                }


            }
        }


        // returns a file name to be assigned to the MOM file
        // with this format
        // hash, header flag and size in hex

        private static string GetArrayHash(Byte[] arr, long fs, bool spi)
        {
            Byte[] hashBytes = MD5.Create().ComputeHash(arr);

            StringBuilder sb = new StringBuilder();

            for (int loopIndex = 0; loopIndex < hashBytes.Length; loopIndex++)
            {        //This loop is for converting array of bytes to a formatted string.
                sb.Append(hashBytes[loopIndex].ToString("x2"));
            }
            // For example, a digest starting "ab12", a .headerm sidecar present and a length of
            // 3000000 give "ab12…-H2dc6c0". The suffix gives different keys to inputs with equal
            // hashed bytes but different sizes or header flags.
            return sb.ToString() + (spi ? "-H" : "-N") + fs.ToString("x1");
        }

        public static string GetHashFileName(string File)
        {

            FileStream fs = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read);
            
            // Has a Header file
            Boolean b = System.IO.File.Exists(File + ".headerm");
            // has a StartParTxt and EndParTxt
            Boolean a1 = false;
            Boolean a2 = false;

            if (Path.GetExtension(File).ToLower() == ".bar")
            {
                a1 = System.IO.File.Exists(File + ".header");
                a2 = System.IO.File.Exists(File + ".footer");
            }


            string ret = "";
            try
            {
                // For files up to 1 MiB the buffer keeps its full size, so a short file is hashed
                // with zero padding up to 1 MiB. The length in the suffix still tells such files
                // apart.
                Byte[] br = new Byte[1024 * 1024];
                Int64 lx = fs.Length;
                if (lx <= 1024 * 1024)
                {
                    fs.Read(br, 0, (int)lx);
                }
                else
                {
                    // Larger .jbi files are hashed whole and returned here. Their key therefore
                    // never includes sidecar bytes, only the .headerm flag.
                    if (Path.GetExtension(File).ToLower() == ".jbi")
                    {
                        br = new byte[lx];
                        fs.Read(br, 0, (int)lx);
                        return GetArrayHash(br, lx, b);
                    }

                    // use 32k as sample 

                    // 1024 K buffer. divided in thirty one zones with 32K and a last zone of 32K

                    for (int i = 0; i < 31; i++)
                    {
                        // Zone i starts at i/32 of the file length and fills slot i of the buffer.
                        // For a 3,200,000-byte file, zone 1 reads 32768 bytes from offset 100,000
                        // into buffer offset 32768.
                        fs.Seek(lx / 32 * i, SeekOrigin.Begin);
                        fs.Read(br, i * 32 * 1024, 1024 / 32 * 1024);
                    }
                    fs.Seek(1024 / 32 * 1024, SeekOrigin.End);
                    fs.Read(br, 31 * 32 * 1024, 1024 / 32 * 1024);
                }

                // Sidecars are appended in the fixed order .headerm, .header, .footer. Changing
                // that order changes every key and orphans cached entries.
                if (b)
                {
                    Byte[] ab = System.IO.File.ReadAllBytes(File + ".headerm");
                    Array.Resize(ref br, br.Length + ab.Length);
                    Array.Copy(ab, 0, br, br.Length - ab.Length, ab.Length);
                }

                // .header and .footer are only looked for on .bar files, and unlike .headerm they
                // do not affect the -H/-N flag.
                if (a1)
                {
                    Byte[] ab = System.IO.File.ReadAllBytes(File + ".header");
                    Array.Resize(ref br, br.Length + ab.Length);
                    Array.Copy(ab, 0, br, br.Length - ab.Length, ab.Length);
                }

                if (a2)
                {
                    Byte[] ab = System.IO.File.ReadAllBytes(File + ".footer");
                    Array.Resize(ref br, br.Length + ab.Length);
                    Array.Copy(ab, 0, br, br.Length - ab.Length, ab.Length);
                }

                ret = GetArrayHash(br, lx, b);
                br = null;
            }
            finally
            {
                fs.Close();
            }

            return ret;
        }

        public static string GetFileName(string File, string ext)
        {

            // Returns null for a blank name, a missing source file, or when no cached companion
            // exists yet.
            if (File==null || File.Trim()=="") { return null; }

            if (!System.IO.File.Exists(File)) { return null; }
            string g = GetHashFileName(File);

            // The first two hex digits of the key pick a subfolder, spreading entries over at most
            // 256 folders.
            string rt = m_TempDir + "\\" + g.Substring(0, 2) + "\\" + g + "." + ext;
            if (System.IO.File.Exists(rt)) { return rt; }
            return null;
        }


        public static string GetMESFileName(string File)
        {
            return GetFileName(File, "mes");
        }

        public static string GetMOMFileName(string File)
        {
            return GetFileName(File, "mom");
        }

        /// <summary>
        /// The key is recomputed from the file's current content and sidecars, so later edits to
        /// either change the key and the stored pair is no longer found. Existing copies in the
        /// slot are overwritten.
        /// </summary>
        public static void AssignMOM(string mom, string mes, string file)
        {
            string hashName = GetHashFileName(file);
            Directory.CreateDirectory(m_TempDir + "\\" + hashName.Substring(0, 2));
            File.Copy(mom, m_TempDir + "\\" + hashName.Substring(0, 2) + "\\" + hashName + ".mom",true);
            File.Copy(mes, m_TempDir + "\\" + hashName.Substring(0, 2) + "\\" + hashName + ".mes", true);
        }






    }
}
