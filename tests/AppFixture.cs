using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Starts the program as Program.Main does (migrating an empty test database, listening on a loopback port),
/// installs it into the iCenter stand-in's seed tenant, and sends requests as a seed user.
/// </summary>
public class AppFixture
{
    public const string Host = "test.example", Token = "YOUR_TOKEN_SECRET";
    public const string School = "101", Admin = "1000000000000001", Clerk = "1000000000000002", Parent = "1000000000000003";
    public readonly string BaseUrl;
    static int seq;

    public AppFixture()
    {
        // Only fills in a default connection when none is set, so a run can point the program at
        // another MySQL database through the environment.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WLN_CONNSTR_MYSQL")))
            Environment.SetEnvironmentVariable("WLN_CONNSTR_MYSQL", "Server=localhost;Database=xcore_finance_test;User=finance;Password=finance");
        // Drops the test database so every run starts from no data; the fixture is built once and
        // shared by all tests of the "app" collection.
        using (var db = new Models.MyContext()) db.Database.EnsureDeleted();
        // Binding port 0 lets the system choose a free loopback port; the listener is stopped at
        // once so the program can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("ListenPort", port.ToString());
        BaseUrl = "http://localhost:" + port;
        // A background thread does not keep the test process alive once the tests finish.
        new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
        // Polls for up to 300 × 100 ms, about 30 seconds, until /install answers with a form;
        // refused connections during start-up are ignored. If it never answers, the enroll
        // assertion below fails.
        for (var i = 0; i < 300; i++)
        {
            try { if (Send("/install", null, null).Contains("<form")) break; } catch (HttpRequestException) { }
            Thread.Sleep(100);
        }
        // Installs the app on the seed tenant; every test depends on this enrolment.
        Assert.Contains("应用部署成功", Send("/enroll", null, new() { ["ihost"] = Host, ["token"] = Token }));
    }

    /// <summary>GET (form null) or POST a form to path as the user sid (none when null); the answer's text.</summary>
    public string Send(string path, string sid, Dictionary<string, string> form = null) => Answer(path, sid, form).Content.ReadAsStringAsync().Result;

    public HttpResponseMessage Answer(string path, string sid, Dictionary<string, string> form = null)
    {
        // Redirects are not followed, so tests see status codes such as 403 directly. There is no
        // cookie jar, so a request carries only the sid it is given.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, BaseUrl + path);
        if (sid != null) request.Headers.Add("Cookie", "sid=" + sid);
        if (form != null) request.Content = new FormUrlEncodedContent(form);
        return client.Send(request);
    }

    /// <summary>POST an operation as the admin and read its JSON answer.</summary>
    public JObject Call(string path, string method, Dictionary<string, string> form = null, string sid = Admin)
    {
        // Copies the caller's form so it is left unchanged; "method" always replaces any "method"
        // key the caller passed.
        form = new Dictionary<string, string>(form ?? new()) { ["method"] = method };
        return JObject.Parse(Send(path, sid, form));
    }

    /// <summary>A page's text as a person reads it (the views encode non-ASCII text).</summary>
    public string Page(string path, string sid = Admin) => WebUtility.HtmlDecode(Send(path, sid));

    /// <summary>Starts the payment of a fee order or a prepayment (from "feeorder" or "retainer"); the payment's id.</summary>
    public string ToPay(string from, string fromid)
    {
        var result = JObject.Parse(Send("/topay?from=" + from + "&fromid=" + fromid, Admin));
        Assert.True((bool)result["success"], result.ToString());
        return (string)result["id"];
    }

    /// <summary>Pays at the desk as the admin: topay, then pay method=confirm with the payway (1 cash); the payment's id.</summary>
    public string PayAtDesk(string from, string fromid, int payway, double amount)
    {
        var pay = ToPay(from, fromid);
        var result = Call("/pay", "confirm", new() { ["id"] = pay, ["payway"] = payway.ToString(), ["payamount"] = amount.ToString() });
        Assert.True((bool)result["success"], result.ToString());
        return pay;
    }

    /// <summary>Whether a JSON answer says success.</summary>
    public static bool Ok(JObject r) => (bool?)r["success"] == true;

    public static Models.MyContext Db() => new Models.MyContext();

    /// <summary>Files the student under the second seed school (102), where the seed users hold no rights.</summary>
    public static void ToSecondSchool(string student)
    {
        using var db = Db();
        db.Student.Single(a => a.id == student).organ = "102";
        db.SaveChanges();
    }

    /// <summary>A number no other call of this run has had, for unique names.</summary>
    public static int Next() => Interlocked.Increment(ref seq);

    /// <summary>A new term of the seed tenant, made current; its id.</summary>
    public string NewTerm()
    {
        // Years start at 2101 and are unique per call, so the Single lookup by year finds just
        // this term.
        var year = 2100 + Next();
        Assert.True((bool)Call("/term", "set", new() { ["year"] = year.ToString(), ["term"] = "3" })["success"]);
        using var db = Db();
        var id = db.Term.Single(a => a.year == year).id;
        Assert.True((bool)Call("/term", "use", new() { ["id"] = id })["success"]);
        return id;
    }

    /// <summary>A new class of the seed school; its id.</summary>
    public string NewClasses()
    {
        var name = "班级" + Next();
        Assert.True((bool)Call("/classes", "set", new() { ["name"] = name, ["organ"] = School })["success"]);
        using var db = Db();
        return db.Classes.Single(a => a.name == name).id;
    }

    /// <summary>A new student of the seed school, whose first parent has the mobile given; its id.</summary>
    public string NewStudent(string mobile = "13900000000")
    {
        // n keeps the id number and studentid unique: n = 5 gives id number 110101201801011005 and
        // studentid S5.
        var n = Next();
        var result = Call("/student", "set", new()
        {
            ["name"] = "张三" + n, ["sex"] = "1", ["organ"] = School, ["idnumber"] = "11010120180101" + (1000 + n),
            ["studentid"] = "S" + n, ["relationship1"] = "妈妈", ["parentname1"] = "李四", ["telnumber1"] = mobile
        });
        Assert.True((bool)result["success"], result.ToString());
        using var db = Db();
        return db.Student.Single(a => a.studentid == "S" + n).id;
    }

    /// <summary>A new fee item of the seed school at the price given; its id.</summary>
    public string NewFeeScale(double price)
    {
        var name = "保教费" + Next();
        Assert.True((bool)Call("/feescale", "set", new() { ["name"] = name, ["price"] = price.ToString(), ["feenumber"] = "F" + Next(), ["organ"] = School })["success"]);
        using var db = Db();
        return db.FeeScale.Single(a => a.name == name).id;
    }

    /// <summary>A new fee order of the current term for the student: count of the fee item; its id.</summary>
    public string NewFeeOrder(string student, string feescale, double count = 1)
    {
        // The data field is the fee item id, the count and the period, joined by "#"; the new
        // order's id comes back in "url".
        var result = Call("/newfeeorder", "create", new()
        {
            ["organ"] = School, ["student"] = student, ["students"] = student,
            ["data"] = feescale + "#" + count + "#2100-09-01 - 2101-01-31"
        });
        Assert.True((bool?)result["success"] == true, result.ToString());
        return (string)result["url"];
    }
}

/// <summary>
/// Tests in one collection share this fixture and xUnit runs them one after another, so the program
/// starts and enrols only once.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
