/*
 * Checks that SettingsManager loads and saves a JSON settings file in a temp folder for each test.
 * A first load writes the defaults and saved changes load back. A damaged file gives defaults and
 * is left untouched, and blank database fields are filled again.
 */
using System.Text.Json;
using SteelPipeWeighingSystem.Data;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class SettingsManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("spws-set-").FullName;
    /// <summary>
    /// The cfg subfolder does not exist at first, so the first test also needs Load to create it
    /// before writing.
    /// </summary>
    private string PathOf => Path.Combine(_dir, "cfg", "settings.json");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which is
    /// deleted afterwards.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void FirstLoad_WritesDefaults_AndSavedChangesLoadBack()
    {
        var sm = new SettingsManager(PathOf);
        var s = sm.Load();
        Assert.Equal((8088, "Sqlite", "{yyyyMMdd}{seq:4}"), (s.LookupPort, s.DatabaseProvider, s.BatchNoFormat));
        Assert.Equal(8088, JsonDocument.Parse(File.ReadAllText(PathOf)).RootElement.GetProperty("LookupPort").GetInt32());

        s.LookupPort = 9100;
        s.ScaleChannels.Add(new() { Name = "2号秤", ChannelType = "Tcp", Host = "127.0.0.1", TcpPort = 4002 });
        sm.Save(s);
        var back = new SettingsManager(PathOf).Load();
        Assert.Equal((9100, "2号秤", 4002), (back.LookupPort, back.ScaleChannels.Single().Name, back.ScaleChannels[0].TcpPort));
    }

    [Fact]
    public void DamagedFile_GivesDefaults_AndIsLeftForTheUserToMend()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
        File.WriteAllText(PathOf, "{ \"LookupPort\": 9100, ");
        Assert.Equal(8088, new SettingsManager(PathOf).Load().LookupPort);
        Assert.Equal("{ \"LookupPort\": 9100, ", File.ReadAllText(PathOf)); // 未被默认值覆盖
    }

    [Fact]
    public void BlankDatabaseFields_AreFilledAgain_OtherValuesKept()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
        // A whitespace-only value and an empty value both count as blank; LookupPort must keep its
        // value while they are filled in.
        File.WriteAllText(PathOf, "{ \"LookupPort\": 9100, \"DatabaseProvider\": \"  \", \"SqlServerConnection\": \"\" }");
        var s = new SettingsManager(PathOf).Load();
        var d = new SteelPipeWeighingSystem.Models.SystemSettings();
        Assert.Equal((9100, "Sqlite", d.SqlServerConnection), (s.LookupPort, s.DatabaseProvider, s.SqlServerConnection));
    }
}
