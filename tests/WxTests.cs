/*
 * Drives the parents' WeChat pages in the Parent session. Orders for a student whose mobile is
 * Mobile are listed, viewed and paid, a balance is recharged, and the session is ended. PayByWx
 * links the fixture's WeChat payment step to the page's check call, and each test reaches it only
 * after a pay record exists.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The parents' WeChat pages (wx/*), as the seed parent whose mobile is a student's telnumber1.</summary>
[Collection("app")]
public class WxTests
{
    /// <summary>
    /// Students created with this mobile are the ones the Parent session sees; another student's
    /// order is refused as invalid.
    /// </summary>
    const string Mobile = "13800000003";
    readonly AppFixture app;
    public WxTests(AppFixture app) { this.app = app; }

    /// <summary>
    /// Sends the request in the parent's session and parses the JSON answer; form is optional.
    /// </summary>
    JObject Json(string path, Dictionary<string, string> form = null) => JObject.Parse(app.Send(path, AppFixture.Parent, form));

    /// <summary>The payer pays the pay record by WeChat; the answer of wx/pay check.</summary>
    JObject PayByWx(string pay)
    {
        // The record's payid, not its id, is given to MarkWxPaid before check is asked for.
        using (var db = AppFixture.Db()) Wlniao.i.iCommon.MarkWxPaid(db.Pay.Single(a => a.id == pay).payid);
        return Json("/wx/pay/" + pay + "?do=check");
    }

    [Fact]
    public void ParentListsViewsAndPaysAnOrder()
    {
        app.NewTerm();
        var student = app.NewStudent(Mobile);
        var order = app.NewFeeOrder(student, app.NewFeeScale(120), 2);
        Assert.Contains("示例幼教集团", app.Page("/wx/index", AppFixture.Parent));

        var list = Json("/wx/orderlist?do=list&state=-1&rows=100");
        var row = list["rows"].Single(a => (string)a["id"] == order);
        // Two units at 120 give 240.00.
        Assert.Equal("240.00", (string)row["paid"]);
        Assert.Equal("待支付", (string)row["status"]);

        var view = app.Page("/wx/orderview?id=" + order, AppFixture.Parent);
        Assert.Contains("状态：待支付", view);
        Assert.Contains("金额：240.00", view);
        var other = app.NewFeeOrder(app.NewStudent(), app.NewFeeScale(50));
        Assert.Contains("缴费清单无效", app.Page("/wx/orderview?id=" + other, AppFixture.Parent));
        Assert.Contains("缴费清单无效", app.Page("/wx/orderview?id=none", AppFixture.Parent));
        // The pay record id is taken from the /wx/pay/ link in the order view.
        var pay = Regex.Match(view, "/wx/pay/([0-9a-f-]+)").Groups[1].Value;
        // Without toolkitId, the pay page asks to be opened in WeChat; with one, it shows the
        // amount.
        Assert.Contains("请在微信内访问此页面", app.Page("/wx/pay/" + pay, AppFixture.Parent));
        Assert.Contains("金额：240.00", app.Page("/wx/pay/" + pay + "?toolkitId=openid-1", AppFixture.Parent));
        // check before payment answers with errMsg instead of href.
        Assert.Equal("订单暂未支付，请稍后再查询", (string)Json("/wx/pay/" + pay + "?do=check")["errMsg"]);

        // Once the order is paid, check returns an href back to the order view.
        Assert.Equal("/wx/orderview?id=" + order, (string)PayByWx(pay)["href"]);
        Assert.Contains("支付方式：微信支付", app.Page("/wx/orderview?id=" + order, AppFixture.Parent));
        row = Json("/wx/orderlist?do=list&state=1&rows=100")["rows"].Single(a => (string)a["id"] == order);
        Assert.Equal("已支付", (string)row["status"]);
        Assert.Equal("微信支付", (string)row["tiptext"]);
    }

    [Fact]
    public void ParentRechargesAStudent()
    {
        var student = app.NewStudent(Mobile);
        var name = AppFixture.Db().Student.Single(a => a.id == student).name;
        // recharge without a student redirects to /wx/student.
        Assert.Equal("/wx/student", app.Answer("/wx/recharge", AppFixture.Parent).Headers.Location.ToString());
        var form = new Dictionary<string, string> { ["student"] = student, ["amount"] = "" };
        // An empty amount and a zero amount each get their own message, while 80 gives a pay link.
        Assert.Equal("充值金额未填写，请填写", (string)Json("/wx/recharge?do=recharge", form)["errMsg"]);
        form["amount"] = "0";
        Assert.Equal("充值金额必须大于零", (string)Json("/wx/recharge?do=recharge", form)["errMsg"]);
        form["amount"] = "80";
        var href = (string)Json("/wx/recharge?do=recharge", form)["href"];
        Assert.StartsWith("/wx/pay/", href);

        // After payment, check sends the parent to /wx/student, where the balance shows 80.00.
        Assert.Equal("/wx/student", (string)PayByWx(href.Substring("/wx/pay/".Length))["href"]);
        var page = app.Page("/wx/student?student=" + student, AppFixture.Parent);
        Assert.Contains("姓名：" + name, page);
        Assert.Contains("预缴余额：80.00", page);
    }

    [Fact]
    public void ParentLogsOut()
    {
        var answer = app.Answer("/wx/ajax?do=logout", AppFixture.Parent);
        Assert.True((bool)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["success"]);
        // Logout answers success and blanks the wxsid cookie.
        Assert.Contains(answer.Headers.GetValues("Set-Cookie"), c => c.StartsWith("wxsid=;"));
    }
}
