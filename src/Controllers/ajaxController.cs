/*
 * Serves JSON data for selection widgets: it remembers a user's last pick in cookies, builds a
 * school/grade/class tree for a term, lists active classes per school, pages student lists, and
 * runs a short student search. Each action reads query parameters through GetRequest and filters
 * database rows by _wkey. Schools come from Organ through icommon. The cookies written by select
 * are read back by tree and classes to mark the preselected node. One MyContext is created per
 * controller instance, shared by every action it runs, and released in Dispose.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Wlniao.i;
using Wlniao;

namespace App.Controllers
{
    public class ajaxController : iController
    {
        /// <summary>
        /// This context is owned by the controller. No action disposes it, so the Dispose override
        /// below is its only cleanup.
        /// </summary>
        protected Models.MyContext db = new Models.MyContext();  
        protected override void Dispose(bool disposing)
        {
            // The context is released before the base cleanup runs, because nothing else holds or
            // closes it.
            db.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// This override only forwards to the base, so any per-action setup the base performs still
        /// applies.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
        }
        /// <summary>
        /// Only the first key present, checked in the order tree, organ, classes, is stored. For
        /// example, ?tree=a&amp;organ=b writes only select_tree. The reply is always istrue = true,
        /// even when no key matched.
        /// </summary>
        public IActionResult select()
        {
            if (Request.Query.ContainsKey("tree"))
            {
                Response.Cookies.Append("select_tree", Request.Query["tree"].ToString());
            }
            else if (Request.Query.ContainsKey("organ"))
            {
                Response.Cookies.Append("select_organ", Request.Query["organ"].ToString());
            }
            else if (Request.Query.ContainsKey("classes"))
            {
                Response.Cookies.Append("select_classes", Request.Query["classes"].ToString());
            }
            return Json(new { istrue = true });
        }
        public IActionResult tree()
        {
            string term = GetRequest("term", "");
            // This cookie is echoed back only if its id turns up among the grade rows built below.
            // A stale id therefore yields an empty select.
            string select_tree = GetCookies("select_tree");
            bool treeSelected = false;
            List<object> termList = new List<object>();
            // Terms are sorted newest first, by year and then by term number, and rows with a
            // negative state are skipped. With no term parameter, the first term with state 1 in
            // that order becomes current. Every term is still listed.
            foreach (var m in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
            {
                if (m.state == 1 && string.IsNullOrEmpty(term))
                {
                    term = m.id;
                }
                termList.Add(new { id = m.id, text = m.name, year = m.year, term = m.term, remark = m.remarks });
            }
            List<object> titles = new List<object>();
            var grades = Wlniao.i.Enum.GetList(icommon, "Grade");
            // The tree is built only when the Grade enum has entries and a term was resolved.
            // Otherwise titles stays empty, but terms is still returned.
            if (grades != null && grades.Count > 0 && !string.IsNullOrEmpty(term))
            {
                string organ = GetRequest("organ", "");
                List<Organ> organlist = new List<Organ>();
                // An empty organ parameter loads all organs for _sid. An organ id that Organ.Get
                // cannot find leaves the list empty.
                if (string.IsNullOrEmpty(organ))
                {
                    organlist = Organ.GetList(icommon, _sid);
                }
                else
                {
                    var current = Organ.Get(icommon, organ);
                    if (current != null)
                    {
                        organlist.Add(current);
                    }
                }
                foreach (var school in organlist)
                {
                    var classList = db.Classes.Where(a => a.wkey == _wkey && a.organ == school.id && a.state == 1).ToList();
                    if (classList.Count > 0)
                    {
                        List<object> infos = new List<object>();
                        // These are the ids of this school's active classes, used as a membership
                        // filter in the Grade query below.
                        var classids = classList.Select(a => { return a.id; });
                        foreach (var grade in grades)
                        {
                            List<object> items = new List<object>();
                            // One query runs per school per grade. It selects the grade rows of
                            // this term whose class belongs to the school.
                            foreach (var gradeRow in db.Grade.Where(a => classids.Contains(a.classes) && a.term == term && a.grade == grade.key))
                            {
                                string name = classList.Where(a => a.id == gradeRow.classes).Select(a => a.name).FirstOrDefault();
                                // level is the path from the root: school id, then school id
                                // joined to the grade key with "-", then the grade row id. For
                                // school "S1" and grade key "3", the middle node id is "S1-3".
                                items.Add(new { id = gradeRow.id, text = name, c1 = school.name + "/" + grade.label + "/" + name, level = new string[] { school.id, school.id + "-" + grade.key, gradeRow.id } });
                                if (gradeRow.id == select_tree)
                                {
                                    treeSelected = true;
                                }
                            }
                            // Grade nodes with no class rows are left out, and so are school nodes
                            // with no grade nodes (below). The tree therefore holds only branches
                            // that reach a class.
                            if (items.Count > 0)
                            {
                                infos.Add(new { id = school.id + "-" + grade.key, text = grade.label, items = items, level = new string[] { school.id, school.id + "-" + grade.key } });
                            }
                        }
                        if (infos.Count > 0)
                        {
                            titles.Add(new { id = school.id, text = school.name, c1 = school.name, items = infos, level = new string[] { school.id } });
                        }
                    }
                }
            }
            return Json(new { success = true, errmsg = "success", term = term, terms = termList, titles = titles, select = treeSelected ? select_tree : "" });
        }
        public IActionResult classes()
        {
            string term = GetRequest("term", "");
            // If this cookie is empty, the first school that has active classes becomes the
            // default selected organ.
            string select_organ = GetCookies("select_organ");
            string select_classes = GetCookies("select_classes");
            bool classesSelected = false;
            List<object> termList = new List<object>();
            foreach (var m in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
            {
                if (m.state == 1 && string.IsNullOrEmpty(term))
                {
                    term = m.id;
                }
                termList.Add(new { id = m.id, text = m.name, year = m.year, term = m.term, remark = m.remarks });
            }
            string organ = GetRequest("organ", "");
            List<Organ> organlist = new List<Organ>();
            if (string.IsNullOrEmpty(organ))
            {
                organlist = Organ.GetList(icommon, _sid);
            }
            else
            {
                var current = Organ.Get(icommon, organ);
                if (current != null)
                {
                    organlist.Add(current);
                }
            }
            List<object> titles = new List<object>();
            foreach (var school in organlist)
            {
                var classList = db.Classes.Where(a => a.wkey == _wkey && a.organ == school.id && a.state == 1).ToList();
                if (classList.Count > 0)
                {
                    List<object> items = new List<object>();
                    // Every active class of the school becomes a leaf with a two-level path:
                    // school id, then class id.
                    foreach (var cls in classList)
                    {
                        items.Add(new { id = cls.id, text = cls.name, c1 = school.name + "/" + cls.name, level = new string[] { school.id, cls.id } });
                        if (cls.id == select_classes)
                        {
                            classesSelected = true;
                        }
                    }
                    if (items.Count > 0)
                    {
                        if (string.IsNullOrEmpty(select_organ))
                        {
                            select_organ = school.id;
                        }
                        titles.Add(new { id = school.id, text = school.name, c1 = school.name, items = items, level = new string[] { school.id } });
                    }
                }
            }
            // classes echoes the cookie only when that class id was found in the lists just built.
            return Json(new { success = true, errmsg = "success", term = term, terms = termList, select = select_organ, titles = titles, classes = classesSelected ? select_classes : "" });
        }
        public IActionResult students()
        {
            string key = GetRequest("key", "");
            string organ = GetRequest("organ", "");
            string classes = GetRequest("classes", "");
            // Balances are computed only when the parameter is exactly "true".
            bool balance = GetRequest("balance", "") == "true";
            // At least one of organ or classes is required. This error reply carries no success
            // flag.
            if (string.IsNullOrEmpty(organ) && string.IsNullOrEmpty(classes))
            {
                return Json(new { errmsg = "未指定要获取的Organ" });
            }
            var pager = new Wlniao.Data.Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("rows") };
            // When rows is missing or 0, the page size becomes 100000, which in practice returns
            // the whole list on one page.
            if (GetRequestInt("rows") == 0)
            {
                pager.size = 100000;
            }
            // When classes is given it takes precedence, and students come from enrollment rows.
            // Otherwise they are all non-deleted students of the organ with state below 2.
            if (string.IsNullOrEmpty(classes))
            {
                Expression<Func<Models.Student, bool>> pwhere = a => a.wkey == _wkey && a.organ == organ && a.state < 2 && a.del == 0;
                if (!string.IsNullOrEmpty(key))
                {
                    pwhere = pwhere.And(a => a.name.Contains(key));
                }
                var students = db.Student.Where(pwhere);
                // Sorting by class id keeps students of the same class together. The page offset
                // is (index - 1) × size, so index 2 with size 20 skips 20. total counts the
                // unpaged query.
                var rows = students.OrderByDescending(c => c.classes).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                pager.total = students.Count();
                string[] _classids = rows.Where(a => !string.IsNullOrEmpty(a.classes)).Select(a => a.classes).ToArray();
                // Names are fetched in one query, only for the classes that appear on this page.
                var classess = db.Classes.Where(a => a.wkey == _wkey && _classids.Contains(a.id)).Select(a => new { id = a.id, name = a.name }).ToList();
                foreach (var row in rows)
                {
                    // The balance is the sum of paid RetainerFee amounts, formatted with two
                    // decimals: fees of 10 and 2.5 give "12.50". This runs one query per row.
                    string amount = balance == false ? "" : db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.id && a.ispay == 1).Sum(a => a.amount).ToString("F2");
                    pager.rows.Add(new { id = row.id, text = row.name, c1 = row.name, x1 = row.pinying, c2 = row.studentid, c3 = classess.Where(a => a.id == row.classes).Select(a => a.name).FirstOrDefault(), c4 = amount });
                }
            }
            else
            {
                var cls = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                IQueryable<Models.Entrance> rs;
                if (string.IsNullOrEmpty(key))
                {
                    // The join to Student drops enrollments whose student is marked deleted, and
                    // only the enrollment row is kept.
                    rs = db.Entrance.Where(a => a.wkey == _wkey && a.classes == classes).Join(db.Student, e => e.student, s => s.id, (e, s) => new { e = e, s = s }).Where(a => a.s.del == 0).Select(a => a.e);
                }
                else
                {
                    rs = db.Entrance.Where(a => a.wkey == _wkey && a.classes == classes).Join(db.Student, e => e.student, s => s.id, (e, s) => new { e = e, s = s }).Where(a => a.s.del == 0 && a.s.name.Contains(key)).Select(a => a.e);
                }
                pager.total = rs.Count();
                // Paging here uses pager.skip, and the newest enrollments come first.
                var rows = rs.OrderByDescending(c => c.create).Skip(pager.skip).Take(pager.size).ToList();
                foreach (var row in rows)
                {
                    var stu = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                    // An enrollment whose student row cannot be found still yields a row, with an
                    // empty name and student number.
                    if (stu == null)
                    {
                        stu = new Models.Student() { id = row.student, name = "", studentid = "" };
                    }
                    string amount = balance == false ? "" : db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount).ToString("F2");
                    // Every row in this branch shows the same class name, from the single class
                    // looked up earlier. The name is empty if that class is not found.
                    pager.rows.Add(new { id = stu.id, text = stu.name, c1 = stu.name, x1 = stu.pinying, c2 = stu.studentid, c3 = cls == null ? "" : cls.name, c4 = amount });
                }
            }
            return Json(pager);
        }
        /// <summary>
        /// A quick lookup of a school's students, returned as a bare array with no paging.
        /// </summary>
        public IActionResult query()
        {
            string organ = GetRequest("organ", "");
            List<object> rows = new List<object>();
            if (!string.IsNullOrEmpty(organ))
            {
                Expression<Func<Models.Student, bool>> pwhere = c => c.wkey == _wkey && c.del == 0 && c.state < 2 && c.organ == organ;
                string key = GetRequest("key", "");
                if (string.IsNullOrEmpty(key))
                {
                    // Without a key, the full list is returned only when fewer than 200 students
                    // match. Larger schools get an empty list until a key is typed.
                    if (db.Student.Where(pwhere).Count() < 200)
                    {
                        foreach (var row in db.Student.Where(pwhere).ToList())
                        {
                            rows.Add(new { id = row.id, c1 = row.name, x1 = row.pinying, c2 = row.studentid });
                        }
                    }
                }
                else
                {
                    // The key matches the name or student number as typed. For pinying, spaces are
                    // removed and the key is uppercased, so "zhang" matches a stored "ZHANG SAN".
                    pwhere = pwhere.And(c => c.name.Contains(key) || c.studentid.Contains(key) || c.pinying.Replace(" ", "").Contains(key.ToUpper()));
                    // At most 20 matches are returned, in no set order.
                    foreach (var row in db.Student.Where(pwhere).Take(20).ToList())
                    {
                        rows.Add(new { id = row.id, c1 = row.name, x1 = row.pinying, c2 = row.studentid });
                    }
                }
            }
            // A missing organ gives an empty array instead of an error.
            return Json(rows);
        }
    }
}
