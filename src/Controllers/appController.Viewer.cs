/*
 * Loads one fee order by the request id within the current wkey, then branches on method. "list"
 * returns the order's detail lines as JSON and can first recompute each line's amount and
 * discount. "append", "picker", "count" and "remove" edit a single line and keep the order's
 * fullprice, discount and content in step with it. Any other method renders the charge viewer
 * page, or redirects to the ticket once a linked Pay has a paytime. Order totals are adjusted
 * incrementally: a line's old contribution is subtracted and its new one added, so every edit path
 * must do both halves.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.Text;
using System.Linq;
using Wlniao.i;

using Models;
namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        public IActionResult viewer()
        {
            // A missing id defaults to empty, which matches no order and leads to the error branch
            // below.
            var _id = GetRequest("id", "");
            var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == _id).FirstOrDefault();
            // Orders without a student are treated as invalid because every discount lookup below
            // filters on row.student. In that case errorMsg is set and control falls through to
            // the final View call.
            if (row == null || string.IsNullOrEmpty(row.student))
            {
                errorMsg = "您要查看的缴费单无效";
            }
            else
            {
                if (method == "list")
                {
                    // rows stays a query, not a list. ToList, Count and OrderByDescending each run
                    // it again, so the listing after a recompute reads the values just saved.
                    var rows = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == _id);
                    // The comparison is case-insensitive, so "True" also triggers the recompute.
                    // Without this flag, stored values are listed unchanged.
                    if (GetRequest("first", "").ToLower() == "true")
                    {
                        //请求来自新打开的详情页，此时需要先根据标准和优惠情况更新缴费单
                        row.fullprice = 0;
                        // Both totals are zeroed and rebuilt from every line, so repeated
                        // recomputes do not accumulate.
                        row.discount = 0;
                        foreach (var detail in rows.ToList())
                        {
                            // amount is the undiscounted line total. The three fields after it are
                            // cleared so a line whose discount no longer applies ends with none.
                            detail.amount = detail.price * detail.count;
                            detail.discountid = "";
                            detail.discount = 0;
                            detail.remark = "";
                            //计算优惠金额
                            var discount = db.Discount.Where(a => a.wkey == _wkey && a.student == row.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                            // Only a Discount with state 3, times above 0 and the same student and
                            // feescale qualifies. FirstOrDefault has no ordering, so when several
                            // match, this code does not fix which one is used.
                            if (discount != null)
                            {
                                // In mode 0, quotiety is a price multiplier below 1. A multiplier
                                // of 1 or more fails this test and falls to the next branches,
                                // which check other modes and so grant nothing.
                                if (discount.mode == 0 && discount.quotiety < 1)
                                {
                                    //折扣方式，但计费标准不一定是0，所以此时需要以折扣方式计算
                                    detail.discountid = discount.id;
                                    if (discount.quotiety > 0)
                                    {
                                        // For example, quotiety 0.85 gives the remark "8.5折". With
                                        // price 200 and count 2, the amount is 400 and the
                                        // discount is 400 - 0.85*200*2 = 60.
                                        detail.remark = (discount.quotiety * 10).ToString("F1") + "折";
                                        detail.discount = detail.amount - discount.quotiety * detail.price * detail.count;
                                    }
                                    else
                                    {
                                        // A quotiety of zero or below is treated as a full waiver,
                                        // so the discount equals the whole amount.
                                        detail.remark = "全免";
                                        detail.discount = detail.amount;
                                    }
                                }
                                else if (discount.mode == 1 && discount.quotiety >= 0 && discount.quotiety < detail.price)
                                {
                                    //折扣价方式，以标准价的折扣金额计算优惠金额
                                    detail.discountid = discount.id;
                                    // In mode 1, quotiety is the per-unit price actually charged.
                                    // With price 200, quotiety 150 and count 2, the discount is
                                    // 400 - 300 = 100. The guard quotiety < price keeps this
                                    // positive.
                                    detail.discount = detail.amount - discount.quotiety * detail.count;
                                    detail.remark = "折扣价：" + discount.quotiety.ToString("F2");
                                }
                                else if (discount.mode == 2 && discount.quotiety >= 0)
                                {
                                    //按金额固定减免
                                    detail.discountid = discount.id;
                                    // In mode 2, quotiety is a fixed reduction that is not
                                    // multiplied by count and is capped at the amount. For
                                    // example, quotiety 500 on an amount of 400 gives 400.
                                    detail.discount = discount.quotiety < detail.amount ? discount.quotiety : detail.amount;
                                    detail.remark = "减免：" + detail.discount.ToString("F2");
                                }
                            }
                            // Lines with no qualifying discount add 0 here but still add their
                            // full price below.
                            row.discount += detail.discount;
                            row.fullprice += detail.price * detail.count;
                            db.Update(detail);
                        }
                        db.Update(row);
                        // All line and order updates are saved in one SaveChanges call after the
                        // loop.
                        db.SaveChanges();
                    }
                    if (rows.Count() > 0)
                    {
                        var list = new List<object>();
                        // Lines are ordered by net payable (amount minus discount), largest first.
                        foreach (var item in rows.OrderByDescending(a => a.amount - a.discount))
                        {
                            // count uses "F1" with ".0" removed, so 2 shows as "2" and 1.5 as
                            // "1.5". The output amount is the net value, and begintime carries
                            // both begin and end times as a pair.
                            list.Add(new { id = item.id, feescalename = item.feescalename, price = item.price.ToString("F2"), count = item.count.ToString("F1").Replace(".0", ""), discountid = item.discountid, discount = item.discount.ToString("F2"), amount = (item.amount - item.discount).ToString("F2"), begintime = new[] { item.begintime, item.endtime }, remark = item.remark });
                        }
                        return Json(list);
                    }
                    else
                    {
                        // An order with no lines yields an empty JSON array rather than an error.
                        return JsonStr("[]");
                    }
                }
                else if (method == "append")
                {
                    var feescale = GetRequest("feescale", "");
                    var fee = string.IsNullOrEmpty(feescale) ? null : db.FeeScale.Where(a => a.wkey == _wkey && a.id == feescale).FirstOrDefault();
                    // The fee scale must exist and belong to the same organ as the order. An empty
                    // feescale skips the lookup entirely.
                    if (fee == null || fee.organ != row.organ)
                    {
                        return Json(new ApiResult<string>("请选择要添加的收费项目"));
                    }
                    // The order's payment is found through from "feeorder" and fromid. Only a
                    // positive paytime blocks changes; an unpaid Pay record does not.
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new ApiResult<string>("禁止删除已缴费的记录"));
                    }
                    // Each fee scale may appear once per order. An existing line is refused below
                    // and must be changed through "count" instead.
                    var detail = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.feescale == feescale).FirstOrDefault();
                    if (detail == null)
                    {
                        // The new line copies term, organ, classes and student from the order so
                        // later queries scoped by those fields find it.
                        detail = new FeeOrderDetail
                        {
                            id = MyContext.NewId(),
                            wkey = _wkey,
                            term = row.term,
                            organ = row.organ,
                            classes = row.classes,
                            student = row.student,
                            feeorder = row.id,
                            feescale = fee.id,
                            price = fee.price
                        };
                        detail.begintime = GetRequest("begintime", "");
                        detail.endtime = GetRequest("endtime", "");
                        // A new line starts with count 1, so its amount equals the fee price.
                        detail.count = 1;
                        detail.amount = detail.price * detail.count;
                        detail.feescalename = fee.name;
                        detail.discountid = "";
                        detail.discount = 0;
                        detail.remark = "";
                        //计算优惠金额
                        var discount = db.Discount.Where(a => a.wkey == _wkey && a.student == row.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                        if (discount != null)
                        {
                            if (discount.mode == 0 && discount.quotiety < 1)
                            {
                                //折扣方式，但计费标准不一定是0，所以此时需要以折扣方式计算
                                detail.discountid = discount.id;
                                if (discount.quotiety > 0)
                                {
                                    detail.remark = (discount.quotiety * 10).ToString("F1") + "折";
                                    detail.discount = detail.amount - discount.quotiety * detail.price * detail.count;
                                }
                                else
                                {
                                    detail.discount = detail.amount;
                                    detail.remark = "全免";
                                }
                            }
                            else if (discount.mode == 1 && discount.quotiety >= 0 && discount.quotiety < fee.price)
                            {
                                //折扣价方式，以标准价的折扣金额计算优惠金额
                                detail.discountid = discount.id;
                                // fee.price is used in the guard above; it equals detail.price for
                                // a freshly created line.
                                detail.discount = detail.amount - discount.quotiety * detail.count;
                                detail.remark = "折扣价：" + discount.quotiety.ToString("F2");
                            }
                            else if (discount.mode == 2 && discount.quotiety >= 0)
                            {
                                //按金额固定减免
                                detail.discountid = discount.id;
                                detail.discount = discount.quotiety < detail.amount ? discount.quotiety : detail.amount;
                                detail.remark = "减免：" + detail.discount.ToString("F2");
                            }
                            // The order discount grows only when a discount was found; otherwise
                            // detail.discount is already 0.
                            row.discount += detail.discount;
                        }
                        // The fee scale name is appended to the order's "、"-separated content. The
                        // "remove" path rebuilds this list.
                        row.content += "、" + detail.feescalename;
                        row.fullprice += detail.price * detail.count;
                        db.Update(row);
                        db.Add(detail);
                        // Success is reported only when exactly two rows are affected: the order
                        // update and the detail insert.
                        if (db.SaveChanges() == 2)
                        {
                            return Json(new ApiResult<bool, string>(true, "保存成功"));
                        }
                        else
                        {
                            return Json(new ApiResult<string>("操作保存失败，请稍后再试"));
                        }
                    }
                    else
                    {
                        return Json(new ApiResult<string>("收费项目已存在，请直接编辑数量"));
                    }
                }
                else if (method == "picker")
                {
                    var rowid = GetRequest("rowid", "");
                    // rowid must name a line of this order. This stops edits to lines belonging to
                    // other orders.
                    var detail = string.IsNullOrEmpty(rowid) ? null : db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == rowid).FirstOrDefault();
                    if (detail == null)
                    {
                        return Json(new ApiResult<string>("要编辑的项目无效"));
                    }
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new ApiResult<string>("禁止编辑已缴费的记录"));
                    }
                    // Only the service period changes, and values absent from the request become
                    // empty strings. Amounts and order totals are untouched, so a single affected
                    // row is expected.
                    detail.begintime = GetRequest("begintime", "");
                    detail.endtime = GetRequest("endtime", "");
                    db.Update(detail);
                    if (db.SaveChanges() == 1)
                    {
                        return Json(new ApiResult<bool, string>(true, "保存成功"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作保存失败，请稍后再试"));
                    }
                }
                else if (method == "count")
                {
                    var rowid = GetRequest("rowid", "");
                    // The new count may be fractional. Zero and negative values are rejected
                    // before any lookup.
                    var count = Wlniao.Convert.ToDouble(GetRequest("count", ""));
                    if (count <= 0)
                    {
                        return Json(new ApiResult<string>("您输入的数量无效，请重新输入"));
                    }
                    var detail = string.IsNullOrEmpty(rowid) ? null : db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == rowid).FirstOrDefault();
                    if (detail == null)
                    {
                        return Json(new ApiResult<string>("要编辑的项目无效"));
                    }
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new ApiResult<string>("禁止编辑已缴费的记录"));
                    }
                    // The line's old gross and old discount are removed from the order first. For
                    // example, a fullprice of 600 with this line at 200×1 drops to 400 before the
                    // new total is added back.
                    row.fullprice = row.fullprice - detail.price * detail.count;
                    row.discount = row.discount - detail.discount;
                    // Discount fields are reset and recomputed from the new count with the same
                    // three modes used in "list".
                    detail.count = count;
                    detail.amount = detail.price * count;
                    detail.discountid = "";
                    detail.discount = 0;
                    detail.remark = "";
                    //计算优惠金额
                    var discount = db.Discount.Where(a => a.wkey == _wkey && a.student == row.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                    if (discount != null)
                    {
                        if (discount.mode == 0 && discount.quotiety < 1)
                        {
                            //折扣方式，但计费标准不一定是0，所以此时需要以折扣方式计算
                            detail.discountid = discount.id;
                            if (discount.quotiety > 0)
                            {
                                detail.remark = (discount.quotiety * 10).ToString("F1") + "折";
                                detail.discount = detail.amount - discount.quotiety * detail.price * detail.count;
                            }
                            else
                            {
                                detail.discount = detail.amount;
                                detail.remark = "全免";
                            }
                        }
                        else if (discount.mode == 1 && discount.quotiety >= 0 && discount.quotiety < detail.price)
                        {
                            //折扣价方式，以标准价的折扣金额计算优惠金额
                            detail.discountid = discount.id;
                            detail.discount = detail.amount - discount.quotiety * detail.count;
                            detail.remark = "折扣价：" + discount.quotiety.ToString("F2");
                        }
                        else if (discount.mode == 2 && discount.quotiety >= 0)
                        {
                            //按金额固定减免
                            detail.discountid = discount.id;
                            detail.discount = discount.quotiety < detail.amount ? discount.quotiety : detail.amount;
                            detail.remark = "减免：" + detail.discount.ToString("F2");
                        }
                        row.discount += detail.discount;
                    }
                    // The line's new gross is added back, completing the subtract-then-add
                    // adjustment.
                    row.fullprice += detail.price * detail.count;
                    db.Update(detail);
                    db.Update(row);
                    // Success needs two affected rows, the line and the order.
                    if (db.SaveChanges() == 2)
                    {
                        return Json(new ApiResult<bool, string>(true, "保存成功"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作保存失败，请稍后再试"));
                    }
                }
                else if (method == "remove")
                {
                    var rowid = GetRequest("rowid", "");
                    var rm = string.IsNullOrEmpty(rowid) ? null : db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == rowid).FirstOrDefault();
                    if (rm == null)
                    {
                        return Json(new ApiResult<string>("要移除的项目无效"));
                    }
                    // An order must keep at least one line, so removing the only one is refused.
                    if (db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id).Count() <= 1)
                    {
                        return Json(new ApiResult<string>("最后一项收费标准禁止移除，请直接删除缴费单"));
                    }
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new ApiResult<string>("禁止删除已缴费的记录"));
                    }
                    // Content is rebuilt from the remaining lines, excluding rowid, in the order
                    // the query returns them.
                    row.content = StringUtil.Join("、", db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id != rowid).Select(a => a.feescalename).ToArray());
                    // The removed line's gross and discount are subtracted from the order totals.
                    row.fullprice = row.fullprice - rm.price * rm.count;
                    row.discount = row.discount - rm.discount;

                    db.Remove(rm);
                    db.Update(row);
                    // Success needs two affected rows: the delete and the order update.
                    if (db.SaveChanges() == 2)
                    {
                        return Json(new ApiResult<bool, string>(true, "保存成功"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作保存失败，请稍后再试"));
                    }
                }
                else
                {
                    // Default branch: render the page, unless a positive paytime shows the order
                    // is already paid.
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        // updateFrom(null) runs on the Pay before the redirect to its ticket.
                        pay.updateFrom(null);
                        return Redirect("/ticket?id=" + pay.id);
                    }
                    // The student is looked up with row.wkey, which the initial query already
                    // matched to _wkey.
                    var student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                    // Both begin and end times default to today's date in yyyy-MM-dd format. An
                    // enrollment period found below overrides them.
                    ViewBag.BeginTime = DateTools.Format("yyyy-MM-dd");
                    ViewBag.EndTime = DateTools.Format("yyyy-MM-dd");
                    ViewBag.OrderId = row.id;
                    ViewBag.Organ = row.organ;
                    // ispay is exposed to the view as a boolean, true for any positive value.
                    ViewBag.IsPay = row.ispay > 0;
                    ViewBag.Classes = row.classes;
                    ViewBag.StudentId = student.studentid;
                    ViewBag.StudentName = student.name;
                    // The latest entrance for the order's term and student is chosen by descending
                    // entertime.
                    var entrance = db.Entrance.Where(a => a.wkey == _wkey && a.term == row.term && a.student == row.student).OrderByDescending(c => c.entertime).FirstOrDefault();
                    if (entrance != null && !string.IsNullOrEmpty(entrance.entertime))
                    {
                        // entertime is split on " - " or " 至 ", so "A - B" sets the begin time to
                        // A and the end time to B.
                        var period = entrance.entertime.SplitBy(" - ", " 至 ");
                        ViewBag.BeginTime = period[0];
                        ViewBag.EndTime = period[1];
                    }
                    // The student id label is read through icommon, with "学号" as the default.
                    ViewBag.Label_StudentId = icommon.GetLabel("studentid", "学号");
                }
            }
            // Both the default branch and the invalid-order case end here, rendering the same
            // charge viewer view.
            return View("~/Views/charge/viewer.cshtml");
        }
    }
}
