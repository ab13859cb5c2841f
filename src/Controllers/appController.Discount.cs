/*
 * Handles school fee discount applications in one action that branches on the request's method
 * value: create, list, submit for review, reject, approve or delete, and otherwise render the
 * discount page. A record's state starts at 0. Submitting moves it to 2, or straight to 3 when the
 * DiscountVerify setting is not "true". Rejecting moves 2 back to 1, and approving moves 2 to 3.
 * Each writing branch checks an organ-scoped permission key through PermissionOrgan and replies
 * with JSON whose message explains the outcome, adding success = true only when SaveChanges
 * reports a written row.
 */
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.Log;
using Wlniao.Data;
using Wlniao.Text;
using Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {

        /// <summary>
        /// 学校优惠
        /// </summary>
        /// <returns></returns>
        public IActionResult discount()
        {
            // Each branch reads the sub-action from method; anything unmatched falls through to
            // the page render, which needs the School_Discount permission.
            if (method == "set")
            {
                string organ = GetRequest("organ", "");
                string student = GetRequest("student", "");
                string scaleId = GetRequest("feescale", "");
                string mode = GetRequest("mode", "");
                string quotiety = GetRequest("quotiety", "");
                string reasons = GetRequest("reasons", "");

                double q = 0;
                // The student is looked up before validation so the permission check below can use
                // the student's own organ when the record exists, falling back to the posted organ
                // otherwise.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                if (string.IsNullOrEmpty(student))
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(scaleId))
                {
                    return Json(new { message = "缴费项目未选择，请选择" });
                }
                else if (string.IsNullOrEmpty(mode))
                {
                    return Json(new { message = "优惠方式未选择，请选择" });
                }
                else if (!double.TryParse(quotiety, out q))
                {
                    return Json(new { message = "金额格式不对" });
                }
                else if (string.IsNullOrEmpty(reasons))
                {
                    return Json(new { message = "申请原因未填写，请填写" });
                }
                else if (false == PermissionOrgan(stu == null ? organ : stu.organ, "School_Discount_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    // The student must exist and have a name, because the new record copies the
                    // organ, student number and name from it rather than from the request.
                    if (stu == null || string.IsNullOrEmpty(stu.name))
                    {
                        return Json(new { message = "提交失败，要编辑的记录无效" });
                    }
                    else
                    {
                        // New applications start at state 0, which lets sendto accept them (it
                        // refuses any state above 1), and at times 1, which lets the delete
                        // branches remove them (they refuse times below 1).
                        var row = new Discount
                        {
                            id = MyContext.NewId(),
                            wkey = _wkey,
                            organ = stu.organ,
                            student = student,
                            studentid = stu.studentid,
                            studentname = stu.name,
                            create = DateTools.GetUnix(),
                            state = 0,
                            createsid = _sid,
                        };
                        row.reasons = reasons;
                        row.feescale = scaleId;
                        row.mode = Wlniao.Convert.ToInt(mode);
                        row.quotiety = Wlniao.Convert.ToDouble(quotiety);
                        row.times = 1;
                        // The fee scale must belong to the same wkey and to the student's own
                        // organ and have state 1 or more; a scale from another campus is treated
                        // as invalid.
                        var sca = db.FeeScale.Where(a => a.wkey == _wkey && a.organ == row.organ && a.id == row.feescale).FirstOrDefault();
                        if (sca == null || sca.state < 1)
                        {
                            return Json(new { message = "您选择的收费项目无效，请重新选择" });
                        }
                        // Mode 0 is a rate: q must lie in [0, 1), so 0.85 passes and 1 is
                        // rejected. It is later shown as 8.5折.
                        if (row.mode == 0)
                        {
                            if (q < 0 || q >= 1)
                            {
                                return Json(new { message = "您填写的折扣无效" });
                            }
                        }
                        // Mode 1 is a replacement price: it must be non-negative and below the
                        // scale's price, e.g. with price 500, 499 passes and 500 fails.
                        if (row.mode == 1)
                        {
                            if (q < 0 || q >= sca.price)
                            {
                                return Json(new { message = "您填写的优惠价格无效" });
                            }
                        }
                        // Mode 2 only needs a non-negative amount. The else branch below rejects
                        // every other mode; modes 0 and 1 reach it only after their own checks,
                        // and it lets them pass.
                        if (row.mode == 2)
                        {
                            if (q < 0)
                            {
                                return Json(new { message = "您填写的减免金额无效" });
                            }
                        }
                        else if (row.mode != 0 && row.mode != 1)
                        {
                            return Json(new { message = "您选择的优惠方式无效，请重新选择" });
                        }
                        db.Add(row);
                        // SaveChanges returning 0 means nothing was written, so control falls
                        // through to the generic failure message.
                        if (db.SaveChanges() > 0)
                        {
                            // The organ is stored in a cookie so the page can preselect the same
                            // campus on the next visit.
                            Response.Cookies.Append("select_organ", row.organ);
                            return Json(new { success = true, message = "提交成功，优惠申请已添加，请尽快提交审核" });
                        }
                    }
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "pager")
            {
                string key = GetRequest("key", "");
                string term = GetRequest("term", "");
                string school = GetRequest("school", "");
                string student = GetRequest("student", "");
                Pager<System.Object> pager = new Pager<System.Object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // A listing needs a student or a school; with neither, an empty pager carrying
                // only a message is returned.
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The filter starts with the wkey and gets one extra condition for each
                        // non-empty parameter, so student, school and keyword narrow the result
                        // together.
                        System.Linq.Expressions.Expression<Func<Discount, bool>> funcWhere = a => a.wkey == _wkey;
                        if (!string.IsNullOrEmpty(student))
                        {
                            funcWhere = funcWhere.And(a => a.student == student);
                        }
                        if (!string.IsNullOrEmpty(school))
                        {
                            funcWhere = funcWhere.And(a => a.organ == school);
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            // The keyword matches either the stored student name or the
                            // application reason.
                            funcWhere = funcWhere.And(a => a.studentname.Contains(key) || a.reasons.Contains(key));
                        }
                        // The total is counted with the same filter before paging, so the grid can
                        // show the full match count.
                        pager.total = db.Discount.Where(funcWhere).Count();
                        // Newest first by create time; with index 3 and size 20, rows 41 to 60 are
                        // taken.
                        var rows = db.Discount.Where(funcWhere).OrderByDescending(a => a.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        var scaleIds = rows.Select(a => a.feescale).Distinct().ToArray();
                        // The fee scales for the page are fetched in one query using the distinct
                        // ids, then matched in memory per row.
                        var scales = db.FeeScale.Where(a => a.wkey == _wkey && scaleIds.Contains(a.id)).ToList();
                        foreach (var row in rows)
                        {
                            string feemode = "";
                            string quotiety = "";
                            // The stored quotiety is formatted by mode: a rate times ten with one
                            // decimal plus 折 (0.85 becomes 8.5折), or an amount with two decimals
                            // plus 元. Any other mode leaves both strings empty.
                            if (row.mode == 0)
                            {
                                feemode = "打折";
                                quotiety = (row.quotiety * 10).ToString("F1") + "折";
                            }
                            else if (row.mode == 1)
                            {
                                feemode = "优惠价";
                                quotiety = row.quotiety.ToString("F2") + "元";
                            }
                            else if (row.mode == 2)
                            {
                                feemode = "减免";
                                quotiety = row.quotiety.ToString("F2") + "元";
                            }
                            // A missing scale leaves the fee number and name empty instead of
                            // failing the whole page.
                            var scale = scales.Where(c => c.id == row.feescale).FirstOrDefault();
                            pager.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                studentname = row.studentname,
                                scale = row.feescale,
                                feenumber = scale == null ? "" : scale.feenumber,
                                feename = scale == null ? "" : scale.name,
                                feemode = feemode,
                                quotiety = quotiety,
                                reasons = row.reasons,
                                state = row.state,
                                create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and copied into the pager's message, so the client
                        // still receives a JSON pager rather than an error response.
                        Loger.Error(e.Message);
                        pager.message = e.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "sendto")
            {
                string id = GetRequest("id", "");
                var row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Only states 0 and 1 (new or rejected) can be submitted; anything above 1 is
                // already pending or approved.
                if (row == null || row.state > 1)
                {
                    return Json(new { message = "要送审的记录无效" });
                }
                else if (false == PermissionOrgan(row.organ, "School_Discount_Editor", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    // When the setting is exactly "true", the record waits at state 2 for a
                    // reviewer; any other value approves it immediately with state 3.
                    if (icommon.Setting("DiscountVerify", "") == "true")
                    {
                        row.state = 2;
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new { success = true, message = "送审成功，请等候相关人员审核" });
                        }
                    }
                    else
                    {
                        row.state = 3;
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new { success = true, message = "送审成功，申请已自动审核" });
                        }
                    }
                    // Reached only when SaveChanges wrote nothing in whichever branch ran.
                    return Json(new { message = "提交失败，记录未送审" });
                }
            }
            else if (method == "reback")
            {
                string id = GetRequest("id", "");
                var row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Rejection applies only to records pending review at state 2, and it needs the
                // separate verify permission rather than the editor one.
                if (row == null || row.state != 2)
                {
                    return Json(new { message = "要驳回的记录无效" });
                }
                else if (false == PermissionOrgan(row.organ, "School_Discount_Verify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    // State 1 puts the record back where sendto will accept it again.
                    row.state = 1;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "优惠申请驳回成功" });
                    }
                    return Json(new { message = "驳回失败，请稍后在重新操作" });
                }
            }
            else if (method == "verify")
            {
                string id = GetRequest("id", "");
                var row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Approval shares rejection's precondition and permission key; it only differs in
                // setting state 3.
                if (row == null || row.state != 2)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                else if (false == PermissionOrgan(row.organ, "School_Discount_Verify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    row.state = 3;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "优惠申请审核成功" });
                    }
                    return Json(new { message = "审核失败，请稍后在重新操作" });
                }
            }
            else if (method == "delete")
            {
                string id = GetRequest("id", "");
                var row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if (row.times < 1)
                {
                    return Json(new { message = "禁止删除已使用的优惠" });
                }
                else if (false == PermissionOrgan(row.organ, "School_Discount_Delete", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    db.Remove(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    return Json(new { message = "提交失败，记录未删除" });
                }
            }
            else if (method == "deleteverify")
            {
                string id = GetRequest("id", "");
                var row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if (row.times < 1)
                {
                    return Json(new { message = "禁止删除已使用的优惠" });
                }
                else if (false == PermissionOrgan(row.organ, "School_Discount_DeleteVerify", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                else
                {
                    db.Remove(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    return Json(new { message = "提交失败，记录未删除" });
                }
            }
            else if (Permission("School_Discount", ""))
            {
                string _student = GetRequest("student", "");
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                // With a known student, the organ comes from the student record, else from the
                // request. The student id and name are filled only when the lookup succeeded.
                ViewBag.Organ = stu == null ? GetRequest("organ", "") : stu.organ.ToString();
                ViewBag.Student = stu == null ? "" : _student;
                ViewBag.StudentName = stu == null ? "" : stu.name;
                // The display text is the name alone, or the name, a colon and the student number
                // when the number is non-empty.
                ViewBag.StudentShow = stu == null ? "" : (stu.name + (stu.studentid == null || string.IsNullOrEmpty(stu.studentid) ? "" : ":" + stu.studentid));
                // The fee number label comes from settings, with 缴费代码 as the fallback text.
                ViewBag.Label_feenumber = icommon.GetLabel("feenumber", "缴费代码");
                return View("~/Views/charge/discount.cshtml");
            }
            else
            {
                // Reached only when method matched no branch and the caller lacks the
                // School_Discount permission.
                return NoPermission(false);
            }
        }
    }
}
