/*
 * Serves the fee screens: a per-student payment summary and the create, edit, list, tree,
 * soft-delete and single-fetch operations for fee items. Both actions branch on the method value
 * and fall back to rendering a view when no JSON operation matches. Every query is scoped by _wkey
 * through the shared db context. The charge summary reads fee orders, their monthly split rows and
 * retainer fees. Fee items deleted through feescale keep their row with state -1, and the pager
 * and tree queries filter that state out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Models;
using Wlniao;
using Wlniao.i;
using Wlniao.Data;
using Wlniao.Log;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// Only method "pager" returns JSON; any other value renders the charge page with the
        /// studentid column label.
        /// </summary>
        public IActionResult charge()
        {
            if (method == "pager")
            {
                string key = GetRequest("key", ""); 
                string organ = GetRequest("organ", ""); 
                string classes = GetRequest("classes", ""); 
                // Only the exact string "true" turns on the retainer column; any other value skips
                // that query and leaves retainer empty.
                bool balance = GetRequest("balance", "") == "true";
                // When both organ and classes are given, the classes branch below wins and organ
                // is ignored.
                if (string.IsNullOrEmpty(organ)&&string.IsNullOrEmpty(classes))
                {
                    return Json(new ApiResult<string>("未指定要获取的Organ"));
                }
                Pager<object> pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // A missing or zero rows value means "no paging", so every match is returned in a
                // single page of 100000.
                if(GetRequestInt("rows")==0){
                    pager.size = 100000;
                }
                if(string.IsNullOrEmpty(classes)){
                    // Lists students of the organ whose state is below 2 and who are not deleted;
                    // the key narrows this by a name substring.
                    Expression<Func<Student, bool>> conditon = a => a.wkey == _wkey && a.organ == organ && a.state < 2 && a.del == 0;
                    if (!string.IsNullOrEmpty(key))
                    {
                        conditon = conditon.And(a => a.name.Contains(key));
                    }
                    // Sorting by class id keeps classmates together; the offset is (pager.index -
                    // 1) * pager.size, so page 3 with size 20 skips 40 rows.
                    var pageRows = db.Student.Where(conditon).OrderByDescending(c => c.classes).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                    // The total counts the whole filtered set, not just the rows of this page.
                    pager.total = db.Student.Where(conditon).Count();
                    // Collects the class ids of this page so their names load in one query instead
                    // of one per student.
                    string[] _classids = pageRows.Where(a => !string.IsNullOrEmpty(a.classes)).Select(a => a.classes).ToArray();
                    var classes_names = db.Classes.Where(a => a.wkey == _wkey && _classids.Contains(a.id)).Select(a => new { a.id, a.name }).ToList();
                    // Each student gets three sums: paid orders whose monthly flag is positive,
                    // the monthly split amounts of those same orders, and optionally paid retainer
                    // fees.
                    foreach (var row in pageRows)
                    {
                        //缴费总金额
                        double mount = db.FeeOrder.Where(a => a.wkey == _wkey && a.student == row.id && a.ispay > 0 && a.monthly > 0).Sum(a => (a.fullprice - a.discount));
                        //账目均摊总金额
                        double mounta = db.FeeOrderMonthly.Join( db.FeeOrder,a => a.orderid,b => b.id,(a,b) =>new {a,b})
                                .Where(a=>a.a.wkey == _wkey && a.b.wkey == _wkey && a.b.student == row.id && a.b.ispay > 0 && a.b.monthly > 0).Sum(a=>a.a.amount);
                        // Sums RetainerFee amounts with ispay == 1 and formats them to two
                        // decimals, so 300 and 50.5 give "350.50".
                        string retainer = balance ? db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.id && a.ispay == 1).Sum(a => a.amount).ToString("F2") : "";
                        // The mounta column shows "-" when the split total is zero. The spread
                        // column shows what has been paid but not yet split; paid 1200 with 800
                        // split gives "400.00", while 800 paid with 1300 split gives "-".
                        pager.rows.Add(new
                        {
                            id = row.id,
                            name = row.name,
                            name2 = row.name,
                            pinying = row.pinying,
                            studentid = row.studentid,
                            classes = classes_names.Where(a => a.id == row.classes).Select(a => a.name).FirstOrDefault(),
                            mounta = mounta > 0 ? mounta.ToString("F2") : "-",
                            spread = mount > 0&& mount >= mounta ? (mount - mounta).ToString("F2") : "-",
                            retainer = retainer,
                        });
                    }
                }
                else{
                    // The class is loaded once and its name is reused on every row; if no class
                    // matches, the column is an empty string.
                    var cla = db.Classes.Where(a=>a.wkey == _wkey && a.id == classes).FirstOrDefault();
                    // In this branch the rows come from Entrance records of the class, not from
                    // Student.
                    IQueryable<Entrance> tempQuery;
                    if (string.IsNullOrEmpty(key))
                    {
                        // The join to Student drops entrance rows whose student is marked deleted.
                        tempQuery = db.Entrance.Where(a=>a.wkey == _wkey && a.classes == classes).Join(db.Student,e => e.student,s => s.id,(e, s) => new { e, s }).Where(a => a.s.del == 0).Select(a => a.e);
                    }
                    else{
                        // Same query as above, adding a substring match on the student's name.
                        tempQuery = db.Entrance.Where(a=>a.wkey == _wkey && a.classes == classes).Join(db.Student,e => e.student,s => s.id,(e, s) => new { e, s }).Where(a => a.s.del == 0 && a.s.name.Contains(key)).Select(a => a.e);
                    }
                    pager.total = tempQuery.Count();
                    // Newest enrolments come first, and the offset comes from pager.skip rather
                    // than the index formula used in the organ branch.
                    var pageRows = tempQuery.OrderByDescending(c => c.create).Skip(pager.skip).Take(pager.size).ToList();
                    foreach (var row in pageRows)
                    {
                        // The student is looked up again with the _wkey filter, which the join did
                        // not apply to Student. If it is missing, a placeholder with the
                        // entrance's student id and empty name and studentid keeps the row in the
                        // list.
                        var student = db.Student.Where(a=>a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                        if (student == null)
                            student = new Student{
                                id = row.student,
                                name = "",
                                studentid = ""
                            };
                        //缴费总金额
                        double mount = db.FeeOrder.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay > 0 && a.monthly > 0).Sum(a => (a.fullprice - a.discount));
                        //账目均摊总金额
                        double mounta = db.FeeOrderMonthly.Join( db.FeeOrder,a => a.orderid,b => b.id,(a,b) =>new {a,b})
                                .Where(a=>a.a.wkey == _wkey && a.b.wkey == _wkey && a.b.student == row.student && a.b.ispay > 0 && a.b.monthly > 0).Sum(a=>a.a.amount);
                        // The sums are keyed by the entrance's student id, so they match the organ
                        // branch for the same student.
                        string retainer = balance ? db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount).ToString("F2") : "";
                        pager.rows.Add(new
                        {
                            id = student.id,
                            name = student.name,
                            name2 = student.name,
                            pinying = student.pinying,
                            studentid = student.studentid,
                            classes = cla == null?"":cla.name,
                            mounta = mounta > 0 ? mounta.ToString("F2") : "-",
                            spread = mount > 0&& mount >= mounta ? (mount - mounta).ToString("F2") : "-",
                            retainer = retainer
                        });
                    }
                }
                return Json(pager);
            }
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View("~/Views/charge/charge.cshtml");
        }
        /// <summary>
        /// Handles fee items: set creates or edits, pager lists a page, tree lists all items of an
        /// organ, del soft-deletes, get fetches one, and the default renders the page if the
        /// School_FeeScale permission is granted.
        /// </summary>
        public IActionResult feescale()
        {
            // The id is shared by the set, del and get branches.
            string id = GetRequestNoSecurity("Id", "");
            if (method == "set")
            {
                string name = GetRequest("name", "");
                string price = GetRequest("price", "");
                string feenumber = GetRequest("feenumber", "");
                string organ = GetRequest("organ", "");
                double _price = 0;
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new ApiResult<string>("缴费项目不能为空，请填写"));
                }
                else if (string.IsNullOrEmpty(organ))
                {
                    return Json(new ApiResult<string>("所属校园未选择，请选择"));
                }
                else if (!double.TryParse(price, out _price))
                {
                    return Json(new ApiResult<string>("单价金额格式不对"));
                }
                else if (!PermissionOrgan(organ, "School_FeeScale_Editor",_sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                else
                {
                    // An empty id means a new item; a non-empty id must match an item of this
                    // _wkey, or the request is rejected.
                    FeeScale row = string.IsNullOrEmpty(id) ? null : db.FeeScale.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (row == null)
                    {
                        if (string.IsNullOrEmpty(id))
                        {//新增
                            row = new FeeScale { wkey = _wkey, state = 1 };
                        }
                        else
                        {
                            return Json(new ApiResult<string>("提交失败，要编辑的缴费项目无效"));
                        }
                    }
                    else if (row.organ != organ)
                    {
                        return Json(new ApiResult<string>("提交失败，禁止修改所属校园"));
                    }
                    row.name = name;
                    row.feenumber = feenumber;
                    row.price = System.Convert.ToDouble(price);
                    row.organ = organ;
                    // Only new rows still lack an id here, so this picks Add over Update.
                    if (string.IsNullOrEmpty(row.id))
                    {
                        row.id = MyContext.NewId();
                        db.Add(row);
                    }
                    else
                    {
                        db.Update(row);
                    }
                    // Success means at least one row was saved. The organ is then stored in the
                    // select_organ cookie.
                    if (db.SaveChanges() > 0)
                    {
                        Response.Cookies.Append("select_organ", row.organ);
                        return Json(new ApiResult<bool, string>(true, "提交成功，缴费项目已更新"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，您的操作未保存"));
                    }
                }
            }
            else if (method == "pager")
            {
                string key = GetRequest("key", "");
                string school = GetRequest("school", "");
                // Unlike charge, a missing rows value is passed through unchanged here.
                Pager<object> pager = new Pager<object> { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // state -1 marks items removed by del, so they are hidden from the list.
                        Expression<Func<FeeScale, bool>> conditon = c => c.wkey == _wkey && c.state != -1 && c.organ == school;
                        if (!string.IsNullOrEmpty(key))
                        {
                            conditon = conditon.And(c => c.name.Contains(key));
                        }
                        pager.total = db.FeeScale.Where(conditon).Count();
                        // Any existing rows list is replaced with a fresh one before the page is
                        // filled.
                        pager.rows = new List<object>();
                        foreach (var row in db.FeeScale.Where(conditon).OrderBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            pager.rows.Add(new
                            {
                                Id = row.id,
                                name = row.name,
                                feenumber = row.feenumber,
                                price = row.price.ToString("F2")
                            });
                        }
                    }
                    catch (Exception ex) { Loger.Error(ex.Message); pager.message = ex.Message; }
                }
                return Json(pager);
            }
            else if (method == "tree")
            {
                // Returns a plain array with id, text, formatted price and remarks as price2. An
                // empty organ returns an empty array, and a query error is logged and returns
                // whatever rows were collected before it.
                List<dynamic> rows = new List<dynamic>();
                string organ  = GetRequest("organ", "");
                if(!string.IsNullOrEmpty(organ)){
                    try
                    {
                        foreach (var row in db.FeeScale.Where(c => c.wkey == _wkey && c.state != -1 && c.organ == organ).OrderBy(c => c.name).ToList())
                        {
                            rows.Add(new
                            {
                                id = row.id,
                                text = row.name,
                                price = row.price.ToString("F2"),
                                price2 = row.remarks
                            });
                        }
                    }
                    catch (Exception ex) { Loger.Error(ex.Message); }
                }
                return Json(rows);
            }
            else if (method == "del")
            {
                // The permission check below uses the organ stored on the found row, not a value
                // from the request.
                var row = db.FeeScale.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new ApiResult<string>("要删除的缴费项目无效"));
                }
                else if (!PermissionOrgan(row.organ, "School_FeeScale_Delete", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                else
                {
                    // The row is kept with state -1, so the pager and tree queries stop returning
                    // it.
                    row.state = -1;
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，缴费项目已删除"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，缴费项目未删除"));
                    }
                }
            }
            else if (method == "get")
            {
                // An unknown id returns an empty string rather than an error object.
                var row = db.FeeScale.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return JsonStr("");
                }
                // The price is returned as a raw number here, while pager and tree format it to
                // two decimals.
                return Json(new
                {
                    id = row.id,
                    name = row.name,
                    feenumber = row.feenumber,
                    price = row.price,
                    organ = row.organ,
                });
            }
            else if (Permission("School_FeeScale", ""))
            {
                // Supplies the feenumber column label, with a default if none is configured.
                ViewBag.Label_feenumber = icommon.GetLabel("feenumber", "缴费代码");
                return View("~/Views/charge/feescale.cshtml");    
            }
            else
            {
                return NoPermission(false);
            }
        }
        
    }

}
