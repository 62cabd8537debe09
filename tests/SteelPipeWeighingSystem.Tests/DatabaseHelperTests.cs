using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using Xunit;

namespace SteelPipeWeighingSystem.Tests;

public class DatabaseHelperTests : IDisposable
{
    private readonly TempDb _t = new();
    public void Dispose() => _t.Dispose();

    private static SteelPipeRecord Rec(string batch, string serial, decimal weight, string team, DateTime time, string product = "焊接钢管") => new()
    {
        ProductName = product, Specification = "DN100×4.0×6000mm", SteelGrade = "Q235B", BatchNo = batch,
        SerialNo = serial, Quantity = 19, Weight = weight, Team = team, Inspector = "王某某",
        ScaleNo = "1号秤", ExecStandard = "GB/T 3091-2015", QrCode = "qr", Barcode = "bc",
        ProductionDate = time.Date, CreateTime = time, Remark = "备注"
    };

    [Fact]
    public void Record_SaveUpdateDeleteAndReadBack()
    {
        var db = _t.Db;
        var time = new DateTime(2025, 3, 1, 8, 30, 15);
        int id = db.InsertRecord(Rec("202503010001", "202503010830150001", 1234.5m, "1班", time));
        var r = db.GetRecordById(id)!;
        Assert.Equal(("焊接钢管", "202503010001", 1234.5m, "1号秤", time, false),
            (r.ProductName, r.BatchNo, r.Weight, r.ScaleNo, r.CreateTime, r.IsPrinted));

        r.Weight = 999m; r.Remark = "改"; r.IsPrinted = true;
        Assert.True(db.UpdateRecord(r));
        r = db.GetRecordById(id)!;
        Assert.Equal((999m, "改", true), (r.Weight, r.Remark, r.IsPrinted));

        Assert.True(db.DeleteRecord(id));
        Assert.Null(db.GetRecordById(id));
        Assert.False(db.DeleteRecord(id));
    }

    [Fact]
    public void QueryRecords_ByKeywordBatchAndDateRange()
    {
        var db = _t.Db;
        db.InsertRecord(Rec("B1", "S1", 100m, "1班", new DateTime(2025, 1, 1, 10, 0, 0), "螺旋钢管"));
        db.InsertRecord(Rec("B2", "S2", 200m, "2班", new DateTime(2025, 1, 2, 23, 59, 0)));
        db.InsertRecord(Rec("B3", "S3", 300m, "2班", new DateTime(2025, 1, 3, 0, 0, 0)));

        Assert.Equal(new[] { "B1" }, db.QueryRecords("螺旋").Select(r => r.BatchNo));
        Assert.Equal(new[] { "B2" }, db.QueryRecords(batchNo: "B2").Select(r => r.BatchNo));
        Assert.Equal(new[] { "B2", "B1" }, db.QueryRecords(endDate: new DateTime(2025, 1, 2)).Select(r => r.BatchNo));
        Assert.Equal(new[] { "B3", "B2" }, db.QueryRecords(startDate: new DateTime(2025, 1, 2)).Select(r => r.BatchNo));
        Assert.Equal(3, db.QueryRecords().Count);
    }

    [Fact]
    public void Statistics_TotalsAndGroupsByTeamAndDay()
    {
        var db = _t.Db;
        db.InsertRecord(Rec("B1", "S1", 100m, "1班", new DateTime(2025, 1, 1, 10, 0, 0)));
        db.InsertRecord(Rec("B2", "S2", 200m, "2班", new DateTime(2025, 1, 2, 11, 0, 0)));
        db.InsertRecord(Rec("B3", "S3", 400m, "2班", new DateTime(2025, 1, 2, 12, 0, 0)));

        Assert.Equal((3, 700m), db.GetStatistics());
        Assert.Equal((2, 600m), db.GetStatistics(new DateTime(2025, 1, 2), new DateTime(2025, 1, 2)));
        Assert.Equal((0, 0m), db.GetStatistics(new DateTime(2026, 1, 1)));

        var teams = db.GetGroupStatistics("Team");
        Assert.Equal(new[] { "2班", "1班" }, teams.Select(g => g.GroupName));
        var t2 = teams[0];
        Assert.Equal((2, 600m, 300m, 400m, 200m, 38), (t2.RecordCount, t2.TotalWeight, t2.AvgWeight, t2.MaxWeight, t2.MinWeight, t2.TotalQuantity));
        Assert.Equal(6.0 / 7, t2.Percent, 6);

        var days = db.GetGroupStatistics("Day", new DateTime(2025, 1, 1), new DateTime(2025, 1, 1));
        Assert.Equal(("2025-01-01", 1, 100m), (days.Single().GroupName, days[0].RecordCount, days[0].TotalWeight));
    }

    [Fact]
    public void GetNextNumbering_StartsFromTheDaysRecordsAndCounts()
    {
        var db = _t.Db;
        Assert.Equal((1, 1), db.GetNextNumbering("20250101"));
        Assert.Equal((2, 2), db.GetNextNumbering("20250101"));
        // 当日已有记录（升级前的存量数据）时，从记录里的最大序号接着数
        db.InsertRecord(Rec("202501020007", "202501020930000003", 1m, "", new DateTime(2025, 1, 2)));
        Assert.Equal((8, 4), db.GetNextNumbering("20250102"));
        Assert.Equal((3, 3), db.GetNextNumbering("20250101"));
    }

