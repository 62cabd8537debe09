/*
 * Runs the client services against a local HTTP server process from the stubs folder: online
 * licence checks, update discovery with download and launch, and cloud sync of records.
 * RemoteServerFixture starts that server once for the whole collection, on a free loopback port,
 * with its own temp folder. The server serves files from that folder, so tests drop version.json
 * or packages there and read sync.log back. The tests move program-folder files aside and rewrite
 * PATH, so the collection runs without parallelism, and WithFileAside restores each file
 * afterwards.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

/// <summary>
/// Starts the remote-server stand-in (stubs/RemoteServer, built with the tests) on a free port of
/// 127.0.0.1 with a temp folder, and stops it at the end.
/// </summary>
public sealed class RemoteServerFixture : IDisposable
{
    public string Root { get; }
    /// <summary>
    /// Created with the fixture and passed to the server as its folder; Dispose deletes it.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("spws-remote-").FullName;
    public string Url { get; }
    private readonly Process _p;

    public RemoteServerFixture()
    {
        Root = TempDb.RepoRoot();
        // 与测试相同的构建配置（bin/<配置>/<框架>/）
        string config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // The server DLL is looked up under the repository root using the tests' own configuration
        // name, so the tests and the server must be built with the same configuration.
        string dll = Path.Combine(Root, "stubs", "RemoteServer", "bin", config, "net10.0", "RemoteServer.dll");
        int port = TempDb.FreePort();
        Url = $"http://127.0.0.1:{port}/";
        // stdout is redirected and decoded as UTF-8, because startup is detected from a line of
        // output text.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        foreach (var a in new[] { dll, port.ToString(), Dir }) psi.ArgumentList.Add(a);
        _p = Process.Start(psi)!;
        // Reads lines until the startup banner appears. ReadLine returning null means the process
        // closed its output, and that counts as failure.
        var started = Task.Run(() =>
        {
            string? line;
            while ((line = _p.StandardOutput.ReadLine()) != null)
                if (line.StartsWith("RemoteServer 已启动")) return true;
            return false;
        });
        // The server gets 30 s to start. On timeout or early exit the process is killed and the
        // folder removed before throwing, since a constructor that throws leaves no fixture for
        // anyone to dispose.
        if (!started.Wait(30000) || !started.Result)
        {
            Dispose();
            throw new InvalidOperationException("RemoteServer did not start: " + dll);
        }
        _ = _p.StandardOutput.ReadToEndAsync(); // 继续读走请求日志，免得管道写满
    }

    public void Dispose()
    {
        // Errors are swallowed so that cleanup carries on when the process has already exited.
        try { _p.Kill(); _p.WaitForExit(5000); } catch { }
        _p.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>
/// These tests move the program-folder files (online_lic.dat, settings.json) aside and change PATH,
/// so they run alone.
/// </summary>
[CollectionDefinition(nameof(RemoteServerTests), DisableParallelization = true)]
public class RemoteServerCollection : ICollectionFixture<RemoteServerFixture> { }

/// <summary>
/// Through the collection definition above, all tests in this class share one RemoteServerFixture
/// and never run in parallel with each other.
/// </summary>
[Collection(nameof(RemoteServerTests))]
public class RemoteServerTests
{
    private readonly RemoteServerFixture _s;
    public RemoteServerTests(RemoteServerFixture s) => _s = s;

    /// <summary>Runs body with the program-folder file moved aside, then puts it back.</summary>
    private static async Task WithFileAside(string name, Func<string, Task> body)
    {
        // The file lives in the application's base folder, where the services look for it.
        string f = Path.Combine(AppContext.BaseDirectory, name);
        // Overwrites any leftover .bak file instead of failing on it.
        if (File.Exists(f)) File.Move(f, f + ".bak", true);
        try { await body(f); }
        finally
        {
            // Whatever body wrote is always removed; the original comes back only if one existed.
            File.Delete(f);
            if (File.Exists(f + ".bak")) File.Move(f + ".bak", f);
        }
    }

    [Fact]
    public Task OnlineLicense_StandInRefuses_NoCacheWritten() => WithFileAside("online_lic.dat", async cache =>
    {
        // The server answers without granting a licence, so the expected result shows reachable
        // but not successful, and no cache file may appear.
        var r = await OnlineLicenseService.CheckAsync(_s.Url + "license.php", LicenseService.GetMachineCode());
        Assert.Equal((true, false, "none"), (r.Reachable, r.Success, r.Message));
        Assert.False(File.Exists(cache));
    });

    [Fact]
    public void Update_ReadsVersionFile_ComparesVersions_DownloadsAndLaunchesPackage()
    {
        // A GUID in the name keeps this package from clashing with other files in the shared temp
        // download folder.
        string pkg = $"spws-update-{Guid.NewGuid():N}.zip";
        byte[] data = Encoding.UTF8.GetBytes("更新包内容");
        File.WriteAllBytes(Path.Combine(_s.Dir, pkg), data);
        File.WriteAllText(Path.Combine(_s.Dir, "version.json"),
            $"{{\"CurrentVersion\":\"99.1.0\",\"Notes\":\"修复若干问题\",\"UpdateUrl\":\"{_s.Url}{pkg}\"}}");

        var info = UpdateService.FetchUpdateInfo(_s.Url);
        Assert.NotNull(info);
        Assert.Equal(("", "99.1.0", "修复若干问题"), (UpdateService.LastError, info.CurrentVersion, info.Notes));
        Assert.True(UpdateService.IsNewerThanCurrent(info));
        string current = typeof(UpdateService).Assembly.GetName().Version!.ToString();
        // An equal version and an older one must both count as not newer.
        Assert.False(UpdateService.IsNewerThanCurrent(new UpdateInfo { CurrentVersion = current }));
        Assert.False(UpdateService.IsNewerThanCurrent(new UpdateInfo { CurrentVersion = "0.9" }));

        // 系统外壳打开：Linux 上为 xdg-open，由 stubs/xdg-open 替身记录参数
        string log = Path.Combine(_s.Dir, "xdg-open.log");
        string? path = Environment.GetEnvironmentVariable("PATH");
        // The stubs folder is put first on PATH so its xdg-open is found before any system one;
        // both variables are restored in finally.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(_s.Root, "stubs") + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
        try { Assert.True(UpdateService.DownloadAndLaunch(info.UpdateUrl!), UpdateService.LastError); }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", null);
        }
        // The download is expected in the temp folder's SteelPipeWeighingUpdate subfolder, under
        // its name on the server.
        string file = Path.Combine(Path.GetTempPath(), "SteelPipeWeighingUpdate", pkg);
        try
        {
            Assert.Equal(data, File.ReadAllBytes(file));
            // Launching runs in another process, so the log is polled for up to 5 s (100 × 50 ms)
            // before its line, the downloaded path, is compared.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
            Assert.Equal(file, File.ReadAllText(log).Trim());
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Update_MissingVersionFile_ReportedThroughLastError()
    {
        Assert.Null(UpdateService.FetchUpdateInfo(_s.Url + "no-such-folder/"));
        // For a missing version.json the method returns null and the HTTP status text ends up in
        // LastError.
        Assert.Contains("404", UpdateService.LastError);
    }

    [Fact]
    public Task CloudSync_PushRecord_DeliversRecordToServerFromSettings() => WithFileAside("settings.json", async settings =>
    {
        // 程序目录即当前目录，服务读取的 settings.json 就是这一份
        Assert.Equal(Path.GetFullPath("settings.json"), settings);
        // Points UpdateServerUrl at the local server, so PushRecord delivers the record there.
        File.WriteAllText(settings, $"{{\"UpdateServerUrl\":\"{_s.Url}\"}}");
        var rec = new SteelPipeRecord { BatchNo = "20240501-0007", SerialNo = "S0007", ProductName = "无缝钢管", Weight = 123.5m };
        var done = new TaskCompletionSource<bool>();
        CloudSyncService.PushRecord(rec, ok => done.SetResult(ok));
        // PushRecord reports through its callback; the wait fails if the callback has not run
        // after 15 s.
        Assert.True(await done.Task.WaitAsync(TimeSpan.FromSeconds(15)));

        // Exactly one line, so this push must be the only one the fixture's server has logged.
        string line = Assert.Single(File.ReadAllLines(Path.Combine(_s.Dir, "sync.log")));
        var got = JsonSerializer.Deserialize<SteelPipeRecord>(line)!;
        Assert.Equal((rec.BatchNo, rec.SerialNo, rec.ProductName, rec.Weight), (got.BatchNo, got.SerialNo, got.ProductName, got.Weight));
    });
}
