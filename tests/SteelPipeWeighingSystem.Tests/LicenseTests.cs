using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

/// <summary>
/// Both services keep their files (license.dat, online_lic.dat) in the program folder, here the
/// test output folder; the tests move any existing ones aside and put them back.
/// </summary>
public class LicenseTests : IDisposable
{
    private static readonly string[] Files =
        { LicenseService.LicenseFilePath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "online_lic.dat") };

    public LicenseTests()
    {
        foreach (var f in Files) if (File.Exists(f)) File.Move(f, f + ".bak", true);
    }

    public void Dispose()
    {
        foreach (var f in Files)
        {
            File.Delete(f);
            if (File.Exists(f + ".bak")) File.Move(f + ".bak", f);
        }
    }

    [Fact]
    public void FirstStart_GivesThirtyDayTrial_WrongCodeIsRefusedAndChangesNothing()
    {
        var first = LicenseService.CheckLicense();
        Assert.Equal((LicenseType.Trial, 30, 30, false), (first.Type, first.TrialDaysLeft, first.TotalTrialDays, first.IsExpired));
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", first.MachineCode);
        Assert.Equal(LicenseService.GetMachineCode(), first.MachineCode);
        byte[] file = File.ReadAllBytes(LicenseService.LicenseFilePath);

        foreach (var code in new[] { "not-base64!", Convert.ToBase64String(new byte[256]), "" })
        {
            Assert.False(LicenseService.TryActivate(code, out var error));
            Assert.False(string.IsNullOrEmpty(error));
        }
        Assert.Equal(file, File.ReadAllBytes(LicenseService.LicenseFilePath));
        var again = LicenseService.CheckLicense();
        Assert.Equal((LicenseType.Trial, 30), (again.Type, again.TrialDaysLeft));

        // 被改动的许可文件视为首次启动，不会变成已注册
        File.WriteAllText(LicenseService.LicenseFilePath, "garbage");
        Assert.Equal(LicenseType.Trial, LicenseService.CheckLicense().Type);
    }

    [Fact]
    public async Task Online_UnreachableServerWithoutCache()
    {
        string url = $"http://127.0.0.1:{TempDb.FreePort()}/license.php";
        var r = await OnlineLicenseService.CheckAsync(url, LicenseService.GetMachineCode());
        Assert.Equal((false, false, "offline-no-cache", ""), (r.Success, r.Reachable, r.Message, r.Expires));
    }

    [Fact]
    public void Online_ParseAndVerifyRefusals()
    {
        const string code = "0123-4567-89AB-CDEF";
        string Msg(string json) { var r = OnlineLicenseService.ParseAndVerify(json, code); Assert.False(r.Success); return r.Message; }

        Assert.Equal("none", Msg("{\"status\":\"none\"}"));
        Assert.Equal("error", Msg("{\"status\":\"banned\"}"));
        Assert.Equal("error", Msg("<html>502</html>"));
        Assert.Equal("code-mismatch", Msg("{\"status\":\"ok\",\"code\":\"FFFF-4567-89AB-CDEF\",\"expires\":\"9999-12-31\",\"lic\":\"AAAA\"}"));
        string forged = Convert.ToBase64String(new byte[256]);
        Assert.Equal("sig-fail", Msg($"{{\"status\":\"ok\",\"code\":\"0123456789abcdef\",\"expires\":\"9999-12-31\",\"lic\":\"{forged}\"}}"));
        Assert.Equal("sig-fail", Msg("{\"status\": \"ok\", \"code\": \"0123-4567-89AB-CDEF\", \"expires\": \"9999-12-31\"}"));
    }
}
