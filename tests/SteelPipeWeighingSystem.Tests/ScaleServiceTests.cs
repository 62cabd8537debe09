// Scale stand-ins: the TCP scale is this test's own listener on 127.0.0.1 writing frames such as
// "ST,GS,+00123.5kg\r\n"; the serial scale is a socat pseudo-terminal pair, whose refused
// modem-line ioctls (DTR/RTS) stubs/ptyshim accepts (tests/run.sh builds and preloads it).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class ScaleServiceTests
{
    /// <summary>
    /// A complete stable (ST) frame of 123.5 kg ending in CR LF; the tests send it whole or split
    /// into pieces.
    /// </summary>
    private const string Frame = "ST,GS,+00123.5kg\r\n";

    /// <summary>Collects weights and stable weights from a scale service.</summary>
    private sealed class Events
    {
        /// <summary>
        /// BlockingCollection lets Next wait, with a timeout, for weights raised on the service's
        /// reader thread.
        /// </summary>
        public readonly BlockingCollection<WeightReceivedEventArgs> Weights = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps a waiting test from resuming inside the service's
        /// event handler.
        /// </summary>
        public readonly TaskCompletionSource<WeightReceivedEventArgs> Stable = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Incremented with Interlocked because events arrive on other threads; the test reads it
        /// to prove there was only one stable report.
        /// </summary>
        public int StableCount;
        public readonly ConcurrentQueue<string> Errors = new();
        public Events(IScaleService s)
        {
            s.WeightReceived += (_, e) => Weights.Add(e);
            s.WeightStable += (_, e) => { Interlocked.Increment(ref StableCount); Stable.TrySetResult(e); };
            s.PortError += (_, m) => Errors.Enqueue(m);
        }
        public WeightReceivedEventArgs Next()
        {
            // Waits up to 5 s; the failure message includes any PortError text collected so far.
            Assert.True(Weights.TryTake(out var e, 5000), "no weight: " + string.Join(";", Errors));
            return e!;
        }
    }

    private static void AssertWeights(Events ev, Action<string> send)
    {
        // 一帧分两次到达、两帧一次到达都要按行拆开
        send("ST,GS,+001"); send("23.5kg\r\nUS,GS,+00120.0kg\r\n"); send(Frame);
        // The three frames must come back in order: the joined split frame, the unstable 120.0
        // reading, and the whole frame.
        var a = ev.Next();
        Assert.Equal((123.5m, "kg", true, "ST,GS,+00123.5kg"), (a.Weight, a.Unit, a.IsStable, a.RawData));
        var b = ev.Next();
        Assert.Equal((120.0m, false), (b.Weight, b.IsStable));
        Assert.Equal(123.5m, ev.Next().Weight);
        // 读数停止变化 StableDelayMs 后报一次稳定重量；8 秒内回到同一重量不再重复报
        var st = TempDb.Wait(ev.Stable.Task);
        Assert.Equal((123.5m, true), (st.Weight, st.IsStable));
        // Going to 120.0 and back to 123.5 changes the reading, then returns to the weight already
        // reported as stable.
        send("US,GS,+00120.0kg\r\n" + Frame);
        Assert.Equal(120.0m, ev.Next().Weight);
        Assert.Equal(123.5m, ev.Next().Weight);
        // 1.9 s is longer than the 1.5 s StableDelayMs, so a second stable report would have
        // arrived by now.
        Thread.Sleep(1900);
        Assert.Equal(1, ev.StableCount);
    }

    [Fact]
    public void TcpScale_ReportsWeightsAndOneStableWeight()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var ch = new ScaleChannel { Name = "2号秤", ChannelType = "Tcp", Host = "127.0.0.1", TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port, StableDelayMs = 1500 };
        using var svc = new TcpScaleService(ch);
        var ev = new Events(svc);
        try
        {
            Assert.True(svc.Open());
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            // A 30 ms pause after each write keeps the pieces arriving as separate reads.
            AssertWeights(ev, s => { stream.Write(Encoding.ASCII.GetBytes(s)); Thread.Sleep(30); });
            Assert.True(svc.IsOpen);
            // 重连：旧读取循环退出时不得关掉新连接
            Assert.True(svc.Open());
            // The second Open makes a new connection, accepted here. The weight must arrive on it
            // and the service must still be open afterwards.
            using var again = TempDb.Wait(listener.AcceptTcpClientAsync());
            again.GetStream().Write(Encoding.ASCII.GetBytes(Frame));
            Assert.Equal(123.5m, ev.Next().Weight);
            Assert.True(svc.IsOpen);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void TcpScale_ErrorsWithoutHostOrListener()
    {
        using var noHost = new TcpScaleService(new ScaleChannel { ChannelType = "Tcp", Host = "" });
        var ev1 = new Events(noHost);
        // Without a host, Open fails at once and raises exactly one PortError.
        Assert.False(noHost.Open());
        Assert.Contains("未配置串口服务器IP", Assert.Single(ev1.Errors));

        // FreePort gives a port with no listener, so the connection is refused.
        using var refused = new TcpScaleService(new ScaleChannel { ChannelType = "Tcp", Host = "127.0.0.1", TcpPort = TempDb.FreePort() });
        var err = new TaskCompletionSource<string>();
        refused.PortError += (_, m) => err.TrySetResult(m);
        Assert.True(refused.Open()); // 连接在后台进行，失败经 PortError 报告
        Assert.StartsWith("打开TCP连接失败", TempDb.Wait(err.Task));
        Assert.False(refused.IsOpen);
    }

    [Fact]
    public void SerialScale_ReportsWeightsAndOneStableWeight()
    {
        string dir = Directory.CreateTempSubdirectory("spws-pty-").FullName;
        string a = Path.Combine(dir, "scale"), b = Path.Combine(dir, "pc");
        // socat links two raw pseudo-terminals without echo. The service opens the pc end, and the
        // test writes frames to the scale end.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}") { RedirectStandardError = true })!;
        try
        {
            // Waits up to 5 s for socat to create both links.
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++) Thread.Sleep(50);
            var ch = new ScaleChannel { Name = "1号秤", PortName = b, StableDelayMs = 1500 };
            using var svc = new SerialPortService(ch);
            var ev = new Events(svc);
            Assert.True(svc.Open(), "open failed (is LD_PRELOAD=stubs/ptyshim/ptyshim.so set? run tests/run.sh): " + string.Join(";", ev.Errors));
            using var scale = new FileStream(a, FileMode.Open, FileAccess.Write);
            // Flush sends each piece through the FileStream buffer at once, so the 30 ms gaps
            // really separate the reads.
            AssertWeights(ev, s => { scale.Write(Encoding.ASCII.GetBytes(s)); scale.Flush(); Thread.Sleep(30); });
        }
        finally
        {
            // Kill may fail if socat has already exited; the error is ignored so the folder is
            // still deleted.
            try { socat.Kill(); socat.WaitForExit(2000); } catch { }
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ChannelManager_StartAll_OpensEnabledChannelsOnly_TaggedWithName()
    {
        var on = new TcpListener(IPAddress.Loopback, 0);
        var off = new TcpListener(IPAddress.Loopback, 0);
        on.Start(); off.Start();
        // Two TCP channels go to separate listeners; the second has Enabled false, and the asserts
        // check it is never opened.
        var settings = new SystemSettings
        {
            ScaleChannels =
            {
                new ScaleChannel { Name = "东磅", ChannelType = "Tcp", Host = "127.0.0.1", TcpPort = ((IPEndPoint)on.LocalEndpoint).Port },
                new ScaleChannel { Name = "西磅", ChannelType = "Tcp", Host = "127.0.0.1", TcpPort = ((IPEndPoint)off.LocalEndpoint).Port, Enabled = false },
            }
        };
        using var mgr = new ScaleChannelManager(settings);
        var got = new TaskCompletionSource<ScaleDataEvent>();
        mgr.WeightReceived += (_, e) => got.TrySetResult(e);
        try
        {
            mgr.StartAll();
            // Only the enabled channel gets a service, keyed by its channel name.
            Assert.Equal(new[] { "东磅" }, mgr.Services.Keys);
            Assert.Equal(new[] { "东磅" }, mgr.ChannelNames);
            using var client = on.AcceptTcpClient();
            client.GetStream().Write(Encoding.ASCII.GetBytes(Frame));
            var e = TempDb.Wait(got.Task);
            // The manager tags each weight with the name of the channel it came from.
            Assert.Equal(("东磅", 123.5m), (e.ChannelName, e.Args.Weight));
            // No pending connection on the disabled channel's listener shows that it was never
            // dialled.
            Assert.False(off.Pending());
            mgr.StopAll();
            // StopAll must remove every service.
            Assert.Empty(mgr.Services);
        }
        finally { on.Stop(); off.Stop(); }
    }
}
