/*
 * Handles every discount-record request in one action, switching on the value of method: a
 * filtered, paged listing, turning the verification requirement on or off, moving a record between
 * states, deleting, and by default rendering the page. Records move through a small state machine:
 * state 1 or below may be sent; it becomes 2 (awaiting verification) when the DiscountVerify
 * setting is "true", otherwise 3 directly. From 2 it is either rejected back to 1 or verified to
 * 3. All branches share db, the icommon settings, and the _sid and _wkey values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao.Log;
using Wlniao;
using Wlniao.i;
using Wlniao.Data;
using Models;
namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        #region 优惠活动


        public IActionResult discountall()
        {
            if (method == "pager")
            {
                var key = GetRequest("key", "");
                // The page number comes from "page" and the page size from "rows"; the query below
                // offsets by pager.index, so with index 3 and size 20 it skips 40 rows.
                var pager = new Pager<object> { page = base.GetRequestInt("page"), size = base.GetRequestInt("rows") };

                try
                {
                    // Every count and row below is limited to records whose wkey equals _wkey; the
                    // keyword filter is only added on top of this.
                    System.Linq.Expressions.Expression<Func<Discount, bool>> predicate = c => c.wkey == _wkey;
                    if (!String.IsNullOrEmpty(key))
                    {
                        // A non-empty key matches either the student name or the reasons text; an
                        // empty key lists all records for _wkey.
                        predicate = predicate.And(c => c.studentname.Contains(key) || c.reasons.Contains(key));
                    }
                    // The total is counted with the full predicate before Skip/Take, so it
                    // reflects all matches, not just this page.
                    pager.total = db.Discount.Count(predicate);
                    var rows = db.Discount.Where(predicate).OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();

                    // Only the fee scales referenced on this page are loaded, in one query,
                    // instead of one lookup per row.
                    var ids = rows.Select(a => a.feescale).Distinct().ToArray();
                    var scales = db.FeeScale.Where(c => c.wkey == _wkey && ids.Contains(c.id)).ToList();

                    foreach (var row in rows)
                    {
                        var mode = "";
                        var content = "";
                        // Mode 0 treats quotiety as a fraction shown in tenths, e.g. 0.85 becomes
                        // "8.5折"; modes 1 and 2 show it as an amount, e.g. 120 becomes "120.00元".
                        // Any other mode leaves both texts empty.
                        if (row.mode == 0)
                        {
                            mode = "打折";
                            content = string.Format("{0}折", (row.quotiety * 10).ToString("F1"));
                        }
                        else if (row.mode == 1)
                        {
                            mode = "优惠价";
                            content = string.Format("{0}元", row.quotiety.ToString("F2"));
                        }
                        else if (row.mode == 2)
                        {
                            mode = "减免";
                            content = string.Format("{0}元", row.quotiety.ToString("F2"));
                        }

                        // A record whose fee scale is not among the loaded ones still appears,
                        // with empty feenumber and feename.
                        var scale = scales.Where(c => c.id == row.feescale).FirstOrDefault();

                        pager.rows.Add(new
                        {
                            id = row.id,
                            organ = Organ.GetName(icommon, row.organ),
                            student = row.student,
                            studentname = row.studentname,
                            feescale = row.feescale,
                            feenumber = scale == null ? "" : scale.feenumber,
                            feename = scale == null ? "" : scale.name,
                            mode = mode,
                            content = content,
                            reasons = row.reasons,
                            state = row.state,
                            create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                        });
                    }
                }
                catch (Exception ex)
                {
                    // On failure the error text is logged and returned in pager.message; rows
                    // added before the exception stay in the response.
                    Loger.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            else if (method == "stop")
            {
                // Only the session whose _sid equals the stored SuperId setting may switch
                // verification; the value is stored as the string "false" or "true", which sendto
                // and the page compare against "true".
                if (icommon.Setting("SuperId", "") == _sid)
                {
                    icommon.SetSetting("DiscountVerify","false");
                    return Json(new { success = true });
                }
                return Json(new { message = "您暂无进行当前操作的权限" });
            }
            else if (method == "open")
            {
                if (icommon.Setting("SuperId", "") == _sid)
                {
                    icommon.SetSetting("DiscountVerify","true");
                    return Json(new { success = true });
                }
                return Json(new { message = "您暂无进行当前操作的权限" });
            }
            else if (method == "sendto")
            {
                var id = GetRequest("id", "");
                var discount = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Any state above 1 is rejected, so records already awaiting verification or
                // already verified cannot be sent again.
                if (discount == null || discount.state > 1)
                {
                    return Json(new { message = "要送审的记录无效" });
                }
                if (!PermissionOrgan(discount.organ, "School_Discount_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // With verification on, the record waits at state 2 for verify or reback;
                // otherwise it goes straight to 3. If SaveChanges reports no change, either path
                // falls through to the failure message below.
                if (icommon.Setting("DiscountVerify", "") == "true")
                {
                    discount.state = 2;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "送审成功，请等候相关人员审核" });
                    }
                }
                else
                {
                    discount.state = 3;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "送审成功，申请已自动审核" });
                    }
                }
                return Json(new { message = "提交失败，记录未送审" });
            }
            else if (method == "reback")
            {
                var id = GetRequest("id", "");
                var discount = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Reject only applies to records awaiting verification (state 2), and requires the
                // verify permission on the record's organ rather than the editor permission.
                if (discount == null || discount.state != 2)
                {
                    return Json(new { message = "要驳回的记录无效" });
                }
                if(!PermissionOrgan(discount.organ, "School_Discount_Verify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // Returning to state 1 lets the editor send the record again through sendto.
                discount.state = 1;
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "优惠申请驳回成功" });
                }
                return Json(new { message = "驳回失败，请稍后在重新操作" });
            }
            else if (method == "verify")
            {
                var id = GetRequest("id", "");
                var discount = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Verification has the same preconditions as rejection: state 2 and the verify
                // permission on the record's organ.
                if (discount == null || discount.state != 2)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                if(!PermissionOrgan(discount.organ, "School_Discount_Verify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                discount.state = 3;
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "优惠申请审核成功" });
                }
                return Json(new { message = "审核失败，请稍后在重新操作" });
            }
            else if (method == "delete")
            {
                var id = GetRequest("id", "");
                var discount = db.Discount.Where(a => a.id == id).FirstOrDefault();
                if (discount == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                // Deletion is refused whenever times is below 1, so only records with times of 1
                // or more can be removed.
                if (discount.times < 1)
                {
                    return Json(new { message = "禁止删除已使用的优惠" });
                }
                if (!PermissionOrgan(discount.organ, "School_Discount_Delete", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                db.Remove(discount);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已删除" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            else if (method == "deleteverify")
            {
                // Same checks and removal as delete, differing only in the permission name checked
                // against the record's organ.
                var id = GetRequest("id", "");
                var discount = db.Discount.Where(a => a.id == id).FirstOrDefault();
                if (discount == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                if (discount.times < 1)
                {
                    return Json(new { message = "禁止删除已使用的优惠" });
                }
                if (!PermissionOrgan(discount.organ, "School_Discount_DeleteVerify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                db.Remove(discount);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已删除" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            else if (Permission("School_Discount_VerifyAll", ""))
            {
                // The student lookup is limited to _wkey; when no match is found the organ comes
                // from the request and all student fields are left empty.
                var _student = GetRequest("student", "");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" : _student;
                ViewBag.StudentName = student == null ? "" : student.name;
                // The display text appends the student id when it is present, e.g. name "A" with
                // id "1001" shows "A:1001", and just "A" when the id is null or empty.
                ViewBag.StudentShow = student == null ? "" : student.name + ((student.studentid == null || String.IsNullOrEmpty(student.studentid)) ? "" : ":" + student.studentid);

                //是否需要审核
                ViewBag.DiscountVerify = icommon.Setting("DiscountVerify", "") == "true";
                // The fee-number column label can be overridden in settings, falling back to the
                // default text given here.
                ViewBag.Label_feenumber = icommon.GetLabel("feenumber","缴费代码");
                return View("~/Views/charge/discountall.cshtml");
            }
            else
            {
                // Reached for any unmatched method when the caller lacks the verify-all permission
                // needed to open the page.
                return NoPermission(false);
            }
        }
        #endregion

    }
}
