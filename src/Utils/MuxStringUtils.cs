/*
 * Provides string and string-array helpers: digit grouping, counting a symbol's occurrences,
 * appending to and inserting into arrays, splitting on a one-character divider, hex formatting and
 * parsing numbers out of file names. SaveToFile and LoadFromFile form a pair that stores lines as
 * one byte per character, each ending in "\r\n", and LoadFromFile reads each line back through
 * ReadString. Arrays grow by one element per append via Array.Resize.
 */
namespace Muxer.Utils
{
    using Muxer;
    using Muxer.ObjectEditorAttributes;
    using System;
    using System.IO;

    public static class MuxStringUtils
    {
        /// <summary>
        /// Puts a comma before every group of three characters counted from the right: "1234567"
        /// becomes "1,234,567", while "123" gets none because its third character is at index 0.
        /// </summary>
        public static string SepareteStr(string inp_str)
        {
            string str = "";
            int digits = 0;
            for (int i = inp_str.Length - 1; i >= 0; i--)
            {
                str = inp_str[i].ToString() + str;
                digits++;
                if ((digits == 3) && (i != 0))
                {
                    str = "," + str;
                    digits = 0;
                }
            }
            return str;
        }

        /// <summary>
        /// Counts start positions i below length where symbol appears exactly at i; for example,
        /// "a,b,c" with "," and length 5 gives 2. An exception from IndexOf, such as a start index
        /// past the string's end, discards the partial count and gives 0.
        /// </summary>
        public static int GetCount(string original, string symbol, int length)
        {
            int count = 0;
            try
            {
                for (int i = 0; i < length; i++)
                {
                    // The search range is symbol.Length characters starting at i, cut short at the
                    // end of the string. A match at index 0 is not counted because the test is > 0.
                    if (original.IndexOf(symbol, i, Math.Min(symbol.Length, original.Length - i)) > 0)
                    {
                        count++;
                    }
                }
                return count;
            }
            catch
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Returns an array one element longer with Str at the end; a null list is treated as
        /// empty.
        /// </summary>
        public static string[] AddStr(string[] List, string Str)
        {
            if (List == null)
            {
                List = new string[0];
            }
            Array.Resize<string>(ref List, List.Length + 1);
            List[List.Length - 1] = Str;
            return List;
        }

        /// <summary>
        /// Works like the returning overload but replaces the caller's array, and swallows any
        /// exception.
        /// </summary>
        public static void AddStr(ref string[] List, string Str)
        {
            try
            {
                if (List == null)
                {
                    List = new string[0];
                }
                Array.Resize<string>(ref List, List.Length + 1);
                List[List.Length - 1] = Str;
            }
            catch
            {
            }
        }

        /// <summary>
        /// An existing file is deleted first so that FileMode.CreateNew does not fail; each
        /// character is written as its low byte only.
        /// </summary>
        public static void SaveToFile(string[] Lines, string FileName)
        {
            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }
            FileStream stream = new FileStream(FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            for (int i = 0; i < Lines.Length; i++)
            {
                // Each line ends with "\r\n". ReadString splits on '\n' and removes the trailing
                // '\r'.
                byte[] bytes = StringToBytes(Lines[i] + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
            }
            stream.Close();
            stream = null;
        }

        /// <summary>
        /// Returns null when the file is missing, otherwise one entry per line. The loop ends when
        /// ReadString returns -1 at end of stream; empty lines return 1 and are kept as "".
        /// </summary>
        public static string[] LoadFromFile(string FileName)
        {
            if (!File.Exists(FileName))
            {
                return null;
            }
            FileStream f = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.None);
            string Value = "";
            string[] array = new string[0];
            while (ReadString(f, ref Value) > 0)
            {
                if (Value == null)
                {
                    break;
                }
                Array.Resize<string>(ref array, array.Length + 1);
                array[array.Length - 1] = Value;
            }
            f.Close();
            f = null;
            return array;
        }

        /// <summary>
        /// Reads bytes until '\n' or end of stream, maps each byte to the char of the same value,
        /// and strips one trailing '\r'. Returns -1 when the stream ends before any byte and 1 for
        /// an empty line. Otherwise it returns the number of bytes before '\n', including any '\r':
        /// "ab\r\n" returns 3 with Value "ab".
        /// </summary>
        public static int ReadString(FileStream F, ref string Value)
        {
            char ch;
            int length = -1;
            Value = "";
            byte[] buffer = new byte[1];
            do
            {
                ch = '\0';
                int bytesRead = F.Read(buffer, 0, 1);
                ch = (char) buffer[0];
                if (bytesRead < 1)
                {
                    break;
                }
                if (ch == '\n')
                {
                    if (length == -1)
                    {
                        length = 1;
                    }
                    if ((Value.Length > 0) && (Value[Value.Length - 1] == '\r'))
                    {
                        SetLength(Value, out Value, Value.Length - 1);
                    }
                    return length;
                }
                if (length == -1)
                {
                    length = 0;
                }
                length++;
                Value = Value + ch.ToString();
            }
            while (ch != '\n');
            if ((Value.Length > 0) && (Value[Value.Length - 1] == '\r'))
            {
                SetLength(Value, out Value, Value.Length - 1);
            }
            return length;
        }

        public static byte[] StringToBytes(string Str)
        {
            byte[] buffer = new byte[Str.Length];
            for (int i = 0; i < Str.Length; i++)
            {
                buffer[i] = (byte) Str[i];
            }
            return buffer;
        }
        
        /// <summary>
        /// Parses the file name without its extension as an integer; for example, "0005.m2ts" gives
        /// 5. Names of four characters or fewer, and names that do not parse, give 0.
        /// </summary>
        public static int FileNameToInt(string fileName)
        {
            string str = Path.GetFileName(fileName);
            string extension = Path.GetExtension(fileName);
            int number = 0;
            if (str.Length > 4)
            {
                try
                {
                    SetLength(str, out str, str.Length - extension.Length);
                    number = int.Parse(str);
                }
                catch
                {
                    number = 0;
                }
            }
            else
            {
                return 0;
            }
            return number;
        }

        /// <summary>
        /// Keeps the first Length characters; a Length of zero or less gives "", and a Length past
        /// the end gives the whole string.
        /// </summary>
        public static void SetLength(string Str, out string Str1, int Length)
        {
            string str = "";
            if (Length <= 0)
            {
                Str1 = str;
                return;
            }
            for (int i = 1; i <= Str.Length; i++)
            {
                str = str + Str[i - 1].ToString();
                if (i >= Length)
                {
                    break;
                }
            }
            Str1 = str;
        }
        
        /// <summary>
        /// Pads the uppercase hex form with leading zeros up to Digits but never truncates it:
        /// (255, 4) gives "00FF", and -1 gives "FFFFFFFF".
        /// </summary>
        public static string IntToHex(int Value, int Digits)
        {
            string str = "";
            for (str = string.Format("{0:X}", Value); str.Length < Digits; str = "0" + str)
            {
            }
            return str;
        }

        /// <summary>
        /// Each character is compared as a one-character string with divider, so only a
        /// one-character divider can match. Empty pieces are dropped: "a,,b" with "," gives {"a",
        /// "b"}.
        /// </summary>
        public static string[] Divide(string text, string divider)
        {
            string[] srcArray = new string[0];
            string str = "";
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i].ToString() != divider)
                {
                    str = str + text[i].ToString();
                }
                else
                {
                    if (str != "")
                    {
                        AddStr(ref srcArray, str);
                    }
                    str = "";
                }
            }
            if (str != "")
            {
                AddStr(ref srcArray, str);
            }
            return srcArray;
        }

        /// <summary>
        /// With Dst {a,b,c}, Src {x,y} and StartIdx 1, the tail b,c moves to index 3 after the
        /// resize, then x,y fill indexes 1 and 2, giving {a,x,y,b,c}.
        /// </summary>
        public static void Insert(ref string[] Dst, string[] Src, int StartIdx)
        {
            int length = Dst.Length - StartIdx;
            Array.Resize<string>(ref Dst, Dst.Length + Src.Length);
            Array.Copy(Dst, StartIdx, Dst, StartIdx + Src.Length, length);
            Array.Copy(Src, 0, Dst, StartIdx, Src.Length);
        }

        public static string CharsToString(char[] Buffer)
        {
            if (Buffer == null)
            {
                return "";
            }
            string str = "";
            for (int i = 0; i < Buffer.Length; i++)
            {
                str = str + Buffer[i].ToString();
            }
            return str;
        }
    }
}
