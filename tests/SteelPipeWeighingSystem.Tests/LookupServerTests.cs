using System.Net.Sockets;
using System.Text;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class LookupServerTests : IDisposable
{
    private readonly TempDb _t = new();
    private readonly int _port = TempDb.FreePort();

    public LookupServerTests() => Assert.True(LookupServer.Start(_t.Db, _port));

    public void Dispose()
    {
        LookupServer.Stop();
        _t.Dispose();
    }

    private string Send(string requestLine)
    {
        using var c = new TcpClient("127.0.0.1", _port) { ReceiveTimeout = 5000 };
        var s = c.GetStream();
        s.Write(Encoding.UTF8.GetBytes(requestLine + "\r\nHost: 127.0.0.1\r\n\r\n"));
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    [Fact]
    public void IndexPage()
    {
        var resp = Send("GET / HTTP/1.1");
        Assert.StartsWith("HTTP/1.1 200 OK", resp);
        Assert.Contains("扫码查询服务运行中", resp);
    }

    [Fact]
    public void Query_ShowsRecordUnderLatestTemplateTitle()
    {
        var old = LabelTemplate.CreateDefault();
        _t.Db.SaveTemplate("旧模板", TemplateSerializer.Serialize(old));
        Thread.Sleep(1100); // UpdateTime 精确到秒
        var tpl = LabelTemplate.CreateDefault();
        tpl.Fields.Single(f => f.Name == "CompanyTitle").Text = "示例钢管<厂>";
        _t.Db.SaveTemplate("新模板", TemplateSerializer.Serialize(tpl));
        _t.Db.InsertRecord(new SteelPipeRecord
        {
            ProductName = "焊接钢管", BatchNo = "202503010012", SerialNo = "202503010830150034", Weight = 1234.5m,
            Team = "3班", CreateTime = new DateTime(2025, 3, 1, 8, 30, 15)
        });

        var resp = Send("GET /q?c=202503010012 HTTP/1.1");
        Assert.StartsWith("HTTP/1.1 200 OK", resp);
        foreach (var s in new[] { "<title>称重记录</title>", "示例钢管&lt;厂&gt;", "焊接钢管", "202503010830150034", "1234.50 kg", "3班", "2025-03-01 08:30:15" })
            Assert.Contains(s, resp);
        int body = resp.IndexOf("\r\n\r\n") + 4;
        int length = int.Parse(resp.Split("\r\n").Single(h => h.StartsWith("Content-Length: "))[16..]);
        Assert.Equal(length, Encoding.UTF8.GetByteCount(resp[body..]));
    }

    [Fact]
    public void Query_UnknownOrMissingCode_OtherPaths_NonGet()
    {
        var unknown = Send("GET /q?c=NOPE%3Cx%3E HTTP/1.1");
        Assert.Contains("未找到记录", unknown);
        Assert.Contains("NOPE&lt;x&gt;", unknown);
        Assert.Contains("缺少查询参数", Send("GET /q HTTP/1.1"));
        Assert.StartsWith("HTTP/1.1 404 Not Found", Send("GET /admin HTTP/1.1"));
        var post = Send("POST /q?c=1 HTTP/1.1");
        Assert.StartsWith("HTTP/1.1 400 Bad Request", post);
        Assert.Contains("仅支持 GET 请求", post);
    }
}
