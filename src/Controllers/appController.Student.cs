/*
 * Handles every student-record request in one action, choosing its work by the value of `method`:
 * saving one student, enrolling several students into a class for the active term, soft-deleting,
 * toggling the lock flag, returning a filtered and paged list, fetching one record, or else
 * rendering the management page. Every database query is scoped to the current `_wkey`. Write
 * operations check a permission against "organs" with an empty id, while the list and
 * single-record reads check against a specific organ together with `_sid`. Failures come back as a
 * JSON `Result<string>` message and successes as `Result<bool, string>` with true.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.Log;
using Wlniao.i;
using Wlniao.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// 学生的相关操作
        /// </summary>
        public IActionResult student()
        {
            // Read once and shared by the set, del, lock and get branches; in "set" an empty Id
            // means create a new student rather than edit one.
            var Id = GetRequestNoSecurity("Id", "");
            if (method == "set")
            {
                // Creating and editing share this one permission; a caller without it gets the
                // NoPermission response before any input is read.
                if (PermissionOrgan("organs", "School_Student_Editor", ""))
                {
                    var name = GetRequest("name", "");
                    var sex = GetRequest("sex", "");
                    var organ = GetRequest("organ", "");
                    var idnumber = GetRequest("idnumber", "");
                    var studentid = GetRequest("studentid", "");
                    var relationship1 = GetRequest("relationship1", "");
                    var parentname1 = GetRequest("parentname1", "");
                    var telnumber1 = GetRequest("telnumber1", "");
                    var relationship2 = GetRequest("relationship2", "");
                    var parentname2 = GetRequest("parentname2", "");
                    var telnumber2 = GetRequest("telnumber2", "");
                    var remarks = GetRequest("remarks", "");
                    // Required fields are checked in a fixed order (name, id number, organ,
                    // student id), and only the first missing one is reported.
                    if (string.IsNullOrEmpty(name))
                    {
                        return Json(new Result<string>("姓名不能为空，请填写"));
                    }
                    if (string.IsNullOrEmpty(idnumber))
                    {
                        return Json(new Result<string>("证件号不能为空，请填写"));
                    }
                    if (string.IsNullOrEmpty(organ))
                    {
                        return Json(new Result<string>("校园未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(studentid))
                    {
                        return Json(new Result<string>(icommon.GetLabel("studentid", "学号") + "不能为空，请填写"));
                    }
                    // Guardian phone numbers are optional; a number is validated only when given,
                    // and the error names the guardian by the relationship text, or by a fixed
                    // first or second guardian label when that is empty.
                    if (!string.IsNullOrEmpty(telnumber1) && !StringUtil.IsMobile(telnumber1))
                    {
                        return Json(new Result<string>((string.IsNullOrEmpty(relationship1) ? "家长一" : relationship1) + "的手机号码格式错误，请返回修改"));
                    }
                    if (!string.IsNullOrEmpty(telnumber2) && !StringUtil.IsMobile(telnumber2))
                    {
                        return Json(new Result<string>((string.IsNullOrEmpty(relationship2) ? "家长二" : relationship2) + "的手机号码格式错误，请返回修改"));
                    }
                    // An Id is looked up only within the current `_wkey`, so an Id belonging to
                    // another key is treated as not found.
                    var model = string.IsNullOrEmpty(Id) ? null : db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    // Three cases follow: no Id creates a fresh record, an Id that matched edits
                    // it, and an Id that matched nothing is rejected without creating anything.
                    if (model == null)
                    {
                        if (string.IsNullOrEmpty(Id))
                        {
                            model = new Models.Student();
                            model.wkey = _wkey;
                            model.islock = 0;
                            model.del = 0;
                            // Starting the name at "" guarantees the pinyin block below runs for a
                            // new student, because any submitted name differs from it.
                            model.name = "";
                            model.pinying = "";
                        }
                        else
                        {
                            return Json(new Result<string>("提交失败，要编辑的记录无效"));
                        }
                    }
                    // A locked record keeps all of its identity and guardian fields; the only
                    // change it accepts is to remarks, which is written below regardless of the
                    // lock.
                    if (model.islock == 0)
                    {
                        // Only these values are trimmed; the id number, organ, sex and remarks are
                        // stored exactly as received.
                        name = name.Trim();
                        telnumber1 = telnumber1.Trim();
                        telnumber2 = telnumber2.Trim();
                        parentname1 = parentname1.Trim();
                        parentname2 = parentname2.Trim();
                        studentid = studentid.Trim();
                        // Pinyin is rebuilt only when the name actually changes. Any exception
                        // inside this block is swallowed, leaving the previous pinyin in place
                        // while the save goes on.
                        try
                        {
                            if (model.name != name && Encoding.GB2312 != null)
                            {
                                var pinying = Wlniao.Text.StringUtil.Chs2PinyinSpell(name);
                                var pinyings = Wlniao.Text.StringUtil.Chs2PinyinSplit(name);
                                // Stored as the spelled form, a colon, then the split form in
                                // upper case, so a single column holds both.
                                model.pinying = pinying + ":" + pinyings.ToUpper();
                            }
                        }
                        catch { }
                        model.name = name;
                        model.sex = System.Convert.ToInt32(sex);
                        model.idnumber = idnumber;
                        // Birth date fields are filled only for an 18-character id whose first 17
                        // characters are digits. For example, an id beginning "110101201503071…"
                        // yields year 2015, month 3 and day 7 from positions 6-9, 10-11 and 12-13.
                        // Any other id leaves the birthday fields as they were.
                        if (idnumber.Length == 18 && Wlniao.Text.StringUtil.IsNumber(idnumber.Substring(0, 17)))
                        {
                            model.birthdayyear = System.Convert.ToInt32(idnumber.Substring(6, 4));
                            model.birthdaymonth = System.Convert.ToInt32(idnumber.Substring(10, 2));
                            model.birthdayday = System.Convert.ToInt32(idnumber.Substring(12, 2));
                        }
                        model.relationship1 = relationship1;
                        model.parentname1 = parentname1;
                        model.telnumber1 = telnumber1;
                        model.relationship2 = relationship2;
                        model.parentname2 = parentname2;
                        model.telnumber2 = telnumber2;
                        model.organ = organ;
                        model.studentid = studentid;
                    }
                    model.remarks = remarks;
                    // An empty model id can only belong to the record created above, so it gets a
                    // new id and is inserted; an existing record is updated.
                    if (string.IsNullOrEmpty(model.id))
                    {
                        model.id = Models.MyContext.NewId();
                        db.Add(model);
                    }
                    else
                    {
                        db.Update(model);
                    }
                    // Success requires at least one affected row. The saved organ is written to
                    // the "select_organ" cookie so the choice is remembered on the client.
                    if (db.SaveChanges() > 0)
                    {
                        Response.Cookies.Append("select_organ", model.organ);
                        return Json(new Result<bool, string>(true, "提交成功，学员已更新"));
                    }
                    else
                    {
                        return Json(new Result<string>("提交失败，您的操作未保存"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "entrance")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance", ""))
                {
                    // The ids come from one comma-separated parameter. The term is the first term
                    // with state 1 under this key, so enrolment always targets the active term,
                    // not one chosen by the caller.
                    var ids = GetRequest("ids", "").SplitBy(",");
                    var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).Select(a => a.id).FirstOrDefault();
                    var classes = GetRequest("classes", "");
                    var entertime = GetRequest("entertime", "");
                    if (string.IsNullOrEmpty(term))
                    {
                        return Json(new Result<string>("当前学期未选择，请选择"));
                    }
                    if (ids.Length == 0)
                    {
                        return Json(new Result<string>("入学人员未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(classes))
                    {
                        return Json(new Result<string>("入学班级未选择，请选择"));
                    }
                    if (string.IsNullOrEmpty(entertime))
                    {
                        return Json(new Result<string>("入学时间未选择，请选择"));
                    }
                    {
                        // The class must exist under this key and carry an organ, because that
                        // organ is copied onto each new entrance record.
                        var classModel = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                        if (classModel == null || string.IsNullOrEmpty(classModel.organ))
                        {
                            return Json(new Result<string>("您选择的班级无效，请重新选择"));
                        }
                        // This query is deferred; it is narrowed per student inside the loop, so
                        // each lookup checks only existing entrances for this term.
                        var query = db.Entrance.Where(a => a.wkey == classModel.wkey && a.term == term && ids.Contains(a.student));
                        foreach (var id in ids)
                        {
                            var student = db.Student.Where(a => a.wkey == classModel.wkey && a.id == id).FirstOrDefault();
                            if (student == null)
                            {
                                // Returning here skips SaveChanges, so the changes queued for
                                // earlier ids in this loop are not saved by this branch.
                                return Json(new Result<string>("您选择了无效学员，请重新选择"));
                            }
                            var enter = query.Where(a => a.student == id).FirstOrDefault();
                            // A student with no entrance for this term gets a new one stamped with
                            // the current Unix time. The student is then marked enrolled (state 1)
                            // and pointed at the class.
                            if (enter == null)
                            {
                                enter = new Models.Entrance();
                                enter.id = Models.MyContext.NewId();
                                enter.wkey = student.wkey;
                                enter.student = student.id;
                                enter.term = term;
                                enter.classes = classModel.id;
                                enter.organ = classModel.organ;
                                enter.entertime = entertime;
                                enter.islock = 0;
                                enter.create = DateTools.GetUnix();
                                student.state = 1;
                                student.classes = classModel.id;
                                db.Update(student);
                                db.Add(enter);
                            }
                            else
                            {
                                // Enrolling again into the same class re-applies the state and
                                // class on the student. An entrance in a different class this term
                                // stops the whole request, naming the student.
                                if (enter.classes == classModel.id)
                                {
                                    student.state = 1;
                                    student.classes = classModel.id;
                                    db.Update(student);
                                }
                                else
                                {
                                    return Json(new Result<string>("学员 " + student.name + " 已入学本园的其他班级，如需修改请先从列表中移除"));
                                }
                            }
                        }
                    }
                    // The save covers every student in the batch at once, so the request either
                    // saves all of the queued changes or reports failure.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new Result<bool, string>(true, "提交成功，入学信息已保存"));
                    }
                    else
                    {
                        return Json(new Result<string>("提交失败，请稍后再试"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "del")
            {
                // Deletion is soft: the row stays and `del` is set to 1, which hides it from the
                // list query below.
                if (PermissionOrgan("organs", "School_Student_Delete", ""))
                {
                    var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (model == null)
                    {
                        // A missing record still returns true, so deleting something already gone
                        // counts as success.
                        return Json(new Result<bool, string>(true, "要删除的记录无效"));
                    }
                    else if (model.islock > 0)
                    {
                        return Json(new Result<string>("记录已上锁，禁止删除"));
                    }
                    else
                    {
                        model.del = 1;
                        db.Update(model);
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new Result<bool, string>(true, "提交成功，记录已删除"));
                        }
                        else
                        {
                            return Json(new Result<string>("提交失败，记录未删除"));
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
                // Each call flips the lock, turning 0 into 1 and any other value into 0, so the
                // same request both locks and unlocks.
                if (PermissionOrgan("organs", "School_Student_Verify", ""))
                {
                    var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (model == null)
                    {
                        return Json(new Result<string>("要操作的记录无效"));
                    }
                    else if (model.islock == 0)
                    {
                        model.islock = 1;
                    }
                    else
                    {
                        model.islock = 0;
                    }
                    db.Update(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new Result<bool, string>(true, "提交成功，记录已上锁"));
                    }
                    else
                    {
                        return Json(new Result<string>("提交失败，记录未上锁"));
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "pager")
            {
                // The list always returns the pager as JSON. A missing school or a failed
                // permission check is reported through `pager.message` with no rows, instead of
                // through a separate error response.
                var key = GetRequest("key", "");
                var school = GetRequest("school", "");
                var pager = new Wlniao.Data.Pager<object>();
                pager.page = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                // A state or sex below zero means that filter is not applied.
                int f_state = GetRequestInt("state");
                int f_sex = GetRequestInt("sex");
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else if (!PermissionOrgan(school, "School_Student", _sid))
                {
                    pager.message = "您暂无进行当前操作的权限";
                }
                else
                {
                    try
                    {
                        // The base filter keeps only non-deleted students of the requested school
                        // under this key; each optional filter is added to it with And.
                        Expression<Func<Models.Student, bool>> expression = c => c.wkey == _wkey && c.del == 0 && c.organ == school;
                        if (f_state >= 0) { expression = expression.And(a => a.state == f_state); }
                        if (f_sex >= 0) { expression = expression.And(a => a.sex == f_sex); }
                        if (!string.IsNullOrEmpty(key))
                        {
                            expression = expression.And(c => c.name.Contains(key));
                        }
                        // The total is counted with the full filter before paging, so it reflects
                        // every match and not only the current page.
                        pager.total = db.Student.Count(expression);
                        var query = db.Student.Where(expression);
                        // These lines build the lambda `c => c.studentid.PadLeft(6, '0')` by hand.
                        // Left-padding makes student ids of up to six characters sort numerically
                        // as strings: "42" becomes "000042" and "105" becomes "000105", so 105
                        // comes first in descending order. Ids longer than six characters are left
                        // unchanged.
                        var param = Expression.Parameter(typeof(Models.Student), "c");
                        var cstudentid = Expression.Property(param, typeof(Models.Student).GetMethod("get_studentid", new Type[] { }));
                        var paddedStudentId = Expression.Call(cstudentid, typeof(string).GetMethod("PadLeft", new[] { typeof(int), typeof(char) }), new Expression[] { Expression.Constant(6, typeof(int)), Expression.Constant('0', typeof(char)) });
                        Expression<Func<Models.Student, string>> orderByStudentId = Expression.Lambda<Func<Models.Student, string>>(paddedStudentId, new[] { param });
                        // Paging skips (index - 1) * size rows; for example, index 3 with size 20
                        // skips 40 rows and takes the next 20.
                        var list = query.OrderByDescending(orderByStudentId).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        foreach (var row in list)
                        {
                            // The class name is looked up with a separate query for each row on
                            // the page, and only when the student has a class id.
                            var _class = string.IsNullOrEmpty(row.classes) ? null : db.Classes.Where(a => a.wkey == row.wkey && a.id == row.classes).FirstOrDefault();
                            // The one-letter keys form the contract with the page's list script,
                            // and they differ from the keys used by "get" below. Sex 1 and 2
                            // become text labels, and any other value shows "-".
                            pager.rows.Add(new
                            {
                                a = row.id,
                                b = row.name,
                                c = string.IsNullOrEmpty(row.studentid) ? "无" : row.studentid,
                                d = row.idnumber,
                                e = row.enrollmentyear,
                                f = icommon.GetName(row.relationship1),
                                g = row.parentname1,
                                h = row.telnumber1,
                                i = icommon.GetName(row.relationship2),
                                j = row.parentname2,
                                k = row.telnumber2,
                                l = _class == null || string.IsNullOrEmpty(_class.name) ? "" : _class.name,
                                m = row.remarks,
                                n = row.state,
                                o = row.sex == 1 ? "男孩" : row.sex == 2 ? "女孩" : "-",
                                p = row.islock
                            });
                        }
                    }
                    catch (Exception ext)
                    {
                        // Any failure while querying is logged and also returned to the caller as
                        // the pager message.
                        Loger.Error(ext.Message);
                        pager.message = ext.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "get")
            {
                // A single record is fetched first and its permission is checked second, because
                // the check uses the organ stored on that record.
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    // A missing record returns an empty string instead of an error result.
                    return JsonStr("");
                }
                else if (!PermissionOrgan(model.organ, "School_Student", _sid))
                {
                    return NoPermission(false);
                }
                else
                {
                    return Json(new
                    {
                        i = model.id,
                        b = model.name,
                        g = model.sex,
                        o = model.organ,
                        c = model.studentid,
                        d = model.idnumber,
                        e = model.relationship1,
                        f = model.parentname1,
                        h = model.telnumber1,
                        m = model.relationship2,
                        j = model.parentname2,
                        k = model.telnumber2,
                        a = model.remarks,
                        n = model.islock
                    });
                }
            }
            else if (PermissionOrgan("organs", "School_Student", ""))
            {
                // The default case renders the management page, passing the configurable label for
                // the student id so it matches the wording in validation messages.
                ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
                return View("~/Views/school/student.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }
    }
}
