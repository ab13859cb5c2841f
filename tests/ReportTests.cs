/*
 * Checks the report pages under /chart against records that each test creates through the shared
 * AppFixture. Those records are a term, a fee scale, students, fee orders paid at the desk or by
 * WeChat, a retainer and a refund. Each test then reads today's report HTML and compares cells by
 * column index. Row finds a table row by exact cell texts, and Money turns blank cells into zero
 * so that summary columns can be summed. PickerTests uses the same fixture to check the ajax
 * pickers and the control panel.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The reports (chart/*), their export and the report entry pages.</summary>
[Collection("app")]
public class ReportTests
{
    readonly AppFixture app;
    public ReportTests(AppFixture app) { this.app = app; }

    static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
    static readonly string Range = "?start=" + Today + "&end=" + Today;



    /// <summary>The cells of the first table row that has cells of all the marker texts.</summary>
    static List<string> Row(string page, params string[] markers)
    {
        // A marker must be a whole cell text between '>' and '<', so "Cash" matches <td>Cash</td>
        // but not <td>Cash 2</td>. The lazy pattern stops at the first </tr>, and without
        // Singleline a row broken over lines is not matched. If no row matches, First throws and
        // the test fails.
        var tr = Regex.Matches(page, "<tr[^>]*>(.*?)</tr>").Select(m => m.Groups[1].Value).First(r => markers.All(m => r.Contains(">" + m + "<")));
        return Regex.Matches(tr, "<td[^>]*>(.*?)</td>").Select(m => m.Groups[1].Value).ToList();
    }

    /// <summary>
    /// Blank cells, such as an unused pay column, count as 0. Other cells parse in the current
    /// culture, so "200.00" gives 200.
    /// </summary>
    static double Money(string cell) => cell == "" ? 0 : double.Parse(cell);

    [Fact]
    public void ReportsListPaidUnpaidRefundedAndRetainerRows()
    {
        app.NewTerm();
        var scale = app.NewFeeScale(100);
        string paid = app.NewStudent(), unpaid = app.NewStudent();
        // The paid student's order is for quantity 2 at 100, so 200 is paid at the desk. The
        // unpaid student's order of 100 stays open.
        app.PayAtDesk("feeorder", app.NewFeeOrder(paid, scale, 2), 1, 200);
        app.NewFeeOrder(unpaid, scale);
        app.NewFeeOrder("nobody", scale);
        app.PayAtDesk("feeorder", app.NewFeeOrder("nobody", scale), 1, 100);
        var retainer = app.Call("/retainer", "set", new() { ["organ"] = AppFixture.School, ["student"] = paid, ["type"] = "2", ["amount"] = "55", ["purpose"] = "保教费" });
        app.PayAtDesk("retainer", (string)retainer["data"], 1, 55);
        Assert.True((bool)app.Call("/refund", "set", new() { ["organ"] = AppFixture.School, ["student"] = paid, ["feescale"] = scale, ["count"] = "1", ["amount"] = "30", ["reasons"] = "退学退费", ["create"] = Today })["success"]);
        string refund, paidName, unpaidName;
        using (var db = AppFixture.Db())
        {
            refund = db.Refund.Single(a => a.student == paid).id;
            paidName = db.Student.Single(a => a.id == paid).name;
            unpaidName = db.Student.Single(a => a.id == unpaid).name;
        }
        Assert.True((bool)app.Call("/refund", "sendto", new() { ["id"] = refund })["success"]);
        Assert.True((bool)app.Call("/refund", "verify", new() { ["id"] = refund })["success"]);

        var skmxb = app.Page("/chart/skmxb" + Range);
        Assert.Contains("收款明细表", skmxb);
        Assert.Equal("200.00", Row(skmxb, paidName)[9]);
        Assert.DoesNotContain(unpaidName, skmxb);

        var qfmxb = app.Page("/chart/qfmxb" + Range);
        Assert.Equal("100.00", Row(qfmxb, unpaidName)[9]);
        Assert.DoesNotContain(paidName, qfmxb);

        var tfmxb = app.Page("/chart/tfmxb" + Range);
        Assert.Equal("30.00", Row(tfmxb, paidName)[6]);

        var stkmx = app.Page("/chart/stkmx" + Range);
        // Receipts and refunds share this report, so a second marker picks either the cash row or
        // the refund row. The refund shows as -30.00.
        Assert.Equal("200.00", Row(stkmx, paidName, "现金")[9]);
        Assert.Equal("-30.00", Row(stkmx, paidName, "退费")[9]);

        var yjfbb = app.Page("/chart/yjfbb" + Range);
        Assert.Equal("55.00", Row(yjfbb, paidName)[4]);
    }

    [Fact]
    public void ReceiptsSummaryColumnsAddUpToTotal()
    {
        app.NewTerm();
        var scale = app.NewFeeScale(100);
        var name = AppFixture.Db().FeeScale.Single(a => a.id == scale).name;
        // Three orders of quantity 1, 2 and 3: 100 is paid at the desk with 1, 200 with 5, and 300
        // by WeChat below.
        app.PayAtDesk("feeorder", app.NewFeeOrder(app.NewStudent(), scale, 1), 1, 100);
        app.PayAtDesk("feeorder", app.NewFeeOrder(app.NewStudent(), scale, 2), 5, 200);
        var order = app.NewFeeOrder(app.NewStudent(), scale, 3);
        // topay creates a pay record for the third order and returns its id. That record's payid
        // is then given to MarkWxPaid, and pay check must succeed.
        var pay = (string)JObject.Parse(app.Send("/topay?from=feeorder&fromid=" + order, AppFixture.Admin))["id"];
        using (var db = AppFixture.Db()) Wlniao.i.iCommon.MarkWxPaid(db.Pay.Single(a => a.id == pay).payid);
        Assert.True((bool)app.Call("/pay", "check", new() { ["id"] = pay })["success"]);

        var page = app.Page("/chart/skhzb" + Range);
        // 序号 代码 名称 单价 数量 | 现金 刷卡 在线支付 预缴抵扣 其他 | 总金额 备注
        var row = Row(page, name);
        // From index 4 the row reads: quantity 6 = 1+2+3, cash 100.00, card blank, online 300.00,
        // retainer blank, other 200.00, total 600.00. So desk pay with 1 lands in cash and desk
        // pay with 5 lands in other.
        Assert.Equal(new[] { "6", "100.00", "", "300.00", "", "200.00", "600.00" }, row.Skip(4).Take(7));
        var total = Row(page, "合计");
        // In the total row, the five pay columns at indexes 5 to 9 must add up to index 10 within
        // two decimal places, with blanks counting as 0.
        Assert.Equal(Money(total[10]), total.Skip(5).Take(5).Sum(Money), 2);
    }

    [Fact]
    public void ReportRefusedWithoutPermissionOrDates()
    {
        // A clerk lacks permission and gets 403. The message in the body is HTML-encoded, so it is
        // decoded before the search.
        var refused = app.Answer("/chart/skmxb" + Range, AppFixture.Clerk);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("您暂无进行当前操作的权限", WebUtility.HtmlDecode(refused.Content.ReadAsStringAsync().Result));
        Assert.Contains("报表开始时间未选择", app.Page("/chart/skhzb?end=" + Today));
        Assert.Contains("报表结束时间未选择", app.Page("/chart/qfmxb?start=" + Today));
    }

    [Fact]
    public void ReportPagesAndExport()
    {
        Assert.Contains("本月：" + DateTime.Now.ToString("yyyy-MM-01"), app.Page("/feechart"));
        Assert.Contains("学号", app.Page("/chart/index" + Range));
        // The POST stores the table, and the GET afterwards returns it as an .xls file named by
        // name, with <br/> stripped: <tr><td>甲<br/></td></tr> comes back as <tr><td>甲</td></tr>.
        Assert.True((bool)JObject.Parse(app.Send("/chart/export2xls", AppFixture.Admin, new() { ["table"] = "<tr><td>甲<br/></td></tr>" }))["success"]);
        var xls = app.Answer("/chart/export2xls?name=report", AppFixture.Admin);
        Assert.Equal("application/ms-excel", xls.Content.Headers.ContentType.MediaType);
        Assert.Contains("report.xls", xls.Content.Headers.ContentDisposition?.ToString() ?? string.Join(";", xls.Headers.GetValues("Content-Disposition")));
        Assert.Contains("<tr><td>甲</td></tr>", xls.Content.ReadAsStringAsync().Result);
    }
}

/// <summary>The pickers (ajax/*) and the control panel.</summary>
[Collection("app")]
public class PickerTests
{
    readonly AppFixture app;
    public PickerTests(AppFixture app) { this.app = app; }

    [Fact]
    public void PickersListTermsClassesAndStudents()
    {
        var term = app.NewTerm();
        var className = "开班" + AppFixture.Next();
        Assert.True((bool)app.Call("/classes", "set", new() { ["name"] = className, ["organ"] = AppFixture.School, ["state"] = "1" })["success"]);
        var classes = AppFixture.Db().Classes.Single(a => a.name == className).id;
        Assert.True((bool)app.Call("/grade", "set", new() { ["term"] = term, ["classes"] = classes, ["grade"] = "Grade-2" })["success"]);
        var student = app.NewStudent();
        string grade, name;
        using (var db = AppFixture.Db())
        {
            grade = db.Grade.Single(a => a.classes == classes && a.term == term).id;
            name = db.Student.Single(a => a.id == student).name;
        }

        // select stores the chosen grade in a select_tree cookie, and tree gets it back through
        // the cookie string that is passed by hand.
        var select = app.Answer("/ajax/select?tree=" + grade, AppFixture.Admin);
        Assert.Contains("select_tree=" + grade, string.Join(";", select.Headers.GetValues("Set-Cookie")));
        var tree = JObject.Parse(app.Send("/ajax/tree?organ=" + AppFixture.School, AppFixture.Admin + "; select_tree=" + grade));
        Assert.Equal(term, (string)tree["term"]);
        Assert.Equal(grade, (string)tree["select"]);
        // The grade node sits under the item with id "101-Grade-2" in the first title, and its
        // text is the class name.
        var item = tree["titles"][0]["items"].Single(a => (string)a["id"] == "101-Grade-2")["items"].Single(a => (string)a["id"] == grade);
        Assert.Equal(className, (string)item["text"]);

        var list = JObject.Parse(app.Send("/ajax/classes?organ=" + AppFixture.School, AppFixture.Admin + "; select_classes=" + classes));
        Assert.Equal(classes, (string)list["classes"]);
        Assert.Contains(list["titles"][0]["items"], a => (string)a["id"] == classes);

        // Searching by the student's name must return just this student. Without organ, the answer
        // is an errmsg instead.
        var students = JObject.Parse(app.Send("/ajax/students?organ=" + AppFixture.School + "&key=" + name, AppFixture.Admin));
        Assert.Equal(student, (string)students["rows"].Single()["id"]);
        Assert.Equal("未指定要获取的Organ", (string)JObject.Parse(app.Send("/ajax/students", AppFixture.Admin))["errmsg"]);
        var query = JArray.Parse(app.Send("/ajax/query?organ=" + AppFixture.School + "&key=" + name, AppFixture.Admin));
        Assert.Equal(student, (string)query.Single()["id"]);
    }

    [Fact]
    public void ControlPageShows()
    {
        Assert.Contains("学校设置", WebUtility.HtmlDecode(app.Send("/control", AppFixture.Admin)));
    }
}
