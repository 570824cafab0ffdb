/*
 * Loads a settings file of name = value lines into a sorted dictionary once, in the constructor,
 * then answers typed lookups from it. Every typed getter goes through GetValue, so a missing name
 * surfaces as EMesNameNotExist, while a value that fails to parse or is out of range surfaces as
 * EMesValueIncorrect. Numbers go through StrToInt64, which accepts decimal or a 0x-prefixed hex
 * value.
 */
using Muxer.Utils;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

namespace Muxer.TransportStream
{
    public class MesReader
    {
        public string FileName
        {
            get { return fileName; }
        }

        private string fileName;
        private SortedDictionary<string,string> dict;

        public MesReader(string fileName)
        {
            dict = new SortedDictionary<string,string>();
            this.fileName = fileName;
            // Name and value must each be one \w+ word, so a sign, dot or space inside a value
            // fails the line; a trailing // comment is allowed after whitespace.
            Regex r = new Regex(@"^\s*(?<name>\w+)\s*=\s*(?<value>\w+)(\s+//.*)?\s*$");
            string[] all_lines = File.ReadAllLines(fileName);
            for(int i=0; i<all_lines.Length;i++)
            {
                // Only lines that are exactly empty are skipped; every other line must match the
                // pattern.
                if (all_lines[i] != "")
                {
                    try
                    {
                        Match m = r.Match(all_lines[i]);
                        // A non-matching line makes Result throw and a repeated name makes Add
                        // throw; both are reported with the 1-based line number.
                        dict.Add(m.Result("${name}"), m.Result("${value}"));
                    }
                    catch
                    {
                        throw new MuiException(string.Format(ExceptionMessages.EMesSetIncorrect, fileName, i+1));
                    }
                }
            }
        }

        public string GetValue(string name)
        {
            try
            {
                return dict[name];
            }
            catch
            {
                throw new EMesNameNotExist(fileName, name);
            
            }
        }

        long StrToInt64(string s)
        {
            // A value longer than two characters starting 0x or 0X is parsed as hex without the
            // prefix, e.g. 0x1F gives 31; anything else, 010 included, is parsed as decimal.
            if ((s.Length > 2) && (s[0] == '0'))
                if ((s[1] == 'x') || (s[1] == 'X'))
                    return Int64.Parse(s.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
            return Int64.Parse(s);
        }

        /// <summary>
        /// A setting of a section, stored in the flat report as section_name.
        /// </summary>
        public string GetValue(string section, string name)
        {
            return GetValue(section + "_" + name);
        }

        public byte GetByte(string section, string name)
        {
            // Section and name are joined with an underscore, e.g. video and pid look up
            // video_pid.
            return GetByte(section + "_" + name);
        }

        /// <summary>
        /// A setting whose name is a hidden string; see Project/CryptString.cs.
        /// </summary>
        public byte GetByte(int id)
        {
            return GetByte(Muxer.Project.CryptString.ol99ukmDA(id));
        }

        public int GetInt(int id)
        {
            return GetInt(Muxer.Project.CryptString.ol99ukmDA(id));
        }

        public bool Exists(string name)
        {
            return dict.ContainsKey(name);
        }

        public byte GetByte(string name)
        {
            // The lookup sits outside the try, so a missing name keeps its own exception instead
            // of becoming a value error.
            string s = GetValue(name);
            try
            {
                Int64 res = StrToInt64(s);
                // Parse failures and out-of-range values end in the same catch; e.g. 0xFF gives
                // 255, but 0x100 (256) is rejected.
                if (res >= 0 && res <= 255)
                    return (byte)res;
                throw new Exception();
            }
            catch 
            {
                throw new EMesValueIncorrect(s, name, s);
            }
        }

        public int GetInt(string name)
        {
            string s = GetValue(name);
            try
            {
                Int64 res = StrToInt64(s);
                if (res >= Int32.MinValue && res <= Int32.MaxValue)
                    return (int)res;
                throw new Exception();
            }
            catch
            {
                throw new EMesValueIncorrect(s,name,s);
            }
        }

        public long GetInt64(string name)
        {
            string s = GetValue(name);
            try
            {
                return StrToInt64(s);
            }
            catch
            {
                throw new EMesValueIncorrect(s,name,s);

            }
        }

        public bool GetBool(string name)
        {
            string s = GetValue(name);
            try
            {
                // Only the exact upper-case ON and OFF are accepted; on, 1 or TRUE is a value
                // error.
                if (s != "ON" && s != "OFF")
                    throw new Exception();
                return s=="ON"?true:false; 
            }
            catch
            {
                throw new EMesValueIncorrect(s, name,s);
            }
        }


    }

}
