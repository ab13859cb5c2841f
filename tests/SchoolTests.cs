/*
 * Exercises the school records through the shared AppFixture: installation, terms, classes,
 * grades, staff, students, enrolment and fee scales. Most steps post a method name and a form to a
 * path with Call and read success or message from the JSON answer. Answer and Status instead look
 * at the raw HTTP status. Clerk and Parent sessions check refusals, which come back either as the
 * Denied message or as 403. Records are then read back through get, pager or the database
 * directly, to show how each change was stored.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static AppFixture;

/// <summary>Installing into iCenter, and the school's records: terms, classes, grades, staff, students, enrolment, fee items.</summary>
[Collection("app")]
public class SchoolTests
{
    readonly AppFixture app;
    public SchoolTests(AppFixture app) { this.app = app; }

    /// <summary>
    /// The text a refused call returns in its message, instead of an HTTP error.
    /// </summary>
    const string Denied = "您暂无进行当前操作的权限";
    static string Msg(JObject r) => (string)r["message"];
    /// <summary>
    /// Gives only the status code, for checks that a page opens or is refused.
    /// </summary>
    HttpStatusCode Status(string path, string sid) => app.Answer(path, sid).StatusCode;
    /// <summary>
    /// Same as app.Call but in the clerk's session, for the permission checks.
    /// </summary>
    JObject Clerk(string path, string method, Dictionary<string, string> form) => app.Call(path, method, form, AppFixture.Clerk);

    [Fact]
    public void InstallChecksTokenAndVerifyFileAnswersItsCode()
    {
        Assert.Contains("<form", app.Send("/install", null));
        var wrong = app.Call("/install", "check", new() { ["ihost"] = AppFixture.Host, ["token"] = "wrong" }, null);
        Assert.False(Ok(wrong));
        Assert.Equal("应用配置参数iAPPId和iAPPSecurity未正确配置", Msg(wrong));
        var right = app.Call("/install", "check", new() { ["ihost"] = "http://" + AppFixture.Host + "/", ["token"] = AppFixture.Token }, null);
        Assert.Contains("应用已安装", Msg(right));
        // enroll answers with HTML-encoded text, so the text is decoded before matching.
        Assert.Contains("此应用已安装", WebUtility.HtmlDecode(app.Send("/enroll", null, new() { ["ihost"] = AppFixture.Host, ["token"] = AppFixture.Token })));
        Assert.Contains("Token参数配置错误", WebUtility.HtmlDecode(app.Send("/enroll", null, new() { ["ihost"] = AppFixture.Host, ["token"] = "wrong" })));
        // The verify file answers with the code in its own name, so verify_abc123.txt gives
        // abc123.
        Assert.Equal("abc123", app.Send("/verify_abc123.txt", null));
    }

    [Fact]
    public void TermsAreAddedListedMadeCurrentAndDeleted()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/term", AppFixture.Admin));
        // Year and term are each required, and each missing field has its own message.
        Assert.Equal("所属学年未选择，请选择", Msg(app.Call("/term", "set", new() { ["term"] = "1" })));
        Assert.Equal("所属学期未选择，请选择", Msg(app.Call("/term", "set", new() { ["year"] = "2030" })));
        Assert.Equal(Denied, Msg(Clerk("/term", "set", new() { ["year"] = "2030", ["term"] = "1" })));
        var current = app.NewTerm();
        var other = app.NewTerm();
        // Passing id edits an existing term, and get then shows the new year and state 1.
        Assert.True(Ok(app.Call("/term", "set", new() { ["id"] = other, ["year"] = "2099", ["term"] = "1", ["remarks"] = "春季" })));
        var got = app.Call("/term", "get", new() { ["id"] = other });
        Assert.Equal(2099, (int)got["year"]);
        Assert.Equal(1, (int)got["state"]);
        Assert.Contains(app.Call("/term", "pager", new() { ["key"] = "春季" })["rows"], r => (string)r["id"] == other);
        var tag = "学期序" + AppFixture.Next();
        // Three terms of one year, added as 2, 3 and 1, come back from pager as 3, 2 and 1, so the
        // terms of a year are listed by term number downward. Using the shared tag as the search
        // key keeps other terms out.
        foreach (var t in new[] { "2", "3", "1" })
            Assert.True(Ok(app.Call("/term", "set", new() { ["year"] = "2098", ["term"] = t, ["remarks"] = tag })));
        Assert.Equal(new[] { 3, 2, 1 }, app.Call("/term", "pager", new() { ["key"] = tag })["rows"].Select(r => (int)r["term"]));
        // use makes the term the current one, which list reports as select.
        Assert.True(Ok(app.Call("/term", "use", new() { ["id"] = current })));
        var list = app.Call("/term", "list");
        Assert.Equal(current, (string)list["select"]);
        // A term's name joins the year and the term, so 2099 with term 1 gives 2099年春.
        Assert.Contains(list["list"], t => (string)t["id"] == other && (string)t["name"] == "2099年春");
        // The active term cannot be deleted; the other term can, and it drops out of list.
        Assert.Equal("不能删除已激活的学期", Msg(app.Call("/term", "del", new() { ["id"] = current })));
        Assert.True(Ok(app.Call("/term", "del", new() { ["id"] = other })));
        Assert.DoesNotContain(app.Call("/term", "list")["list"], t => (string)t["id"] == other);
        // year offers the current calendar year as noselect.
        Assert.Equal(DateTime.Now.Year.ToString(), (string)app.Call("/term", "year")["noselect"]);
    }

    [Fact]
    public void ClassesAreAddedEditedListedAndDeleted()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/classes", AppFixture.Admin));
        Assert.Equal("名称不能为空，请填写", Msg(app.Call("/classes", "set", new() { ["organ"] = AppFixture.School })));
        Assert.Equal(Denied, Msg(Clerk("/classes", "set", new() { ["name"] = "x", ["organ"] = AppFixture.School })));
        var id = app.NewClasses();
        // Passing id updates the class made by NewClasses, and sort is read back as the string
        // "5".
        Assert.True(Ok(app.Call("/classes", "set", new() { ["id"] = id, ["name"] = "大一班", ["organ"] = AppFixture.School, ["state"] = "1", ["sort"] = "5" })));
        Assert.Equal("5", (string)app.Call("/classes", "get", new() { ["id"] = id })["sort"]);
        Assert.Contains(app.Call("/classes", "pager", new() { ["school"] = AppFixture.School, ["key"] = "大一班" })["rows"], r => (string)r["id"] == id);
        var tag = "排序班" + AppFixture.Next();
        foreach (var (name, sort) in new[] { ("甲", "2"), ("乙", "9"), ("丙", "5") })
            Assert.True(Ok(app.Call("/classes", "set", new() { ["name"] = tag + name, ["organ"] = AppFixture.School, ["state"] = "1", ["sort"] = sort })));
        // Classes added with sort 2, 9 and 5 are listed as 9, 5 and 2, so pager orders by sort
        // downward.
        Assert.Equal(new[] { "9", "5", "2" }, app.Call("/classes", "pager", new() { ["school"] = AppFixture.School, ["key"] = tag })["rows"].Select(r => (string)r["sort"]));
        Assert.True(Ok(app.Call("/classes", "del", new() { ["id"] = id })));
        using var db = AppFixture.Db();
        // del keeps the row and sets its state to -1.
        Assert.Equal(-1, db.Classes.Single(a => a.id == id).state);
    }

    [Fact]
    public void GradeIsSetPerClassAndTermAndPagerOffersEnrolledGrades()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/grade", AppFixture.Admin));
        var term = app.NewTerm();
        var classes = app.NewClasses();
        // The new class is given a name and state 1 before a grade is set for it.
        Assert.True(Ok(app.Call("/classes", "set", new() { ["id"] = classes, ["name"] = "班" + AppFixture.Next(), ["organ"] = AppFixture.School, ["state"] = "1" })));
        Assert.Equal("所属班级未选择，请选择", Msg(app.Call("/grade", "set", new() { ["term"] = term, ["grade"] = "Grade-1" })));
        Assert.Equal("所属年级未选择，请选择", Msg(app.Call("/grade", "set", new() { ["term"] = term, ["classes"] = classes })));
        Assert.True(Ok(app.Call("/grade", "set", new() { ["term"] = term, ["classes"] = classes, ["grade"] = "Grade-1" })));
        // Setting a grade again for the same class and term replaces it: one row remains, holding
        // Grade-2.
        Assert.True(Ok(app.Call("/grade", "set", new() { ["term"] = term, ["classes"] = classes, ["grade"] = "Grade-2" })));
        using (var db = AppFixture.Db()) Assert.Equal("Grade-2", db.Grade.Single(a => a.term == term && a.classes == classes).grade);
        var pager = app.Call("/grade", "pager", new() { ["school"] = AppFixture.School, ["term"] = term });
        // A pager answer without an error carries no message.
        Assert.Null((string)pager["message"]);
        var row = pager["rows"].Single(r => (string)r["classesid"] == classes);
        // value joins the class id and the grade as "classes:grade", and each row offers the five
        // grade labels in this order.
        Assert.Equal(classes + ":Grade-2", (string)row["value"]);
        Assert.Equal(new[] { "未开班", "小班", "中班", "大班", "托班" }, row["grades"].Select(g => (string)g["label"]));
        var ids = app.NewStudent() + "," + app.NewStudent();
        // Two students are enrolled into the class under this term, and entertime is a range
        // written as "start - end".
        Assert.True(Ok(app.Call("/entrance", "set", new() { ["ids"] = ids, ["term"] = term, ["classes"] = classes, ["entertime"] = "2100-09-01 - 2101-01-31" })));
        Thread.Sleep(1100);
        var next = app.NewTerm();
        Assert.True(Ok(app.Call("/grade", "set", new() { ["term"] = next, ["classes"] = classes, ["grade"] = "Grade-3" })));
        row = app.Call("/grade", "pager", new() { ["school"] = AppFixture.School, ["term"] = next })["rows"].Single(r => (string)r["classesid"] == classes);
        // For the next term, prev gives 2, matching the two students enrolled in this class under
        // the earlier term.
        Assert.Equal("2", (string)row["prev"]);
    }

    [Fact]
    public void StaffAreAddedListedAndDeleted()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/staff", AppFixture.Admin));
        // This is the base form. Each check copies it with new(staff) and overrides one key, which
        // leaves staff itself unchanged.
        var staff = new Dictionary<string, string> { ["name"] = "王老师" + AppFixture.Next(), ["sex"] = "2", ["type"] = "StaffType-JS", ["organ"] = AppFixture.School };
        Assert.Equal("人员类型未选择，请选择", Msg(app.Call("/staff", "set", new(staff) { ["type"] = "" })));
        Assert.Equal(Denied, Msg(Clerk("/staff", "set", staff)));
        Assert.True(Ok(app.Call("/staff", "set", staff)));
        var row = app.Call("/staff", "pager", new() { ["school"] = AppFixture.School, ["key"] = staff["name"] })["rows"].Single();
        // pager shows labels, not codes: sex "2" reads 女 and type StaffType-JS reads 教师.
        Assert.Equal("女", (string)row["sex"]);
        Assert.Equal("教师", (string)row["type"]);
        var id = (string)row["id"];
        // staff get and del take the record id under the key Id, with a capital I.
        Assert.Equal(staff["name"], (string)app.Call("/staff", "get", new() { ["Id"] = id })["name"]);
        Assert.Equal(Denied, Msg(Clerk("/staff", "del", new() { ["Id"] = id })));
        Assert.True(Ok(app.Call("/staff", "del", new() { ["Id"] = id })));
        Assert.Empty(app.Call("/staff", "pager", new() { ["school"] = AppFixture.School, ["key"] = staff["name"] })["rows"]);
    }

    [Fact]
    public void StudentsAreAddedLockedEnrolledAndDeleted()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/student", AppFixture.Clerk));
        Assert.Equal(HttpStatusCode.Forbidden, Status("/student", AppFixture.Parent));
        Assert.Equal("姓名不能为空，请填写", Msg(app.Call("/student", "set", new() { ["idnumber"] = "1", ["organ"] = AppFixture.School, ["studentid"] = "1" })));
        Assert.Equal("妈妈的手机号码格式错误，请返回修改", Msg(app.Call("/student", "set", new() { ["name"] = "a", ["sex"] = "1", ["idnumber"] = "1", ["organ"] = AppFixture.School, ["studentid"] = "1", ["relationship1"] = "妈妈", ["telnumber1"] = "123" })));
        // A clerk's student set is refused with 403, not with the Denied message that other clerk
        // calls get.
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/student", AppFixture.Clerk, new() { ["method"] = "set", ["name"] = "a" }).StatusCode);
        var id = app.NewStudent("13900000001");
        var got = app.Call("/student", "get", new() { ["Id"] = id });
        // The student is found through pager by the value that get returns under "b", with state
        // and sex passed as -1.
        var row = app.Call("/student", "pager", new() { ["school"] = AppFixture.School, ["state"] = "-1", ["sex"] = "-1", ["key"] = (string)got["b"] })["rows"].Single();
        Assert.Equal("男孩", (string)row["o"]);
        Assert.Equal("13900000001", (string)row["h"]);
        // For a parent, pager answers with the Denied message, while get is refused with 403.
        Assert.Equal(Denied, Msg(app.Call("/student", "pager", new() { ["school"] = AppFixture.School, ["state"] = "-1", ["sex"] = "-1" }, AppFixture.Parent)));
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/student", AppFixture.Parent, new() { ["method"] = "get", ["Id"] = id }).StatusCode);
        // While the record is locked, set still succeeds but leaves the "b" value unchanged while
        // writing remarks to "a", and del is refused.
        Assert.True(Ok(app.Call("/student", "lock", new() { ["Id"] = id })));
        Assert.True(Ok(app.Call("/student", "set", new() { ["Id"] = id, ["name"] = "改名", ["sex"] = "2", ["idnumber"] = "1", ["organ"] = AppFixture.School, ["studentid"] = "1", ["remarks"] = "备注" })));
        got = app.Call("/student", "get", new() { ["Id"] = id });
        Assert.NotEqual("改名", (string)got["b"]);
        Assert.Equal("备注", (string)got["a"]);
        Assert.Equal("记录已上锁，禁止删除", Msg(app.Call("/student", "del", new() { ["Id"] = id })));
        // A second lock call releases the record, as the later entrance and delete then succeed.
        Assert.True(Ok(app.Call("/student", "lock", new() { ["Id"] = id })));
        var term = app.NewTerm();
        var classes = app.NewClasses();
        Assert.Equal("入学人员未选择，请选择", Msg(app.Call("/student", "entrance", new() { ["ids"] = "", ["classes"] = classes, ["entertime"] = "2100-09-01" })));
        Assert.Equal("入学时间未选择，请选择", Msg(app.Call("/student", "entrance", new() { ["ids"] = id, ["classes"] = classes })));
        // No term is passed, yet the entrance row found below carries the term just made by
        // NewTerm. The student's own classes field is updated too.
        Assert.True(Ok(app.Call("/student", "entrance", new() { ["ids"] = id, ["classes"] = classes, ["entertime"] = "2100-09-01" })));
        using (var db = AppFixture.Db())
        {
            Assert.Equal(classes, db.Student.Single(a => a.id == id).classes);
            Assert.Equal(classes, db.Entrance.Single(a => a.student == id && a.term == term).classes);
        }
        Assert.True(Ok(app.Call("/student", "del", new() { ["Id"] = id })));
        // del marks the student with del = 1 and keeps the row.
        using (var db = AppFixture.Db()) Assert.Equal(1, db.Student.Single(a => a.id == id).del);
    }

    [Fact]
    public void EntranceEnrolsStudentsIntoClassesAndLockedOnesStay()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/entrance", AppFixture.Admin));
        var term = app.NewTerm();
        var classes = app.NewClasses();
        var other = app.NewClasses();
        var s1 = app.NewStudent();
        var s2 = app.NewStudent();
        // This is the base form for two students; the checks below copy it with one field blanked.
        var form = new Dictionary<string, string> { ["ids"] = s1 + "," + s2, ["term"] = term, ["classes"] = classes, ["entertime"] = "2100-09-01" };
        Assert.Equal("就读时间未选择，请选择", Msg(app.Call("/entrance", "set", new(form) { ["entertime"] = "" })));
        Assert.Equal("入学人员未选择，请选择", Msg(app.Call("/entrance", "set", new(form) { ["ids"] = "" })));
        Assert.Equal(HttpStatusCode.Forbidden, app.Answer("/entrance", AppFixture.Clerk, new(form) { ["method"] = "set" }).StatusCode);
        var set = app.Call("/entrance", "set", form);
        // The answer is used as the assertion message, so a failure shows the server's reply.
        Assert.True(Ok(set), set.ToString());
        // query answers with a bare JSON array that lists s1.
        Assert.Contains(JArray.Parse(app.Send("/entrance", AppFixture.Admin, new() { ["method"] = "query", ["organ"] = AppFixture.School })), r => (string)r["id"] == s1);
        Assert.Equal(2, app.Call("/entrance", "pager", new() { ["term"] = term, ["classes"] = classes })["rows"].Count());
        string e1, e2;
        using (var db = AppFixture.Db())
        {
            e1 = db.Entrance.Single(a => a.student == s1 && a.term == term).id;
            e2 = db.Entrance.Single(a => a.student == s2 && a.term == term).id;
            Assert.Equal(classes, db.Student.Single(a => a.id == s2).classes);
        }
        Assert.Equal(Denied, Msg(Clerk("/entrance", "lock", new() { ["id"] = e1 })));
        Assert.True(Ok(app.Call("/entrance", "lock", new() { ["id"] = e1 })));
        // Locking twice is refused with its own message, and a locked entrance cannot be removed.
        Assert.Equal("此记录已上锁，请勿重复操作", Msg(app.Call("/entrance", "lock", new() { ["id"] = e1 })));
        Assert.Equal("记录已上锁，禁止移除", Msg(app.Call("/entrance", "remove", new() { ["Id"] = e1 })));
        // Moving s1, whose entrance is locked, to another class fails with a message that begins
        // with "学员 ".
        Assert.StartsWith("学员 ", Msg(app.Call("/entrance", "set", new(form) { ["ids"] = s1, ["classes"] = other })));
        // Removing the unlocked entrance leaves one row for the class.
        Assert.True(Ok(app.Call("/entrance", "remove", new() { ["Id"] = e2 })));
        Assert.Single(app.Call("/entrance", "pager", new() { ["term"] = term, ["classes"] = classes })["rows"]);
    }

    [Fact]
    public void FeeScalesAreAddedListedAndDeleted()
    {
        Assert.Equal(HttpStatusCode.OK, Status("/feescale", AppFixture.Admin));
        Assert.Equal("缴费项目不能为空，请填写", Msg(app.Call("/feescale", "set", new() { ["price"] = "1", ["organ"] = AppFixture.School })));
        Assert.Equal("单价金额格式不对", Msg(app.Call("/feescale", "set", new() { ["name"] = "x", ["price"] = "abc", ["organ"] = AppFixture.School })));
        var id = app.NewFeeScale(1200.5);
        var got = app.Call("/feescale", "get", new() { ["Id"] = id });
        Assert.Equal(1200.5, (double)got["price"]);
        // A price of 1200.5 comes back from get as a number and from pager as the text "1200.50".
        Assert.Contains(app.Call("/feescale", "pager", new() { ["school"] = AppFixture.School, ["key"] = (string)got["name"] })["rows"], r => (string)r["id"] == id && (string)r["price"] == "1200.50");
        // tree is asked for by posting method=tree through Send, and it answers with a bare JSON
        // array.
        var tree = JArray.Parse(app.Send("/feescale", AppFixture.Admin, new() { ["method"] = "tree", ["organ"] = AppFixture.School }));
        Assert.Contains(tree, r => (string)r["id"] == id);
        Assert.Equal(Denied, Msg(Clerk("/feescale", "del", new() { ["Id"] = id })));
        var del = app.Call("/feescale", "del", new() { ["Id"] = id });
        Assert.True(Ok(del), del.ToString());
        Assert.DoesNotContain(JArray.Parse(app.Send("/feescale", AppFixture.Admin, new() { ["method"] = "tree", ["organ"] = AppFixture.School })), r => (string)r["id"] == id);
    }
}
