/*
 * Manages prepaid-fee records for students through one action that branches on the request's
 * method value: adding prepayments, adding refunds, approving records, listing pages of records,
 * totalling amounts by type and deleting records. Adding and refunding both validate the request,
 * look up the student under the current _wkey, check edit permission on that student's organ, and
 * insert an unverified RetainerFee row. Approval marks a row as paid and stores a running balance
 * computed from the student's other paid rows. The list, totals and delete branches depend on the
 * ispay flag set by approval. With no known method, the charge view is rendered if the organ
 * permission allows it.
 */
using Wlniao;
using Wlniao.Data;
using Wlniao.Text;
using Wlniao.i;
using Wlniao.Log;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Models;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// 预缴费
        /// </summary>
        public IActionResult retainer() {
            // Each branch returns a JSON object with a message, and success = true appears only
            // when the change was saved or the totals were computed.
            if (method == "set")
            {
                #region 预缴费设置
                // organ is only used in the emptiness check below; the saved organ is always taken
                // from the student record.
                string organ = GetRequest("organ", "");
                string student = GetRequest("student", "");
                string amountText = GetRequest("amount", "");
                int type = GetRequestInt("type");
                string purpose = GetRequest("purpose", "");
                string remarks = GetRequest("remarks", "");
                double amount = 0;
                // Filtering on _wkey means a student id stored under a different wkey is treated
                // as not found.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                // The checks run in order and the first one that fails decides the message the
                // client receives.
                if (stu == null)
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                else if (type == 0)
                {
                    return Json(new { message = "预缴类型未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(amountText))
                {
                    return Json(new { message = "预缴金额未填写，请填写" });
                }
                else if (!double.TryParse(amountText, out amount))
                {
                    return Json(new { message = "金额格式不对" });
                }
                else if (amount < 0.0)
                {
                    return Json(new { message = "缴费金额不能小于零" });
                }
                else if (string.IsNullOrEmpty(purpose))
                {
                    return Json(new { message = "预缴资金用途未选择，请选择 " });
                }
                else if (!PermissionOrgan(stu.organ, "School_Retainer_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // New rows start unverified, with ispay 0, paytime 0 and an empty payid; create is
                // the current Unix time. Totals, and lists not filtered by student, count them
                // only after approval.
                RetainerFee info = new RetainerFee
                {
                    id = MyContext.NewId(),
                    wkey = _wkey,
                    organ = stu.organ,
                    student = student,
                    create = Wlniao.DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = "",
                };
                info.type = type;
                info.amount = amount;
                info.purpose = purpose;
                info.remarks = remarks;
                db.Add(info);
                if (db.SaveChanges() > 0)
                {
                    // The organ of the saved record is written to the select_organ cookie.
                    Response.Cookies.Append("select_organ", info.organ);
                    // The new record id is returned in data.
                    return Json(new { success = true, message = "提交成功，缴费记录已添加", data = info.id });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
#endregion
            }
            else if (method == "refund")
            {
                #region 退款
                string organ = GetRequest("organ", "");
                string student = GetRequest("student", "");
                string amountText = GetRequest("amount", "");
                string remarks = GetRequest("remarks", "");
                double amount = 0;
                // Same student lookup and check order as the prepayment branch, without the type
                // and purpose checks.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                if (stu == null)
                {
                    return Json(new { message = "退款学员未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(amountText))
                {
                    return Json(new { message = "退款金额未填写，请填写" });
                }
                else if (!double.TryParse(amountText, out amount))
                {
                    return Json(new { message = "金额格式不对" });
                }
                else if (amount < 0.0)
                {
                    return Json(new { message = "退款金额不能小于零" });
                }
                else if (!PermissionOrgan(stu.organ, "School_Retainer_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                RetainerFee info = new RetainerFee
                {
                    id = MyContext.NewId(),
                    wkey = _wkey,
                    organ = stu.organ,
                    student = student,
                    create = Wlniao.DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = "",
                };
                // Refunds are always saved as type 4 with the amount negated, so an entered 30 is
                // stored as -30 and reduces any sum of amounts; purpose is not set.
                info.type = 4;
                info.amount = 0-amount;
                info.remarks = remarks;
                db.Add(info);
                if (db.SaveChanges() > 0)
                {
                    Response.Cookies.Append("select_organ", info.organ);
                    return Json(new { success = true, message = "提交成功，退款记录已添加", data = info.id });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
#endregion
            }
            else if (method == "verify")
            {
                #region 审核
                string id = GetRequest("id", "");
                // The record is found by id alone; access is then decided by the verify permission
                // on its organ.
                var row = db.RetainerFee.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                else if (row.ispay > 0)
                {
                    return Json(new { message = "此记录已审核，请勿重复操作" });
                }
                else if (row.type >= 0 && row.type < 3)
                {
                    return Json(new { message = "此记录无须审核" });
                }
                else if (!PermissionOrgan(row.organ, "School_Retainer_Verify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    row.ispay = 1;
                    // The balance is the sum of this student's other paid rows plus this row.
                    // Example: paid rows of 100 and -20 plus this row's -30 give 50. It is a
                    // snapshot taken now and is not changed when other rows change later.
                    row.balance = db.RetainerFee.Where(a => a.wkey == row.wkey && a.student == row.student && a.ispay==1 && a.id != row.id).Sum(a => a.amount) + row.amount;
                    row.paytime = Wlniao.DateTools.GetUnix();
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已审核" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，记录已审核" });
                    }
                }
#endregion
            }
            else if (method == "pager")
            {
                #region  数据分页
                string key = GetRequest("key", "");
                string type = GetRequest("type", "");
                string school = GetRequest("school", "");
                string student = GetRequest("student", "");
                // The page size comes from the rows parameter. The offset below is (index - 1) *
                // size, so index 3 with size 20 skips 40 rows.
                Pager<object> result = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                };
                // Either a student or a school is required; without both, an empty result with
                // this message is returned.
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(school))
                {
                    result.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // Filters are combined with And. Without a student only approved rows or
                        // type 3 rows are listed; with a student every row of that student is
                        // listed, approved or not.
                        Expression<Func<RetainerFee, bool>> expr = c => c.wkey == _wkey;
                        if (string.IsNullOrEmpty(student))
                        {
                            expr = expr.And(c => c.ispay == 1 || c.type == 3);
                        }
                        else
                        {
                            expr = expr.And(c => c.student == student);
                        }
                        if (!string.IsNullOrEmpty(school))
                        {
                            expr = expr.And(c => c.organ == school);
                        }
                        if (!string.IsNullOrEmpty(type))
                        {
                            // A non-numeric type makes the conversion throw, and the catch below
                            // puts that error text into the result message.
                            expr = expr.And(c => c.type == System.Convert.ToInt32(type));
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            // key is matched as a substring of remarks.
                            expr = expr.And(c => c.remarks.Contains(key));
                        }
                        // The total is counted with the same filter before paging, so it covers
                        // all matching rows.
                        result.total = db.RetainerFee.Count(expr);
                        result.rows = new List<object>();
                        // Unapproved rows come first (ispay 0 sorts before 1), then the latest
                        // paytime, then the latest create time.
                        foreach (var row in db.RetainerFee.Where(expr).OrderBy(c => c.ispay).ThenByDescending(c => c.paytime).ThenByDescending(c => c.create).Skip((result.index - 1) * result.size).Take(result.size).ToList())
                        {
                            // Type codes are turned into labels; a code not listed gets an empty
                            // label.
                            string type_name = "";
                            if (row.type == -1) { type_name = "余额"; }
                            else if (row.type == 0) { type_name = "抵扣"; }
                            else if (row.type == 1) { type_name = "预缴"; }
                            else if (row.type == 2) { type_name = "定金"; }
                            else if (row.type == 3) { type_name = "退费"; }
                            else if (row.type == 4) { type_name = "提现"; }

                            string purpname = "-";
                            if (!string.IsNullOrEmpty(row.purpose))
                            {
                                // purpose holds a key that is turned into a display name through
                                // Enum.GetName with icommon.
                                purpname = Wlniao.i.Enum.GetName(icommon, row.purpose);
                            }
                            result.rows.Add(new
                            {
                                id = row.id,
                                student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).Select(a => a.name).FirstOrDefault(),
                                fee = row.amount > 0.0 ? ("+ " + row.amount.ToString("F2")) : ("- " + (0-row.amount).ToString("F2")),
                                balance = row.ispay == 0 ? "":("￥ " + row.balance.ToString("F2")),
                                type = type_name,
                                ispay = row.ispay,
                                payid = row.payid,
                                purp = purpname,
                                name = row.remarks,
                                create = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                                paytime = row.ispay == 0 ? "" : Wlniao.DateTools.FormatUnix(row.paytime, "yyyy年MM月dd日"),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and returned as the message; rows added before the
                        // failure stay in the result.
                        Loger.Error(ex.Message);
                        result.message = ex.Message;
                    }
                }
                return Json(result);
#endregion
            }
            else if (method == "total")
            {
                #region 统计预缴费
                string school = GetRequest("school", "");
                // Totals count approved rows only, optionally within one organ.
                Expression<Func<RetainerFee, bool>> expr = c => c.wkey == _wkey && c.ispay==1;
                if (!string.IsNullOrEmpty(school))
                {
                    expr = expr.And(c => c.organ == school);
                }
                var dk = db.RetainerFee.Where(expr.And(a=> a.type == 0)).Sum(a => a.amount);
                // Types -1 and 1 are both counted as recharge.
                var cz = db.RetainerFee.Where(expr.And(a => a.type == -1 || a.type==1)).Sum(a => a.amount);
                var dj = db.RetainerFee.Where(expr.And(a => a.type == 2)).Sum(a => a.amount);
                var tf = db.RetainerFee.Where(expr.And(a => a.type == 3)).Sum(a => a.amount);
                var tk = db.RetainerFee.Where(expr.And(a => a.type == 4)).Sum(a => a.amount);
                // The overall balance sums every approved row of any type, so negative refunds
                // lower it; for example recharges of 100 and a refund of -30 give 70.
                var ye = db.RetainerFee.Where(expr).Sum(a => a.amount);
                // The "全校" prefix is added only when no school was given.
                return Json(new { success = true, message = (string.IsNullOrEmpty(school)?"全校":"") + "定金￥" + dj.ToString("F2") + "，充值￥" + cz.ToString("F2") + "，退费充值￥" + tf.ToString("F2") + "，抵扣￥" + dk.ToString("F2") +"，退款￥" + tk.ToString("F2") + "，总余额￥" + ye.ToString("F2") });
#endregion
            }
            else if (method == "del")
            {
                #region  数据删除
                string id = GetRequest("id", "");
                var row = db.RetainerFee.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if (row.ispay > 0)
                {
                    if (row.type > 0 && row.type < 3)
                    {
                        return Json(new { message = "禁止删除已缴费的记录" });
                    }
                    else {
                        return Json(new { message = "禁止删除此的记录" });
                    }
                }
                else if (!PermissionOrgan(row.organ, "School_Retainer_Delete", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    // A payment created from this record is looked up through from "retainer" and
                    // fromid.
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from=="retainer" && a.fromid==row.id).FirstOrDefault();
                    if(pay!=null)
                    {
                        // PayCheck runs before paytime is read, so the payment's paid state is
                        // checked before the row can be deleted; a paid payment blocks deletion.
                        pay.PayCheck(icommon);
                        if (pay.paytime > 0)
                        {
                            return Json(new { message = "禁止删除已缴费的记录" });
                        }
                        else {
                            // The unpaid payment and the record are removed together in the single
                            // SaveChanges below.
                            db.Remove(pay);
                        }
                    }
                    db.Remove(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，记录未删除" });
                    }
                }
#endregion
            }
            else if (PermissionOrgan("organs","School_Retainer", ""))
            {
                #region 界面输出
                string _student = GetRequest("student", "");
                // If a valid student id is given, the view is filled in with that student's organ
                // and name; otherwise the organ comes from the request and the student fields are
                // empty.
                var s = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = s == null ? GetRequest("organ","") : s.organ.ToString();
                ViewBag.Student = s == null ? "" : _student;
                ViewBag.StudentName = s == null ? "" : s.name.ToString();
                // The display text is "name:studentid" when a student number exists, otherwise
                // just the name.
                ViewBag.StudentShow = s == null ? "" : s.name.ToString() + (s.studentid == null || string.IsNullOrEmpty(s.studentid.ToString()) ? "" : (":" + s.studentid.ToString()));
                return View("~/Views/charge/retainer.cshtml");
#endregion
            }
            else
            {
                // Requests that match no branch and lack the view permission get the NoPermission
                // response.
                return NoPermission(false);
            }
        }
    }
}
