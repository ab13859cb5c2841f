/*
 * Provides two controller actions for school administration: one manages class records (paged
 * list, create or edit, soft delete, single fetch), and one manages per-term student enrollment
 * records (enroll into a class, remove, lock, list candidate students, paged list). Each action
 * branches on the `method` value and falls through to a Razor view when no branch matches. Every
 * query is limited to the current `_wkey`, and all branches share one MyContext. Writes are only
 * staged on the context, and each request commits them with one SaveChanges call whose row count
 * decides whether success or failure is reported.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.i;
using Wlniao.Log;
using Models;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// One context per controller instance, shared by every branch of both actions and released
        /// in Dispose.
        /// </summary>
        protected MyContext db = new MyContext();
        protected override void Dispose(bool disposing)
        {
            // The context is released before the base controller is disposed.
            db.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// 班级设置
        /// </summary>
        /// <returns></returns>
        public IActionResult classes()
        {
            // The id is read once here and used by the set, del and get branches; an empty id
            // means a new class in set.
            var id = GetRequestNoSecurity("id");
            if (method == "pager")
            {
                var key = GetRequest("key");
                var school = GetRequest("school");
                var pager = new Wlniao.Data.Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                // Without a school no query runs, and the pager comes back with only a message.
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                    return Json(pager);
                }
                try
                {
                    var full = Wlniao.i.Organ.GetFullName(icommon, school);
                    // The state >= 0 filter hides classes that the del branch soft-deleted by
                    // setting state to -1.
                    Expression<Func<Classes, bool>> expression = c => c.wkey == _wkey && c.state >= 0;
                    if (string.IsNullOrEmpty(school))
                    {
                        expression = c => false;
                    }
                    else
                    {
                        expression = expression.And(c => c.organ == school);
                    }
                    if (!string.IsNullOrEmpty(key))
                    {
                        expression = expression.And(c => c.name.Contains(key));
                    }
                    // The count and the page query run separately with the same filter, so total
                    // reflects every match and not just the current page.
                    pager.total = db.Classes.Where(expression).Count();
                    pager.rows = new List<object>();
                    // Rows are sorted by state ascending, then sort descending, then name; with
                    // index 3 and size 20 the query skips 40 rows and takes 20.
                    var list = db.Classes.Where(expression).OrderBy(c => c.state).ThenByDescending(c => c.sort).ThenBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                    foreach (var row in list)
                    {
                        // A sort of 0 or below is sent as an empty string so the grid shows a
                        // blank cell; a sort of 5 is sent as "5".
                        pager.rows.Add(new
                        {
                            row.id,
                            row.name,
                            organ = row.organ == full ? school : Wlniao.i.Organ.GetFullName(icommon, row.organ),
                            row.state,
                            sort = row.sort > 0 ? "" + row.sort : "",
                            row.remarks
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged, and its message goes back inside the pager instead of
                    // as an error response.
                    Loger.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            else if (method == "set")
            {
                var name = GetRequest("name");
                var organ = GetRequest("organ");
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new FailResult("名称不能为空，请填写"));
                }
                if (string.IsNullOrEmpty(organ))
                {
                    return Json(new FailResult("所属校园未选择，请选择"));
                }
                // Permission is checked against the submitted organ before any record is loaded.
                if (!PermissionOrgan(organ, "School_Control_School", _sid))
                {
                    return Json(new FailResult("您暂无进行当前操作的权限"));
                }
                // Lookup happens only when an id was sent, so an empty id leaves obj null and
                // leads to a new class.
                var obj = string.IsNullOrEmpty(id) ? null : db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (obj == null)
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        obj = new Classes()
                        {
                            wkey = _wkey,
                            organ = organ,
                            grade = "",
                            state = 0
                        };
                    }
                    else
                    {
                        // A non-empty id that matches no class is rejected rather than treated as
                        // a new class.
                        return Json(new FailResult("提交失败，要编辑的班级无效"));
                    }
                }
                else
                {
                    // On edit the submitted organ must equal the stored one, which also means the
                    // permission check above covered the record's real organ.
                    if (obj.organ != organ)
                    {
                        return Json(new FailResult("提交失败，禁止修改班级所属校园"));
                    }
                }
                obj.name = name;
                obj.state = GetRequestInt("state");
                obj.sort = GetRequestInt("sort");
                obj.remarks = GetRequest("remarks");
                // New classes get their id only here, then are added; existing ones are marked as
                // updated.
                if (string.IsNullOrEmpty(obj.id))
                {
                    obj.id = MyContext.NewId();
                    db.Add(obj);
                }
                else
                {
                    db.Update(obj);
                }
                // Success is reported only when at least one row was written.
                if (db.SaveChanges() > 0)
                {
                    if (!string.IsNullOrEmpty(obj.organ))
                    {
                        // The organ is stored in the select_organ cookie after a successful save.
                        Response.Cookies.Append("select_organ", obj.organ);
                    }
                    return Json(new Result<bool, string>(true, "提交成功，班级信息已更新"));
                }
                else
                {
                    return Json(new FailResult("提交失败，您的操作未保存"));
                }
            }
            else if (method == "del")
            {
                // Deletion is soft: state becomes -1, which the pager filter then hides, while the
                // get branch below does not filter on state.
                var obj = db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (obj == null)
                {
                    return Json(new FailResult("要删除的班级无效"));
                }
                if (!PermissionOrgan(obj.organ, "School_Control_School", _sid))
                {
                    return Json(new FailResult("您暂无进行当前操作的权限"));
                }
                obj.state = -1;
                db.Update(obj);
                if (db.SaveChanges() > 0)
                {
                    return Json(new Result<bool, string>(true, "提交成功，班级信息已删除"));
                }
                else
                {
                    return Json(new FailResult("提交失败，班级未删除"));
                }
            }
            else if (method == "get")
            {
                var obj = db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (obj == null)
                {
                    // An unknown id yields an empty string rather than a failure object.
                    return JsonStr("");
                }
                return Json(new
                {
                    obj.id,
                    obj.name,
                    obj.organ,
                    obj.state,
                    sort = obj.sort > 0 ? "" + obj.sort : "",
                    obj.remarks
                });
            }
            else
            {
                // Any other method value renders the class management page.
                return View("~/Views/school/classes.cshtml");
            }
        }

        /// <summary>
        /// 入学管理
        /// </summary>
        /// <returns></returns>
        public IActionResult entrance()
        {
            if (method == "set")
            {
                // Permission is checked against the fixed value "organs" with an empty sid, unlike
                // the lock branch, which checks the record's own organ.
                if (PermissionOrgan("organs", "School_Student_Entrance", ""))
                {
                    // Student ids arrive as one comma-separated list; the four checks below each
                    // return their own message.
                    string[] _ids = GetRequest("ids").SplitBy(",");
                    string _term = GetRequest("term");
                    string _classes = GetRequest("classes");
                    string _entertime = GetRequest("entertime");
                    if (string.IsNullOrEmpty(_term)) return Json(new FailResult("当前学期未选择，请选择"));
                    if (string.IsNullOrEmpty(_classes)) return Json(new FailResult("就读班级未选择，请选择"));
                    if (_ids.Length == 0) return Json(new FailResult("入学人员未选择，请选择"));
                    if (string.IsNullOrEmpty(_entertime)) return Json(new FailResult("就读时间未选择，请选择"));
                    var term = db.Term.Where(a => a.wkey == _wkey && a.id == _term).FirstOrDefault();
                    // The class is looked up only when the term exists, using the term's wkey.
                    var classes = term == null ? null : db.Classes.Where(a => a.wkey == term.wkey && a.id == _classes).FirstOrDefault();
                    // A term is unusable if it is missing, has a negative state or has year 0.
                    if (term == null || term.state < 0 || term.year == 0)
                    {
                        return Json(new FailResult("您选择的学期无效，请重新选择"));
                    }
                    if (classes == null || string.IsNullOrEmpty(classes.name))
                    {
                        return Json(new FailResult("您选择的班级无效，请重新选择"));
                    }
                    // All existing records for these students in this term are loaded in one query
                    // and then matched in memory for each id.
                    List<Entrance> list = db.Entrance.Where(a => a.wkey == term.wkey && a.term == term.id && _ids.Contains(a.student)).ToList();
                    foreach (var _id in _ids)
                    {
                        Entrance entrance = list.Where(a => a.student == _id).FirstOrDefault();
                        // A new record is created when the student has none this term, or when the
                        // existing record belongs to another organ, so the old record is kept
                        // alongside the new one.
                        if (entrance == null || entrance.organ != classes.organ)
                        {
                            entrance = new Entrance
                            {
                                wkey = term.wkey,
                                id = MyContext.NewId(),
                                term = term.id,
                                organ = classes.organ,
                                classes = classes.id,
                                student = _id,
                                entertime = _entertime,
                                create = DateTools.GetUnix(),
                                islock = 0
                            };
                            db.Add(entrance);
                        }
                        else
                        {
                            // When the record is unlocked and already points to the same class,
                            // only entertime is refreshed.
                            if (entrance.islock == 0 && entrance.classes == classes.id)
                            {
                                entrance.entertime = _entertime;
                                db.Update(entrance);
                            }
                            else
                            {
                                // Otherwise the record is either locked or points to another class
                                // in the same organ. Returning here skips the SaveChanges below,
                                // so nothing staged earlier in this loop is written by this
                                // request.
                                var name = db.Student.Where(a => a.wkey == _wkey && a.id == _id).Select(a => a.name).FirstOrDefault();
                                if (entrance.islock > 0)
                                {
                                    return Json(new FailResult("学员 " + name + " 当前学期入学记录已上锁，禁止编辑"));
                                }
                                else
                                {
                                    return Json(new FailResult("学员 " + name + " 已入学本园的其他班级，如需修改请先从列表中移除"));
                                }
                            }
                        }
                    }
                    // Student rows are then aligned with the chosen class, and both record types
                    // are committed together by the single SaveChanges below.
                    List<Student> students = db.Student.Where(a => a.wkey == term.wkey && _ids.Contains(a.id)).ToList();
                    foreach (var row in students)
                    {
                        // A student is touched only if the class differs or state is below 1.
                        // State 0 or 2 becomes 1, while state 3 or higher is kept and only the
                        // class changes.
                        if (row.classes != classes.id || row.state < 1)
                        {
                            if (row.state < 3)
                            {
                                row.state = 1;
                            }
                            row.classes = classes.id;
                            db.Update(row);
                        }
                    }
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new Result<bool, string>(true, "提交成功，入学信息已保存"));
                    }
                    else
                    {
                        return Json(new FailResult("提交失败，请稍后再试"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "remove")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance", ""))
                {
                    // This branch reads the "Id" parameter, and the lock branch reads "id".
                    var id = GetRequest("Id");
                    var row = db.Entrance.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (row == null)
                    {
                        return Json(new FailResult("要移除的记录无效"));
                    }
                    else if (row.islock > 0)
                    {
                        return Json(new FailResult("记录已上锁，禁止移除"));
                    }
                    else
                    {
                        // Enrollment removal is a hard delete; the student's own class and state
                        // fields are not reset here.
                        db.Remove(row);
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new Result<bool, string>(true, "提交成功，记录已移除"));
                        }
                        else
                        {
                            return Json(new FailResult("提交失败，记录未移除"));
                        }
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "lock")
            {
                // Permission here is checked after the lookup, against the record's organ and the
                // current sid.
                var id = GetRequest("id");
                var row = db.Entrance.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new FailResult("要操作的记录无效"));
                }
                else if (row.islock > 0)
                {
                    return Json(new FailResult("此记录已上锁，请勿重复操作"));
                }
                else if (!PermissionOrgan(row.organ, "School_Student_Entrance", _sid))
                {
                    return Json(new FailResult("您暂无进行当前操作的权限"));
                }
                // No branch in this action clears islock, and once it is set, set and remove both
                // refuse to change the record.
                row.islock = 1;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new Result<bool, string>(true, "提交成功，记录已上锁"));
                }
                else
                {
                    return Json(new FailResult("提交失败，记录未上锁"));
                }
            }
            else if (method == "query")
            {
                // Lists the students of one organ who can be enrolled: state below 3 and not
                // deleted. An empty organ gives an empty list.
                var ldata = new List<object>();
                var organ = GetRequest("organ");
                if (string.IsNullOrEmpty(organ))
                {
                    return Json(ldata);
                }
                var list = db.Student.Where(a => a.wkey == _wkey && a.organ == organ && a.state < 3 && a.del == 0).ToList();
                foreach (var row in list)
                {
                    ldata.Add(new { row.id, row.name, row.pinying, row.studentid });
                }
                return Json(ldata);
            }
            else if (method == "pager")
            {
                var key = GetRequest("key");
                var term = GetRequest("term");
                var organ = GetRequest("organ");
                var classes = GetRequest("classes");
                var pager = new Wlniao.Data.Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
                // Either an organ or a class is required; when both are given, the class filter is
                // used.
                if (string.IsNullOrEmpty(organ) && string.IsNullOrEmpty(classes))
                {
                    pager.message = "请先选择要管理的校园或班级";
                }
                else
                {
                    try
                    {
                        Expression<Func<Entrance, bool>> expression = c => c.wkey == _wkey && c.term == term;
                        if (string.IsNullOrEmpty(classes))
                        {
                            expression = expression.And(c => c.organ == organ);
                        }
                        else
                        {
                            expression = expression.And(c => c.classes == classes);
                        }

                        // Enrollment records are inner-joined to their students so the list can
                        // show names and student numbers, and rows for deleted students are
                        // dropped.
                        var obj = db.Entrance.Where(expression).Join(db.Student, a => a.student, b => b.id, (a, b) => new
                        {
                            a.id,
                            a.entertime,
                            a.islock,
                            b.name,
                            b.studentid,
                            b.state,
                            b.del
                        }).Where(a => a.del == 0);

                        // The search key matches the student's name, not any field of the
                        // enrollment record.
                        if (!string.IsNullOrEmpty(key))
                        {
                            obj = obj.Where(a => a.name.Contains(key));
                        }

                        pager.total = obj.Count();

                        // Rows are sorted by student state, then by entertime descending, and then
                        // paged the same way as the class list.
                        var list = obj.OrderBy(c => c.state).ThenByDescending(c => c.entertime).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        foreach (var row in list)
                        {
                            pager.rows.Add(new { row.id, row.name, row.studentid, row.entertime, row.state, row.islock });
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            // The student number column title comes from icommon, with 学号 as the fallback.
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View("~/Views/school/entrance.cshtml");
        }
    }
}
