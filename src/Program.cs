/*
 * Walks a project directory, hands each file whose extension was selected on the command line to
 * the matching LSReader routine, and writes the collected strings into .resx files plus Markdown
 * reports of duplicated keys and values. Main sets defaults and calls ParseArags, which fills the
 * per-language extension lists. GetResources then scans the files and calls BuildResx, which
 * writes the resx and then the reports through BuildRepeatResource and WriteRepeatFile. All state
 * is static: resourceDic, repeatKeyDic and repeatValueDic are passed by ref to every reader and
 * accumulate across files, and hasRepeat, set while writing key reports, decides Main's final
 * warning. ParseArags must run before GetResources, because a null extension list means that
 * language is not extracted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows.Forms;

namespace ls
{
    /// <summary>
    /// Command-line entry class; every field is static and shared by all methods, so one run of
    /// Main uses a single set of dictionaries and flags.
    /// </summary>
    static class Program
    {
        #region 声明变量

        //需要搜集的路径
        private static string projectPath = string.Empty;

        //资源搜集后输出目录
        private static string resourcePath = string.Empty;

        //默认搜集的语言
        private static string language = "zh-CN";

        //自定义资源输出文件名
        private static string fileName = string.Empty;

        //是否输出执行信息
        private static bool printToConsole = false;

        //是否输出冲突资源（默认输出）
        private static bool repeatFilter = true;
        #endregion

        #region 存储

        //存储提取的资源Key和值
        private static Dictionary<string, string> resourceDic = new Dictionary<string, string>();

        //存储resx键和值
        private static Dictionary<string, List<string>> resxDics = new Dictionary<string, List<string>>();

        //需要提取的文件后缀(默认不抽取，只抽取resx)
        private static List<string> luaExtensions;
        /// <summary>
        /// Each list below stays null unless its language was selected, and GetResources treats
        /// null as not selected; the entries are uppercase suffixes without the dot.
        /// </summary>
        private static List<string> xamlExtensions;
        private static List<string> cppExtensions;
        private static List<string> csExtensions;
        private static List<string> resxExtensions;
        private static List<string> plcExtensions;
        private static List<string> xmlExtensions;
        /// <summary>
        /// Union of the selected built-in lists, built at the end of ParseArags; it stays null when
        /// the program runs with no arguments.
        /// </summary>
        private static List<string> allExtensions;
        /// <summary>
        /// Uppercased, de-duplicated suffixes from /e: that match no built-in language name;
        /// GetResources reads such files with the Lua reader.
        /// </summary>
        private static List<string> otherExtensions;

        #endregion

        #region 检查
        //当前查询文件
        private static string currentFile;

        //存储重复键资源
        private static Dictionary<string, List<RepeatResouce>> repeatKeyDic = new Dictionary<string, List<RepeatResouce>>();

        //存储重复值资源
        private static Dictionary<string, List<RepeatResouce>> repeatValueDic = new Dictionary<string, List<RepeatResouce>>();

        /// <summary>
        /// Languages of duplicated keys collected by BuildRepeatResource, compared to decide the
        /// report name; cleared after each resx language.
        /// </summary>
        private static List<string> languageType = new List<string>();

        //是否存在重复资源
        private static bool hasRepeat = false;
        #endregion
        #region 主流程
        /// <summary>
        /// 当前应用的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any exception from parsing, scanning or writing lands in the catch below, which
            // prefixes the file being read when currentFile is set.
            try
            {
                if (args.Contains("/?"))
                {
                    Console.WriteLine("***********************************");
                    Console.WriteLine("ls /d:目录 /e:提取语言(cpp,cs,lua,xaml) /out:输出资源文件路径 /t(调试)");
                    Console.WriteLine("样例1：");
                    Console.WriteLine("      ls.exe /d:F:\\Phoenix\\Generic /e:lua,xaml /out:F:\\Phoenix\\Generic\\Resources\\StringResources.zh-CN.resx");
                    Console.WriteLine("样例2：");
                    Console.WriteLine("      ls.exe /d:F:\\Phoenix\\Script /e:cpp /out:F:\\Phoenix\\Script\\Resources\\Script.zh-CN.resx");
                    Console.WriteLine("***********************************");
                    return;
                }

                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " 开始提取.");
                //初始化默认参数
                projectPath = new DirectoryInfo("../").FullName;
                // Defaults are set before ParseArags so that /d:, /out: and /name: with an empty
                // value keep them; projectPath above resolves "../" against the current working
                // directory, while resourcePath sits beside the executable.
                resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
                fileName = "StringResources";
                //解析参数
                ParseArags(args);
                // The output folder is created up front so the check after GetResources can list
                // it; if nothing was written there it is deleted again.
                if (!Directory.Exists(resourcePath))
                {
                    Directory.CreateDirectory(resourcePath);
                }

                //获取资源
                GetResources();

                //判断是否资源输出为空
                if (Directory.GetFiles(resourcePath).Length == 0)
                {
                    Directory.Delete(resourcePath);
                    Console.WriteLine("无资源可提取!");
                    Console.ReadKey();
                    return;
                }
                //判断是调试模式，自动打开资源目录
                if (!repeatFilter && !printToConsole)
                {
                    // With /t and without /s the run ends by opening the executable's folder,
                    // where the Markdown reports are written, and skips the duplicate warning.
                    Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory);
                    return;
                }
                //是否存在重复资源
                if (hasRepeat)
                {
                    // hasRepeat is only set by WriteRepeatFile for key reports whose occurrences
                    // carry different values.
                    var info = "完成！存在重复Key键资源";
                    if (printToConsole)
                    {
                        //输出警告信息
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.Error.WriteLine(info);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    else
                    {
                        string content = "完成！存在重复Key键资源，点击确定查看RepeatKey.md";
                        // Without /s the warning is shown in a message box, and confirming it
                        // opens the folder holding RepeatKey.*.md.
                        var result = MessageBox.Show(content, "", MessageBoxButtons.OK);
                        if (result == DialogResult.OK)
                        {
                            Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory);
                        }
                    }
                }

                // When any resx files were grouped the run ends here, so the closing timestamp
                // below is printed only for runs that extracted from source files.
                if (resxDics.Count > 0)
                {
                    Console.WriteLine("提取资源完成.");
                    return;
                }
                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " 提取结束.");
            }
            catch (Exception exc)
            {
                string error = exc.Message;
                if (!string.IsNullOrEmpty(currentFile))
                {
                    // currentFile still names the last file GetResources visited, so a failure
                    // while reading it is reported with its path.
                    error = "解析文件异常:" + currentFile + Environment.NewLine + error;
                }
                //输出控制台
                if (printToConsole)
                {
                    //输出警告信息
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine(error);
                    Console.ForegroundColor = ConsoleColor.White;
                }
                else
                {
                    MessageBox.Show(error);
                }
            }
        }
        #endregion
        #region 工具
        /// <summary>
        /// 解析参数
        /// </summary>
        /// <param name="args"></param>
        private static void ParseArags(string[] args)
        {
            // otherExtensions is created before the no-argument return so GetResources can call
            // Contains on it in every mode.
            otherExtensions = new List<string>();
            //默认资源抽取
            if (args.Length == 0)
            {
                // With no arguments only .resx files are collected.
                resxExtensions = new List<string> { "RESX" };
                return;
            }

            #region 解析参数
            // Each argument is matched by prefix in this order and the first matching branch wins;
            // for example any argument starting with "/s", not only "/s" itself, turns on console
            // output.
            foreach (var item in args)
            {
                //需要查找的路径
                if (item.StartsWith("/d:"))
                {
                    // Replace removes every occurrence of "/d:" in the argument, not only the
                    // prefix; an empty remainder keeps the default path.
                    projectPath = item.Replace("/d:", "") == string.Empty ? projectPath : item.Replace("/d:", "");
                }
                //输出文件路径
                else if (item.StartsWith("/out:"))
                {
                    resourcePath = item.Replace("/out:", "") == string.Empty ? resourcePath : item.Replace("/out:", "");
                }
                //自定义资源输出文件名
                else if (item.StartsWith("/name:"))
                {
                    fileName = item.Replace("/name:", "") == string.Empty ? fileName : item.Replace("/name:", "");
                }
                //输出执行信息到控制台
                else if (item.StartsWith("/s"))
                {
                    printToConsole = true;
                }
                //是否开启去重
                else if (item.StartsWith("/t"))
                {
                    repeatFilter = false;
                }
                //指定提取语言
                else if (item.StartsWith("/e:"))
                {
                    var extensionArg = item.Replace("/e:", "");
                    if (string.IsNullOrEmpty(extensionArg))
                    {
                        resxExtensions = new List<string> { "RESX" };
                    }
                    else
                    {
                        // Example: "/e:lua,txt" sets luaExtensions and adds "TXT" to
                        // otherExtensions. Names are matched case-sensitively, so "LUA" falls to
                        // the default branch and becomes an other suffix.
                        var suffixes = extensionArg.Split(',');

                        foreach (var suffix in suffixes)
                        {
                            switch (suffix)
                            {
                                case "xml":
                                    // This list includes CS, so when both cs and xml are selected
                                    // a .cs file is read by both readers.
                                    xmlExtensions = new List<string> { "CS", "CFG", "MOD", "DEVICE", "ATTR", "XML" };
                                    break;
                                case "cpp":
                                    cppExtensions = new List<string> { "CPP", "H", "C" };
                                    break;
                                case "cs":
                                    csExtensions = new List<string> { "CS" };
                                    break;
                                case "lua":
                                    luaExtensions = new List<string> { "LUA", "PARAM", "NCPROG", "TOC", "TSK", "TARGET" };
                                    break;
                                case "xaml":
                                    xamlExtensions = new List<string> { "XAML" };
                                    break;
                                case "plc":
                                    plcExtensions = new List<string> { "PLC" };
                                    break;
                                default:
                                {
                                    // Suffixes are stored uppercase to match the uppercased
                                    // extension computed in GetResources; repeats are added once.
                                    if (!otherExtensions.Contains(suffix.ToUpper()))
                                        otherExtensions.Add(suffix.ToUpper());
                                    break;

                                }

                            }
                        }
                    }

                }
            }
            #endregion
            // Resx is only the fallback when no /e: argument appears at all; an /e: naming only
            // source languages leaves resxExtensions null.
            bool hasExtensionArg = false;
            foreach (var item in args)
            {
                //是否指定提取语言
                if (item.StartsWith("/e:"))
                {
                    hasExtensionArg = true;
                }
            }
            if (!hasExtensionArg)
            {
                resxExtensions = new List<string> { "RESX" };
            }
            // otherExtensions is kept out of this union, which is what lets GetResources tell an
            // extra suffix from a built-in one.
            List<List<string>> extensions = new List<List<string>>();
            extensions.Add(luaExtensions);
            extensions.Add(xamlExtensions);
            extensions.Add(cppExtensions);
            extensions.Add(csExtensions);
            extensions.Add(resxExtensions);
            extensions.Add(plcExtensions);
            extensions.Add(xmlExtensions);
            allExtensions = new List<string>();
            foreach (var item in extensions)
            {
                if (item != null && item.Count > 0)
                {
                    allExtensions.AddRange(item);
                }
            }
        }

        /// <summary>
        /// 提取资源
        /// </summary>
        private static void GetResources()
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                throw new Exception("项目路径为空！");
            }

            if (!Directory.Exists(projectPath))
            {
                throw new Exception("项目路径不存在！");
            }


            bool hasNonResxFile = false;
            // Every file under projectPath is visited recursively; currentFile is updated first so
            // Main's error message can name the file that failed.
            var files = Directory.GetFiles(projectPath, "*.*", SearchOption.AllDirectories);
            foreach (var item in files)
            {
                currentFile = item;
                // Example: "Main.Cpp" gives "CPP", matching the uppercase list entries.
                var format = Path.GetExtension(item).Replace(".", "").ToUpper();
                //C++
                if (cppExtensions != null && cppExtensions.Contains(format))
                {
                   LSReader.ReadCPPFile(item, ref resourceDic, ref repeatKeyDic, ref repeatValueDic);
                }
                //C#
                if (csExtensions != null && csExtensions.Contains(format))
                {
                    LSReader.ReadCSFile(item, ref resourceDic, ref repeatKeyDic, ref repeatValueDic);
                }
                //Lua
                if (luaExtensions != null && luaExtensions.Contains(format))
                {
                    LSReader.ReadLuaFile(item, ref resourceDic,ref repeatKeyDic, ref repeatValueDic);
                }
                //Xaml
                if (xamlExtensions != null && xamlExtensions.Contains(format))
                {
                    LSReader.ReadXamlFile(item, ref resourceDic, ref repeatKeyDic, ref repeatValueDic);
                }
                 
                //plc
                if (plcExtensions != null && plcExtensions.Contains(format))
                {
                    LSReader.ReadPlcFile(item, ref resourceDic, ref repeatKeyDic, ref repeatValueDic);
                }
                if (xmlExtensions != null && xmlExtensions.Contains(format))
                {
                    LSReader.ReadXmlFile(item, ref resourceDic, ref repeatKeyDic, ref repeatValueDic);
                }

       

                if (resxExtensions != null && resxExtensions.Contains(format))
                {
                    string lang = string.Empty;
                    try
                    {
                        // Example: "Strings.en-US.resx" gives "Strings.en-US", last dot at 7, and
                        // Remove(0, 8) leaves "en-US". A name with no dot, or a dot only at
                        // position 0, is skipped, and continue also skips the other-suffix step
                        // below.
                        var index = Path.GetFileNameWithoutExtension(item).LastIndexOf('.');
                        if (index <= 0)
                        { continue; }
                        lang = Path.GetFileNameWithoutExtension(item).Remove(0, index + 1);
                    }
                    catch
                    {
                        continue;
                    }

                    // Resx files are grouped by their language suffix; each group later produces
                    // one output file.
                    if (!resxDics.ContainsKey(lang))
                    {
                        resxDics.Add(lang, new List<string>());
                    }
                    resxDics[lang].Add(item);
                }
                else
                {
                    // Any file that is not a selected resx sets this flag, including files no
                    // reader handled.
                    hasNonResxFile = true;
                }


                // Only a suffix outside every selected built-in list but named in /e: reaches the
                // Lua reader here, so a file is never read twice through this path.
                if (allExtensions != null && !allExtensions.Contains(format))
                {
                    if (otherExtensions.Contains(format))
                        LSReader.ReadLuaFile(item, ref resourceDic, ref repeatKeyDic, ref repeatValueDic);
                }
            }
            // For each language ReadResxResource gets the target path fileName.lang.resx and the
            // grouped files, then BuildResx writes the output and reports; the duplicate
            // dictionaries and languageType are cleared so the next language starts empty, while
            // resourceDic is kept.
            foreach (var lang in resxDics.Keys)
            {
                var resFile = fileName + "." + lang + ".resx";
                LSReader.ReadResxResource(Path.Combine(resourcePath, resFile), lang, resxDics, ref repeatKeyDic, ref repeatValueDic);
                BuildResx();
                repeatKeyDic.Clear();
                repeatValueDic.Clear();
                 languageType.Clear();
            }

            // In source-extraction mode the collected strings are written once after all files are
            // read.
            if (resxExtensions == null & hasNonResxFile)
            {
                BuildResx();
            }
        }

        /// <summary>
        /// 输出
        /// </summary>
        private static void BuildResx()
        {
            // An empty resourceDic writes no resx; the file name uses the language field, which
            // only its declaration assigns, so it is fileName.zh-CN.resx.
            if (resourceDic.Count > 0)
            {
                using (ResXResourceWriter resx = new ResXResourceWriter(Path.Combine(resourcePath, fileName + "." + language + ".resx")))
                {
                    foreach (var line in resourceDic)
                    {
                        resx.AddResource(line.Key, line.Value);
                    }
                }
            }

            // Reports are built even when no resx was written, since duplicates may come from resx
            // input alone.
            BuildRepeatResource();
        }

        private static void BuildRepeatResource()
        {
            // Reports go beside the executable, not into resourcePath, which is the folder Main
            // opens in explorer.
            string reportDir = AppDomain.CurrentDomain.BaseDirectory;
            var repeatKeyName = string.Empty;
            var repeatValueName = string.Empty;

            bool mixedLanguages = false;

            //重复资源
            if (repeatKeyDic.Count > 0)
            {
                // A non-empty resourceDic means strings came from source files, and the report
                // uses the fixed zh-CN name.
                if (resourceDic.Count > 0)
                {
                    string file = Path.Combine(reportDir, "RepeatKey.zh-CN.md");
                    WriteRepeatFile(file, repeatKeyDic, true);
                }
                else
                {
                    foreach (var item in repeatKeyDic)
                    {
                        // Otherwise the language is taken from the first occurrence's file name,
                        // the same way GetResources does; after the loop repeatKeyName holds the
                        // language of the last key.
                        var filepath = item.Value[0].FilePath;
                        var index = Path.GetFileNameWithoutExtension(filepath).LastIndexOf('.');
                        repeatKeyName = Path.GetFileNameWithoutExtension(filepath).Remove(0, index + 1);
                        languageType.Add(repeatKeyName);
                    }
                    // Every entry is compared with the first; one difference marks the keys as
                    // coming from mixed languages, and then no key report is written.
                    for (int i = 0; i < languageType.Count; i++)
                    {
                        if (languageType[0] != languageType[i])
                        {
                            mixedLanguages = true;
                        }
                    }
                    if (!mixedLanguages)
                    {
                        string file = Path.Combine(reportDir, "RepeatKey." + repeatKeyName + ".md");
                        WriteRepeatFile(file, repeatKeyDic, true);
                    }
                }
            }


            //重复相同资源
            if (repeatValueDic.Count > 0)
            {
                if (resourceDic.Count > 0)
                {
                    string valueFile = Path.Combine(reportDir, "RepeatValue.zh-CN.md");
                    WriteRepeatFile(valueFile, repeatValueDic, false);
                }
                else
                {
                    // The value report reuses repeatKeyName; when repeatKeyDic is empty it stays
                    // empty and the name becomes "RepeatValue..md".
                    repeatValueName = "RepeatValue." + repeatKeyName + ".md";
                    string valueFile = Path.Combine(reportDir, repeatValueName);
                    WriteRepeatFile(valueFile, repeatValueDic, false);
                }
            }
        }

        /// <summary>
        /// Writes a Markdown report: a header with the project path and entry count, then one table
        /// per entry that passes the filter; a file with no table is deleted afterwards.
        /// </summary>
        private static void WriteRepeatFile(string file, Dictionary<string, List<RepeatResouce>> dic, bool isKeyReport)
        {
            bool hasContent = false;
            using (StreamWriter sw = new StreamWriter(file))
            {
                sw.WriteLine(string.Format("目录：{0}", projectPath));
                if (dic != null)
                {
                    // The count is the number of keys in dic, including entries later left out by
                    // the filter.
                    sw.WriteLine(string.Format("资源总数量：{0}", dic.Count));
                }
                
                sw.WriteLine("==================================================");
                sw.WriteLine();

                foreach (var item in dic)
                {
                    if (item.Value.Count >= 1)
                    {
                        //记录冲突文件信息
                        StringBuilder repeatInfo = new StringBuilder();
                        // The heading reads as a conflict when filtering is on and as a plain
                        // value listing in /t mode.
                        repeatInfo.AppendLine(repeatFilter ? string.Format("**冲突的值：{0}**", item.Key) : string.Format("**值: {0}**", item.Key));
                        repeatInfo.AppendLine();
                        repeatInfo.AppendLine("|值|位置|");
                        repeatInfo.AppendLine("|:----------|:-------------|");

                        #region 统计数据输出
                        // Example: key "Save" with occurrences "保存" in a.cs and "存储" in b.cs sets
                        // valuesDiffer, while two identical "保存" occurrences leave it false.
                        bool valuesDiffer = false;
                        var currentValue = item.Value[0].Value;
                        foreach (var line in item.Value)
                        {
                            repeatInfo.AppendLine(string.Format("|{0}|{1}|", line.Value, line.FilePath));
                            // Every value is compared with the first one; any difference marks the
                            // entry as a conflict. Only key reports (isKeyReport true) set hasRepeat,
                            // which drives the final warning.
                            if (!currentValue.Equals(line.Value))
                            {
                                //修改Key的值，判断资源是否重复
                                if (isKeyReport)
                                {
                                    hasRepeat = true;
                                }
                                valuesDiffer = true;
                            }
                        }

                        #endregion

                        // With filtering on, only entries whose occurrences differ are written; /t
                        // writes every entry.
                        if (!repeatFilter || valuesDiffer)//区分资源数据
                        {
                            sw.Write(repeatInfo);
                            hasContent = true;
                        }
                    }
                }
            }

            // Removing a file with only a header means report files present after a run always
            // list at least one entry.
            if (!hasContent)
            {
                File.Delete(file);
            }
        }

        #endregion
    }


    /// <summary>
    /// One occurrence of a duplicated key or value: the file it was read from, its text and its
    /// line number; WriteRepeatFile prints FilePath and Value in each table row.
    /// </summary>
    class RepeatResouce
    {
        /// <summary>
        /// 文件路径
        /// </summary>
        internal string FilePath { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        internal string Value { get; set; }

        /// <summary>
        /// 行数
        /// </summary>
        internal int LineNo { get; set; }



    }
}
