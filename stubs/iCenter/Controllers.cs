// Stands in for the Wlniao framework's controller bases (iController, ucController, XCoreController)
// and their attributes: request reading, tenant/sign-in resolution, permissions and error pages.
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Wlniao.i
{
    /// <summary>The action can run without a signed-in user.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class NoLoginAttribute : Attribute { }

    /// <summary>The action runs outside any session: no tenant or user is resolved.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class LogoutAttribute : Attribute { }

    /// <summary>Marks a page that uses the standard page model.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class StandardModelAttribute : Attribute { }

    public class iController : Controller
    {
        const string ErrorTemplate = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>";

        public string errorMsg = "";
        public string errorTitle = "提示";
        public string errorIcon = "/img/error.svg";

        string _method, __sid;
        iCommon _icommon;
        bool resolved;

        /// <summary>The operation the request names: the {op} route value, else its "method" value.</summary>
        public string method
        {
            get => _method ??= RouteData?.Values["op"]?.ToString() is string op && op != "" ? op : GetRequestNoSecurity("method");
            set => _method = value ?? "";
        }

        /// <summary>Signed-in users are required unless the action says [NoLogin]/[Logout].</summary>
        protected virtual bool LoginRequired => true;

        protected iCommon icommon { get { Resolve(); return _icommon; } }
        protected string _wkey => icommon?.wKey ?? "";
        protected string _sid { get { Resolve(); return __sid; } }
        protected string UserAgent => Request.Headers.UserAgent.ToString();

        // tenant: "ihost" (request value or cookie), else the host the app holds a token for;
        // user: "sid" (request value or cookie) or the "wxsid" cookie, naming a user of that tenant.
        void Resolve()
        {
            if (resolved) return;
            resolved = true;
            var host = GetRequestNoSecurity("ihost", GetCookies("ihost"));
            _icommon = iCommon.Create(host == "" ? iCommon.DefaultHost : host, false);
            var sid = GetRequestNoSecurity("sid", GetCookies("sid"));
            if (sid == "") sid = GetCookies("wxsid");
            __sid = _icommon?.T?.FindUser(sid)?.sid ?? "";
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            var meta = filterContext.ActionDescriptor.EndpointMetadata;
            if (meta.Any(m => m is LogoutAttribute)) return;
            if (Request.Query.ContainsKey("ihost") && icommon != null) Response.Cookies.Append("ihost", icommon.Host);
            if (LoginRequired && _sid == "" && !meta.Any(m => m is NoLoginAttribute))
                filterContext.Result = ErrorPage("请先登录", 401);
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
            if (!string.IsNullOrEmpty(errorMsg) && context.Exception == null && context.Result is not JsonResult)
                context.Result = ErrorPage(errorMsg, 200);
        }

        ContentResult ErrorPage(string message, int status) => new ContentResult
        {
            StatusCode = status,
            ContentType = "text/html;charset=utf-8",
            Content = ErrorTemplate.Replace("{{errorTitle}}", WebUtility.HtmlEncode(errorTitle))
                .Replace("{{errorIcon}}", WebUtility.HtmlEncode(errorIcon)).Replace("{{errorMsg}}", WebUtility.HtmlEncode(message))
        };

        /// <summary>Query or form value, raw; defaultValue when absent or empty.</summary>
        protected string GetRequestNoSecurity(string name, string defaultValue = "")
        {
            string v = null;
            if (Request.Query.TryGetValue(name, out var q)) v = q.ToString();
            else if (Request.HasFormContentType && Request.Form.TryGetValue(name, out var f)) v = f.ToString();
            return string.IsNullOrEmpty(v) ? defaultValue ?? "" : v;
        }

        /// <summary>Query or form value with markup neutralised (&lt; &gt; and quotes encoded).</summary>
        protected string GetRequest(string name, string defaultValue = "") =>
            GetRequestNoSecurity(name, defaultValue).Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

        protected int GetRequestInt(string name) => int.TryParse(GetRequestNoSecurity(name).Trim(), out var v) ? v : 0;

        protected string GetCookies(string name) => Request.Cookies[name] ?? "";

        /// <summary>Whether the signed-in user holds any of the comma-separated codes in organ (any organ when empty).</summary>
        protected bool Permission(string code, string organ = "") => icommon?.HasPermission(_sid, organ, code) == true;

        /// <summary>As Permission, for user sid (the signed-in user when empty); "organs" means any organ.</summary>
        protected bool PermissionOrgan(string organ, string code, string sid = "") =>
            icommon?.HasPermission(string.IsNullOrEmpty(sid) ? _sid : sid, organ, code) == true;

        /// <summary>Refusal: JSON for ajax operations (json null = decide by the request), else a 403 page.</summary>
        protected IActionResult NoPermission(bool? json = null)
        {
            const string msg = "您暂无进行当前操作的权限";
            if (json ?? (method != "" || Request.Headers.XRequestedWith == "XMLHttpRequest"))
                return Json(new ApiResult<string>(msg));
            return ErrorPage(msg, 403);
        }

        protected IActionResult JsonStr(string text) => Content(text ?? "", "application/json;charset=utf-8");
    }

    /// <summary>Base of the parents' WeChat pages.</summary>
    public class ucController : iController
    {
        /// <summary>The tenant's user centre (sign-in) page.</summary>
        protected string _ucenter => icommon == null ? "" : (icommon.Https ? "https://" : "http://") + icommon.Host + "/ucenter";
    }

    /// <summary>Base of the callbacks that the iCenter server makes: no signed-in user needed.</summary>
    public class XCoreController : iController
    {
        protected override bool LoginRequired => false;
    }
}
