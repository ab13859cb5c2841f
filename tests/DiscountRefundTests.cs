/*
 * These tests drive the discount and refund features over HTTP through the shared AppFixture,
 * acting as the seed admin unless a test passes the clerk's sid. Each test then checks the JSON
 * answer, the page text or the database rows. Every test makes its own student and fee items,
 * whose names come from AppFixture.Next, so rows left by other tests in the collection are not
 * picked up. Across the review steps the tests assert these states: 0 for a new refund, 2 after
 * sendto, 1 after reback and 3 after verify.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static AppFixture;

/// <summary>Discounts (/discount, /discountall) and refunds (/refund, /refundall).</summary>
[Collection("app")]
public class DiscountRefundTests
{
    /// <summary>
    /// The message the app answers when the caller lacks the right. The tests expect it for the
    /// clerk, and also for the admin when the student has been moved to school 102.
    /// </summary>
    const string Denied = "您暂无进行当前操作的权限";
    readonly AppFixture app;
    public DiscountRefundTests(AppFixture app) { this.app = app; }



    /// <summary>
    /// NewStudent returns only the id, so the generated name is read back here to look for it in
    /// page text and pager rows.
    /// </summary>
    static string StudentName(string student)
    {
        using var db = AppFixture.Db();
        return db.Student.Single(a => a.id == student).name;
    }

    /// <summary>
    /// Reads the Refund row when refund is true, otherwise the Discount row; Single throws if the
    /// id is gone.
    /// </summary>
    static int State(string id, bool refund = false)
    {
        using var db = AppFixture.Db();
        return refund ? db.Refund.Single(a => a.id == id).state : db.Discount.Single(a => a.id == id).state;
    }

    /// <summary>
    /// Posts method=set to /discount for the seed school. The mode and amount go as raw strings so
    /// the tests can send malformed values such as "八折" or "".
    /// </summary>
    JObject SetDiscount(string student, string scale, string mode, string quotiety, string reasons = "家庭困难", string sid = AppFixture.Admin) =>
        app.Call("/discount", "set", new()
        {
            ["organ"] = AppFixture.School, ["student"] = student, ["feescale"] = scale,
            ["mode"] = mode, ["quotiety"] = quotiety, ["reasons"] = reasons
        }, sid);

    /// <summary>A discount of the student on the fee item, set as the admin; its id.</summary>
    string NewDiscount(string student, string scale, string mode, string quotiety)
    {
        var r = SetDiscount(student, scale, mode, quotiety);
        Assert.True(Ok(r), r.ToString());
        using var db = AppFixture.Db();
        return db.Discount.Single(a => a.student == student && a.feescale == scale).id;
    }

    /// <summary>
    /// count defaults to one unit, and create is a date typed as yyyy-MM-dd.
    /// </summary>
    JObject SetRefund(string student, string scale, string amount, string create, string reasons, string count = "1", string sid = AppFixture.Admin) =>
        app.Call("/refund", "set", new()
        {
            ["organ"] = AppFixture.School, ["student"] = student, ["feescale"] = scale,
            ["count"] = count, ["amount"] = amount, ["create"] = create, ["reasons"] = reasons
        }, sid);


    [Fact]
    public void DiscountIsSentTakenBackVerifiedListedAndDeleted()
    {
        // Mode "0" with 0.8 is a discount to 80% of the price, shown below as "8.0折".
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        var name = StudentName(student);
        Assert.Contains(name, app.Page("/discount?student=" + student));
        var id = NewDiscount(student, scale, "0", "0.8");
        // Runs a review step on this discount by posting only its id and the method name.
        JObject Do(string m) => app.Call("/discount", m, new() { ["id"] = id });
        // The round trip is sendto to 2, reback to 1, then sendto and verify to 3. This shows a
        // discount that was taken back can be sent again.
        Assert.True(Ok(Do("sendto")));
        Assert.Equal(2, State(id));
        Assert.True(Ok(Do("reback")));
        Assert.Equal(1, State(id));
        Assert.True(Ok(Do("sendto")));
        Assert.True(Ok(Do("verify")));
        Assert.Equal(3, State(id));

        var row = (JObject)((JArray)app.Call("/discount", "pager", new() { ["student"] = student })["rows"]).Single();
        Assert.Equal("打折", (string)row["feemode"]);
        Assert.Equal("8.0折", (string)row["quotiety"]);
        Assert.Equal(3, (int)row["state"]);

        // The /discountall page prints whether review is required, which starts as True for the
        // seed tenant.
        var all = app.Page("/discountall");
        Assert.Contains("优惠审核", all);
        Assert.Contains("需要审核：True", all);
        var pager = app.Call("/discountall", "pager", new() { ["key"] = name, ["rows"] = "100" });
        row = (JObject)pager["rows"].Single(r => (string)r["id"] == id);
        Assert.Equal("示例幼儿园", (string)row["organ"]);
        Assert.Equal("8.0折", (string)row["content"]);
        // Each call makes a new 500 fee item so that NewDiscount's Single lookup finds exactly one
        // row. It returns the state reached right after sendto.
        int SentState()
        {
            var sent = NewDiscount(student, app.NewFeeScale(500), "0", "0.9");
            Assert.True(Ok(app.Call("/discount", "sendto", new() { ["id"] = sent })));
            return State(sent);
        }
        // While review is stopped, a sent discount goes straight to 3. The finally block reopens
        // review even if an assertion fails, because the switch belongs to the tenant and other
        // tests expect state 2 after sendto.
        try
        {
            Assert.True(Ok(app.Call("/discountall", "stop")));
            Assert.Contains("需要审核：False", app.Page("/discountall"));
            Assert.Equal(3, SentState());
        }
        finally { Assert.True(Ok(app.Call("/discountall", "open"))); }
        Assert.Contains("需要审核：True", app.Page("/discountall"));
        Assert.Equal(2, SentState());

        // deleteverify removes the verified and unused discount, so no row remains.
        Assert.True(Ok(Do("deleteverify")));
        using var db = AppFixture.Db();
        Assert.False(db.Discount.Any(a => a.id == id));
    }

    [Fact]
    public void DiscountSetRefusesMissingAndInvalidFields()
    {
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        // Each call leaves one field empty or wrong while the others stay valid, so each message
        // belongs to that one field.
        Assert.Equal("缴费学员未选择，请选择", (string)SetDiscount("", scale, "0", "0.8")["message"]);
        Assert.Equal("缴费项目未选择，请选择", (string)SetDiscount(student, "", "0", "0.8")["message"]);
        Assert.Equal("优惠方式未选择，请选择", (string)SetDiscount(student, scale, "", "0.8")["message"]);
        Assert.Equal("金额格式不对", (string)SetDiscount(student, scale, "0", "八折")["message"]);
        Assert.Equal("申请原因未填写，请填写", (string)SetDiscount(student, scale, "0", "0.8", "")["message"]);
        // A rate of 1 gives no reduction, and a price of 1000 under mode "1" equals the full 1000
        // price, so both are refused. Mode "2" refuses a negative reduction, and mode "3" is not a
        // known mode.
        Assert.Equal("您填写的折扣无效", (string)SetDiscount(student, scale, "0", "1")["message"]);
        Assert.Equal("您填写的优惠价格无效", (string)SetDiscount(student, scale, "1", "1000")["message"]);
        Assert.Equal("您选择的收费项目无效，请重新选择", (string)SetDiscount(student, "nosuchscale", "0", "0.8")["message"]);
        Assert.Equal("您填写的减免金额无效", (string)SetDiscount(student, scale, "2", "-50")["message"]);
        Assert.Equal("您选择的优惠方式无效，请重新选择", (string)SetDiscount(student, scale, "3", "5")["message"]);
        using var db = AppFixture.Db();
        // None of the refused calls may leave a Discount row for the student.
        Assert.False(db.Discount.Any(a => a.student == student));
    }

    [Fact]
    public void DiscountRefusesTheClerkAndOutOfTurnSteps()
    {
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        // The clerk is refused. The admin is refused too for a student filed under school 102,
        // where the seed users hold no rights.
        Assert.Equal(Denied, (string)SetDiscount(student, scale, "0", "0.8", sid: AppFixture.Clerk)["message"]);
        var elsewhere = app.NewStudent();
        AppFixture.ToSecondSchool(elsewhere);
        Assert.Equal(Denied, (string)SetDiscount(elsewhere, scale, "0", "0.8")["message"]);
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/discount", AppFixture.Clerk).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/discountall", AppFixture.Clerk).StatusCode);
        Assert.Equal(Denied, (string)app.Call("/discountall", "stop", sid: AppFixture.Clerk)["message"]);

        var id = NewDiscount(student, scale, "0", "0.8");
        JObject Do(string m, string sid = AppFixture.Admin) => app.Call("/discount", m, new() { ["id"] = id }, sid);
        // verify and reback are refused before sendto, each with its own message. After verify, a
        // second sendto is refused and the state stays 3.
        Assert.Equal("要审核的记录无效", (string)Do("verify")["message"]);
        Assert.Equal("要驳回的记录无效", (string)Do("reback")["message"]);
        Assert.Equal(Denied, (string)Do("sendto", AppFixture.Clerk)["message"]);
        Assert.True(Ok(Do("sendto")));
        Assert.Equal(Denied, (string)Do("verify", AppFixture.Clerk)["message"]);
        Assert.Equal(Denied, (string)Do("delete", AppFixture.Clerk)["message"]);
        Assert.True(Ok(Do("verify")));
        Assert.Equal("要送审的记录无效", (string)Do("sendto")["message"]);
        Assert.Equal(3, State(id));
    }

    [Fact]
    public void VerifiedDiscountLowersTheFeeOrderAndOnceUsedCannotBeDeleted()
    {
        // A fresh current term, since NewFeeOrder files orders under the current term.
        app.NewTerm();
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        var capped = app.NewFeeScale(300);
        // Mode "1" sets a unit price of 600 on the 1000 fee item. Mode "2" sets a reduction of
        // 5000 on the 300 fee item. The third discount is never sent, so it never reaches state 3.
        var id = NewDiscount(student, scale, "1", "600");
        var free = NewDiscount(student, capped, "2", "5000");
        var unsent = NewDiscount(student, app.NewFeeScale(200), "2", "50");
        foreach (var d in new[] { id, free })
        {
            Assert.True(Ok(app.Call("/discount", "sendto", new() { ["id"] = d })));
            Assert.True(Ok(app.Call("/discount", "verify", new() { ["id"] = d })));
        }
        var order = app.NewFeeOrder(student, scale, 2);
        var order2 = app.NewFeeOrder(student, capped, 1);
        using (var db = AppFixture.Db())
        {
            var o = db.FeeOrder.Single(a => a.id == order);
            // Two units at 1000 give a fullprice of 2000, and the discount is (1000−600)×2 = 800.
            // The 5000 reduction on the 300 fee item is held to 300, the whole price.
            Assert.Equal((2000.0, 800.0), (o.fullprice, o.discount));
            Assert.Equal("折扣价：600.00", db.FeeOrderDetail.Single(a => a.feeorder == order).remark);
            Assert.Equal(300.0, db.FeeOrder.Single(a => a.id == order2).discount);
        }
        // Paying 1200 at the desk, that is 2000 − 800, settles the order. Afterwards times is
        // still 0, yet delete and deleteverify both refuse the discount as used, while the unsent
        // discount can still be deleted.
        var pay = app.PayAtDesk("feeorder", order, 1, 1200);
        using (var db = AppFixture.Db())
        {
            Assert.Equal(1200.0, db.Pay.Single(a => a.id == pay).amount);
            Assert.Equal(0, db.Discount.Single(a => a.id == id).times);
        }
        Assert.Equal("禁止删除已使用的优惠", (string)app.Call("/discount", "delete", new() { ["id"] = id })["message"]);
        Assert.Equal("禁止删除已使用的优惠", (string)app.Call("/discount", "deleteverify", new() { ["id"] = id })["message"]);
        Assert.True(Ok(app.Call("/discount", "delete", new() { ["id"] = unsent })));
    }

    [Fact]
    public void RefundOfAPaidOrderIsSentTakenBackVerifiedAndListed()
    {
        // The fee order is paid in full before any refund is asked for.
        app.NewTerm();
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        app.PayAtDesk("feeorder", app.NewFeeOrder(student, scale), 1, 1000);
        var name = StudentName(student);
        Assert.Contains(name, app.Page("/refund?student=" + student));
        // The reason text carries a number unique to this run, so the search on /refundall below
        // matches only this refund.
        var reasons = "转学退费" + AppFixture.Next();
        var r = SetRefund(student, scale, "300", DateTime.Today.ToString("yyyy-MM-dd"), reasons);
        Assert.True(Ok(r), r.ToString());
        string id;
        using (var db = AppFixture.Db()) id = db.Refund.Single(a => a.student == student).id;

        var rows = (JArray)app.Call("/refund", "pager", new() { ["student"] = student })["rows"];
        var row = (JObject)Assert.Single(rows);
        // The pager gives the amount and count as text with two decimals, and a new refund has
        // state 0.
        Assert.Equal((name, "300.00", "1.00", 0), ((string)row["stuname"], (string)row["amount"], (string)row["count"], (int)row["state"]));

        JObject Do(string m) => app.Call("/refund", m, new() { ["id"] = id });
        Assert.True(Ok(Do("sendto")));
        Assert.True(Ok(Do("reback")));
        Assert.Equal(1, State(id, true));
        Assert.True(Ok(Do("sendto")));
        // Verifying records the verifier's sid and adds a RetainerFee row of type 3 for 300, with
        // ispay 1 and purpose 退费.
        Assert.True(Ok(Do("verify")));
        using (var db = AppFixture.Db())
        {
            var refund = db.Refund.Single(a => a.id == id);
            Assert.Equal((3, AppFixture.Admin), (refund.state, refund.verifysid));
            var back = db.RetainerFee.Single(a => a.student == student);
            Assert.Equal((3, 300.0, 1, "退费"), (back.type, back.amount, back.ispay, back.purpose));
        }

        Assert.Contains("退费审核", app.Page("/refundall"));
        var all = app.Call("/refundall", "pager", new() { ["key"] = reasons });
        row = (JObject)Assert.Single((JArray)all["rows"]);
        Assert.Equal(("示例幼儿园", name, 3), ((string)row["organ"], (string)row["stuname"], (int)row["state"]));
    }

    [Fact]
    public void RefundSetRefusesMissingAndInvalidFieldsAndTheClerk()
    {
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        Assert.Equal("缴费学员未选择，请选择", (string)SetRefund("", scale, "300", today, "退费")["message"]);
        Assert.Equal("缴费项目未选择，请选择", (string)SetRefund(student, "", "300", today, "退费")["message"]);
        Assert.Equal("退费数量格式不对", (string)SetRefund(student, scale, "300", today, "退费", "一个")["message"]);
        Assert.Equal("金额格式不对", (string)SetRefund(student, scale, "", today, "退费")["message"]);
        Assert.Equal("你选择的退费时间无效", (string)SetRefund(student, scale, "300", "", "退费")["message"]);
        Assert.Equal("申请原因未填写，请填写", (string)SetRefund(student, scale, "300", today, "")["message"]);
        // A date two days ahead is refused as later than now. A count of -1 and an amount of 0 are
        // refused separately from the format errors above.
        Assert.Equal("所选日期不能大于当前时间", (string)SetRefund(student, scale, "300", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"), "退费")["message"]);
        Assert.Equal("退费数量不能小于零", (string)SetRefund(student, scale, "300", today, "退费", "-1")["message"]);
        Assert.Equal("退费金额必须大于零", (string)SetRefund(student, scale, "0", today, "退费")["message"]);
        Assert.Equal(Denied, (string)SetRefund(student, scale, "300", today, "退费", sid: AppFixture.Clerk)["message"]);
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/refund", AppFixture.Clerk).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/refundall", AppFixture.Clerk).StatusCode);
        Assert.Equal(Denied, (string)app.Call("/refund", "pager", new() { ["school"] = AppFixture.School }, AppFixture.Clerk)["message"]);
        Assert.Equal(Denied, (string)app.Call("/refundall", "pager", sid: AppFixture.Clerk)["message"]);
        var elsewhere = app.NewStudent();
        AppFixture.ToSecondSchool(elsewhere);
        Assert.Equal(Denied, (string)SetRefund(elsewhere, scale, "300", today, "退费")["message"]);
        using var db = AppFixture.Db();
        // Checked before the dated call, so none of the refused calls above stored a row.
        Assert.False(db.Refund.Any(a => a.student == student || a.student == elsewhere));
        // Here create is sent in the query string, not the form. The stored value is Unix seconds,
        // and read back as local time it gives 2020-01-05.
        var dated = app.Call("/refund?create=2020-01-05", "set", new() { ["organ"] = AppFixture.School, ["student"] = student, ["feescale"] = scale, ["amount"] = "300", ["reasons"] = "退费" });
        Assert.True(Ok(dated), dated.ToString());
        Assert.Equal(new DateTime(2020, 1, 5), DateTimeOffset.FromUnixTimeSeconds(db.Refund.Single(a => a.student == student).create).LocalDateTime);
    }

    [Fact]
    public void RefundIsDeletedOnlyBeforeReviewAndReviewedOnlyByTheVerifier()
    {
        var student = app.NewStudent();
        var scale = app.NewFeeScale(1000);
        Assert.True(Ok(SetRefund(student, scale, "100", DateTime.Today.ToString("yyyy-MM-dd"), "多收退回")));
        string id;
        using (var db = AppFixture.Db()) id = db.Refund.Single(a => a.student == student).id;
        JObject Do(string m, string sid = AppFixture.Admin) => app.Call("/refund", m, new() { ["id"] = id }, sid);
        Assert.Equal("要审核的记录无效", (string)Do("verify")["message"]);
        Assert.Equal(Denied, (string)Do("sendto", AppFixture.Clerk)["message"]);
        Assert.True(Ok(Do("sendto")));
        // Once sent for review a refund cannot be deleted. After reback it can be deleted, though
        // by the admin only.
        Assert.Equal("禁止删除已送审的记录", (string)Do("delete")["message"]);
        Assert.Equal(Denied, (string)Do("verify", AppFixture.Clerk)["message"]);
        Assert.Equal(Denied, (string)Do("reback", AppFixture.Clerk)["message"]);
        Assert.Equal(2, State(id, true));
        Assert.True(Ok(Do("reback")));
        Assert.Equal(Denied, (string)Do("delete", AppFixture.Clerk)["message"]);
        Assert.True(Ok(Do("delete")));
        using (var db = AppFixture.Db()) Assert.False(db.Refund.Any(a => a.id == id));
        // A second delete of the same id finds no record and says so.
        Assert.Equal("要删除的记录无效", (string)Do("delete")["message"]);
    }
}
