/*
 * Handles the monthly deduction reconciliation for one paid fee order, with the `method` value
 * choosing the action. The order is looked up by the request id and `_wkey`. If it is missing, has
 * no student or is unpaid, `errorMsg` is set and the page is rendered instead of JSON. "list"
 * replays the deduction records against the order's net amounts to build a running balance.
 * "append" inserts or overwrites the record for one detail and month, within that detail's count,
 * amount and period limits. "remove" and "lock" act on a single record, "monthly" toggles the
 * order's flag, "details" lists the deductible items, and any other value fills ViewBag for the
 * page.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.i;
using Models;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// 校园缴费月度校对
        /// </summary>
        /// <returns></returns>
        public IActionResult monthly()
        {
            string _id = GetRequest("id", "");
            var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == _id).FirstOrDefault();
            // An order without a student is rejected in the same way as an order that does not
            // exist.
            if (row == null || string.IsNullOrEmpty(row.student))
            {
                // No early return happens here, so control falls through to the view at the end,
                // which receives the error message instead of JSON.
                errorMsg = "您要操作的缴费单无效";
            }
            else if (row.ispay < 1)
            {
                errorMsg = "操作无效，缴费清单未支付";
            }
            else
            {
                // Every branch below runs only for a paid order with a student, and each JSON
                // branch returns before the final view.
                if (method == "list")
                {
                    List <object> result = new List<object>();
                    // The running balance below depends on this order: records created earlier are
                    // deducted first, and year and month only break ties.
                    List<FeeOrderMonthly> monthlys = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == _id).OrderBy(a => a.create).ThenBy(a => a.year).ThenBy(a => a.month).ToList();
                    var details = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == _id).Select(a => new { a.id, a.feescale, a.feescalename, a.amount, a.discount }).ToList();
                    // Holds each detail's remaining net amount (amount minus discount), keyed by
                    // detail id, so the "list" rows can show a per-detail balance next to the
                    // order-wide one.
                    var lefts = new Dictionary<string, double>();
                    foreach (var detail in details)
                    {
                        lefts.Add(detail.id, detail.amount - detail.discount);
                    }
                    // Starting order-wide balance, for example details of 1000 with 100 discount
                    // and 500 with none give 1400.
                    double leftamount = details.Sum((a) => { return a.amount - a.discount; });
                    string termname = string.IsNullOrEmpty(row.term) ? "" : db.Term.Where(a => a.wkey == _wkey && a.id == row.term).Select(a => a.name).FirstOrDefault();
                    // Summary row first: it has no id, year and month are 0, the term name (or
                    // "-") fills the month column, and it shows the full net total.
                    result.Add(new
                    {
                        id = "",
                        year = 0,
                        month = 0,
                        yearmonth = string.IsNullOrEmpty(termname)?"-":termname,
                        itemname = "总缴费",
                        itemprice = "",
                        itemcount = "",
                        itemamount = "",
                        leftamount = leftamount.ToString("F2"),
                        islock = 0,
                        create = DateTools.FormatUnix(row.create, "yyyy-MM-dd"),
                    });
                    foreach (var monthly in monthlys)
                    {
                        // The balance is reduced before the row is built, so each row shows what
                        // remains after its own deduction: 1400 less a 200 deduction shows 1200.
                        leftamount -= monthly.amount;
                        // The name is matched by fee scale rather than by detail id, so it comes
                        // from the first detail with that scale, or is null if none matches.
                        string itemname = details.Where(a => a.feescale == monthly.feescale).Select(a => a.feescalename).FirstOrDefault();
                        result.Add(new
                        {
                            id = monthly.id,
                            year = monthly.year,
                            month = monthly.month,
                            yearmonth = monthly.year + "-" + monthly.month.ToString().PadLeft(2, '0'),
                            itemname = itemname,
                            itemprice = lefts.ContainsKey(monthly.detailid) ? lefts[monthly.detailid].ToString("F2") : "-",
                            itemcount = monthly.price.ToString("F2") + "×" + monthly.count.ToString("F2"),
                            itemamount = monthly.amount.ToString("F2"),
                            leftamount = leftamount.ToString("F2"),
                            islock = monthly.islock,
                            create = DateTools.FormatUnix(monthly.create,"yyyy-MM-dd"),
                        });
                        // This decrement runs after the row is added, so the row's itemprice shows
                        // the detail's balance before this deduction. A record whose detail id is
                        // unknown shows "-" here but still lowered the order-wide balance above.
                        if (lefts.ContainsKey(monthly.detailid))
                        {
                            lefts[monthly.detailid] -= monthly.amount;
                        }
                    }
                    return Json(result);
                }
                else if (method == "append")
                {
                    // Expected as "yyyy-MM". Only the length is checked, and the year and month
                    // are cut from fixed positions below.
                    string yearmonth = GetRequest("yearmonth", "");
                    string detailid = GetRequest("detail", "");
                    double scalecount = 0;
                    double scaleamount = 0;
                    if (string.IsNullOrEmpty(yearmonth) || yearmonth.Length != 7)
                    {
                        return Json(new ApiResult<string>("请先选择要扣费的月份"));
                    }
                    if (string.IsNullOrEmpty(detailid))
                    {
                        return Json(new ApiResult<string>("请先选择要扣费的项目"));
                    }
                    // Both a parse failure and a zero or negative value are rejected, so every
                    // saved record has a positive count and amount.
                    if (!double.TryParse(GetRequest("scalecount", ""), out scalecount) || scalecount <= 0)
                    {
                        return Json(new ApiResult<string>("您填写的扣费数量无效"));
                    }
                    if (!double.TryParse(GetRequest("scaleamount", ""), out scaleamount) || scaleamount <= 0)
                    {
                        return Json(new ApiResult<string>("您填写的扣费金额无效"));
                    }
                    // Characters 0–3 give the year and 5–6 the month; the separator at index 4 is
                    // never checked.
                    int year = Wlniao.Convert.ToInt(yearmonth.Substring(0, 4));
                    int month = Wlniao.Convert.ToInt(yearmonth.Substring(5, 2));
                    if (year < 2000 || year > 3000 || month < 1 || month > 12)
                    {
                        return Json(new ApiResult<string>("您选择的扣费月份无效"));
                    }
                    // The detail must belong to this order, so an id from another order is
                    // reported as invalid.
                    var detail = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == detailid).FirstOrDefault();
                    if (detail == null)
                    {
                        return Json(new ApiResult<string>("您选择的缴费记录无效"));
                    }
                    // Other months are summed without the target month, so resubmitting an
                    // existing month replaces its values instead of adding to them.
                    double otherscalecount = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id && a.detailid == detailid && (a.year != year || a.month != month)).Sum(a => a.count);
                    double otherscaleamount = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id && a.detailid == detailid && (a.year != year || a.month != month)).Sum(a => a.amount);
                    // Example: detail count 10, other months total 6, request 5 gives 11 > 10, so
                    // it is rejected with an upper limit of 4.
                    if (detail.count < otherscalecount + scalecount)
                    {
                        return Json(new ApiResult<string>("您填写的扣费数量过大，可扣上限为：" + (detail.count - otherscalecount).ToString("F2")));
                    }
                    // The same check applies to money: the net detail amount minus other months'
                    // amounts is the most that can be entered.
                    if(detail.amount - detail.discount < otherscaleamount + scaleamount)
                    {
                        return Json(new ApiResult<string>("您填写的扣费金额过大，可扣上限为：" + (detail.amount - detail.discount - otherscaleamount).ToString("F2") + "元"));
                    }
                    // The period check runs only when both bounds are 10 characters long. Their
                    // first 7 characters are compared as strings with the "yyyy-MM" value, which
                    // orders correctly because both use zero-padded digits.
                    if(detail.begintime.Length == 10 && detail.endtime.Length == 10)
                    {
                        if( yearmonth.CompareTo(detail.begintime.Substring(0, 7)) < 0 || yearmonth.CompareTo(detail.endtime.Substring(0, 7)) > 0)
                        {
                            return Json(new ApiResult<string>("当前项目缴费期间为："+ detail.begintime + "至"+ detail.endtime + "，扣费月份必须在此之间"));
                        }
                    }
                    // At most one record is kept per detail and month; the lookup decides between
                    // creating and overwriting.
                    FeeOrderMonthly monthly = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id && a.detailid == detailid && a.year == year && a.month == month).FirstOrDefault();
                    if (monthly == null)
                    {
                        monthly = new FeeOrderMonthly() { id = MyContext.NewId(), wkey = _wkey, orderid = row.id, detailid = detailid, year = year, month = month, create = DateTools.GetUnix() };
                        // The unit price is always recomputed from the detail (net amount divided
                        // by count) rather than taken from the request.
                        monthly.price = (detail.amount - detail.discount) / detail.count;
                        monthly.count = scalecount;
                        monthly.amount = scaleamount;
                        monthly.feescale = detail.feescale;
                        monthly.sid = _sid;
                        db.Add(monthly);
                    }
                    else
                    {
                        // A locked record cannot be overwritten until the "lock" action toggles it
                        // back.
                        if (monthly.islock > 0)
                        {
                            return Json(new ApiResult<string>("此项目本月已有扣费记录，请先解锁后再修改"));
                        }
                        monthly.price = (detail.amount - detail.discount) / detail.count;
                        monthly.count = scalecount;
                        monthly.amount = scaleamount;
                        monthly.feescale = detail.feescale;
                        monthly.sid = _sid;
                        db.Update(monthly);
                    }
                    // The order is marked as having monthly deductions. The record and the order
                    // change are written by the same SaveChanges call.
                    if(row.monthly <1)
                    {
                        row.monthly = 1;
                        db.Update(row);
                    }
                    // A zero count of written rows is treated as failure.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "操作成功，扣费记录已保存"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作失败，扣费记录未保存"));
                    }
                }
                else if (method == "remove")
                {
                    string rowid = GetRequest("rowid", "");
                    // The lookup is limited to this order, so a row id belonging to another order
                    // is reported as invalid.
                    var monthly = db.FeeOrderMonthly.Where(a => a.wkey == row.wkey && a.orderid == row.id && a.id == rowid).FirstOrDefault();
                    if (monthly == null)
                    {
                        return Json(new ApiResult<string>("操作失败，要删除的记录无效"));
                    }
                    // Locked records cannot be deleted; they must be unlocked first through
                    // "lock".
                    if (monthly.islock>0)
                    {
                        return Json(new ApiResult<string>("操作失败，禁止已审核的记录"));
                    }
                    db.Remove(monthly);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "操作成功，记录已删除"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作失败，记录未删除"));
                    }
                }
                else if (method == "monthly")
                {
                    // A plain toggle: it does not check whether any monthly records exist.
                    if( row.monthly > 0)
                    {
                        row.monthly = 0;
                    }
                    else
                    {
                        row.monthly = 1;
                    }
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "操作成功，结果已保存"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作失败，结果未保存"));
                    }
                }
                else if (method == "lock")
                {
                    string rowid = GetRequest("rowid", "");
                    var monthly = db.FeeOrderMonthly.Where(a => a.wkey == row.wkey && a.orderid == row.id && a.id == rowid).FirstOrDefault();
                    if (monthly == null)
                    {
                        return Json(new ApiResult<string>("操作失败，要操作的记录无效"));
                    }
                    // Also a plain toggle, so repeated calls switch the record between locked and
                    // unlocked.
                    if(monthly.islock>0)
                    {
                        monthly.islock = 0;
                    }
                    else
                    {
                        monthly.islock = 1;
                    }
                    db.Update(monthly);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "操作成功，结果已保存"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("操作失败，结果未保存"));
                    }
                }
                else if (method == "details")
                {
                    List<object> result = new List<object>();
                    // Unlike "list", full detail rows are loaded here because count is needed for
                    // the unit price.
                    var details = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == _id).ToList();
                    foreach(var detail in details)
                    {
                        result.Add(new
                        {
                            id = detail.id,
                            order = detail.feeorder,
                            scaleid = detail.feescale,
                            scalename = detail.feescalename,
                            amount = (detail.amount - detail.discount).ToString("F2"),
                            price = ((detail.amount - detail.discount) / detail.count).ToString("F2"),
                            count = detail.count.ToString("F2"),
                            percent = "1.00",
                        });
                    }
                    return Json(result);
                }
                else
                {
                    // The student may be missing, in which case the null-conditional reads below
                    // give null ViewBag values instead of throwing.
                    var student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                    ViewBag.OrderId = row.id;
                    ViewBag.Organ = row.organ;
                    ViewBag.Monthly = row.monthly;
                    ViewBag.Classes = row.classes;
                    ViewBag.StudentId = student?.studentid;
                    ViewBag.StudentName = student?.name;
                    ViewBag.Label_StudentId = icommon.GetLabel("studentid", "学号");
                    // Supplies the default "yyyy-MM" value for the page, in the same format that
                    // "append" expects.
                    ViewBag.YearMonth = DateTools.Format("yyyy-MM");
               }
            }
            // Both the error path and the default page path render this shared view.
            return View("~/Views/charge/monthly.cshtml");
        }
    }
}
