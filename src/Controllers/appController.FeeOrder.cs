/*
 * Serves the fee-order screen through one action, whose branch is picked by the method value.
 * "pager" returns a JSON page of fee orders. "del" deletes an unpaid order together with its
 * details and its pending pay record. "wxpush" hands an unpaid order to the order's own WxPush.
 * Any other value renders the fee-order view when Permission accepts the listed charge codes. The
 * JSON branches report refusals and failures through a message field in the returned object.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Wlniao;
using Wlniao.Data;
using Wlniao.i;
using Wlniao.Log;

namespace App.Controllers
{
    /// <summary>
    /// app对应的业务逻辑控制模块
    /// </summary>
    public partial class appController : iController
    {
        public IActionResult feeorder()
        {
            if (method == "pager")
            {
                // key is a free-text search on the student's name; organ, classes and student
                // narrow the orders by exact equality.
                string key = GetRequest("key", "");
                string organ = GetRequest("organ", "");
                string classes = GetRequest("classes", "");
                string student = GetRequest("student", "");
                // ispay selects the paid state; any negative value skips that filter, so paid and
                // unpaid orders are both listed.
                int ispay = GetRequestInt("ispay");
                var page = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // Without student, classes or organ, no query runs and the page returns carrying
                // only this prompt, so a listing always needs at least one of the three scopes.
                if (String.IsNullOrEmpty(student) && String.IsNullOrEmpty(classes) && String.IsNullOrEmpty(organ))
                {
                    page.message = "请先选择要管理的班级或学员";
                }
                else
                {
                    try
                    {
                        // Filters are chained with And onto an always-true seed, so each optional
                        // filter adds one condition and an unused one adds none.
                        var expr = ExpressionExtend.True<FeeOrder>();
                        expr = expr.And(c => c.wkey == _wkey);
                        if (ispay >= 0)
                        {
                            expr = expr.And(c => c.ispay == ispay);
                        }
                        if (!String.IsNullOrEmpty(student))
                        {
                            expr = expr.And(c => c.student == student);
                        }
                        if (!String.IsNullOrEmpty(organ))
                        {
                            expr = expr.And(c => c.organ == organ);
                        }
                        if (!String.IsNullOrEmpty(classes))
                        {
                            expr = expr.And(c => c.classes == classes);
                        }
                        IQueryable<FeeOrder> models;
                        // With a key, orders are joined to their students and kept only where the
                        // student has del == 0 and a name containing the key. Select then hands
                        // back the orders alone, so the code below still works on FeeOrder.
                        if (String.IsNullOrEmpty(key))
                        {
                            models = db.FeeOrder.Where(expr);
                        }
                        else
                        {
                            //暂时只支持按学员的姓名直接进行模糊查询
                            models = db.FeeOrder.Where(expr).Join(db.Student, e => e.student, s => s.id, (e, s) => new { e, s }).Where(a => a.s.del == 0 && a.s.name.Contains(key)).Select(a => a.e);
                        }
                        // Counting before Skip/Take makes total cover every match, not just this
                        // page. Applying expr again narrows nothing beyond the Where already in
                        // models.
                        page.total = models.Count(expr);
                        page.rows = new List<object>();

                        // Unpaid orders (ispay 0) sort ahead of paid ones, newest first within
                        // each group. Page 3 with 20 rows skips 40 orders and takes the next 20.
                        foreach (var row in models.OrderBy(c => c.ispay).ThenByDescending(c => c.create).Skip((page.index - 1) * page.size).Take(page.size).ToList())
                        {
                            // Each listed row costs one student lookup; when none matches,
                            // studentid and studentname go out as empty strings.
                            var student_model = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                            // Instalments are summed only for paid orders with monthly set. For
                            // example, fullprice 1200, discount 200 and instalments totalling 300
                            // give had_paid 300.00 and rest_paid 700.00. A paid order without
                            // monthly shows "-" in both fields, and an unpaid one shows empty
                            // text.
                            double had_paid = row.ispay > 0 && row.monthly > 0 ? db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id).Sum(a => a.amount) : 0;
                            page.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                studentid = student_model == null ? "" : student_model.studentid,
                                studentname = student_model == null ? "" : student_model.name,
                                fullprice = row.fullprice.ToString("F2"),
                                discount = row.discount.ToString("F2"),
                                price = (row.fullprice - row.discount).ToString("F2"),
                                paid = row.ispay == 0 ? "" : row.paid.ToString("F2"),
                                had_paid = row.ispay > 0 ? (row.monthly > 0 ? had_paid.ToString("F2") : "-") : "",
                                rest_paid = row.ispay > 0 ? (row.monthly > 0 ? (row.fullprice - row.discount - had_paid).ToString("F2") : "-") : "",
                                ispay = row.ispay,
                                payid = row.payid,
                                remarks = row.remarks,
                                create = DateTools.FormatUnix(row.create, "yyyy-MM-dd"),
                                pushstate = row.pushstate
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and its message is returned inside the page; any
                        // rows added before the failure remain in page.rows.
                        Loger.Error(ex.Message);
                        page.message = ex.Message;
                    }
                }
                return Json(page);
            }
            else if (method == "del")
            {
                var id = GetRequest("id", "");
                var row = db.FeeOrder.Where(a => a.id == id).FirstOrDefault();
                // Refusals are checked in this order: missing record, already paid, then the
                // delete permission on the order's organ.
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if (row.ispay > 0)
                {
                    return Json(new { message = "禁止删除已缴费的记录" });
                }
                else if (PermissionOrgan(row.organ, "School_FeeOrder_Delete", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    // A pay record made from this order blocks deletion once it has a paytime,
                    // even though the order itself is not marked paid. A pay record without a
                    // paytime is removed along with the order.
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null)
                    {
                        if (pay.paytime > 0)
                        {
                            return Json(new { message = "禁止删除已缴费的记录" });
                        }
                        else
                        {
                            db.Remove(pay);
                        }
                    }
                    // Details, the pending pay record and the order are all removed in one
                    // SaveChanges. A result of zero changed rows is reported as failure.
                    db.RemoveRange(db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id));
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
            }
            else if (method == "wxpush")
            {
                var id = GetRequest("id", "");
                var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                // Pushing is refused for missing or paid orders and needs School_FeeOrder on the
                // order's organ. The push itself is left to WxPush, whose message is passed back
                // unchanged on failure.
                if (row == null)
                {
                    return Json(new { message = "要推送的记录无效" });
                }
                else if (row.ispay > 0)
                {
                    return Json(new { message = "禁止推送已缴费的记录" });
                }
                else if (PermissionOrgan(row.organ, "School_FeeOrder", _sid) == false)
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    var _push = row.WxPush(icommon, db);
                    if (_push.success)
                    {
                        return Json(new { success = true, message = "缴费单推送成功" });
                    }
                    else
                    {
                        return Json(new { message = _push.message });
                    }
                }
            }
            else if (Permission("School_Charge,School_FeeOrder,School_Retainer,School_Refund", ""))
            {
                // When a student is given, the organ is cleared and the view is scoped to that
                // student. An unknown id, or a student without a name, sets errorMsg instead of
                // filling the student fields.
                string stuid = GetRequest("student", "");
                if (String.IsNullOrEmpty(stuid))
                {
                    ViewBag.Organ = GetRequest("organ", "");
                }
                else
                {
                    ViewBag.Organ = "";
                    var student = db.Student.Where(a => a.wkey == _wkey && a.id == stuid).FirstOrDefault();
                    if (student == null || student.name == null)
                    {
                        errorMsg = "所选学员无效";
                    }
                    else
                    {
                        ViewBag.Student = stuid;
                        ViewBag.StudentName = student.name;
                        // StudentShow is the name, followed by a colon and the studentid when it
                        // has one; a student numbered A01 shows as name:A01.
                        ViewBag.StudentShow = student.name + (student.studentid == null || String.IsNullOrEmpty(student.studentid) ? "" : (":" + student.studentid)); ;
                    }
                }
                // The student-number column title comes from icommon.GetLabel, with 学号 as the
                // fallback.
                ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
                return View("~/Views/charge/feeorder.cshtml");
            }
            else
            {
                // Reached only when method names none of the three operations and Permission
                // refuses the listed codes.
                return NoPermission(false);
            }
        }
    }
}