    [Fact]
    public void Products_WithSpecs_DeleteProductRemovesItsSpecs()
    {
        var db = _t.Db;
        int pid = db.InsertProduct(new ProductInfo { ProductName = "焊接钢管", SteelGrade = "Q235B", ExecStandard = "GB/T 3091" });
        int other = db.InsertProduct(new ProductInfo { ProductName = "镀锌钢管" });
        int sid = db.InsertSpec(new ProductSpec { ProductId = pid, Dn = "DN100", Od = 114.3, WallThickness = 4, Length = 6000, DisplayText = "DN100/OD114.3×4×6000mm", Quantity = 19 });
        db.InsertSpec(new ProductSpec { ProductId = pid, Dn = "DN50", DisplayText = "DN50", Quantity = 37 });
        db.InsertSpec(new ProductSpec { ProductId = other, Dn = "DN80", DisplayText = "DN80" });

        var p = db.GetAllProducts().Single(x => x.Id == pid);
        p.SteelGrade = "Q345B";
        Assert.True(db.UpdateProduct(p));
        Assert.Equal("Q345B", db.GetAllProducts().Single(x => x.Id == pid).SteelGrade);

        var specs = db.GetSpecsByProduct(pid);
        Assert.Equal(new[] { "DN100", "DN50" }, specs.Select(s => s.Dn));
        Assert.Equal((114.3, 19), (specs[0].Od, specs[0].Quantity));
        specs[0].Quantity = 20;
        Assert.True(db.UpdateSpec(specs[0]));
        Assert.Equal(new[] { 20 }, db.GetSpecQuantities(pid, "DN100/OD114.3×4×6000mm"));
        Assert.True(db.DeleteSpec(sid));

        Assert.True(db.DeleteProduct(pid));
        Assert.Empty(db.GetSpecsByProduct(pid));
        Assert.Single(db.GetSpecsByProduct(other));
        Assert.Equal(new[] { other }, db.GetAllProducts().Select(x => x.Id));
    }

    [Fact]
    public void Teams_WithLogins_AndLiteralWildcardsInNameSuggestions()
    {
        var db = _t.Db;
        int id = db.InsertTeam(new TeamInfo { TeamName = "1班", Inspector = "张三", Username = "a_b", Password = "pw", IsAdmin = true });
        db.InsertTeam(new TeamInfo { TeamName = "2班", Username = "axb" });
        db.InsertTeam(new TeamInfo { TeamName = "3班", Username = "a%c" });

        var t = db.GetTeamByUsername("a_b")!;
        Assert.Equal((id, "1班", "pw", true), (t.Id, t.TeamName, t.Password, t.IsAdmin));
        Assert.Null(db.GetTeamByUsername("nobody"));

        Assert.Equal(new[] { "a_b" }, db.GetUsernamesLike("a_"));
        Assert.Equal(new[] { "a%c" }, db.GetUsernamesLike("a%"));
        Assert.Equal(3, db.GetUsernamesLike("a").Count);
        Assert.Empty(db.GetUsernamesLike(" "));

        t.Password = "new"; t.IsAdmin = false;
        Assert.True(db.UpdateTeam(t));
        Assert.Equal(("new", false), (db.GetTeamByUsername("a_b")!.Password, db.GetTeamByUsername("a_b")!.IsAdmin));
        Assert.True(db.DeleteTeam(id));
        Assert.Equal(new[] { "2班", "3班" }, db.GetAllTeams().Select(x => x.TeamName));
    }

    [Fact]
    public void Inspectors_AddRenameDelete()
    {
        var db = _t.Db;
        int a = db.InsertInspector(new InspectorInfo { Name = "王某某" });
        int b = db.InsertInspector(new InspectorInfo { Name = "李某某" });
        Assert.True(db.UpdateInspector(new InspectorInfo { Id = a, Name = "赵某某" }));
        Assert.True(db.DeleteInspector(b));
        Assert.Equal(new[] { (a, "赵某某") }, db.GetAllInspectors().Select(i => (i.Id, i.Name)));
        // 删除后空出的 Id 被下一条复用
        Assert.Equal(b, db.InsertInspector(new InspectorInfo { Name = "钱某某" }));
    }

    [Fact]
    public void LabelTemplates_SaveUpdateLatestNamesDelete()
    {
        var db = _t.Db;
        db.SaveTemplate("A", "a1");
        db.SaveTemplate("B", "b1");
        Thread.Sleep(1100); // UpdateTime 精确到秒
        db.SaveTemplate("A", "a2");

        Assert.Equal("a2", db.GetTemplate("A"));
        Assert.Equal(new[] { "A", "B" }, db.GetTemplateNames());
        Assert.Equal("a2", db.GetLatestTemplate());
        Assert.True(db.DeleteTemplate("A"));
        Assert.Null(db.GetTemplate("A"));
        Assert.Equal("b1", db.GetLatestTemplate());
        Assert.False(db.DeleteTemplate("A"));
    }

    [Fact]
    public void OperationLogs_WrittenByLogService_QueryByUserAndType_Clear()
    {
        var db = _t.Db;
        LogService.Initialize(db);
        try
        {
            LogService.CurrentUser = "admin";
            LogService.LogLogin("admin", true);
            LogService.LogSettings("修改打印设置");
            LogService.CurrentUser = "op1";
            LogService.LogWeighing(5, "焊接钢管", 12.5m);

            var mine = db.QueryOperationLogs(username: "admin");
            Assert.Equal(new[] { "设置", "登录" }, mine.Select(l => l.OperationType));
            var weigh = db.QueryOperationLogs(operationType: "称重").Single();
            Assert.Equal(("op1", "成功"), (weigh.Username, weigh.Result));
            Assert.Contains("12.50kg", weigh.Description);
            Assert.Equal(3, db.QueryOperationLogs(startDate: DateTime.Today, endDate: DateTime.Today).Count);

            Assert.Equal(3, db.ClearOperationLogs());
            Assert.Empty(db.QueryOperationLogs());
        }
        finally { LogService.CurrentUser = "系统"; }
    }
}
