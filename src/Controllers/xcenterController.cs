/*
 * Exposes three iCenter-facing endpoints plus a file-verification page. The verify action echoes a
 * code taken from the request path. The install action either checks a host or shows the install
 * view. Enroll connects to the host, saves the returned token through Token.Set, and posts this
 * module's menus, enumerations and permissions to register it. The wx_notice action looks up a
 * stored payment by id and re-checks it against the iCenter host saved for that payment's key,
 * replying with XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.i;
using Wlniao.Text;
using Models;
using Newtonsoft.Json;
using Enum = Wlniao.i.Enum;

namespace App.Controllers
{
    /// <summary>
    /// iCenter相关接口
    /// </summary>
    public class xcenterController : XCoreController
    {
        /// <summary>
        /// Token文件验证页面
        /// </summary>
        /// <returns></returns>
        [Logout]
        public IActionResult verify(string filename)
        {
            // The code is taken from the raw request path, not from the filename parameter.
            var path = Request.Path.Value;
            // Takes everything after "verify_" and removes ".txt". For example,
            // "/verify_abc123.txt" gives IndexOf pointing at the 'v'; adding 7 skips "verify_",
            // leaving "abc123.txt", which becomes "abc123".
            var code = path.Substring(path.IndexOf("verify_") + 7).Replace(".txt", "");
            return Content(code);
        }
        /// <summary>
        /// 安装应用页面
        /// </summary>
        /// <returns></returns>
        [Route("install")]
        public IActionResult install()
        {
            // Only method "check" runs the host check and returns JSON. Any other value renders
            // the install view.
            if (method == "check")
            {
                string host = GetRequestNoSecurity("ihost");
                string token = GetRequestNoSecurity("token");
                string[] hostarr = (host.IndexOf('?') > 0 ? host.Substring(0, host.IndexOf('?')) : host).Split(new string[] { "://", "/" }, StringSplitOptions.RemoveEmptyEntries);
                host = host.IndexOf("://") > 0 ? (hostarr[0] + "://" + StringUtil.Join("/", hostarr.Skip(1).ToArray())) : StringUtil.Join("/", hostarr);
                // An empty or missing token picks the Create(host, false) overload. Otherwise the
                // token is passed in.
                iCommon icenter = string.IsNullOrEmpty(token) ? iCommon.Create(host, false) : iCommon.Create(host, token);
                // A null result is reported as the iAPPId/iAPPSecurity configuration message.
                if (null == icenter)
                {
                    return Json(new ApiResult<string>("应用配置参数iAPPId和iAPPSecurity未正确配置"));
                }
                else if (!string.IsNullOrEmpty(icenter.wKey) && StringUtil.IsNumber(icenter.wKey) && icenter.iMessage == "validation")
                {
                    //校验成功，保存token信息
                    Token.Set(icenter.Host, icenter.wKey, icenter.iToken, icenter.Https ? 1 : 0, false);
                    // This branch needs all three conditions: a non-empty wKey, a numeric wKey,
                    // and iMessage "validation". The token is saved first, and the normalized host
                    // goes back to the client.
                    return Json(new { success = true, host = host });
                }
                else if (icenter.iMessage == "install")
                {
                    //校验成功，保存token信息
                    Token.Set(icenter.Host, icenter.wKey, icenter.iToken, icenter.Https ? 1 : 0, false);
                    return Json(new ApiResult<string>("应用已安装，请先前往 " + (icenter.Host.IndexOf("://") > 0 ? icenter.Host : "http://" + icenter.Host) + " 移除" + iCommon.iApp + "模块"));
                }
                else if (icenter.iMessage == "Token参数未配置，请先配置或注册")
                {
                    // This specific iCenter message and the one below both map to the same
                    // configuration message as a null client.
                    return Json(new ApiResult<string>("应用配置参数iAPPId和iAPPSecurity未正确配置"));
                }
                else if (icenter.iMessage == "Token参数配置错误，请重新配置或注册")
                {
                    return Json(new ApiResult<string>("应用配置参数iAPPId和iAPPSecurity未正确配置"));
                }
                else
                {
                    // Any other iCenter message is passed through unchanged as the error.
                    return Json(new ApiResult<string>(icenter.iMessage));
                }
            }
            else
            {
                return View();
            }
        }
        /// <summary>
        /// 安装应用页面
        /// </summary>
        /// <returns></returns>
        [Route("enroll")]
        public IActionResult enroll()
        {
            // Stays default unless the registration branch below replaces it with the iCenter
            // response.
            ApiResult<string> res = new ApiResult<string>();
            string host = GetRequestNoSecurity("ihost");
            string token = GetRequestNoSecurity("token");

            // Unlike install, the host is used as received, without query or slash normalization.
            iCommon icenter = string.IsNullOrEmpty(token) ? iCommon.Create(host, false) : iCommon.Create(host, token);
            if (null == icenter)
            {
                // Every branch except the "wln" shortcut ends at the install view, which reports
                // through errorMsg or ViewBag.SuccessMessage.
                errorMsg = "请输入有效的iCenter服务器地址";
            }
            else if (icenter.iRegister > DateTime.Now && !string.IsNullOrEmpty(icenter.wKey) && StringUtil.IsNumber(icenter.wKey))
            {
                // An iRegister later than now, plus a numeric wKey, counts as already installed.
                // The success path below sets iRegister 30 minutes ahead on the icenter object.
                Token.Set(icenter.Host, icenter.wKey, icenter.iToken, icenter.Https ? 1 : 0, false);
                ViewBag.SuccessMessage = "此应用已安装，如需重新安装，请前往 <a href=\"" + System.Net.WebUtility.HtmlEncode(icenter.Host.IndexOf("://") > 0 ? icenter.Host : ("http://" + icenter.Host)) + "\">" + System.Net.WebUtility.HtmlEncode(icenter.Host) + "</a> 移除" + iCommon.iApp + "模块";
            }
            else if (!string.IsNullOrEmpty(icenter.wKey) && StringUtil.IsNumber(icenter.wKey))
            {
                //校验成功，保存token信息
                Token.Set(icenter.Host, icenter.wKey, icenter.iToken, icenter.Https ? 1 : 0, true);

                #region *** 注册应用 ***
                //开始构建菜单列表
                var menus = new List<AppMenu>();
                // The three lists are serialized together into the enroll request body.
                var envs = new List<Enum>();
                var permissions = new List<Authority>();
                // Sort values are 1, 6, 7, 8 and 9. The authority strings are comma-separated
                // permission codes. Most of them, such as School_Charge and School_Report, are
                // declared in the permission list below.
                menus.Add(new AppMenu() { sort = 1, code = "student", name = "学员管理", link = "/student" });
                menus.Add(new AppMenu() { sort = 6, code = "charge", name = "缴费管理", link = "/charge", icon = "/icons/jiaofei.svg", authority = "School_Charge,School_Retainer,School_FeeOrder,School_Pay" });
                menus.Add(new AppMenu() { sort = 7, code = "feeorder", name = "缴费清单", link = "/feeorder", icon = "/icons/feeorder.svg", authority = "School_Charge,School_Retainer,School_FeeOrder,School_Pay" });
                menus.Add(new AppMenu() { sort = 8, code = "feechart", name = "统计报表", link = "/feechart", icon = "chart", authority = "School_Report" });
                menus.Add(new AppMenu() { sort = 9, code = "control", name = "控制面板", link = "/control", icon = "control", authority = "School_Control,Control" });

                //开始构建环境变量列表以及枚举类型附加数据
                envs.Add(new Enum() { key = "Grade", label = "年级", description = "小班、中班、大班、托班" });
                // Each enumeration has a parent key, such as "Grade", whose description lists the
                // labels. Its members use "parent-suffix" keys.
                envs.Add(new Enum() { key = "Grade-1", label = "小班", description = "" });
                envs.Add(new Enum() { key = "Grade-2", label = "中班", description = "" });
                envs.Add(new Enum() { key = "Grade-3", label = "大班", description = "" });
                envs.Add(new Enum() { key = "Grade-4", label = "托班", description = "" });
                // Purpose members use letter suffixes ("BJF", "HSF", "Other") rather than numbers.
                envs.Add(new Enum() { key = "Purpose", label = "用途", description = "保教费、伙食费、其它" });
                envs.Add(new Enum() { key = "Purpose-BJF", label = "保教费", description = "" });
                envs.Add(new Enum() { key = "Purpose-HSF", label = "伙食费", description = "" });
                envs.Add(new Enum() { key = "Purpose-Other", label = "其它", description = "" });
                envs.Add(new Enum() { key = "StaffType", label = "人员类型", description = "教师、职工、领导" });
                envs.Add(new Enum() { key = "StaffType-JS", label = "教师", description = "" });
                envs.Add(new Enum() { key = "StaffType-ZG", label = "职工", description = "" });
                envs.Add(new Enum() { key = "StaffType-LD", label = "领导", description = "" });
                envs.Add(new Enum() { key = "Relationship", label = "家长关系", description = "爸爸、妈妈、爷爷、奶奶" });
                envs.Add(new Enum() { key = "Relationship-1", label = "爸爸", description = "" });
                envs.Add(new Enum() { key = "Relationship-2", label = "妈妈", description = "" });
                envs.Add(new Enum() { key = "Relationship-3", label = "爷爷", description = "" });
                envs.Add(new Enum() { key = "Relationship-4", label = "奶奶", description = "" });
                envs.Add(new Enum() { key = "Relationship-5", label = "外公", description = "" });
                envs.Add(new Enum() { key = "Relationship-6", label = "外婆", description = "" });
                // "Relationship-0" is the catch-all "other" value, placed after the numbered
                // relatives 1 to 6.
                envs.Add(new Enum() { key = "Relationship-0", label = "其他", description = "" });

                //开始构建权限清单
                permissions.Add(new Authority() { type = Authority.Type.Global, code = "School_Control", name = "访问控制面板", description = "是否可访问校园模块的控制面板功能" });
                // Global permissions cover cross-campus actions such as merged reports and
                // approving the whole kindergarten. School-type permissions, from
                // School_Control_School onward, apply within a single campus.
                permissions.Add(new Authority() { type = Authority.Type.Global, code = "School_Control_Term", name = "学期管理", description = "添加/启用/设置当前学期等" });
                permissions.Add(new Authority() { type = Authority.Type.Global, code = "School_ReportAll", name = "合并报表查看", description = "是否允许查看多校园合并后的报表数据" });
                permissions.Add(new Authority() { type = Authority.Type.Global, code = "School_Discount_VerifyAll", name = "审核全园优惠信息", description = "允许用户审核全园优惠信息" });
                permissions.Add(new Authority() { type = Authority.Type.Global, code = "School_Discount_DeleteVerify", name = "删除已审核优惠", description = "允许用户删除已审核的优惠信息" });
                permissions.Add(new Authority() { type = Authority.Type.Global, code = "School_Refund_VerifyAll", name = "审核全园退费申请", description = "允许用户审核全园退费申请" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Control_School", name = "班级/年级/师资管理", description = "管理校园班级/年级/师资信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_FeeScale_Editor", name = "管理缴费项目", description = "允许用户新增/编辑缴费项目" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_FeeScale_Delete", name = "删除缴费项目", description = "允许用户删除缴费项目" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Student", name = "查看学员信息", description = "可查看学员信息的公开内容" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Student_Editor", name = "管理学员信息", description = "添加/编辑学员信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Student_Verify", name = "锁定学员信息", description = "上锁/解锁学员信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Student_Delete", name = "删除学员信息", description = "允许删除学员信息" });
                // Codes must stay identical to the ones referenced in menu authority strings, such
                // as School_Charge and School_FeeOrder. Otherwise a menu is tied to a permission
                // that does not exist.
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Student_Entrance", name = "学员入学管理", description = "允许删除学员信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Charge", name = "缴费查看", description = "可查看学员的缴费信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Retainer", name = "查看预缴费信息", description = "可查看学员预缴费的记录" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Retainer_Editor", name = "管理预缴费信息", description = "允许生成预缴费订单" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Retainer_Verify", name = "锁定预缴费信息", description = "审核预缴费记录" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Retainer_Delete", name = "删除预缴费信息", description = "允许删除预缴费订单" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_FeeOrder", name = "查看缴费清单", description = "可查看学员查看缴费清单" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_FeeOrder_Create", name = "生成缴费清单", description = "允许生成学员缴费清单" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_FeeOrder_Delete", name = "删除缴费清单", description = "允许删除学员缴费清单" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Discount_Delete", name = "删除优惠记录", description = "允许用户删除优惠信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Discount_Editor", name = "管理优惠信息", description = "允许用户管理优惠信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Discount_Verify", name = "审核优惠信息", description = "允许用户审核优惠信息" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Refund_Delete", name = "删除退费申请", description = "允许用户删除退费申请" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Refund_Editor", name = "管理退费申请", description = "允许用户管理退费申请" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Refund_Verify", name = "审核退费申请", description = "允许用户审核退费申请" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Pay_Confirm", name = "支付确认", description = "现金/刷卡收银及在线支付确认" });
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Pay_Verify", name = "支付审核", description = "对支付结果进行复审" });
                // School_Report is scoped to one campus. School_ReportAll above covers merged
                // multi-campus data.
                permissions.Add(new Authority() { type = Authority.Type.School, code = "School_Report", name = "报表查看", description = "查看单一校园合并后的报表数据" });

                //定义应用信息
                var establish = new
                {
                    menus = menus,
                    enums = envs,
                    permissions = permissions
                };

                // Posts to the "app"/"enroll" endpoint. The JSON of menus, enums and permissions
                // is the body. The app id, display name, this server's request host, author and
                // website are sent as key/value pairs.
                res = icenter.Post<string>("app", "enroll", JsonConvert.SerializeObject(establish), new KeyValuePair<string, string>[] {
                    new KeyValuePair<string, string>("app", iCommon.iApp),
                    new KeyValuePair<string, string>("name", "校园缴费"),
                    new KeyValuePair<string, string>("host", Request.Host.Value),
                    new KeyValuePair<string, string>("author", "Sample Studio"),
                    new KeyValuePair<string, string>("website", "https://www.vendor.example")
                });
                #endregion

                // Only a successful enroll response saves the token again and marks the
                // registration time.
                if (res.success)
                {
                    // Saves the token with the final flag true, matching the save made before
                    // registration.
                    Token.Set(icenter.Host, icenter.wKey, icenter.iToken, icenter.Https ? 1 : 0, true);
                    // Sets iRegister 30 minutes ahead, which is the condition the
                    // already-installed branch above tests.
                    icenter.iRegister = DateTime.Now.AddMinutes(30);
                    // The link scheme comes from the Https flag. The already-installed message
                    // instead checks for "://" in the host.
                    ViewBag.SuccessMessage = "应用部署成功，请返回 <a href=\"" + (icenter.Https ? "https://" : "http://") + System.Net.WebUtility.HtmlEncode(icenter.Host) + "\">" + System.Net.WebUtility.HtmlEncode(icenter.Host) + "</a> 使用";
                    // With wln=true the caller gets plain "success" text instead of the rendered
                    // page. This shortcut exists only on success.
                    if (GetRequest("wln", "") == "true")
                    {
                        return Content("success");
                    }
                }
                else
                {
                    // The iCenter failure message becomes the page error.
                    errorMsg = res.message;
                }
            }
            else
            {
                // Reached when the client exists but wKey is empty or not numeric. iCenter's own
                // message is shown.
                errorMsg = icenter.iMessage;
            }
            // Enroll reuses the install view to show either its success message or errorMsg.
            return View("install");
        }
        
        /// <summary>
        /// 微信支付回调
        /// </summary>
        /// <returns></returns>
        [Route("wx_notice/{id}")]
        public IActionResult wx_notice(string id)
        {
            // An empty or missing id skips all lookups and falls through to the FAIL reply.
            if (!string.IsNullOrEmpty(id))
            {
                using MyContext mc = new MyContext();
                // When several Pay rows share the id, the one with the latest create value is
                // checked.
                var item = mc.Pay.Where(e => e.id == id).OrderBy(e => e.create).LastOrDefault();
                if (null != item)
                {
                    // The client is built from the host stored for the payment's wkey, so the
                    // check runs against the iCenter the payment belongs to. PayCheck's result
                    // alone decides the reply.
                    ApiResult<string> payRes = item.PayCheck(iCommon.Create(Token.GetHost(item.wkey, mc), true));
                    if (payRes.success)
                    {
                        // Replies with XML holding return_code SUCCESS and a CDATA message.
                        return Content(string.Format(
                            "<xml>" +
                            "<return_code><![CDATA[{0}]]></return_code>" +
                            "<return_msg><![CDATA[{1}]]></return_msg>" +
                            "</xml>", "SUCCESS", "通知处理成功"));
                    }
                }
            }
            // Used for an empty id, an unknown payment, or a failed check, with return_code FAIL.
            return Content(string.Format(
                "<xml>" +
                "<return_code><![CDATA[{0}]]></return_code>" +
                "<return_msg><![CDATA[{1}]]></return_msg>" +
                "</xml>", "FAIL", "通知处理失败"));
        }
    }
}
