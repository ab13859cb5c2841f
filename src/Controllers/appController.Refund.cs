/*
 * Handles refund requests for students through two actions that branch on the `method` value. Each
 * branch returns JSON; when `method` matches no branch, the action renders a page if the caller
 * has permission. A request is created in state 0 by "set". "sendto" moves state 0 or 1 to 2.
 * "reback" moves 2 back to 1. "verify" moves 2 to 3 and adds a RetainerFee entry for the amount.
 * "delete" removes only rows in state 0 or 1. `refund` works on one student or school and checks
 * permission on that organ, while `refundall` lists every refund under `_wkey` for holders of
 * School_Refund_VerifyAll.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Wlniao;
using Wlniao.Data;
using Wlniao.i;
using System.Xml.Serialization;
using Microsoft.Extensions.Primitives;
using Models;

/// <summary>
/// 学校管理-退费操作
/// </summary>
namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// 适用于个人用户的退费申请管理
        /// </summary>
        /// <returns></returns>
        public IActionResult refund()
        {
            // Creates a new refund request; the checks run in order and the first failing one
            // decides the message returned.
            if (method == "set")
            {
                //校验参数是否有效
                string organ = GetRequest("organ", "");
                string student = GetRequest("student", "");
                string feescale = GetRequest("feescale", "");
                string countStr = GetRequest("count", "");
                string amountStr = GetRequest("amount", "");
                string reasons = GetRequest("reasons", "");
                // count and amount start at 0; when the count parameter is empty, TryParse is
                // skipped and count stays 0.
                double count = 0;
                double amount = 0;
                // DateTime.MinValue means no date was chosen, and the row then keeps the current
                // time set when it is built below.
                DateTime create = DateTime.MinValue;
                // An empty student ends the request here, so a student id is always required even
                // when organ is given.
                if (string.IsNullOrEmpty(student))
                {
                    return Json(new ApiResult<string>("缴费学员未选择，请选择"));
                }
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new ApiResult<string>("所属校园未选择，请选择"));
                }
                if (string.IsNullOrEmpty(feescale))
                {
                    return Json(new ApiResult<string>("缴费项目未选择，请选择"));
                }
                // An empty count is allowed, "1.5" parses, and a value such as "abc" is rejected.
                if (!string.IsNullOrEmpty(countStr) && !double.TryParse(countStr, out count))
                {
                    return Json(new ApiResult<string>("退费数量格式不对"));
                }
                // Amount is required, because an empty string fails TryParse and returns the
                // format error.
                if (!double.TryParse(amountStr, out amount))
                {
                    return Json(new ApiResult<string>("金额格式不对"));
                }
                // When the query string has no create key, whatever GetRequest returns for create
                // must parse as a DateTime or the request is rejected; when the key is present,
                // parsing is left to DateTools.Convert below.
                if (!Request.Query.ContainsKey("create") && !DateTime.TryParse(GetRequest("create", ""), out create))
                {
                    return Json(new ApiResult<string>("你选择的退费时间无效"));
                }
                if(string.IsNullOrEmpty(reasons))
                {
                    return Json(new ApiResult<string>("申请原因未填写，请填写"));
                }
                // A create value in the query string is converted with DateTools.Convert and
                // replaces anything TryParse produced above.
                if (Request.Query.ContainsKey("create"))
                {
                    create = DateTools.Convert(GetRequest("create", ""));
                }
                // A date later than now is refused; MinValue always passes this check.
                if(create > DateTools.GetNow())
                {
                    return Json(new ApiResult<string>("所选日期不能大于当前时间"));
                }
                // The student is looked up within the current `_wkey`; a match with an empty name
                // counts as invalid.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                if (stu == null || string.IsNullOrEmpty(stu.name))
                {
                    return Json(new ApiResult<string>("提交失败，要编辑的记录无效"));
                }
                // Permission is checked against the student's own organ, not the organ request
                // parameter, and the new row takes that organ too.
                if (!PermissionOrgan(stu.organ, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                //赋值
                var row = new Refund { id = MyContext.NewId(), wkey = _wkey, organ = stu.organ, student = student, create = DateTools.GetUnix(), state = 0, createsid = _sid };
                row.reasons = reasons;
                row.feescale = feescale;
                row.count = count;
                row.amount = amount;
                // A chosen date, for example a parsed 2020-01-05, replaces the default with its
                // Unix time; MinValue leaves the current time in place.
                if (create > DateTime.MinValue) { row.create = create.GetUnix(); }

                //检查收费项目是否有效
                var fsr = db.FeeScale.Where(a => a.wkey == _wkey && a.organ == row.organ && a.id == row.feescale).FirstOrDefault();
                if (fsr == null || fsr.state < 1)
                {
                    return Json(new ApiResult<string>("您选择的收费项目无效，请重新选择"));
                }
                else if (row.count < 0)
                {
                    return Json(new ApiResult<string>("退费数量不能小于零"));
                }
                else if(row.amount <=0)
                {
                    return Json(new ApiResult<string>("退费金额必须大于零"));
                }
                // The fee scale name is copied onto the row so the listings can show it without
                // querying FeeScale.
                row.feescalename = fsr.name;

                //保存记录
                db.Add(row);
                // SaveChanges returning more than zero is treated as success; the student's organ
                // is then written to the select_organ cookie.
                if (db.SaveChanges() > 0)
                {
                    Response.Cookies.Append("select_organ", row.organ);
                    return Json(new ApiResult<bool, string>(true, "提交成功，优惠申请已添加，请尽快提交审核"));
                }
                return Json(new ApiResult<string>("提交失败，您的操作未保存"));
            }
            else if (method == "pager")
            {
                //搜索参数
                var key = GetRequest("key", "");
                var term = GetRequest("term", "");
                var school = GetRequest("school", "");
                var student = GetRequest("student", "");
                //分页对象
                var page = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                };
                //增加查询表达式
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(school))
                {
                    page.message = "请选择需要管理的校园";
                    return Json(page);
                }
                // With no school, permission is checked against the organ of the student looked up
                // by id; with a school, against that school.
                if (!PermissionOrgan(string.IsNullOrEmpty(school) ? db.Student.Where(a => a.wkey == _wkey && a.id == student).Select(a => a.organ).FirstOrDefault() : school, "School_Refund", _sid))
                {
                    page.message = "您暂无进行当前操作的权限";
                    return Json(page);
                }
                try
                {
                    //创建条件
                    var row_Expression = Wlniao.ExpressionExtend.True<Refund>();
                    // Conditions are ANDed, so when both student and school are given a row must
                    // match both.
                    row_Expression = row_Expression.And(c => c.wkey == _wkey);
                    if (!string.IsNullOrEmpty(student)) { row_Expression = row_Expression.And(c => c.student == student); }
                    if (!string.IsNullOrEmpty(school)) { row_Expression = row_Expression.And(c => c.organ == school); }
                    if (!string.IsNullOrEmpty(key)) { row_Expression = row_Expression.And(c => c.reasons.Contains(key)); }
                    // total is counted with the same filter before paging, so it reflects all
                    // matching rows, not just this page.
                    page.total = db.Refund.Where(row_Expression).Count();
                    page.rows = new List<object>();
                    //查询数据
                    foreach (var row in db.Refund.Where(row_Expression).
                        OrderByDescending(c => c.create).
                        Skip(((page.index - 1) * page.size)).
                        Take(page.size).ToList())
                    {
                        // Each row looks up its student; when none is found the placeholder 失效学员
                        // is shown.
                        var stu = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                        page.rows.Add(new
                        {
                            id = row.id,
                            student = row.student,
                            stuname = stu == null ? "失效学员" : stu.name,
                            feescale = row.feescale,
                            feescalename = row.feescalename,
                            count = row.count.ToString("F2") == "0.00" ? "" : row.count.ToString("F2"),
                            amount = row.amount.ToString("F2"),
                            reasons = row.reasons,
                            state = row.state,
                            create = DateTools.FormatUnix(row.create,"yyyy年MM月dd日"),
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any query error is logged and its message returned in page.message; rows
                    // added before the error are kept.
                    Wlniao.Log.Loger.Error(ex.Message);
                    page.message = ex.Message;
                }
                return Json(page);
            }
            else if (method == "sendto")
            {
                // Submits a request for review; states 0 and 1 are accepted, so a rejected request
                // can be sent again.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state > 1)
                {
                    return Json(new ApiResult<string>("要送审的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                // State 2 marks the request as awaiting review.
                row.state = 2;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "送审成功，请等候相关人员审核"));
                }
                return Json(new ApiResult<string>("提交失败，记录未送审"));
            }
            else if (method == "reback")
            {
                // Rejects a request; only state 2 is accepted, and it goes back to state 1.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要驳回的记录无效"));
                }
                // Rejecting and approving need School_Refund_Verify, a different permission from
                // the editor right used to submit.
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                row.state = 1;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请驳回成功"));
                }
                return Json(new ApiResult<string>("驳回失败，请稍后在重新操作"));
            }
            else if (method == "verify")
            {
                // Approves a request in state 2 by setting state 3 and recording the reviewer and
                // review time.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要审核的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                //审核送审申请
                row.state = 3;
                row.verifysid = _sid;
                row.verify = DateTools.GetUnix();
                // The approval also adds a RetainerFee entry of type 3 marked as paid, carrying
                // the refund amount and reasons as its remarks.
                var log = new Models.RetainerFee { id = MyContext.NewId(), wkey = _wkey, organ = row.organ, student = row.student, create = DateTools.GetUnix(), paytime = 0, ispay = 0, payid = "" };
                log.type = 3;
                log.ispay = 1;
                log.amount = row.amount;
                log.purpose = "退费";
                log.remarks = row.reasons;
                db.Add(log);
                //审核送审申请
                db.Update(row);
                // The new RetainerFee entry and the updated refund are written by the same
                // SaveChanges call.
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请审核成功"));
                }
                return Json(new ApiResult<string>("审核失败，请稍后在重新操作"));
            }
            else if (method == "delete")
            {
                // Deletes a request, but only while it is in state 0 or 1.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new ApiResult<string>("要删除的记录无效"));
                }
                if (row.state > 1)
                {
                    return Json(new ApiResult<string>("禁止删除已送审的记录"));
                }
                // Deleting needs School_Refund_Delete on the request's organ.
                if (!PermissionOrgan(row.organ, "School_Refund_Delete", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                db.Remove(row);
                
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                }
                return Json(new ApiResult<string>("提交失败，记录未删除"));
            }
            // Reached when method matches none of the branches above: renders the refund page,
            // prefilled from the student parameter when that student exists.
            if (Permission("School_Refund"))
            {
                var stuid = GetRequest("student", "");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == stuid).FirstOrDefault();
                // With no matching student, the organ parameter is used and the student fields are
                // empty strings.
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" : stuid;
                ViewBag.StudentName = student == null ? "" : student.name;
                // StudentShow is "name:studentid", or just the name when studentid is null or
                // empty.
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid);
                return View("~/Views/charge/refund.cshtml");
            }
            return NoPermission();
        }

        /// <summary>
        /// 适用于校园的退费申请管理
        /// </summary>
        /// <returns></returns>
        public IActionResult refundall()
        {
            // Lists refunds across all organs under `_wkey`, filtered only by key on reasons, for
            // callers with School_Refund_VerifyAll.
            if (method == "pager")
            {
                //搜索参数
                var key = GetRequest("key", "");
                //分页对象
                var page = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                };
                if (!Permission("School_Refund_VerifyAll"))
                {
                    page.message = "您暂无进行当前操作的权限";
                    return Json(page);
                }
                //增加查询表达式
                try
                {
                    //创建条件
                    var row_Expression = Wlniao.ExpressionExtend.True<Refund>();
                    row_Expression = row_Expression.And(c => c.wkey == _wkey);
                    if (!string.IsNullOrEmpty(key)) { row_Expression = row_Expression.And(c => c.reasons.Contains(key)); }
                    page.total = db.Refund.Where(row_Expression).Count();
                    page.rows = new List<object>();
                    //查询数据
                    foreach (var row in db.Refund.Where(row_Expression).
                        OrderByDescending(c => c.create).
                        Skip(((page.index - 1) * page.size)).
                        Take(page.size).ToList())
                    {
                        var stu = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                        page.rows.Add(new
                        {
                            id = row.id,
                            organ = Wlniao.i.Organ.GetName(icommon, row.organ),
                            student = row.student,
                            stuname = stu == null ? "失效学员" : stu.name,
                            feescale = row.feescale,
                            feescalename = row.feescalename,
                            count = row.count.ToString("F2") == "0.00" ? "" : row.count.ToString("F2"),
                            amount = row.amount.ToString("F2"),
                            reasons = row.reasons,
                            state = row.state,
                            create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                        });
                    }
                }
                catch (Exception ex)
                {
                    // As in refund, the error message is logged and returned in page.message.
                    Wlniao.Log.Loger.Error(ex.Message);
                    page.message = ex.Message;
                }
                return Json(page);
            }
            else if (method == "sendto")
            {
                // Same submit step as in refund: states 0 or 1 move to 2, checked against the
                // row's organ.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state > 1)
                {
                    return Json(new ApiResult<string>("要送审的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Editor", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                row.state = 2;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "送审成功，请等候相关人员审核"));
                }
                return Json(new ApiResult<string>("提交失败，记录未送审"));
            }
            else if (method == "reback")
            {
                // Same reject step as in refund: state 2 goes back to 1.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要驳回的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                row.state = 1;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请驳回成功"));
                }
                return Json(new ApiResult<string>("驳回失败，请稍后在重新操作"));
            }
            else if (method == "verify")
            {
                // Same approval as in refund: state 2 becomes 3 and a paid RetainerFee entry of
                // type 3 is added.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new ApiResult<string>("要审核的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                //审核送审申请
                row.state = 3;
                row.verifysid = _sid;
                row.verify = DateTools.GetUnix();
                var log = new Models.RetainerFee { id = MyContext.NewId(), wkey = _wkey, organ = row.organ, student = row.student, create = DateTools.GetUnix(), paytime = 0, ispay = 0, payid = "" };
                log.type = 3;
                log.ispay = 1;
                log.amount = row.amount;
                log.purpose = "退费";
                log.remarks = row.reasons;
                db.Add(log);
                //审核送审申请
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "退费申请审核成功"));
                }
                return Json(new ApiResult<string>("审核失败，请稍后在重新操作"));
            }
            else if (method == "delete")
            {
                // Same delete rule as in refund: only rows in state 0 or 1 can be removed.
                var id = GetRequest("id", "");
                var row = db.Refund.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new ApiResult<string>("要删除的记录无效"));
                }
                if (row.state > 1)
                {
                    return Json(new ApiResult<string>("禁止删除已送审的记录"));
                }
                if (!PermissionOrgan(row.organ, "School_Refund_Delete", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                db.Remove(row);

                if (db.SaveChanges() > 0)
                {
                    return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                }
                return Json(new ApiResult<string>("提交失败，记录未删除"));
            }
            // The page itself is shown only to holders of School_Refund_VerifyAll; other callers
            // get NoPermission.
            if (Permission("School_Refund_VerifyAll"))
            {
                var stuid = GetRequest("student", "");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == stuid).FirstOrDefault();
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" : stuid;
                ViewBag.StudentName = student == null ? "" : student.name;
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid);
                return View("~/Views/charge/refundall.cshtml");
            }
            return NoPermission();
        }
    }
}
