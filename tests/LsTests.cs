using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace ls.Tests;

/// <summary>
/// One run of its own copy of ls.exe under mono, on files the test writes: Program keeps its state
/// in static fields and writes its reports beside ls.exe.
/// </summary>
sealed class LsRun
{
    static readonly DirectoryInfo TestBin = new(AppContext.BaseDirectory);
    /// <summary>
    /// Four levels up from the test output folder, which assumes the tests build to a configuration
    /// folder and then a framework folder under bin.
    /// </summary>
    public static readonly string RepoRoot = TestBin.Parent!.Parent!.Parent!.Parent!.FullName;
    /// <summary>
    /// The parent folder's name is the build configuration, so the test runs the ls.exe built with
    /// the same configuration.
    /// </summary>
    static readonly string Built = Path.Combine(RepoRoot, "src", "bin", TestBin.Parent!.Name, "net48");

    public readonly string Root = Directory.CreateTempSubdirectory("ls-test-").FullName;
    public string In => Path.Combine(Root, "in");
    public string Out => Path.Combine(Root, "out");
    public string ExeDir => Path.Combine(Root, "bin");
    public string Stdout = "", Stderr = "";

    public LsRun()
    {
        Directory.CreateDirectory(In);
        Directory.CreateDirectory(ExeDir);
        // Each run gets its own copy because the reports land beside ls.exe and the static state
        // is per process. Sharing one copy would mix the reports of different tests.
        foreach (var name in new[] { "ls.exe", "ls.exe.config" })
            System.IO.File.Copy(Path.Combine(Built, name), Path.Combine(ExeDir, name));
    }

