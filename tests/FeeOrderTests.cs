/*
 * Drives the fee-order endpoints through the shared app fixture and checks both the JSON answers
 * and the rows left in the database. Each test builds its own term, student, fee item and order
 * through `Order` or the fixture's builders, so tests share only the fixture's database and not
 * each other's data. The flows run create, then pay at the desk, then allocate by month, because
 * the charge overview and monthly allocation both work on paid orders. The xUnit collection
 * attribute hands every class in "app" the same fixture instance and runs those classes one after
 * another.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>Fee orders: the charging overview, new orders with discounts, the order list, its details and the monthly allocation.</summary>
[Collection("app")]
public class FeeOrderTests
{
    /// <summary>
    /// Fixture injected by xUnit through the "app" collection; every HTTP call and builder in these
    /// tests goes through it.
    /// </summary>
    readonly AppFixture app;
    public FeeOrderTests(AppFixture app) { this.app = app; }


    /// <summary>A new student's fee order for count of a new item at price, in a current term: (student, item, order).</summary>
    (string student, string scale, string order) Order(double price, double count = 1, string mobile = "13900000000")
    {
        app.NewTerm();
        var student = app.NewStudent(mobile);
        var scale = app.NewFeeScale(price);
        // The count multiplies the item price into the order total, e.g. `Order(100, 2)` gives an
        // order that is later paid in full with 200.
        return (student, scale, app.NewFeeOrder(student, scale, count));
    }

    /// <summary>POST an operation that answers a JSON list, as the admin.</summary>
    JArray Rows(string path, string method, string id) =>
        JArray.Parse(app.Send(path, AppFixture.Admin, new() { ["method"] = method, ["id"] = id }));


    [Fact]
    public void ChargeShowsAllocatedAndRemainingAmounts()
    {
        // Without an organ the pager refuses with a message rather than an empty list.
        Assert.Contains("学号", app.Page("/charge"));
        Assert.Equal("未指定要获取的Organ", (string)app.Call("/charge", "pager")["message"]);
        // 100 × 2 gives an order of 200, paid in full at the desk so it can be allocated by month.
        var (student, _, order) = Order(100, 2);
        app.PayAtDesk("feeorder", order, 1, 200);
        var detail = (string)Rows("/monthly", "details", order)[0]["id"];
        // Allocates 60 of the 200 to a single month, which is what the overview later reports as
        // allocated.
        Assert.True((bool)app.Call("/monthly", "append", new() { ["id"] = order, ["yearmonth"] = "2100-09", ["detail"] = detail, ["scalecount"] = "1", ["scaleamount"] = "60" })["success"]);
        string name;
        // The pager searches by the key, so the student's stored name is read back to find the
        // row.
        using (var db = AppFixture.Db()) name = db.Student.Single(a => a.id == student).name;
        var rows = (JArray)app.Call("/charge", "pager", new() { ["organ"] = AppFixture.School, ["key"] = name, ["balance"] = "true" })["rows"];
        var row = rows.Single(r => (string)r["id"] == student);
        // Traced: `mounta` is the 60 allocated, `spread` is 200 − 60 = 140 still unallocated, and
        // `retainer` is 0 because this student has no prepayment.
        Assert.Equal("60.00", (string)row["mounta"]);
        Assert.Equal("140.00", (string)row["spread"]);
        Assert.Equal("0.00", (string)row["retainer"]);
    }

    [Fact]
    public void NewFeeOrderAppliesVerifiedDiscountAndAddsUp()
    {
        app.NewTerm();
        var classes = app.NewClasses();
        Assert.Contains("班级", app.Page("/newfeeorder?classes=" + classes));
        var student = app.NewStudent();
        var cut = app.NewFeeScale(100);
        var plain = app.NewFeeScale(50);
        // Mode 0 with quotiety 0.8 sets a rate discount on the `cut` item only; it must be sent
        // and verified before order creation applies it.
        var set = app.Call("/discount", "set", new() { ["organ"] = AppFixture.School, ["student"] = student, ["feescale"] = cut, ["mode"] = "0", ["quotiety"] = "0.8", ["reasons"] = "二胎" });
        Assert.True((bool)set["success"], set.ToString());
        string discount;
        using (var db = AppFixture.Db()) discount = db.Discount.Single(a => a.student == student).id;
        Assert.True((bool)app.Call("/discount", "sendto", new() { ["id"] = discount })["success"]);
        Assert.True((bool)app.Call("/discount", "verify", new() { ["id"] = discount })["success"]);

        // `data` lists items separated by "##", each as item#count#period; `students` repeats the
        // student for the batch form.
        var result = app.Call("/newfeeorder", "create", new()
        {
            ["organ"] = AppFixture.School, ["student"] = student, ["students"] = student,
            ["data"] = cut + "#2#2100-09-01 - 2101-01-31##" + plain + "#1#2100-09-01 - 2101-01-31"
        });
        Assert.True((bool)result["success"], result.ToString());
        using (var db = AppFixture.Db())
        {
            // On success the new order's id comes back in `url`.
            var id = (string)result["url"];
            var order = db.FeeOrder.Single(a => a.id == id);
            // Traced: `cut` is 100 × 2 = 200 and `plain` is 50 × 1 = 50, so the full price is 250
            // before discount; the discount is 200 × (1 − 0.8) = 40.
            Assert.Equal(250, order.fullprice);
            Assert.Equal(40, order.discount, 6);
            Assert.Equal(0, order.ispay);
            var details = db.FeeOrderDetail.Where(a => a.feeorder == id).ToList();
            // The details also sum to 250, so each detail amount is stored before its discount.
            Assert.Equal(250, details.Sum(a => a.amount));
            var d = details.Single(a => a.feescale == cut);
            // The discounted detail keeps the discount's id, a remark built from the 0.8 quotiety,
            // and the period split from the data string.
            Assert.Equal((discount, "8.0折", "2100-09-01", "2101-01-31"), (d.discountid, d.remark, d.begintime, d.endtime));
            Assert.Equal(40, d.discount, 6);
            // The undiscounted item gets an empty discount id, not null.
            Assert.Equal("", details.Single(a => a.feescale == plain).discountid);
        }
    }

    [Fact]
    public void NewFeeOrderRefusesClerkAndDisabledItem()
    {
        app.NewTerm();
        var student = app.NewStudent();
        var scale = app.NewFeeScale(10);
        var form = new Dictionary<string, string> { ["method"] = "create", ["organ"] = AppFixture.School, ["student"] = student, ["students"] = student, ["data"] = scale + "#1#2100-09-01 - 2101-01-31" };
        // The clerk's refusal comes as an HTTP 403 page whose message text is HTML-encoded, hence
        // the decode before matching.
        var refused = app.Answer("/newfeeorder", AppFixture.Clerk, form);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("您暂无进行当前操作的权限", WebUtility.HtmlDecode(refused.Content.ReadAsStringAsync().Result));
        // Deleting the item disables it, so the admin's otherwise valid form is then refused with
        // an `error` field.
        Assert.Equal("提交成功，缴费项目已删除", (string)app.Call("/feescale", "del", new() { ["Id"] = scale })["message"]);
        Assert.Equal("您选择了未启用的收费项，请返回修改", (string)app.Call("/newfeeorder", "create", form)["error"]);
        using var db = AppFixture.Db();
        // Neither refusal may leave an order behind for the student.
        Assert.False(db.FeeOrder.Any(a => a.student == student));
    }

    [Fact]
    public void FeeOrderListsPushesAndDeletes()
    {
        Assert.Contains("学号", app.Page("/feeorder"));
        // The mobile given here lets the push below reach the parent account; the later test made
        // with the default mobile is refused as having no bound parent.
        var (student, _, order) = Order(120, 1, "13800000003");
        // An `ispay` of "-1" still returns this unpaid order.
        var rows = (JArray)app.Call("/feeorder", "pager", new() { ["student"] = student, ["ispay"] = "-1" })["rows"];
        var row = rows.Single();
        // Price is full price minus discount: 120 − 0 = 120.
        Assert.Equal((order, "120.00", "0.00", "120.00"), ((string)row["id"], (string)row["fullprice"], (string)row["discount"], (string)row["price"]));

        var pushed = app.Call("/feeorder", "wxpush", new() { ["id"] = order });
        Assert.True((bool)pushed["success"], pushed.ToString());
        // The push is found in the fixture's recorded outgoing messages by the order id at the end
        // of its link.
        var message = Wlniao.i.iCommon.WxMessages.Last(m => m.url.EndsWith("id=" + order));
        Assert.Equal(AppFixture.Parent, message.sid);
        // The third data field carries the amount followed by a colour after "@@".
        Assert.Equal("120.00元@@ff6a00", message.data[2]);
        // After a successful push the order's `pushstate` is 3.
        using (var db = AppFixture.Db()) Assert.Equal(3, db.FeeOrder.Single(a => a.id == order).pushstate);

        // The clerk's delete is refused with a JSON message, unlike the 403 page for order
        // creation.
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/feeorder", "del", new() { ["id"] = order }, AppFixture.Clerk)["message"]);
        // The admin's delete removes the order together with its details.
        Assert.True((bool)app.Call("/feeorder", "del", new() { ["id"] = order })["success"]);
        using (var db = AppFixture.Db())
        {
            Assert.False(db.FeeOrder.Any(a => a.id == order));
            Assert.False(db.FeeOrderDetail.Any(a => a.feeorder == order));
        }
    }

    [Fact]
    public void FeeOrderRefusesPushWithoutParentAndPaidOrder()
    {
        var (_, _, order) = Order(30);
        // The parent account may not push at all, whatever the order.
        Assert.Equal("您暂无进行当前操作的权限", (string)app.Call("/feeorder", "wxpush", new() { ["id"] = order }, AppFixture.Parent)["message"]);
        // The student from `Order`'s default mobile has no bound parent, so the admin's push
        // fails.
        Assert.Equal("推送失败：学员未绑定家长账号", (string)app.Call("/feeorder", "wxpush", new() { ["id"] = order })["message"]);
        app.PayAtDesk("feeorder", order, 1, 30);
        // Once paid, both push and delete are refused.
        Assert.Equal("禁止推送已缴费的记录", (string)app.Call("/feeorder", "wxpush", new() { ["id"] = order })["message"]);
        Assert.Equal("禁止删除已缴费的记录", (string)app.Call("/feeorder", "del", new() { ["id"] = order })["message"]);
    }

    [Fact]
    public void ViewerEditsDetailsAndKeepsTotals()
    {
        var (student, scale, order) = Order(100);
        // Enrolling the student in a class for a period is what the viewer page then shows as the
        // prefilled begin and end fields.
        Assert.True((bool)app.Call("/student", "entrance", new() { ["ids"] = student, ["classes"] = app.NewClasses(), ["entertime"] = "2100-09-01 - 2101-01-31" })["success"]);
        var page = app.Page("/viewer?id=" + order);
        Assert.Contains("学号", page);
        Assert.Contains("name=\"begintime\" value=\"2100-09-01\"", page);
        Assert.Contains("name=\"endtime\" value=\"2101-01-31\"", page);
        var extra = app.NewFeeScale(40);
        // Mode 2 with quotiety 10 sets a discount on the extra item, then sent and verified below.
        Assert.True((bool)app.Call("/discount", "set", new() { ["organ"] = AppFixture.School, ["student"] = student, ["feescale"] = extra, ["mode"] = "2", ["quotiety"] = "10", ["reasons"] = "家庭困难" })["success"]);
        string discount;
        using (var db = AppFixture.Db()) discount = db.Discount.Single(a => a.student == student).id;
        foreach (var step in new[] { "sendto", "verify" }) Assert.True((bool)app.Call("/discount", step, new() { ["id"] = discount })["success"]);
        // The extra item is appended with its own period; a second append of the same item is
        // refused and its count must be edited instead.
        Assert.True((bool)app.Call("/viewer", "append", new() { ["id"] = order, ["feescale"] = extra, ["begintime"] = "2100-09-01", ["endtime"] = "2100-09-30" })["success"]);
        Assert.Equal("收费项目已存在，请直接编辑数量", (string)app.Call("/viewer", "append", new() { ["id"] = order, ["feescale"] = extra })["message"]);
        // `first` = "true" returns every detail row; the two rows are told apart by price.
        var list = JArray.Parse(app.Send("/viewer", AppFixture.Admin, new() { ["method"] = "list", ["id"] = order, ["first"] = "true" }));
        Assert.Equal(2, list.Count);
        var extraRow = (string)list.Single(r => (string)r["price"] == "40.00")["id"];
        var mainRow = (string)list.Single(r => (string)r["price"] == "100.00")["id"];

        // Withdrawing the verification means the recount below must not apply the discount.
        Assert.True((bool)app.Call("/discount", "deleteverify", new() { ["id"] = discount })["success"]);
        // A count of 0 is refused; 3 is accepted.
        Assert.Equal("您输入的数量无效，请重新输入", (string)app.Call("/viewer", "count", new() { ["id"] = order, ["rowid"] = extraRow, ["count"] = "0" })["message"]);
        Assert.True((bool)app.Call("/viewer", "count", new() { ["id"] = order, ["rowid"] = extraRow, ["count"] = "3" })["success"]);
        Assert.True((bool)app.Call("/viewer", "picker", new() { ["id"] = order, ["rowid"] = mainRow, ["begintime"] = "2100-10-01", ["endtime"] = "2100-12-31" })["success"]);
        using (var db = AppFixture.Db())
        {
            var saved = db.FeeOrder.Single(a => a.id == order);
            // Traced: 100 + 40 × 3 = 220 full price and 0 discount, since the extra row lost its
            // discount and remark on recount.
            Assert.Equal((220.0, 0.0), (saved.fullprice, saved.discount));
            var extraDetail = db.FeeOrderDetail.Single(a => a.id == extraRow);
            Assert.Equal((0.0, ""), (extraDetail.discount, extraDetail.remark));
            Assert.Equal("2100-10-01", db.FeeOrderDetail.Single(a => a.id == mainRow).begintime);
        }
        // Removing the extra row is allowed, but the last remaining row is refused and the order
        // must be deleted instead.
        Assert.True((bool)app.Call("/viewer", "remove", new() { ["id"] = order, ["rowid"] = extraRow })["success"]);
        Assert.Equal("最后一项收费标准禁止移除，请直接删除缴费单", (string)app.Call("/viewer", "remove", new() { ["id"] = order, ["rowid"] = mainRow })["message"]);
        using (var db = AppFixture.Db())
        {
            var row = db.FeeOrder.Single(a => a.id == order);
            // After the removal the total falls back to 100 and the order content becomes the main
            // item's name.
            Assert.Equal(100, row.fullprice);
            Assert.Equal(db.FeeScale.Single(a => a.id == scale).name, row.content);
        }
    }

    [Fact]
    public void ViewerRefusesChangesToPaidOrder()
    {
        var (_, _, order) = Order(80);
        // The detail row id is read before payment, while the order is still editable.
        var rowid = (string)Rows("/viewer", "list", order)[0]["id"];
        app.PayAtDesk("feeorder", order, 1, 80);
        // After payment an append is refused with the delete message and a count change with the
        // edit message.
        Assert.Equal("禁止删除已缴费的记录", (string)app.Call("/viewer", "append", new() { ["id"] = order, ["feescale"] = app.NewFeeScale(5) })["message"]);
        Assert.Equal("禁止编辑已缴费的记录", (string)app.Call("/viewer", "count", new() { ["id"] = order, ["rowid"] = rowid, ["count"] = "2" })["message"]);
        // The viewer of a paid order redirects to its ticket.
        Assert.StartsWith("/ticket?id=", app.Answer("/viewer?id=" + order, AppFixture.Admin).Headers.Location.ToString());
        Assert.Contains("您要查看的缴费单无效", app.Page("/viewer?id=none"));
    }

    [Fact]
    public void MonthlyAllocatesPaidOrderByMonth()
    {
        var (_, scale, order) = Order(100, 3);
        // An unpaid order's monthly page is refused.
        Assert.Contains("操作无效，缴费清单未支付", app.Page("/monthly?id=" + order));
        // An order for a student id with no student row still opens the monthly page once paid.
        var orphan = app.NewFeeOrder("nobody", scale);
        app.PayAtDesk("feeorder", orphan, 1, 100);
        Assert.Contains("学号", app.Page("/monthly?id=" + orphan));
        app.PayAtDesk("feeorder", order, 1, 300);
        Assert.Contains("学号", app.Page("/monthly?id=" + order));
        var detail = Rows("/monthly", "details", order)[0];
        // Traced: 100 × 3 gives a detail amount of 300 at a price of 100.
        Assert.Equal(("300.00", "100.00"), ((string)detail["amount"], (string)detail["price"]));
        var form = new Dictionary<string, string> { ["id"] = order, ["yearmonth"] = "2100-09", ["detail"] = (string)detail["id"], ["scalecount"] = "1", ["scaleamount"] = "100" };
        Assert.True((bool)app.Call("/monthly", "append", form)["success"]);

        var list = Rows("/monthly", "list", order);
        // The list holds the whole-order row with 300 left, then the month row with 300 − 100 =
        // 200 left.
        Assert.Equal(2, list.Count);
        Assert.Equal(("300.00", "200.00", "2100-09"), ((string)list[0]["leftamount"], (string)list[1]["leftamount"], (string)list[1]["yearmonth"]));
        var rowid = (string)list[1]["id"];

        // Locking the month row blocks both a new append for that month and its removal.
        Assert.True((bool)app.Call("/monthly", "lock", new() { ["id"] = order, ["rowid"] = rowid })["success"]);
        Assert.Equal("此项目本月已有扣费记录，请先解锁后再修改", (string)app.Call("/monthly", "append", form)["message"]);
        Assert.Equal("操作失败，禁止已审核的记录", (string)app.Call("/monthly", "remove", new() { ["id"] = order, ["rowid"] = rowid })["message"]);
        // A second lock call unlocks the row, and removal then succeeds.
        Assert.True((bool)app.Call("/monthly", "lock", new() { ["id"] = order, ["rowid"] = rowid })["success"]);
        Assert.True((bool)app.Call("/monthly", "remove", new() { ["id"] = order, ["rowid"] = rowid })["success"]);
        // The `monthly` operation then leaves no monthly rows, and the order's `monthly` field is
        // 0.
        Assert.True((bool)app.Call("/monthly", "monthly", new() { ["id"] = order })["success"]);
        using var db = AppFixture.Db();
        Assert.False(db.FeeOrderMonthly.Any(a => a.orderid == order));
        Assert.Equal(0, db.FeeOrder.Single(a => a.id == order).monthly);
    }

    [Fact]
    public void MonthlyRefusesAllocationBeyondOrderOrPeriod()
    {
        var (_, _, order) = Order(100, 2);
        app.PayAtDesk("feeorder", order, 1, 200);
        var detail = (string)Rows("/monthly", "details", order)[0]["id"];
        // Builds an append form for the one detail row with the given month, count and amount.
        Dictionary<string, string> Form(string yearmonth, string count, string amount) =>
            new() { ["id"] = order, ["yearmonth"] = yearmonth, ["detail"] = detail, ["scalecount"] = count, ["scaleamount"] = amount };
        Assert.Equal("请先选择要扣费的月份", (string)app.Call("/monthly", "append", Form("", "1", "1"))["message"]);
        Assert.Equal("您填写的扣费金额无效", (string)app.Call("/monthly", "append", Form("2100-09", "1", "0"))["message"]);
        // The order is 100 × 2, so a count above 2 or an amount above 200 is refused with that
        // limit.
        Assert.Equal("您填写的扣费数量过大，可扣上限为：2.00", (string)app.Call("/monthly", "append", Form("2100-09", "3", "10"))["message"]);
        Assert.Equal("您填写的扣费金额过大，可扣上限为：200.00元", (string)app.Call("/monthly", "append", Form("2100-09", "1", "201"))["message"]);
        // A month outside the detail's period is refused with the period in the message.
        Assert.Equal("当前项目缴费期间为：2100-09-01至2101-01-31，扣费月份必须在此之间", (string)app.Call("/monthly", "append", Form("2101-02", "1", "10"))["message"]);
        Assert.True((bool)app.Call("/monthly", "append", Form("2100-10", "1", "150"))["success"]);
        // Traced: after 150 is allocated only 200 − 150 = 50 remains, so 60 is refused even in
        // another month.
        Assert.Equal("您填写的扣费金额过大，可扣上限为：50.00元", (string)app.Call("/monthly", "append", Form("2100-11", "1", "60"))["message"]);
    }
}
