/*
 * Handles a client request to pay one order, found by the "id" request value within the current
 * _wkey. An order that is already paid redirects to its ticket page. Otherwise the `method` value
 * picks one of four actions: confirm an offline or prepaid payment, poll the payment status,
 * create a WeChat QR payment, or render the payment page. Confirmation runs inside a
 * read-committed transaction. The prepaid path locks the student, re-checks the order, checks the
 * summed balance and writes a negative RetainerFee entry before saving. Errors that are not
 * returned as JSON set errorMsg and end in empty content.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Text;
using Wlniao;
using Wlniao.i;
using Wlniao.Text;
using Microsoft.EntityFrameworkCore;
using Models;
using Microsoft.AspNetCore.Http;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 客户端支付
        /// </summary>
        public IActionResult pay()
        {
            // A missing id sets errorMsg and falls through to the empty Content result at the end.
            string id = GetRequest("id", "");
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未指定要支付的订单";
            }
            else
            {
                // The lookup matches both the tenant key and the id, so an id that belongs to
                // another wkey yields null and counts as invalid.
                var row = db.Pay.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (row == null)
                {
                    errorMsg = "要支付的订单无效";
                }
                else
                {
                    // A positive paytime marks the order as paid; updateFrom(null) runs before the
                    // redirect to the ticket page.
                    if (row.paytime > 0)
                    {
                        //刷新支付单
                        row.updateFrom(null);
                        //跳转至单据界面
                        return Redirect("/ticket?id=" + row.id);
                    }
                    else if (method == "confirm")
                    {
                        if (Permission("School_Pay"))
                        {
                            // PayCheck runs first so that a payment completed elsewhere sets
                            // paytime; only an order that is still unpaid afterwards is confirmed
                            // manually.
                            row.PayCheck(icommon);
                            if (row.paytime == 0)
                            {
                                // A zero or missing payway skips confirmation and sets the
                                // "invalid payment method" errorMsg.
                                row.payway = GetRequestInt("payway");
                                if (row.payway > 0)
                                {
                                    // Every early return inside this block disposes the
                                    // transaction without a commit, so none of this request's
                                    // writes become permanent on those paths.
                                    using var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                                    // paytime defaults to now and payee to the current session;
                                    // transfer and prepaid payments may overwrite paytime with a
                                    // backdated day below.
                                    row.paytime = Wlniao.DateTools.GetUnix();
                                    row.payee = _sid;
                                    if (row.payway == (int)PayInType.转账支付 || row.payway == (int)PayInType.园区预缴)
                                    {
                                        var ptime = GetRequest("paytime", "");
                                        if (!string.IsNullOrEmpty(ptime))
                                        {
                                            var today = Wlniao.DateTools.Format("yyyy-MM-dd");
                                            // The chosen day is fixed at 10:00 on that date.
                                            var pu = Wlniao.DateTools.Convert(ptime + " 10:00:00").GetUnix();
                                            // A later time is accepted only when the chosen day is
                                            // today, so picking today before 10:00 still passes.
                                            // Any earlier time must fall within 31 days of now; an
                                            // accepted value replaces paytime.
                                            if (pu > row.paytime && today != ptime)
                                            {
                                                return Json(new ApiResult<string>("您选择的日期无效，不能大于当前日期"));
                                            }
                                            else if (pu < row.paytime - 31 * 24 * 60 * 60)
                                            {
                                                return Json(new ApiResult<string>("您选择的日期无效，只能补录一月内的记录"));
                                            }
                                            else
                                            {
                                                row.paytime = pu;
                                            }
                                        }
                                    }
                                    // Cash, transfer and cash-on-delivery take the paid amount
                                    // from the "payamount" request value; the prepaid path leaves
                                    // payamount unchanged.
                                    if (row.payway == (int)PayInType.现金支付 || row.payway == (int)PayInType.转账支付 || row.payway == (int)PayInType.货到付款)
                                    {
                                        row.payamount = GetRequest("payamount", "").ToDouble();
                                    }
                                    else if (row.payway == (int)PayInType.园区预缴)
                                    {
                                        //锁定学员，同一学员的预缴抵扣依次进行
                                        db.Database.ExecuteSqlRaw("SELECT id FROM Student WHERE wkey = {0} AND id = {1} FOR UPDATE", _wkey, row.student);
                                        // The row lock on the student is taken just before this
                                        // check, so concurrent prepaid confirmations for one
                                        // student run in turn. If another request already marked
                                        // this order paid, success is returned without adding a
                                        // second deduction.
                                        if (db.Pay.Any(a => a.wkey == _wkey && a.id == row.id && a.paytime > 0))
                                        {
                                            return Json(new Wlniao.i.ApiResult<bool, string>(true, "支付成功"));
                                        }
                                        var name = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).Select(a => a.name).FirstOrDefault();
                                        // The balance is the sum of every paid RetainerFee amount,
                                        // with consume entries stored as negatives. Example:
                                        // top-ups of 500 and 300 and a prior consume of -200 give
                                        // 600; an order of 250 passes and is recorded as -250 with
                                        // balance 350.
                                        var rt_balance = db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount);
                                        if (rt_balance < row.amount)
                                        {
                                            return Json(new ApiResult<string>("预缴余额不足，请先充值或使用其它支付方式"));
                                        }
                                        //记录余额变动
                                        db.Add(new RetainerFee()
                                        {
                                            id = MyContext.NewId(),
                                            wkey = _wkey,
                                            organ = row.organ,
                                            student = row.student,
                                            type = (int)RetainerFeeType.Consume,
                                            amount = 0 - row.amount,
                                            balance = rt_balance - row.amount,
                                            create = DateTools.GetUnix(),
                                            paytime = DateTools.GetUnix(),
                                            ispay = 1,
                                            payid = row.id,
                                            remarks = ""
                                        });
                                    }
                                    // updateFrom(db) is called after the row is marked for update
                                    // and before SaveChanges, so its changes are saved together
                                    // with the payment.
                                    db.Update(row);
                                    row.updateFrom(db);
                                    // The commit happens only when at least one change was
                                    // written; otherwise the transaction is disposed uncommitted
                                    // and a failure message is returned.
                                    if (db.SaveChanges() > 0)
                                    {
                                        tx.Commit();
                                        return Json(new Wlniao.i.ApiResult<bool, string>(true, "支付成功"));
                                    }
                                    else
                                    {
                                        return Json(new ApiResult<string>("支付失败，请刷新页面查看"));
                                    }
                                }
                                else
                                {
                                    errorMsg = "所选择的支付方式无效";
                                }
                            }
                            else if (row.payway == (int)PayInType.微信支付)
                            {
                                return Json(new Wlniao.i.ApiResult<bool, string>(true, "此订单已使用微信支付"));
                            }
                            else
                            {
                                return Json(new Wlniao.i.ApiResult<bool, string>(true, "支付成功"));
                            }
                        }
                        else
                        {
                            return NoPermission(false);
                        }
                    }
                    else if (method == "check")
                    {
                        // Polling fills in the current session as payee only when none is set,
                        // then lets PayCheck refresh paytime.
                        if (string.IsNullOrEmpty(row.payee))
                        {
                            row.payee = _sid;
                        }
                        row.PayCheck(icommon);
                        if (row.paytime > 0)
                        {
                            return Json(new Wlniao.i.ApiResult<bool, string>(true, "订单支付成功，正在跳转至单据"));
                        }
                        else
                        {
                            return Json(new Wlniao.i.ApiResult<bool, string>(false, "订单暂未支付，请稍后再查询"));
                        }
                    }
                    else if (method == "wx_qrpay")
                    {
                        // The notify host comes from Program.iAppUrl when set. Otherwise the app
                        // host is used with any query removed and trailing slashes trimmed, e.g.
                        // "host/app/?a=1" becomes "host/app".
                        string host = Program.iAppUrl;
                        if (string.IsNullOrEmpty(Program.iAppUrl))
                        {
                            host = icommon.AppHost(Wlniao.i.iCommon.iApp);
                            if (host.IndexOf('?') > 0)
                            {
                                host = host.Substring(0, host.IndexOf('?'));
                            }
                            host = host.TrimEnd('/');
                        }
                        // The QR payment uses the order's payid and amount, falls back to a fixed
                        // description when remarks are empty, and points the notification to
                        // "/wx_notice/" plus the order id.
                        return Json(icommon.NewWxQrPay(row.payid, row.amount, string.IsNullOrEmpty(row.remarks) ? "幼儿园在线缴费" : row.remarks, "", host + "/wx_notice/" + row.id));
                    }
                    else
                    {
                        if (Permission("School_Pay"))
                        {
                            var creator = Wlniao.i.Account.GetName(icommon, _sid);
                            ViewBag.Id = row.id.ToString();
                            ViewBag.Student = row.student.ToString();
                            ViewBag.Amount = row.amount.ToString("F2");
                            ViewBag.Paid = row.payamount.ToString("F2");
                            // Orders whose from is "retainer" hide the prepaid option and show a
                            // balance of "0.00". Other orders show the same summed paid
                            // RetainerFee balance as the confirm path.
                            ViewBag.Retainer = row.from != "retainer";
                            ViewBag.Balance = row.from == "retainer" ? "0.00" : db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount).ToString("F2");
                            ViewBag.AccountName = string.IsNullOrEmpty(creator) ? "无" : creator;
                            // Both payway settings default to "true", so each option shows unless
                            // explicitly set to another value.
                            ViewBag.Payway1 = icommon.Setting("payway1", "true") == "true";
                            ViewBag.Payway2 = icommon.Setting("payway2", "true") == "true";
                            return View("~/Views/app/pay.cshtml");
                        }
                        else
                        {
                            return NoPermission(false);
                        }
                    }
                }
            }
            // Every path that only set errorMsg ends here with empty content.
            return Content("");
        }
    }
}
