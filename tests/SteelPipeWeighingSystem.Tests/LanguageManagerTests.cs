using System.Text.Json;
using System.Text.RegularExpressions;
using SteelPipeWeighingSystem.Models;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

[CollectionDefinition(nameof(LanguageManagerTests), DisableParallelization = true)]
public class LanguageManagerCollection { }

/// <summary>LanguageManager 是单例：这些测试独占运行，每个测试后恢复中文和 language.json。</summary>
[Collection(nameof(LanguageManagerTests))]
public class LanguageManagerTests : IDisposable
{
    private static LanguageManager Lm => LanguageManager.Instance;
    private readonly string _configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.json");
    private readonly string? _savedConfig;

    public LanguageManagerTests()
    {
        _savedConfig = File.Exists(_configFile) ? File.ReadAllText(_configFile) : null;
        Lm.SetLanguage("zh-CN");
    }

    public void Dispose()
    {
        Lm.SetLanguage("zh-CN");
        if (_savedConfig == null) File.Delete(_configFile);
        else File.WriteAllText(_configFile, _savedConfig);
    }

    [Fact]
    public void ShippedChinese_GivesTextsAndFillsPlaceholders()
    {
        Assert.Equal("保存成功", Lm.GetString("Msg_SaveOk"));
        Assert.Equal("确定删除记录 ID:7（批号 B001）吗？", Lm.F("Fmt_DelRecordConfirm", 7, "B001"));
        Assert.Equal("称重记录_20260102_030405.csv", Lm.F("Fmt_ExportFile", new DateTime(2026, 1, 2, 3, 4, 5)));
        Assert.Equal(18, Lm.GetString("Csv_Header").Split(',').Length);
    }

    [Fact]
    public void SetLanguage_SwitchesToEnglishAndRemembersIt()
    {
        int changed = 0;
        EventHandler h = (_, _) => changed++;
        Lm.LanguageChanged += h;
        try { Lm.SetLanguage("en-US"); }
        finally { Lm.LanguageChanged -= h; }

        Assert.Equal(1, changed);
        Assert.Equal("en-US", Lm.CurrentLanguage);
        Assert.Equal("Saved", Lm.GetString("Msg_SaveOk"));
        Assert.Equal("5 records", Lm.F("Fmt_RecordCount", 5));
        Assert.Contains("en-US", File.ReadAllText(_configFile));
    }

    [Fact]
    public void GetAvailableLanguages_ListsBothWithTheirNames()
    {
        var langs = Lm.GetAvailableLanguages();
        Assert.Contains(("zh-CN", "简体中文"), langs);
        Assert.Contains(("en-US", "English"), langs);
    }

    [Fact]
    public void EveryKeyTheCodeLooksUp_IsInBothLanguageFiles()
    {

        var lookup = new Regex(@"(?:\bGetString|\bF)\(\s*""([^""]+)""");
        var keys = new SortedSet<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(TempDb.RepoRoot(), "src"), "*.cs", SearchOption.AllDirectories))
        {
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") || file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")) continue;
            foreach (var line in File.ReadLines(file))
                if (!line.TrimStart().StartsWith("//"))
                    foreach (Match m in lookup.Matches(line)) keys.Add(m.Groups[1].Value);
        }
        Assert.True(keys.Count > 150, $"only {keys.Count} keys found");

        foreach (var lang in new[] { "zh-CN", "en-US" })
        {
            var strings = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", lang + ".json")))!;
            Assert.Empty(keys.Where(k => !strings.ContainsKey(k)).Select(k => lang + ": " + k));
        }
    }
}