    public LsRun File(string name, string text)
    {
        var path = Path.Combine(In, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return this;
    }

    /// <summary>Runs with /s on the test's own input and output folders; later switches override them.</summary>
    public LsRun Start(params string[] args) => Launch(null, ["/s", "/d:" + In, "/out:" + Out, .. args]);

    public LsRun Launch(string? pathFront, params string[] args)
    {
        var info = new ProcessStartInfo("mono")
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        info.ArgumentList.Add(Path.Combine(ExeDir, "ls.exe"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Console output from mono is meant to be UTF-8 here, to match the decoding set above, so
        // the Chinese messages compare correctly.
        info.Environment["LANG"] = "C.UTF-8";
        // Programs in pathFront are found before the system ones of the same name.
        if (pathFront != null) info.Environment["PATH"] = pathFront + ":" + info.Environment["PATH"];
        using var process = Process.Start(info)!;
        // With input closed, any console read in ls gets end of input instead of waiting for a
        // key.
        process.StandardInput.Close();
        // Both streams are drained before waiting. A full pipe would otherwise block the child and
        // WaitForExit would time out.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        var exited = process.WaitForExit(60000);
        // The whole process tree is killed on timeout before the assertion fails, so no mono
        // process is left running.
        if (!exited) process.Kill(true);
        Assert.True(exited);
        Stdout = output.Result;
        Stderr = error.Result;
        return this;
    }

    /// <summary>
    /// ToDictionary throws on a repeated name, and names that differ only in case count as
    /// different here.
    /// </summary>
    public Dictionary<string, string> Resx(string name = "StringResources.zh-CN.resx") =>
        XDocument.Load(Path.Combine(Out, name)).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

    /// <summary>
    /// Reports are read from beside ls.exe, not from the output folder.
    /// </summary>
    public string Report(string name) => System.IO.File.ReadAllText(Path.Combine(ExeDir, name));
}

public class LsTests
{
    const string ResxHead = """
        <root>
          <resheader name="resmimetype"><value>text/microsoft-resx</value></resheader>
          <resheader name="reader"><value>System.Resources.ResXResourceReader, System.Windows.Forms</value></resheader>
          <resheader name="writer"><value>System.Resources.ResXResourceWriter, System.Windows.Forms</value></resheader>
        """;

    static string Resx(string data) => ResxHead + data + "</root>";

    [Fact]
    public void QuestionMarkPrintsUsage()
    {
        var run = new LsRun().Start("/?");
        Assert.Contains("ls /d:目录 /e:提取语言(cpp,cs,lua,xaml)", run.Stdout);
        // /? must return before any output folder is created.
        Assert.False(Directory.Exists(run.Out));
    }

    [Fact]
    public void WithoutExtensionsResxFilesAreMergedPerLanguage()
    {
        // The unsuffixed Strings.resx has no culture and is expected to be skipped. Same/same and
        // Clash/clash differ only in case and collapse to one key each, giving 4 keys.
        var run = new LsRun()
            .File("a/Strings.zh-CN.resx", Resx("""<data name="A"><value>甲</value></data><data name="Same"><value>同</value></data><data name="Clash"><value>one</value></data>"""))
            .File("b/More.zh-CN.resx", Resx("""<data name="B"><value>乙</value></data><data name="same"><value>同</value></data><data name="clash"><value>two</value></data>"""))
            .File("a/Strings.en.resx", Resx("""<data name="A"><value>a</value></data>"""))
            .File("a/Strings.resx", Resx("""<data name="Skipped"><value>s</value></data>"""))
            .Start();

        Assert.Contains("提取资源完成.", run.Stdout);
        Assert.Equal(["StringResources.en.resx", "StringResources.zh-CN.resx"],
            Directory.GetFiles(run.Out).Select(Path.GetFileName).Order());
        var zh = run.Resx();
        Assert.Equal(4, zh.Count);
        Assert.Equal("甲", zh["A"]);
        Assert.Equal("乙", zh["B"]);
        Assert.Equal("同", zh.Single(kv => kv.Key.Equals("same", StringComparison.OrdinalIgnoreCase)).Value);
        // Which clashing value wins is deliberately left open.
        Assert.Contains(zh.Single(kv => kv.Key.Equals("clash", StringComparison.OrdinalIgnoreCase)).Value, new[] { "one", "two" });
        Assert.Equal(new Dictionary<string, string> { ["A"] = "a" }, run.Resx("StringResources.en.resx"));
        // The report may name either spelling, hence the case-insensitive match.
        Assert.Matches("(?i)冲突的值：clash", run.Report("RepeatKey.zh-CN.md"));
    }

    [Fact]
    public void CppReadsLsCallsFromCppHAndCFiles()
    {
        var run = new LsRun()
            .File("a.cpp", """auto s = LS("Greeting", "Hello\nWorld");""")
            .File("a.h", """#define T LS( "Header" , "From h" )""")
            .File("a.c", """puts(LS("CFile","From c"));""")
            .File("a.cs", """LS("NotCpp","cs")""")
            .File("b.cpp", "TOOLS" + new string(' ', 40) + ";")
            .Start("/e:cpp");

        Assert.Contains("提取结束.", run.Stdout);
        // The source holds a backslash and n; the extracted text holds a real line break.
        Assert.Equal(new Dictionary<string, string> { ["Greeting"] = "Hello\nWorld", ["Header"] = "From h", ["CFile"] = "From c" }, run.Resx());
    }

    [Fact]
    public void CsReadsLsCallsAndPlaceholders()
    {
        var run = new LsRun()
            .File("a.cs", "var a = LS(\"CsKey\", \"cs text\");\nvar b = \"${LS:CsPh,placeholder}\";\n")
            .Start("/e:cs");

        Assert.Equal(new Dictionary<string, string> { ["CsKey"] = "cs text", ["CsPh"] = "placeholder" }, run.Resx());
    }

    [Fact]
    public void LuaReadsEveryQuoteFormFromItsGroup()
    {
        var run = new LsRun()
            .File("a.lua", """
                local a = LS("Dq", "double")
                local b = LS('Sq', 'single')
                local c = LS([[Lb]], [[long]])
                local d = LS([==[Eq]==], [==[level]==])
                """)
            .File("b.param", """x = LS("Par", "param")""")
            .File("c.lua", "TOOLS" + new string(' ', 40) + ";")
            .Start("/e:lua");

        Assert.Equal(new Dictionary<string, string>
        {
            ["Dq"] = "double", ["Sq"] = "single", ["Lb"] = "long", ["Eq"] = "level", ["Par"] = "param",
        }, run.Resx());
    }

    [Fact]
    public void XamlReadsAttributesElementsAndPropertyElements()
    {
        var run = new LsRun()
            .File("a.xaml", """
                <Window xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:ls="clr-namespace:ls">
                  <TextBlock Text="{ls:LS Title, Main &amp; window}" />
                  <ls:LS Key="NoText"/>
                  <ls:LS DefaultValue="No key"/>
                  <ls:LS Key="Elem" DefaultValue="Element text"/>
                  <ls:LS>
                    <ls:LS.Key>Prop</ls:LS.Key>
                    <ls:LS.DefaultValue>Property text</ls:LS.DefaultValue>
                  </ls:LS>
                </Window>
                """)
            .Start("/e:xaml");

        Assert.Equal(new Dictionary<string, string>
        {
            ["Title"] = "Main & window", ["Elem"] = "Element text", ["Prop"] = "Property text",
        }, run.Resx());
    }

    [Fact]
    public void PlcKeepsDollarBlocksWholeInTheText()
    {
        var run = new LsRun()
            .File("a.plc", """
                <Plc>
                  <Step Text="{Start | Start ${Axis.X} now}" />
                  <Step Text="{Stop|Stopped}" />
                </Plc>
                """)
            .Start("/e:plc");

        Assert.Equal(new Dictionary<string, string> { ["Start"] = "Start ${Axis.X} now", ["Stop"] = "Stopped" }, run.Resx());
    }

    [Fact]
    public void XmlReadsBalancedBracesInFullAndDropsUnbalancedOnes()
    {
        var run = new LsRun()
            .File("a.xml", """
                <Cfg>
                  <Item Text="${LS:Plain,Plain text}" />
                  <Item Text="${LS:Brace,Value {0} here}" />
                  <Item Text="${LS:Cut,Open {brace}" />
                </Cfg>
                """)
            .File("b.cfg", """<Cfg><Item Text="${LS:Cfg,From cfg}" /></Cfg>""")
            .Start("/e:xml");

        Assert.Equal(new Dictionary<string, string>
        {
            ["Plain"] = "Plain text", ["Brace"] = "Value {0} here", ["Cfg"] = "From cfg",
        }, run.Resx());
    }

    [Fact]
    public void OtherExtensionIsReadLikeLuaIntoTheNamedOutput()
    {
        var run = new LsRun()
            .File("a.foo", "x = LS('Foo', 'foo text')")
            .File("a.lua", "x = LS('NotFoo', 'lua')")
            .Start("/e:foo", "/name:Named");

        Assert.Equal(["Named.zh-CN.resx"], Directory.GetFiles(run.Out).Select(Path.GetFileName));
        Assert.Equal(new Dictionary<string, string> { ["Foo"] = "foo text" }, run.Resx("Named.zh-CN.resx"));
    }

    [Fact]
    public void ClashingKeysAndTextsAreReported()
    {
        const string code = """
            LS("Dup", "one"); LS("Dup", "two");
            LS("K1", "same"); LS("K2", "same");
            """;
        var run = new LsRun().File("a.cpp", code).Start("/e:cpp");

        Assert.Contains("完成！存在重复Key键资源", run.Stderr);
        var keys = run.Report("RepeatKey.zh-CN.md");
        Assert.Contains("**冲突的值：Dup**", keys);
        // Without /t, the report lists only real key clashes, not keys that share a text.
        Assert.DoesNotContain("K1**", keys);
        Assert.Contains("**冲突的值：same**", run.Report("RepeatValue.zh-CN.md"));

        // A fresh run is needed because the reports from the first run sit beside its own ls.exe.
        var debug = new LsRun().File("a.cpp", code).Start("/e:cpp", "/t");
        Assert.Contains("**值: K1**", debug.Report("RepeatKey.zh-CN.md"));
    }

    [Fact]
    public void MissingFolderAndNothingToExtractAreReported()
    {
        var missing = new LsRun();
        missing.Start("/e:cpp", "/d:" + Path.Combine(missing.Root, "nope"));
        Assert.Contains("项目路径不存在！", missing.Stderr);

        var empty = new LsRun().File("a.txt", "nothing").Start("/e:cpp");
        Assert.Contains("无资源可提取!", empty.Stdout);
        // Nothing extracted means no output folder is created.
        Assert.False(Directory.Exists(empty.Out));
    }

    [Fact]
    public void DebugRunOpensTheFolderOfLsExe()
    {
        var run = new LsRun().File("a.cpp", """LS("Dup", "one"); LS("Dup", "two");""");
        // Launch is called directly so that /s is absent and the run opens the folder.
        run.Launch(Path.Combine(LsRun.RepoRoot, "stubs"), "/t", "/d:" + run.In, "/e:cpp", "/out:" + run.Out);

        Assert.Contains("explorer: " + run.ExeDir, run.Stdout);
        Assert.Contains("RepeatKey.zh-CN.md", run.Stdout);
    }

    [Fact]
    public void EscapedCarriageReturnBecomesOneLineBreak()
    {
        // The escaped \r\n pair collapses to a single \n.
        var run = new LsRun().File("a.lua", """LS("Ok", "a\r\nb")""").Start("/e:lua");

        Assert.Equal("a\nb", run.Resx()["Ok"]);
    }

    [Fact]
    public void XamlKeysDifferingInCaseKeepTheFirst()
    {
        var run = new LsRun()
            .File("a.xaml", """<Window xmlns:ls="clr-namespace:ls"><ls:LS Key="Hi" DefaultValue="One"/><ls:LS Key="HI" DefaultValue="Two"/></Window>""")
            .Start("/e:xaml");

        // The first spelling and its value are kept, and the later one is only reported.
        Assert.Equal(new Dictionary<string, string> { ["Hi"] = "One" }, run.Resx());
        Assert.Contains("**冲突的值：Hi**", run.Report("RepeatKey.zh-CN.md"));
    }
}
