/*
 * Serves the school-administration screens and their AJAX calls: term, grade and staff actions
 * each read the shared `method` request value and branch to save, page, activate, delete or fetch
 * records, or render the view when no branch matches. Every term, class, grade and most staff
 * queries are restricted to the current `_wkey`, and changes go through `db` and are committed
 * with one `SaveChanges` per request. Results return as JSON, either `ApiResult` messages or a
 * `Pager` with rows and a message. Deletion is soft: terms get state -1 and staff get `del` = 1,
 * and the listing filters then hide them. `topay` hands payment work to `Models.Pay.ToPay`.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.i;
using Log = Wlniao.Log.Loger;
using System.Data;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 跳转到安装页面
        /// </summary>
        public IActionResult index()
        {
            // Any request to this action is sent to "/install"; nothing else is done here.
            return Redirect("/install");
        }
        /// <summary>
        /// 学期管理
        /// </summary>
        public IActionResult term()
        {
            // Read once for the set, use, del and get branches; in set, an empty id means a new
            // term is created.
            var id = GetRequestNoSecurity("id", "");
            //编辑学期
            if (method == "set")
            {
                // Only the set, use and del branches and the final view check School_Control_Term;
                // pager, get, year and list answer without this check.
                if (Permission("School_Control_Term", ""))
                {
                    var year = GetRequestInt("year");
                    var term = GetRequestInt("term");
                    var remarks = GetRequest("remarks", "");
                    // Any year under 2000 counts as not chosen, so 1999 is rejected and 2000 is
                    // accepted; any term value of zero or below is rejected too.
                    if (year < 2000)
                    {
                        return Json(new ApiResult<string>("所属学年未选择，请选择"));
                    }
                    else if (term <= 0)
                    {
                        return Json(new ApiResult<string>("所属学期未选择，请选择"));
                    }
                    // The lookup includes `_wkey`, so an id from another wkey is not found and
                    // gets the invalid-record message instead of being edited.
                    var _term = string.IsNullOrEmpty(id) ? null : db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (_term == null)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            // New terms start at state 2, which is neither active (1), deactivated
                            // (0) nor deleted (-1), so they still show in pager and list, which
                            // keep state >= 0.
                            _term = new Models.Term() { wkey = _wkey, state = 2, create = Wlniao.DateTools.GetUnix() };
                        }
                        else
                        {
                            return Json(new ApiResult<string>("提交失败，要编辑的记录无效"));
                        }
                    }
                    _term.year = year;
                    _term.term = term;
                    _term.remarks = remarks;
                    // An empty id marks a record not yet stored, so the id is created here and the
                    // record is added, not updated.
                    if (string.IsNullOrEmpty(_term.id))
                    {
                        _term.id = Models.MyContext.NewId();
                        db.Add(_term);
                    }
                    else
                    {
                        db.Update(_term);
                    }
                    // A save that reports zero affected rows is sent back as a failure message,
                    // not as an error.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，数据已更新"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，您的操作未保存"));
                    }
                }
                else
                {
                    return NoPermission();
                }
            }
            //查询学期
            if (method == "pager")
            {
                // An optional key narrows the results to terms whose remarks contain it.
                var key = GetRequest("key", "");
                var pager = new Wlniao.Data.Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                try
                {
                    // The base filter leaves out soft-deleted terms (state -1); the same
                    // expression drives both the count and the page, so total matches the rows
                    // that can be paged.
                    Expression<Func<Models.Term, bool>> where = c => c.wkey == _wkey && c.state >= 0;
                    if (!string.IsNullOrEmpty(key))
                    {
                        where = where.And(c => c.remarks.Contains(key));
                    }
                    pager.total = db.Term.Where(where).Count();
                    pager.rows = new List<object>();
                    // Newest year first, then higher term number first; with pager.index 3 and
                    // size 10 the query skips 20 rows and takes the next 10.
                    foreach (var row in db.Term.Where(where).OrderByDescending(c => c.year).ThenByDescending(c => c.term).Skip((pager.index - 1) * pager.size).Take(pager.size))
                    {
                        // The Unix `create` value is formatted as a Chinese-style date for
                        // display.
                        pager.rows.Add(new { id = row.id, year = row.year, term = row.term, state = row.state, remarks = row.remarks, create = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日") });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and put into pager.message, so the client still receives a
                    // pager object instead of an exception.
                    Log.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            //激活学期
            else if (method == "use")
            {
                if (Permission("School_Control_Term", ""))
                {
                    // Activation sets the chosen term to 1 and every other term in this wkey with
                    // state above 0, whether 1 or the new-term state 2, back to 0.
                    var term = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (term == null)
                    {
                        return Json(new ApiResult<string>("要启用的记录无效"));
                    }
                    term.state = 1;
                    db.Update(term);

                    var terms = db.Term.Where(a => a.wkey == _wkey && a.state > 0 && a.id != id);
                    foreach (var cur in terms)
                    {
                        cur.state = 0;
                        db.Update(cur);
                    }
                    // One SaveChanges commits the activation and all the deactivations together,
                    // so after success the chosen term is the only one in this wkey with a
                    // positive state.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，已将此记录激活为当前学期"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，当前学期激活失败"));
                    }
                }
                else
                {
                    return NoPermission();
                }
            }
            //删除学期
            else if (method == "del")
            {
                if (Permission("School_Control_Term", ""))
                {
                    var term = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (term == null)
                    {
                        return Json(new ApiResult<string>("要删除的记录无效"));
                    }
                    else if (term.state == 1)
                    {
                        return Json(new ApiResult<string>("不能删除已激活的学期"));
                    }
                    // Soft delete: state -1 keeps the row but drops it from pager and list, which
                    // both need state >= 0.
                    term.state = -1;
                    db.Update(term);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，记录未删除"));
                    }
                }
                else
                {
                    return NoPermission();
                }
            }
            //获取学期信息
            else if (method == "get")
            {
                // This lookup has no state filter, so a soft-deleted term is still returned with
                // state -1.
                var term = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (term == null)
                {
                    // A missing record answers with an empty string body, not an error object.
                    return JsonStr("");
                }
                else
                {
                    return Json(new { id = term.id, year = term.year, term = term.term, remarks = term.remarks, state = term.state });
                }
            }
            //获取可用学年范围
            else if (method == "year")
            {
                // If the current year is Y, the loop produces Y+2 down to Y-4, seven options in
                // descending order, each labelled with the year plus "年".
                var years = new List<Hashtable>();
                var year = DateTime.Now.Year + 2;
                while (year > DateTime.Now.Year - 5)
                {
                    var item = new Hashtable();
                    item.Add("value", year.ToString());
                    item.Add("label", year.ToString() + "年");
                    years.Add(item);
                    year--;
                }
                // noselect holds the current year as a string, for the client to use as a default
                // choice.
                return Json(new { years = years, noselect = DateTime.Now.Year.ToString() });
            }
            //获取学期列表
            else if (method == "list")
            {
                // select ends up as the id of the term with state 1, or stays empty if none is
                // active; if several had state 1, the last one in the loop would be kept.
                var select = "";
                var terms = new List<object>();
                foreach (var cur in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
                {
                    if (cur.state == 1)
                    {
                        select = cur.id;
                    }
                    // `name` is passed through from the model; this controller never sets it on
                    // save.
                    terms.Add(new { id = cur.id, name = cur.name, year = cur.year, term = cur.term,remarks= cur.remarks });
                }
                return Json(new { list = terms, select = select });
            }
            // Any other method value, empty included, renders the term page, but only for users
            // holding School_Control_Term.
            if (Permission("School_Control_Term", ""))
            {
                return View();
            }
            else
            {
                return NoPermission();
            }
        }
        /// <summary>
        /// 班级管理
        /// </summary>
        public IActionResult grade()
        {
            if (method == "set")
            {
                // term and classes are record ids; grade is a grade key or the literal "null" the
                // pager uses for a class that has not started.
                var term = GetRequest("term", "");
                var grade = GetRequest("grade", "");
                var classes = GetRequest("classes", "");

                // All three values are required, so only the literal "null" reaches the reset to
                // an empty grade below.
                if (string.IsNullOrEmpty(term))
                {
                    return Json(new ApiResult<string>("所属学期未选择，请选择"));
                }
                else if (string.IsNullOrEmpty(classes))
                {
                    return Json(new ApiResult<string>("所属班级未选择，请选择"));
                }
                else if (string.IsNullOrEmpty(grade))
                {
                    return Json(new ApiResult<string>("所属年级未选择，请选择"));
                }
                else
                {
                    // The class must exist in this wkey and carry an organ, because that organ is
                    // copied onto a new Grade row.
                    var _classes = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                    if (_classes == null || string.IsNullOrEmpty(_classes.organ))
                    {
                        return Json(new ApiResult<string>("所选班级无效，请重新选择"));
                    }
                    if (string.IsNullOrEmpty(grade) || grade == "null")
                    {
                        grade = "";
                    }
                    // At most one Grade row is kept per class and term here: an existing row has
                    // only its grade updated, otherwise a new row is added.
                    var _grade = db.Grade.Where(a => a.wkey == _wkey && a.classes == _classes.id && a.term == term).FirstOrDefault();
                    if (_grade == null)
                    {
                        db.Add(new Models.Grade() { id = Models.MyContext.NewId(), wkey = _wkey, term = term, organ = _classes.organ, classes = _classes.id, grade = grade, create = Wlniao.DateTools.GetUnix() });
                    }
                    else
                    {
                        _grade.grade = grade;
                        db.Update(_grade);
                    }
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，数据已更新"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，您的操作未保存"));
                    }
                }
            }
            else if (method == "pager")
            {
                // The school must be chosen first and then the term; each missing value gives its
                // own message and returns no rows.
                var key = GetRequest("key", "");
                var term = GetRequest("term", "");
                var school = GetRequest("school", "");
                var pager = new Wlniao.Data.Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else if (string.IsNullOrEmpty(term))
                {
                    pager.message = "请选择需要管理的学期";
                }
                else
                {
                    try
                    {
                        // Grade options come from the "Grade" enum list; each entry gives a key
                        // and a label for the option lists built below.
                        var grades = Wlniao.i.Enum.GetList(icommon, "Grade");
                        var _term = db.Term.Where(a => a.wkey == _wkey && a.id == term).FirstOrDefault();
                        if (_term == null)
                        {
                            pager.message = "您选择的学期无效";
                        }
                        else if (grades == null || grades.Count == 0)
                        {
                            pager.message = "年级信息加载失败";
                        }
                        else
                        {
                            // Every active class (state 1) of the school is returned in descending
                            // sort order with no Skip or Take, so page and rows have no effect in
                            // this branch.
                            foreach (var row in db.Classes.Where(c => c.wkey == _wkey && c.organ == school && c.state == 1).OrderByDescending(c => c.sort).ToList())
                            {
                                // Each option value packs the class id and the grade key, for
                                // example "abc:null" for not started, so one select per row names
                                // both the class and the grade.
                                var items = new List<Hashtable>();
                                var item = new Hashtable();
                                item.Add("value", row.id + ":null");
                                item.Add("label", "未开班");
                                items.Add(item);
                                foreach (var it in grades)
                                {
                                    var _item = new Hashtable();
                                    _item.Add("value", row.id + ":" + it.key);
                                    _item.Add("label", it.label);
                                    items.Add(_item);
                                }
                                // prev is looked up only when the current term has a non-empty
                                // grade: among this class's Grade rows from other terms created
                                // earlier, ordering by create and taking the last gives the most
                                // recent one.
                                var grade = db.Grade.Where(a => a.wkey == row.wkey && a.term == term && a.classes == row.id).FirstOrDefault();
                                var prev = grade == null || string.IsNullOrEmpty(grade.grade) ? null : db.Grade.Where(a => a.wkey == row.wkey && a.term != term && a.classes == row.id && a.create < grade.create).OrderBy(a => a.create).LastOrDefault();
                                // value matches one of the items options so the row's select
                                // starts on the saved grade; entrance counts all Entrance rows of
                                // the class in any term, while prev counts only the earlier term's
                                // entries and is an empty string when there is no earlier grade.
                                pager.rows.Add(new
                                {
                                    value = row.id + ":" + (grade == null || string.IsNullOrEmpty(grade.grade) ? "null" : grade.grade),
                                    term = _term.name,
                                    classes = row.name,
                                    entrance = db.Entrance.Where(a => a.wkey == row.wkey && a.classes == row.id).Count(),
                                    classesid = row.id,
                                    prev = prev == null || string.IsNullOrEmpty(prev.grade) ? "" : db.Entrance.Where(a => a.wkey == row.wkey && a.classes == prev.classes && a.term == prev.term).Count().ToString(),
                                    previd = prev == null || string.IsNullOrEmpty(prev.grade) ? "" : prev.id,
                                    grades = items,
                                    remarks = row.remarks
                                });
                            }
                            // A school with no active classes gets a message instead of an empty
                            // table.
                            if (pager.rows.Count == 0)
                            {
                                pager.message = "未获取到可用的班级信息";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else
            {
                // Any other method value renders the grade page; this action makes no permission
                // check.
                return View();
            }
        }
        /// <summary>
        /// 教师管理
        /// </summary>
        public IActionResult staff()
        {
            // Read with a capital I; it selects the staff record for the set, del and get
            // branches.
            var Id = GetRequestNoSecurity("Id", "");
            if (method == "pager")
            {
                var key = GetRequest("key", "");
                var school = GetRequest("school", "");
                var pager = new Wlniao.Data.Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // Staff are always listed per school, so without a school only a message is
                // returned.
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The full organ name is looked up once here and is compared with each
                        // row's organ below.
                        var organname = Wlniao.i.Organ.GetFullName(icommon, school);
                        // Only staff not marked deleted (del 0) that belong to the chosen school
                        // are counted and paged.
                        Expression<Func<Models.Staff, bool>> where = c => c.wkey == _wkey && c.del == 0 && c.organ == school;
                        if (!string.IsNullOrEmpty(key))
                        {
                            where = where.And(c => c.name.Contains(key));
                        }
                        pager.total = db.Staff.Where(where).Count();
                        pager.rows = new List<object>();
                        // Sorted by name, with the same paging arithmetic as the term pager.
                        foreach (var row in db.Staff.Where(where).OrderBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size))
                        {
                            // Sex codes 1 and 2 become "男" and "女", and anything else becomes "-";
                            // type is shown by its enum name, not its stored key.
                            pager.rows.Add(new
                            {
                                id = row.id,
                                name = row.name,
                                avatar = row.avatar,
                                position = row.position,
                                sex = row.sex == 1 ? "男" : (row.sex == 2 ? "女" : "-"),
                                type = Wlniao.i.Enum.GetName(icommon, row.type),
                                organ = row.organ == organname ? school : Wlniao.i.Organ.GetFullName(icommon, row.organ)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "set")
            {
                // name, sex, type and organ are required; position and avatar may be empty.
                var name = GetRequest("name", "");
                var position = GetRequest("position", "");
                var avatar = GetRequest("avatar", "");
                var sex = GetRequest("sex", "");
                var type = GetRequest("type", "");
                var organ = GetRequest("organ", "");

                if (string.IsNullOrEmpty(name))
                {
                    return Json(new ApiResult<string>("名称不能为空，请填写"));
                }
                else if (string.IsNullOrEmpty(sex))
                {
                    return Json(new ApiResult<string>("教师性别未选择，请填选择"));
                }
                else if (string.IsNullOrEmpty(type))
                {
                    return Json(new ApiResult<string>("人员类型未选择，请选择"));
                }
                else if (string.IsNullOrEmpty(organ))
                {
                    return Json(new ApiResult<string>("所属校园未选择，请选择"));
                }
                else if (!PermissionOrgan(organ, "School_Control_School", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                else
                {
                    // Same create-or-edit rule as terms: an empty Id creates a new record, and an
                    // Id not found in this wkey is rejected.
                    var curr = string.IsNullOrEmpty(Id) ? null : db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (curr == null)
                    {
                        if (string.IsNullOrEmpty(Id))
                        {
                            curr = new Models.Staff() { wkey = _wkey, del = 0 };
                        }
                        else
                        {
                            return Json(new ApiResult<string>("提交失败，要编辑的人员无效"));
                        }
                    }
                    curr.name = name;
                    curr.position = position;
                    curr.avatar = avatar;
                    curr.sex = System.Convert.ToInt32(sex);
                    curr.type = type;
                    curr.organ = organ;
                    if (string.IsNullOrEmpty(curr.id))
                    {
                        curr.id = Models.MyContext.NewId();
                        db.Add(curr);
                    }
                    else
                    {
                        db.Update(curr);
                    }
                    if (db.SaveChanges() > 0)
                    {
                        // After a successful save, the staff member's organ is stored in the
                        // select_organ cookie.
                        Response.Cookies.Append("select_organ", curr.organ);
                        return Json(new ApiResult<bool, string>(true, "提交成功，师资人员已更新"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，您的操作未保存"));
                    }
                }
            }
            else if (method == "del")
            {
                // This lookup uses only Id; whether deletion is allowed rests on PermissionOrgan
                // for the record's own organ.
                var curr = db.Staff.Where(a => a.id == Id).FirstOrDefault();
                if (curr == null)
                {
                    return Json(new ApiResult<string>("要删除的人员信息无效"));
                }
                else if (!PermissionOrgan(curr.organ, "School_Control_School", _sid))
                {
                    return Json(new ApiResult<string>("您暂无进行当前操作的权限"));
                }
                else
                {
                    // Soft delete: del = 1 removes the record from the pager, which keeps only del
                    // == 0.
                    curr.del = 1;
                    db.Update(curr);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new ApiResult<bool, string>(true, "提交成功，记录已删除"));
                    }
                    else
                    {
                        return Json(new ApiResult<string>("提交失败，记录未删除"));
                    }
                }
            }
            else if (method == "get")
            {
                // Unlike the pager, get does not filter on del, so a soft-deleted record is still
                // returned.
                var curr = db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (curr == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new { id = curr.id, name = curr.name, avatar = curr.avatar, position = curr.position, sex = curr.sex, type = curr.type, organ = curr.organ });
                }
            }
            else
            {
                return View();
            }
        }
        /// <summary>
        /// 学校设置
        /// </summary>
        public IActionResult control()
        {
            // Only renders the settings view; it reads no request values.
            return View();
        }
        /// <summary>
        /// 功能入口，执行支付
        /// </summary>
        public IActionResult topay()
        {
            // from and fromid name the source of the payment; together with `_wkey` and `icommon`
            // they are passed to Models.Pay.ToPay, which does the work.
            var from = GetRequest("from", "");
            var fromid = GetRequest("fromid", "");
            var req = Models.Pay.ToPay(_wkey, from, fromid, icommon);
            if (req.success)
            {
                // confirm is true when the returned record has a paytime above zero; otherwise the
                // client gets the id and payway to carry on.
                return Json(new { success = true, message = "success", id = req.data.id, payway = req.data.payway, confirm = req.data.paytime > 0 });
            }
            else
            {
                // On failure, the message from ToPay is passed on unchanged.
                return Json(new ApiResult<string>(req.message));
            }
        }
    }
}
