/*
 * Reads localization entries, each a key and a default text, out of source and resource files by
 * regular expressions, XML element walks or resx readers. Every reader feeds three dictionaries
 * owned by the caller. resDic keeps one value per key, with the first spelling seen winning under
 * a case-insensitive comparison. repeatDic records every occurrence as file and value under its
 * key, and repeatValueDic does the same with key and value swapped, so duplicate keys and reused
 * texts can be traced across files. Most text readers run through ParseFile, and all of them hand
 * occurrence bookkeeping to AddRepeat.
 */
using System;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using System.Collections;
using System.Text;
using System.Collections.Generic;

namespace ls
{
    internal static class LSReader
    {
        #region cpp code instance
        /// <summary>
        /// Matches LS("key", "value") calls with CODE_REG_STR; ParseFile reads the file as plain
        /// text in the system default encoding.
        /// </summary>
        internal static void ReadCPPFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            Regex rgLs = new Regex(RegexLib.CODE_REG_STR);
            ParseFile(file, ref resDic, ref repeatDic, ref repeatValueDic, rgLs);
        }
        #endregion

        #region c# cs code interface
        internal static void ReadCSFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            Regex rgLs = new Regex(RegexLib.CODE_REG_STR);
            ParseFile(file, ref resDic, ref repeatDic, ref repeatValueDic, rgLs);
            // Runs the ${LS:key,value} pattern over the same file as well. ParseFile's XML load
            // throws on C# source and falls back to raw text, and values from this pass are
            // entity-decoded rather than break-decoded.
            ReadXmlFile(file, ref resDic, ref repeatDic, ref repeatValueDic);
        }
        #endregion

        #region lua code instance
        internal static void ReadLuaFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            Regex rgLs = new Regex(RegexLib.LUA_CODE_REG_STR);
            using (StreamReader sr = new StreamReader(file, Encoding.Default))
            {
                string fileData = sr.ReadToEnd();

                foreach (Match match in rgLs.Matches(fileData))
                {
                    // Group 4 is the key between its opening delimiter (group 3) and closing one
                    // (group 5), and group 9 is the value between groups 8 and 10. A string may
                    // therefore use double or single quotes, escaped quotes or long brackets such
                    // as [[...]] or [==[...]==].
                    string key = match.Groups[4].Value.Trim();
                    string value = match.Groups[9].Value.TrimStart();

                    value = value.ReplaceBreakLineChar();

                    // The case-insensitive scan keeps the first spelling of a key and avoids the
                    // ArgumentException Dictionary.Add throws on an exact duplicate; every
                    // occurrence still reaches the repeat dictionaries.
                    if (!resDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    {
                        resDic.Add(key, value);
                    }

                    AddRepeat(file, repeatDic, key, value);
                    AddRepeat(file, repeatValueDic, value, key);
                }
            }
        }
        #endregion

        #region xaml code instance
        internal static void ReadXamlFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            // Matches LS markup inside attribute text, e.g. {ls:LS Title, {}Hello}" gives key
            // Title, drops the optional {} escape in group 2 and takes value Hello up to the brace
            // before the closing quote.
            Regex rgLsXaml = new Regex(@"LS *?([\S]*?), *?(\{\})?(\S[\s\S]*?)\}[\s]*?""");
            ParseXamlAttri(file, ref resDic, ref repeatDic, ref repeatValueDic, rgLsXaml);

            // A second pass loads the file again to find LS written as elements rather than as
            // attribute markup; a file that is not well-formed XML already throws in
            // ParseXamlAttri.
            var xRootAll = XElement.Load(file);
            IEnumerable<XElement> elements = xRootAll.Elements();
            ParseXamlElment(file, resDic, repeatDic, repeatValueDic, elements);
        }


        /// <summary>
        /// Walks the tree depth-first. The root element is never inspected itself, since
        /// ReadXamlFile passes only its children. Elements match on local name alone, so any
        /// namespace prefix is accepted.
        /// </summary>
        private static void ParseXamlElment(string file, Dictionary<string, string> resDic, Dictionary<string, List<RepeatResouce>> repeatDic, Dictionary<string, List<RepeatResouce>> repeatValueDic, IEnumerable<XElement> elements)
        {
            foreach (XElement element in elements)
            {
                if (element.Name.LocalName == "LS")
                {
                    // A key can be written as an attribute or as a nested LS.Key property element.
                    // If both are missing, the key stays null and the element is skipped.
                    string key = element.Attribute("Key")?.Value;
                    if (key == null)
                    {
                        // With several LS.Key children the last one wins, because the loop does
                        // not stop at the first.
                        foreach (XElement ele in element.Elements())
                        {
                            if (ele.Name.LocalName == "LS.Key")
                            {
                                key = ele.Value.Trim();
                            }
                        }
                    }

                    string defaultValue = element.Attribute("DefaultValue")?.Value;
                    if (defaultValue == null)
                    {
                        foreach (XElement ele in element.Elements())
                        {
                            if (ele.Name.LocalName == "LS.DefaultValue")
                            {
                                defaultValue = ele.Value.Trim();
                            }
                        }
                    }

                    // Keys are compared without case, as in the other readers, so the first
                    // spelling seen wins. An element without a key or default value is skipped,
                    // as null entries are in resx files.
                    if (key != null && defaultValue != null)
                    {
                        if (!resDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                        {
                            resDic.Add(key, defaultValue);
                        }

                        AddRepeat(file, repeatDic, key, defaultValue);
                        AddRepeat(file, repeatValueDic, defaultValue, key);
                    }
                }

                // Recursion runs for every element, LS ones included, so LS elements nested
                // anywhere are collected too.
                IEnumerable<XElement> allElementsInRoot = element.Elements();
                ParseXamlElment(file, resDic, repeatDic, repeatValueDic, allElementsInRoot);
            }
        }
        #endregion

        #region xml code instance
        internal static void ReadXmlFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            Regex rgXml = new Regex(RegexLib.LS_KEY_VALUE_REG_STR);
            // isXml makes ParseFile try an XML load first and cut each match at its balanced
            // closing brace.
            ParseFile(file, ref resDic, ref repeatDic, ref repeatValueDic, rgXml, true);
        }
        #endregion

        #region plc code instance
        internal static void ReadPlcFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            // Matches {Key|Text} entries; spaces around the key and the bar are allowed, so { Msg
            // | Hello } gives key Msg and value Hello.
            Regex rgPlc = new Regex(@"\{ *?([\S]*?) *?\| *?([\s\S]*?) *?\}");
            ParsePlcFile(file, ref resDic, ref repeatDic, ref repeatValueDic, rgPlc);
        }

        private static void ParsePlcFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic,
            Regex rg)
        {
            string fileData = XElement.Load(file).ToString();
            Regex regExp = new Regex(@"\$ *?\{[\s\S]*?\}");
            // Braces inside ${...} spans are swapped for marker text before matching, so their
            // closing brace cannot end a {key|value} entry early; the value gets the braces back
            // afterwards. Example: {Msg|Temp ${T} high} becomes {Msg|Temp $(#*$123T#*$123) high},
            // matches whole, and its value returns to Temp ${T} high.
            fileData = regExp.Replace(fileData, PlcEvaluator);
            foreach (Match match in rg.Matches(fileData))
            {
                string key = match.Groups[1].Value.Trim();
                string value = match.Groups[2].Value.TrimStart().Replace("(#*$123", "{").Replace("#*$123)", "}");

                value = ExtFun.ReplaceBreakLineChar(value);

                if (!resDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    resDic.Add(key, value);
                }

                AddRepeat(file, repeatDic, key, value);
                AddRepeat(file, repeatValueDic, value, key);
            }
        }

        /// <summary>
        /// The markers must stay in step with the reverse replacement in ParsePlcFile, or restored
        /// values keep marker text.
        /// </summary>
        private static string PlcEvaluator(Match match)
        {
            return match.ToString().Replace("{", "(#*$123").Replace("}", "#*$123)");
        }
        #endregion

        /// <summary>
        /// Merges every resx file listed for language into one dictionary, the first
        /// case-insensitive key winning, and writes it as a resx file at resxResourcePath; the file
        /// is produced when the using block disposes the writer. If no key of resxDics equals
        /// language, nothing is written.
        /// </summary>
        internal static void ReadResxResource(string resxResourcePath, string language, Dictionary<string, List<string>> resxDics, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            foreach (string dicLang in resxDics.Keys)
            {
                if (dicLang == language)
                {
                    Dictionary<string, string> dicContext = new Dictionary<string, string>();
                    foreach (string fileStr in resxDics[dicLang])
                    {
                        // Each file can only add keys not seen in earlier files, while the repeat
                        // dictionaries record all of them.
                        ReadResxFile(fileStr, ref dicContext, ref repeatDic, ref repeatValueDic);
                    }

                    using (ResXResourceWriter writer = new ResXResourceWriter(resxResourcePath))
                    {

                        foreach (KeyValuePair<string, string> res in dicContext)
                        {
                            writer.AddResource(res.Key, res.Value);
                        }
                    }
                }
            }
        }
        internal static void ReadResxFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic)
        {
            using (ResXResourceReader rr = new ResXResourceReader(file))
            {
                IDictionaryEnumerator idicEnum = rr.GetEnumerator();
                while (idicEnum.MoveNext())
                {
                    object obj_key = idicEnum.Key;
                    object obj_value = idicEnum.Value;
                    // Entries with a null key or value are skipped; a non-string value is stored
                    // as its ToString text.
                    if (obj_key != null && obj_value != null)
                    {
                        string key = obj_key.ToString().Trim();
                        string value = obj_value.ToString().TrimStart();

                        if (!resDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                        {
                            resDic.Add(key, value);
                        }

                        AddRepeat(file, repeatDic, key, value);
                        AddRepeat(file, repeatValueDic, value, key);

                    }
                }
            }
        }

        private static void ParseXamlAttri(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic, Regex rg)
        {
            // The file is loaded and serialized again before matching, so attribute values come
            // back with XML entities, which ReplaceEscapeChar turns back into text.
            string fileData = XElement.Load(file).ToString();
            foreach (Match match in rg.Matches(fileData))
            {
                string key = match.Groups[1].Value.Trim();
                string value = match.Groups[3].Value.TrimStart();
                value = value.ReplaceEscapeChar();

                if (!resDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    resDic.Add(key, value);
                }

                AddRepeat(file, repeatDic, key, value);
                AddRepeat(file, repeatValueDic, value, key);
            }
        }
        private static void ParseFile(string file, ref Dictionary<string, string> resDic, ref Dictionary<string, List<RepeatResouce>> repeatDic, ref Dictionary<string, List<RepeatResouce>> repeatValueDic, Regex rg, bool isXml = false)
        {
            string ext = Path.GetExtension(file);
            string fileData = string.Empty;
            // Without isXml the file is read as text in the system default encoding. With isXml it
            // is loaded as XML and serialized again, and any exception from the load, as with
            // non-XML sources, falls back to raw text.
            if (!isXml)
            {
                using (StreamReader sr = new StreamReader(file, Encoding.Default))
                {
                    fileData = sr.ReadToEnd();
                }
            }
            else
            {
                try
                {
                    fileData = XElement.Load(file).ToString();
                }
                catch
                {
                    using (StreamReader sr = new StreamReader(file, Encoding.Default))
                    {
                        fileData = sr.ReadToEnd();
                    }
                }
            }

            foreach (Match match in rg.Matches(fileData))
            {
                // The key is the first group from 1 upward whose trimmed text is non-empty, and
                // the value is the first non-empty group after it, so whitespace-only groups are
                // skipped. Example with CODE_REG_STR on LS("Title", "Hello"): groups 1 and 2 are
                // empty, group 3 gives key Title and leaves groupIndex at 4, and group 4 gives
                // value Hello.
                int groupIndex = 1;
                int lastGroupIndex = match.Groups.Count;
                string key = string.Empty;
                while (string.IsNullOrEmpty(key) && groupIndex <= lastGroupIndex)
                {
                    key = match.Groups[groupIndex].Value.Trim();
                    groupIndex++;
                }

                string value = string.Empty;
                for (int i = groupIndex; string.IsNullOrEmpty(value) && i <= lastGroupIndex; i++)
                {
                    value = match.Groups[i].Value.TrimStart();
                }

                if (isXml)
                {
                    // The value group [^\$\n]* is greedy and can run past the entry's own closing
                    // brace to the last one on the line. Counting braces from index 1, after the
                    // $, finds where the first brace closes, and the same pattern is matched again
                    // up to there. Example: ${LS:Title,Hello} {x} first yields value Hello} {x;
                    // the count reaches 0 at the brace after Hello, giving key Title and value
                    // Hello. Nested braces survive, so ${LS:K,a{b}c} keeps a{b}c.
                    int count = 0;
                    for (int i = 1; i < match.Value.Length; i++)
                    {
                        char ch = match.Value[i];
                        if (ch == '{')
                            count++;
                        else if (ch == '}')
                            count--;

                        if (count == 0)
                        {
                            Regex reg = new Regex(@"\$\{LS:\s*([\s\S]*?)\s*,([^\$\n]*)\}");
                            Match match2 = reg.Match(match.Value.Substring(0, i + 1));
                            key = match2.Groups[1].Value.Trim();
                            value = match2.Groups[2].Value.TrimStart();
                            break;
                        }
                    }
                    // A match whose braces never balance is skipped.
                    if (count != 0) continue;
                }
                // XAML and MOD files and the isXml pass hold entity-encoded text, so entities are
                // decoded; other sources only get literal \n and \r turned into line breaks.
                if ((ext.Equals(".XAML", StringComparison.OrdinalIgnoreCase) || ext.Equals(".MOD", StringComparison.OrdinalIgnoreCase)) | isXml)
                {
                    value = value.ReplaceEscapeChar();
                }
                else
                {
                    value = value.ReplaceBreakLineChar();
                }

                if (!resDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    resDic.Add(key, value);
                }

                AddRepeat(file, repeatDic, key, value);
                AddRepeat(file, repeatValueDic, value, key);
            }
        }


        /// <summary>
        /// Appends one occurrence, file and value, under key, found without regard to case, and the
        /// first occurrence creates the list. Callers pass key and value swapped for the
        /// value-indexed dictionary.
        /// </summary>
        private static void AddRepeat(string file, Dictionary<string, List<RepeatResouce>> repeatDic, string key, string value)
        {
            RepeatResouce rr = new RepeatResouce();
            rr.FilePath = file;
            rr.Value = value;
            if (!repeatDic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                List<RepeatResouce> listRR = new List<RepeatResouce>();
                listRR.Add(rr);
                repeatDic.Add(key, listRR);
            }
            else
            {
                string ext = Path.GetExtension(file);
                string resxExt = ".resx";
                // The .resx extension is compared with case. A non-resx occurrence joins the first
                // list whose key matches ignoring case.
                if (!ext.Equals(resxExt))
                {
                    foreach (KeyValuePair<string, List<RepeatResouce>> kv in repeatDic)
                    {
                        if (kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            kv.Value.Add(rr);
                            break;
                        }
                    }
                }
                else
                {
                    // A resx occurrence joins only a list whose first file shares the last
                    // dot-separated part of the name without extension. Main.de.resx gives de and
                    // joins a list started by Other.de.resx, while Strings.resx has no dot, so its
                    // part is Strings. If no list qualifies, the occurrence is not recorded.
                    foreach (KeyValuePair<string, List<RepeatResouce>> kv in repeatDic)
                    {
                        string filePath = kv.Value[0].FilePath;
                        int lastIndex = Path.GetFileNameWithoutExtension(filePath).LastIndexOf('.');
                        string prefixKv = Path.GetFileNameWithoutExtension(filePath).Remove(0, lastIndex + 1);

                        int lastIndexFile = Path.GetFileNameWithoutExtension(file).LastIndexOf('.');
                        string prefixFile = Path.GetFileNameWithoutExtension(file).Remove(0, lastIndexFile + 1);

                        if (prefixKv.Equals(prefixFile) && kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            kv.Value.Add(rr);
                            break;
                        }
                    }
                }
            }
        }
    }
}
