using System.Net;
using System.Net.Sockets;
using SteelPipeWeighingSystem.Data;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

/// <summary>A temp folder with a fresh SQLite database, removed on dispose.</summary>
public sealed class TempDb : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("spws-").FullName;
    public DatabaseHelper Db { get; }
    public TempDb() => Db = new DatabaseHelper(Path.Combine(Dir, "Data", "weighing.db"));
    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The repository root: the folder above the test output that holds SteelPipeWeighingSystem.sln.</summary>
    public static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "SteelPipeWeighingSystem.sln"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>Waits for a task, failing the test after a timeout.</summary>
    public static T Wait<T>(Task<T> task, int ms = 5000)
    {
        Assert.True(task.Wait(ms), "timed out");
        return task.Result;
    }
}
