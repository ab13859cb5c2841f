/*
 * Handles the fee-order page for the current term. A non-create request checks permission, finds
 * the current term and fills the ViewBag with the organ, class, student and date defaults, working
 * from either a class id or a student id. A create request expands the posted fee items into one
 * FeeOrder per student, with one FeeOrderDetail per item. Each detail may get one discount. All
 * orders and details are saved in a single SaveChanges call. Both branches need the
 * School_FeeOrder_Create permission and an active term with a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.i;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Models;
using Pomelo.EntityFrameworkCore.MySql;
using Microsoft.EntityFrameworkCore;
namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// 新建收费单
        /// </summary>
        public IActionResult newfeeorder()
        {
            // When a student id is given, the page is opened for one student, and a successful
            // create returns the first order's id as url instead of an empty string.
            var _student = GetRequest("student", "");
            if (method == "create")
            {
                if (Permission("School_FeeOrder_Create", ""))
                {
                    // Takes the active term with the highest term value, and the highest year
                    // among ties, as the current term.
                    var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).OrderByDescending(c => c.term).ThenByDescending(c => c.year).FirstOrDefault();
                    if (term == null || string.IsNullOrEmpty(term.name))
                    {
                        return Json(new { error = "暂未设置当前学期，请先设置" });
                    }
                    var organ = GetRequest("organ", "");
                    var classes = GetRequest("classes", "");
                    // Each posted item has the form id#count#date, and items are joined by "##".
                    var data = GetRequest("data", "").SplitBy("##");
                    var scales = new List<FeeScale>();
                    double fullprice = 0;
                    foreach (var item in data)
                    {
                        var fields = item.SplitBy("#");
                        // fields[0] must be the id of a fee scale in this wkey, and a missing or
                        // disabled scale stops the whole request before anything is saved.
                        var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == fields[0]).FirstOrDefault();
                        if (scale == null || scale.state < 1)
                        {
                            return Json(new { error = "您选择了未启用的收费项，请返回修改" });
                        }
                        // The posted count and date range are put on the loaded scale objects, so
                        // every student's details later use the same values.
                        scale.count = Wlniao.Convert.ToDouble(fields[1]);
                        scale.date = fields[2];
                        scales.Add(scale);
                        // Undiscounted total for one student, e.g. two items of price 100 × count
                        // 2 and price 50 × count 1 give 250. Every order gets this same figure as
                        // fullprice.
                        fullprice += scale.count * scale.price;
                    }
                    // Every posted item must have produced a scale, otherwise the request is
                    // refused.
                    if (scales.Count != data.Length)
                    {
                        return Json(new { error = "收费项目提取失败，请刷新重试" });
                    }
                    var students = GetRequest("students", "").SplitBy(",");
                    var orders = new List<FeeOrder>();
                    var details = new List<FeeOrderDetail>();
                    // Each comma-separated id gets its own order, and all orders share the term,
                    // organ and class taken from the request.
                    foreach (var studentId in students)
                    {
                        var order = new FeeOrder
                        {
                            id = MyContext.NewId(),
                            wkey = term.wkey,
                            term = term.id,
                            organ = organ,
                            classes = classes,
                            student = studentId,
                            paid = 0,
                            ispay = 0,
                            payid = "",
                            create = DateTools.GetUnix(),
                        };
                        // Each selected scale gets one detail row that points back to the order
                        // through feeorder.
                        foreach (var scale in scales)
                        {
                            var detail = new FeeOrderDetail
                            {
                                id = MyContext.NewId(),
                                wkey = order.wkey,
                                term = order.term,
                                organ = order.organ,
                                student = order.student,
                                classes = order.classes,
                                feeorder = order.id,
                                feescale = scale.id,
                                feescalename = scale.name,
                                price = scale.price,
                                count = scale.count
                            };
                            // Discount fields start empty, so a detail with no matching discount
                            // keeps amount as its full price.
                            detail.amount = detail.price * detail.count;
                            detail.discountid = "";
                            detail.discount = 0;
                            detail.remark = "";
                            // A non-empty date is expected in the form "begin - end" and gives the
                            // detail's service period.
                            if (scale.date.IsNotNullAndEmpty())
                            {
                                var dates = scale.date.SplitBy(" - ");
                                detail.begintime = dates[0];
                                detail.endtime = dates[1];
                            }
                            // Looks for a discount on this student and scale with state 3 and
                            // times above zero, and uses the first one found, so a detail never
                            // gets more than one discount.
                            var discount = db.Discount.Where(a => a.wkey == _wkey && a.student == detail.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                            if (discount != null)
                            {
                                // Mode 0 is a ratio, used only below 1, and the saved discount is
                                // the amount taken off, not the price left to pay.
                                if (discount.mode == 0 && discount.quotiety < 1)
                                {
                                    //打折
                                    detail.discountid = discount.id;
                                    // Example: price 100, count 2, quotiety 0.8 gives amount 200,
                                    // remark "8.0折" and a discount of 200 − 160 = 40.
                                    if (discount.quotiety > 0)
                                    {
                                        detail.remark = (discount.quotiety * 10).ToString("F1") + "折";
                                        detail.discount = detail.amount - (discount.quotiety * detail.price * detail.count);
                                    }
                                    else
                                    {
                                        //全免
                                        detail.discount = detail.amount;
                                        detail.remark = "全免";
                                    }
                                }
                                else if (discount.mode == 1 && discount.quotiety >= 0 && discount.quotiety < scale.price)
                                {
                                    //折扣价
                                    detail.discountid = discount.id;
                                    // Example: price 100, count 2, unit price 70 gives a discount
                                    // of 200 − 140 = 60.
                                    detail.discount = detail.amount - (discount.quotiety * detail.count);
                                    detail.remark = "折扣价：" + discount.quotiety.ToString("F2");
                                }
                                else if (discount.mode == 2 && discount.quotiety >= 0)
                                {
                                    //直减
                                    detail.discountid = discount.id;
                                    // The cut is capped at the line amount, e.g. 250 off a 200
                                    // line gives a discount of 200, so the amount due never goes
                                    // below zero.
                                    detail.discount = discount.quotiety < detail.amount ? discount.quotiety : detail.amount;
                                    detail.remark = "减免：" + detail.discount.ToString("F2");
                                }
                                // The order discount is the sum of its details' discounts.
                                // fullprice stays undiscounted.
                                order.discount += detail.discount;
                            }
                            details.Add(detail);
                        }
                        // details holds rows for every student so far, so it is filtered by order
                        // id to list only this order's item names, joined with "、".
                        order.content = Wlniao.Text.StringUtil.Join("、", (from a in details where a.feeorder == order.id select a.feescalename).ToArray());
                        order.fullprice = fullprice;
                        order.monthly = 1;
                        orders.Add(order);
                    }
                    // With no students or no items, nothing is written and an error is returned.
                    if (orders.Count > 0 && details.Count > 0)
                    {
                        // Orders and details are added together and saved in one SaveChanges call,
                        // so a success count above zero covers the whole batch.
                        db.AddRange(orders.ToArray());
                        db.AddRange(details.ToArray());
                        if (db.SaveChanges() > 0)
                        {
                            if (string.IsNullOrEmpty(_student))
                            {
                                return Json(new { success = true, msg = "保存成功", url = "" });
                            }
                            else
                            {
                                return Json(new { success = true, msg = "保存成功", url = orders[0].id });
                            }
                        }
                        else
                        {
                            return Json(new { error = "操作保存失败，请稍后再试" });
                        }
                    }
                    else
                    {
                        return Json(new { error = "暂无需要保存的内容，请重新选择" });
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else
            {
                // The page view needs the same create permission as the create action.
                if (Permission("School_FeeOrder_Create", ""))
                {
                    var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).OrderByDescending(c => c.term).ThenByDescending(c => c.year).FirstOrDefault();
                    if (term == null || string.IsNullOrEmpty(term.name))
                    {
                        // Without a current term the action's default view is returned with a link
                        // to the term settings, and no class or student data is loaded.
                        errorMsg = "暂未设置当前学期 <a href=\"/term\" style=\"color:#03A9F4;text-decoration:none\">立即设置</a>";
                        return View();
                    }
                    // With no student id, the form is prepared for a whole class using the classes
                    // request value.
                    if (string.IsNullOrEmpty(_student))
                    {
                        var _classes = GetRequest("classes", "");
                        var classes = db.Classes.Where(a => a.wkey == _wkey && a.id == _classes).FirstOrDefault();
                        if (classes == null || string.IsNullOrEmpty(classes.name))
                        {
                            // If the class cannot be found, only errorMsg is set and the charge
                            // view is still rendered.
                            errorMsg = "您所选的班级信息加载失败";
                        }
                        else
                        {
                            ViewBag.Organ = classes.organ;
                            ViewBag.Classes = classes.id;
                            ViewBag.Entrance = term.name + "/" + classes.name;
                            // Begin and end both default to the same date text from
                            // DateTools.Format, and the user then edits them.
                            ViewBag.BeginTime = Wlniao.DateTools.Format("yyyy-MM-dd");
                            ViewBag.EndTime = Wlniao.DateTools.Format("yyyy-MM-dd");
                        }
                    }
                    else
                    {
                        var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                        if (student == null || string.IsNullOrEmpty(student.name))
                        {
                            errorMsg = "所选学员无效";
                        }
                        else if (string.IsNullOrEmpty(student.classes))
                        {
                            errorMsg = "学员暂未入学，请使用 <a href=\"/retainer?student=" + _student + "\" style=\"color:#03A9F4;text-decoration:none\">预缴费用</a>";
                        }
                        else
                        {
                            // The student's own organ and class are set first, and a class that is
                            // found replaces the organ and adds the class name to the entrance
                            // label.
                            ViewBag.Organ = student.organ;
                            ViewBag.Classes = student.classes;
                            ViewBag.Student = student.id;
                            ViewBag.StudentName = student.name;
                            // Shows the name, followed by ":" and the student number when one
                            // exists.
                            ViewBag.StudentShow = student.name + (string.IsNullOrEmpty(student.studentid) ? "" : (":" + student.studentid));
                            ViewBag.Entrance = term.name;
                            ViewBag.BeginTime = Wlniao.DateTools.Format("yyyy-MM-dd");
                            ViewBag.EndTime = Wlniao.DateTools.Format("yyyy-MM-dd");
                            var classes = db.Classes.Where(a => a.wkey == _wkey && a.id == student.classes).FirstOrDefault();
                            if (classes != null && !string.IsNullOrEmpty(classes.name))
                            {
                                ViewBag.Organ = classes.organ;
                                ViewBag.Entrance = term.name + "/" + classes.name;
                            }
                            // The student's latest entrance record in the current term supplies
                            // the default period, taking the greatest entertime text.
                            var entrance = db.Entrance.Where(a => a.wkey == _wkey && a.term == term.id && a.student == _student).OrderByDescending(c => c.entertime).FirstOrDefault();
                            if (entrance != null && entrance.entertime.IsNotNullAndEmpty())
                            {
                                // entertime may use " - " or " 至 " as the separator, and the first
                                // two parts become the begin and end dates.
                                var times = entrance.entertime.SplitBy(" - ", " 至 ");
                                ViewBag.BeginTime = times[0];
                                ViewBag.EndTime = times[1];
                            }
                        }
                    }
                    // The view path is given in full because this view is stored under the charge
                    // views rather than this controller's own folder.
                    return View("~/Views/charge/newfeeorder.cshtml");
                }
                else
                {
                    return NoPermission(false);
                }
            }
        }
    }
}
