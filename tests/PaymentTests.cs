/*
 * Checks prepayment records and the payment flow: a fee order is turned into a payment with
 * `ToPay`, confirmed in cash, from the prepaid balance or through WeChat, and then shown as a
 * ticket. Each test reads the JSON answers, redirects and the `Pay`, `FeeOrder` and `RetainerFee`
 * rows to see what each step stored. `Prepay` creates and settles a prepayment so that later
 * payments have a balance to draw on. One test fires concurrent confirms to check that a payment
 * is settled once and the balance is not drawn past what was prepaid.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Prepayments (retainer) and payment: topay, pay (cash, prepaid balance, WeChat), ticket, wx_notice.</summary>
[Collection("app")]
public class PaymentTests
{
    readonly AppFixture app;
    public PaymentTests(AppFixture app) { this.app = app; }



    /// <summary>
    /// Payway codes used in this file: 1 is cash, 6 is the prepaid balance; WeChat payments are
    /// stored with 3. The amount is left empty for balance payments.
    /// </summary>
    JObject Confirm(string pay, int payway, string payamount = "") =>
        app.Call("/pay", "confirm", new() { ["id"] = pay, ["payway"] = payway.ToString(), ["payamount"] = payamount });

    /// <summary>A prepayment of the amount for the student, paid in cash; its id.</summary>
    string Prepay(string student, double amount)
    {
        // Type 1 is the prepayment kind that is paid at the desk; the new record's id comes back
        // in `data`.
        var set = app.Call("/retainer", "set", new() { ["organ"] = AppFixture.School, ["student"] = student, ["type"] = "1", ["amount"] = amount.ToString(), ["purpose"] = "tuition" });
        Assert.True((bool)set["success"], set.ToString());
        // Settling it in cash makes it count toward the balance, as the next test shows with
        // `ispay` 1 and balance 100.
        app.PayAtDesk("retainer", (string)set["data"], 1, amount);
        return (string)set["data"];
    }

    [Fact]
    public void RetainerPrepaidRefundedVerifiedListedAndTotalled()
    {
        var student = app.NewStudent();
        Assert.Contains("预缴费", app.Page("/retainer?student=" + student));
        var prepaid = Prepay(student, 100);
        using (var db = AppFixture.Db())
        {
            var row = db.RetainerFee.Single(a => a.id == prepaid);
            Assert.Equal(1, row.ispay);
            Assert.Equal(100, row.balance);
        }
        // A refund of 30 needs verifying; after that its record holds the running balance 100 − 30
        // = 70.
        var refund = app.Call("/retainer", "refund", new() { ["organ"] = AppFixture.School, ["student"] = student, ["amount"] = "30" });
        Assert.True((bool)refund["success"], refund.ToString());
        var verify = app.Call("/retainer", "verify", new() { ["id"] = (string)refund["data"] });
        Assert.True((bool)verify["success"], verify.ToString());
        using (var db = AppFixture.Db()) Assert.Equal(70, db.RetainerFee.Single(a => a.id == (string)refund["data"]).balance);

        var pager = app.Call("/retainer", "pager", new() { ["student"] = student, ["page"] = "1", ["rows"] = "10" });
        // The prepayment and the refund make two rows, with the refund shown as a negative fee.
        Assert.Equal(2, (int)pager["total"]);
        Assert.Equal(new[] { "提现", "预缴" }, pager["rows"].Select(r => (string)r["type"]).OrderBy(t => t).ToArray());
        Assert.Contains(pager["rows"], r => (string)r["fee"] == "- 30.00" && (string)r["balance"] == "￥ 70.00" && ((string)r["student"]).StartsWith("张三"));

        var total = (string)app.Call("/retainer", "total", new() { ["school"] = AppFixture.School })["message"];
        using (var db = AppFixture.Db())
            Assert.EndsWith("总余额￥" + db.RetainerFee.Where(a => a.organ == AppFixture.School && a.ispay == 1).Sum(a => a.amount).ToString("F2"), total);

        // Type 2 is created but not paid here, so it can still be deleted.
        var pending = app.Call("/retainer", "set", new() { ["organ"] = AppFixture.School, ["student"] = student, ["type"] = "2", ["amount"] = "10", ["purpose"] = "tuition" });
        Assert.True((bool)app.Call("/retainer", "del", new() { ["id"] = (string)pending["data"] })["success"]);
        using (var db = AppFixture.Db()) Assert.False(db.RetainerFee.Any(a => a.id == (string)pending["data"]));
    }

    [Fact]
    public void RetainerRulesRefuseMissingFieldsRepeatsPaidRecordsAndTheClerk()
    {
        var student = app.NewStudent();
        var form = new Dictionary<string, string> { ["organ"] = AppFixture.School, ["student"] = student, ["type"] = "1", ["amount"] = "10", ["purpose"] = "tuition" };
        Assert.Equal("缴费学员未选择，请选择", (string)app.Call("/retainer", "set", new(form) { ["student"] = "" })["message"]);
        // An unknown student id gets the same message as an empty one.
        Assert.Equal("缴费学员未选择，请选择", (string)app.Call("/retainer", "set", new(form) { ["student"] = "nobody" })["message"]);
        Assert.Equal("退款学员未选择，请选择", (string)app.Call("/retainer", "refund", new(form) { ["student"] = "nobody" })["message"]);
        Assert.Equal("预缴类型未选择，请选择", (string)app.Call("/retainer", "set", new(form) { ["type"] = "" })["message"]);
        Assert.Equal("金额格式不对", (string)app.Call("/retainer", "set", new(form) { ["amount"] = "abc" })["message"]);
        Assert.Equal("缴费金额不能小于零", (string)app.Call("/retainer", "set", new(form) { ["amount"] = "-1" })["message"]);
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/retainer", "set", form, AppFixture.Clerk)["message"]);
        var elsewhere = app.NewStudent();
        AppFixture.ToSecondSchool(elsewhere);
        // A student moved to the second school is refused for set and refund alike.
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/retainer", "set", new(form) { ["student"] = elsewhere })["message"]);
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/retainer", "refund", new(form) { ["student"] = elsewhere })["message"]);
        Assert.Equal("退款金额未填写，请填写", (string)app.Call("/retainer", "refund", new(form) { ["amount"] = "" })["message"]);

        var prepaid = Prepay(student, 10);
        // A paid prepayment counts as already verified, and deleting it is refused.
        Assert.Equal("此记录已审核，请勿重复操作", (string)app.Call("/retainer", "verify", new() { ["id"] = prepaid })["message"]);
        Assert.Equal("禁止删除已缴费的记录", (string)app.Call("/retainer", "del", new() { ["id"] = prepaid })["message"]);
        var deposit = (string)app.Call("/retainer", "set", new(form) { ["type"] = "2" })["data"];
        // A type 2 record needs no verification.
        Assert.Equal("此记录无须审核", (string)app.Call("/retainer", "verify", new() { ["id"] = deposit })["message"]);
        var refund = (string)app.Call("/retainer", "refund", form)["data"];
        // The clerk may neither verify nor delete a refund.
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/retainer", "verify", new() { ["id"] = refund }, AppFixture.Clerk)["message"]);
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/retainer", "del", new() { ["id"] = refund }, AppFixture.Clerk)["message"]);
        Assert.Equal("请选择需要管理的校园", (string)app.Call("/retainer", "pager")["message"]);
    }

    [Fact]
    public void FeeOrderPaidInCashGivesTheTicket()
    {
        app.NewTerm();
        var student = app.NewStudent();
        var order = app.NewFeeOrder(student, app.NewFeeScale(120.05));
        var pay = app.ToPay("feeorder", order);
        var page = app.Page("/pay?id=" + pay);
        // The pay page shows the exact amount, 120.05, and the admin as payee.
        Assert.Contains("金额：120.05", page);
        Assert.Contains("收款人：管理员", page);

        // Cash is confirmed with the exact amount; the order becomes paid with that sum and links
        // back to the payment id.
        var paid = Confirm(pay, 1, "120.05");
        Assert.True((bool)paid["success"], paid.ToString());
        using (var db = AppFixture.Db())
        {
            var row = db.FeeOrder.Single(a => a.id == order);
            Assert.Equal(1, row.ispay);
            Assert.Equal(120.05, row.paid);
            Assert.Equal(pay, row.payid);
        }
        // Opening the pay page of a settled payment redirects to its ticket.
        var again = app.Answer("/pay?id=" + pay, AppFixture.Admin);
        Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
        Assert.Equal("/ticket?id=" + pay, again.Headers.Location.ToString());

        var ticket = app.Page("/ticket?id=" + pay);
        Assert.Contains("支付方式：现金", ticket);
        Assert.Contains("收款人：管理员", ticket);
        // The ticket total also writes the amount in words.
        Assert.Contains("合计：120.05（壹佰贰拾元零伍分）", ticket);
    }

    [Fact]
    public void PrepaidBalancePaysOnlyWhenEnoughAndAPaidOrderIsNotPaidAgain()
    {
        app.NewTerm();
        var student = app.NewStudent();
        Prepay(student, 50);
        var order = app.NewFeeOrder(student, app.NewFeeScale(80));
        var pay = app.ToPay("feeorder", order);
        Assert.Contains("预缴余额：50.00", app.Page("/pay?id=" + pay));
        // A balance of 50 against an order of 80 is refused, and the payment keeps `paytime` 0.
        Assert.Equal("预缴余额不足，请先充值或使用其它支付方式", (string)Confirm(pay, 6)["message"]);
        using (var db = AppFixture.Db()) Assert.Equal(0, db.Pay.Single(a => a.id == pay).paytime);

        Prepay(student, 50);
        // After a second prepayment the balance is 100, so the confirm succeeds.
        Assert.True((bool)Confirm(pay, 6)["success"]);
        using (var db = AppFixture.Db())
        {
            // Traced: one consume row of type 0 takes −80 and leaves a balance of 100 − 80 = 20,
            // matching the sum of paid amounts.
            var consume = db.RetainerFee.Single(a => a.payid == pay && a.type == 0);
            Assert.Equal(-80, consume.amount);
            Assert.Equal(20, consume.balance);
            Assert.Equal(20, db.RetainerFee.Where(a => a.student == student && a.ispay == 1).Sum(a => a.amount));
        }
        // Asking for a payment of the already paid order answers with `confirm` set.
        Assert.True((bool)JObject.Parse(app.Send("/topay?from=feeorder&fromid=" + order, AppFixture.Admin))["confirm"]);
        // Confirming again redirects to the ticket and does not add a second consume row.
        var again = app.Answer("/pay", AppFixture.Admin, new() { ["method"] = "confirm", ["id"] = pay, ["payway"] = "6" });
        Assert.Equal("/ticket?id=" + pay, again.Headers.Location.ToString());
        using (var db = AppFixture.Db()) Assert.Single(db.RetainerFee.Where(a => a.payid == pay && a.type == 0));
        Assert.Contains("支付方式：预缴抵扣", app.Page("/ticket?id=" + pay));

        // confirms that arrive together take the balance in turn, each payment once
        var other = app.NewStudent();
        Prepay(other, 100);
        var scale = app.NewFeeScale(80);
        // `pays` is lazy, so its `ToPay` calls run one by one while `ToList` below builds the
        // threads, before any thread starts.
        var pays = new[] { app.NewFeeOrder(other, scale), app.NewFeeOrder(other, scale), app.NewFeeOrder(other, scale) }.Select(o => app.ToPay("feeorder", o));
        // Three orders of 80 each get three confirms at once, nine threads in all, against a
        // balance of 100.
        var confirms = pays.SelectMany(p => new[] { p, p, p }).Select(p => new Thread(() => app.Answer("/pay", AppFixture.Admin, new() { ["method"] = "confirm", ["id"] = p, ["payway"] = "6" }))).ToList();
        confirms.ForEach(t => t.Start());
        confirms.ForEach(t => t.Join());
        using (var db = AppFixture.Db())
        {
            // Only one payment fits, leaving 100 − 80 = 20, and it is charged once.
            Assert.Single(db.RetainerFee.Where(a => a.student == other && a.type == 0));
            Assert.Equal(20, db.RetainerFee.Where(a => a.student == other && a.ispay == 1).Sum(a => a.amount));
        }
    }

    [Fact]
    public void WeChatPaymentUnpaidUntilTheNoticeAfterItIsMarkedPaid()
    {
        app.NewTerm();
        var order = app.NewFeeOrder(app.NewStudent(), app.NewFeeScale(35));
        var pay = app.ToPay("feeorder", order);
        var qr = app.Call("/pay", "wx_qrpay", new() { ["id"] = pay });
        Assert.True((bool)qr["success"], qr.ToString());
        Assert.StartsWith("weixin://", (string)qr["data"]);
        Assert.Equal("订单暂未支付，请稍后再查询", (string)app.Call("/pay", "check", new() { ["id"] = pay })["message"]);
        // Before the WeChat side marks the payment paid, both `check` and the unauthenticated
        // notice report it unpaid.
        Assert.Contains("FAIL", app.Send("/wx_notice/" + pay, null));

        string payid;
        // The WeChat-side id is stored on the `Pay` row when the QR payment is made.
        using (var db = AppFixture.Db()) payid = db.Pay.Single(a => a.id == pay).payid;
        Wlniao.i.iCommon.MarkWxPaid(payid);
        // Once that id is marked paid, the notice answers SUCCESS and settles the payment with
        // payway 3 and a paid order.
        Assert.Contains("<return_code><![CDATA[SUCCESS]]></return_code>", app.Send("/wx_notice/" + pay, null));
        using (var db = AppFixture.Db())
        {
            var row = db.Pay.Single(a => a.id == pay);
            Assert.True(row.paytime > 0);
            Assert.Equal(3, row.payway);
            Assert.Equal(1, db.FeeOrder.Single(a => a.id == order).ispay);
        }
        Assert.Contains("支付方式：微信支付", app.Page("/ticket?id=" + pay));

        // A second payment is settled through `check` instead of the notice, also with payway 3.
        var other = app.ToPay("feeorder", app.NewFeeOrder(app.NewStudent(), app.NewFeeScale(35)));
        app.Call("/pay", "wx_qrpay", new() { ["id"] = other });
        using (var db = AppFixture.Db()) Wlniao.i.iCommon.MarkWxPaid(db.Pay.Single(a => a.id == other).payid);
        Assert.True((bool)app.Call("/pay", "check", new() { ["id"] = other })["success"]);
        using (var db = AppFixture.Db()) Assert.Equal(3, db.Pay.Single(a => a.id == other).payway);
    }

    [Fact]
    public void ClerkIsRefusedThePaymentAndBadIdsAreRefused()
    {
        app.NewTerm();
        var pay = app.ToPay("feeorder", app.NewFeeOrder(app.NewStudent(), app.NewFeeScale(20)));
        // A clerk's confirm gets a 403 page with an HTML-encoded message, and so does the clerk's
        // pay page; the payment stays unsettled.
        var refused = app.Answer("/pay", AppFixture.Clerk, new() { ["method"] = "confirm", ["id"] = pay, ["payway"] = "1", ["payamount"] = "20" });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("您暂无进行当前操作的权限", WebUtility.HtmlDecode(refused.Content.ReadAsStringAsync().Result));
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/pay?id=" + pay, AppFixture.Clerk).StatusCode);
        using (var db = AppFixture.Db()) Assert.Equal(0, db.Pay.Single(a => a.id == pay).paytime);

        // `topay` without a `fromid` is refused.
        Assert.Equal("未指定要缴费的单据", (string)JObject.Parse(app.Send("/topay?from=feeorder", AppFixture.Admin))["message"]);
        Assert.Contains("要支付的订单无效", app.Page("/pay?id=nosuch"));
        Assert.Contains("要查看的单据无效", app.Page("/ticket?id=nosuch"));
        // The ticket of an unpaid payment redirects back to its pay page.
        Assert.Equal("/pay?id=" + pay, app.Answer("/ticket?id=" + pay, AppFixture.Admin).Headers.Location.ToString());
    }
}
