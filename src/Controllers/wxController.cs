/*
 * Serves the mobile pages that parents use to see and pay school fees: a landing page, logout, a
 * list and a detail view of fee orders, a student profile with a prepaid balance, a top-up
 * request, and a WeChat JSAPI payment page. OnActionExecuting copies the "do" query value into
 * `method`, and ajax, orderlist, recharge and pay use it to decide between answering with JSON and
 * rendering a view. Students are matched by comparing the signed-in user's mobile with telnumber1
 * or telnumber2 within the current _wkey, and orders are limited to those students, so two
 * guardians with different phones can both see the same child. Payment runs through Pay records:
 * orderview and recharge create them with Pay.ToPay, and pay either starts the WeChat payment or
 * polls PayCheck until paytime is set.
 */
using Wlniao;
using Wlniao.Log;
using Wlniao.Data;
using Wlniao.i;
using Wlniao.Text;
using Models;
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace App.Controllers
{
    public class wxController : ucController
    {
        /// <summary>
        /// One context per controller instance, shared by every query an action makes and released
        /// in Dispose.
        /// </summary>
        protected MyContext db = new MyContext();
        protected override void Dispose(bool disposing)
        {
            // The context is disposed before the base class so that no query outlives the
            // controller.
            db.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// 全局接口预处理
        /// </summary>
        /// <param name="filterContext"></param>
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
        {
            // The base preprocessing runs first, and only after it does this method read _ucenter,
            // _sid and UserAgent.
            base.OnActionExecuting(filterContext);
            this.ViewBag.UCenter = _ucenter;
            if (!string.IsNullOrEmpty(_sid))
            {
                // The format stops at the hour, so the value changes once an hour and stays the
                // same within it.
                this.ViewBag.ResVersion = DateTools.Format("yyMMddHH");
                // Only WeChat's in-app browser reports "MicroMessenger" in its user agent. It is
                // tested before Alipay, so a string containing both gives "weixin". For any other
                // browser ViewBag.UserAgent is left unset.
                if (UserAgent.Contains("MicroMessenger"))
                {
                    this.ViewBag.UserAgent = "weixin";
                }
                else if (UserAgent.Contains("Alipay"))
                {
                    this.ViewBag.UserAgent = "alipay";
                }
            }
            // When "do" is absent, method is empty, so the actions that compare it with "list",
            // "logout", "recharge" or "check" fall through to their page branch.
            method = Request.Query.ContainsKey("do") ? Request.Query["do"].ToString() : "";
        }

        /// <summary>
        /// 默认页
        /// </summary>
        /// <returns></returns>
        [NoLogin]
        public IActionResult index()
        {
            // The tick count makes each generated link unique, and back=clear is passed on to the
            // user center.
            this.ViewBag.UCenter = _ucenter + "?back=clear&r=" + DateTime.Now.Ticks.ToString();
            this.ViewBag.OrganName = icommon.Setting("OrganName", "");
            return View();
        }

        /// <summary>
        /// ajax操作
        /// </summary>
        /// <returns></returns>
        [NoLogin]
        public IActionResult ajax()
        {
            // Only "do=logout" clears the three session cookies; any other value gets success
            // false and changes nothing.
            if (method == "logout")
            {
                Response.Cookies.Delete("wxsid");
                Response.Cookies.Delete("session");
                Response.Cookies.Delete("student");
                return Json(new { success = true });
            }
            return Json(new { success = false });
        }

        /// <summary>
        /// 缴费订单列表
        /// </summary>
        /// <returns></returns>
        public IActionResult orderlist()
        {
            // With "do=list" the action returns a JSON page of orders for the grid; otherwise it
            // renders the empty page that requests it.
            if (method == "list")
            {
                //缴费单查询时根据手机号从学员中查询学生关联缴费清单
                //需要考虑到的点包括，兼容不同手机号密的问题，监护人问题
                //比如A手机号和B手机号共同关联了一个学员
                //A为爸爸，B为妈妈

                var pager = new Pager<dynamic>();
                {
                    pager.page = GetRequestInt("page");
                    pager.size = GetRequestInt("rows");
                }
                try
                {
                    // If no user is found for the sid, or the user has no mobile, the pager is
                    // returned with no rows and no message.
                    var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                    if (user != null && !string.IsNullOrEmpty(user.mobile))
                    {
                        // These are the ids of non-deleted students where either phone number
                        // equals the user's mobile. They are turned into an array so the order
                        // predicate below can test membership with Contains.
                        string[] students = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).Select(a => a.id).ToArray();

                        // A negative state returns orders in every payment state; 0 or more keeps
                        // only orders whose ispay equals it.
                        var state = GetRequestInt("state");                                                                 //缴费订单状态
                        // The filter is built as an expression so that And can extend it, and the
                        // same predicate feeds both the Count and the page query.
                        System.Linq.Expressions.Expression<Func<FeeOrder, bool>> e = c => c.wkey == _wkey && students.Contains(c.student);
                        if (state >= 0)
                        {
                            e = e.And(c => c.ispay == state);
                        }
                        //查询缴费订单
                        pager.total = db.FeeOrder.Count(e);
                        // Unpaid orders (ispay 0) come before paid ones, and the newest come first
                        // within each group. The offset is (index-1)*size, so index 3 with size 10
                        // skips 20 rows and takes 10.
                        var orderlist = db.FeeOrder.Where(e).OrderBy(c => c.ispay).ThenByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        foreach (var row in orderlist)
                        {
                            string status = "";
                            string statuscolor = "";
                            string tiptext = "";
                            // Defaults to the order's creation date; paid orders overwrite it with
                            // the payment date below.
                            string paytime = DateTools.FormatUnix(row.create, "yyyy-MM-dd");

                            if (row.ispay > 0)
                            {
                                status = "已支付";
                                statuscolor = "#4caf50";
                                // Here the payment is found through the order's payid. orderview
                                // instead looks it up by from/fromid.
                                var pay = db.Pay.Where(a => a.wkey == _wkey && a.id == row.payid).FirstOrDefault();
                                if (pay != null)
                                {
                                    // Payway codes 1 to 6 map to cash, card, WeChat, Alipay,
                                    // transfer and prepaid deduction. Every other code is shown as
                                    // "其他", whereas orderview leaves unknown codes blank.
                                    switch (pay.payway)
                                    {
                                        case 1: tiptext = "现金付款"; break;
                                        case 2: tiptext = "刷卡交易"; break;
                                        case 3: tiptext = "微信支付"; break;
                                        case 4: tiptext = "支付宝付款"; break;
                                        case 5: tiptext = "转账代扣"; break;
                                        case 6: tiptext = "预缴抵扣"; break;
                                        default: tiptext = "其他"; break;
                                    }
                                }
                                // A paid order with no Pay record, or with a zero paytime, shows
                                // an empty payment date.
                                paytime = pay == null || pay.paytime == 0 ? "" : DateTools.FormatUnix(pay.paytime, "yyyy-MM-dd");
                            }
                            else
                            {
                                status = "待支付";
                                statuscolor = "#2ab6f5";
                                // Unpaid orders with a discount show the original price. For
                                // example, fullprice 500 with discount 50 shows "原价：500.00", while
                                // the paid field below shows 450.00.
                                tiptext = row.discount > 0 ? "原价：" + row.fullprice.ToString("F2") : "";
                            }
                            // The student is fetched once for each order row to add the student
                            // number and name.
                            var stu = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();

                            // amount stays blank while the order is unpaid; after payment it shows
                            // the recorded paid value.
                            pager.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                stunum = stu.studentid,
                                name = stu.name,
                                paid = (row.fullprice - row.discount).ToString("F2"),
                                content = row.content,
                                amount = row.ispay == 0 ? "" : row.paid.ToString("F2"),
                                ispay = row.ispay,
                                payid = row.payid,
                                tiptext,
                                status,
                                statuscolor,
                                paytime,
                                date = DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and its message is put in the pager. The JSON is still
                    // returned, holding whatever rows were added before the failure.
                    Loger.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            return View();
        }

        /// <summary>
        /// 缴费订单详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public IActionResult orderview(string id)
        {
            // The id comes from the action parameter first and falls back to the "id" request
            // value.
            if (string.IsNullOrEmpty(id))
            {
                id = GetRequest("id", "");
            }
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未选择要查看的缴费清单";
            }
            else
            {
                // With no user or mobile, the student set is empty, so no order can match and the
                // page reports an invalid order. This limits detail views to the user's own
                // students.
                var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                string[] students = user == null || string.IsNullOrEmpty(user.mobile) ? new string[0] : db.Student.Where(a => a.wkey == _wkey && a.del == 0 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).Select(a => a.id).ToArray();
                var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id && students.Contains(a.student)).FirstOrDefault();
                if (row == null)
                {
                    errorMsg = "缴费清单无效";
                }
                else
                {
                    string status = "";
                    string statucolor = "";
                    string payway = "";
                    string payUrl = "";
                    string pay_time = DateTools.FormatUnix(row.create, "yyyy-MM-dd");
                    // The payment is found by its source ("feeorder") and the order id, not
                    // through row.payid.
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null)
                    {
                        // If the payment is not yet confirmed, PayCheck asks for its status.
                        // Reload then re-reads the order, so any state written to the database
                        // during the check is seen by the ispay test below; without the reload,
                        // the tracked entity would keep the values it had before.
                        if (pay.paytime == 0 || row.ispay == 0)
                        {
                            //如果对应的缴费订单未支付成功，查询是否已经支付完成
                            pay.PayCheck(icommon);
                            db.Entry(row).Reload();
                        }
                    }
                    if (row.ispay > 0)
                    {
                        status = "已支付";
                        statucolor = "#4caf50";
                        if (pay != null)
                        {
                            switch (pay.payway)
                            {
                                case 1: payway = "现金付款"; break;
                                case 2: payway = "刷卡交易"; break;
                                case 3: payway = "微信支付"; break;
                                case 4: payway = "支付宝付款"; break;
                                case 5: payway = "转账代扣"; break;
                                case 6: payway = "预缴抵扣"; break;
                                case 7: payway = "其他"; break;
                                // Unlike orderlist, code 7 is "其他" here, and unknown codes give an
                                // empty label.
                                default: payway = ""; break;
                            }
                        }
                        pay_time = pay == null || pay.paytime == 0 ? "" : DateTools.FormatUnix(pay.paytime, "yyyy-MM-dd");
                    }
                    else
                    {
                        status = "待支付";
                        statucolor = "#2ab6f5";
                        if (pay == null)
                        {
                            // An unpaid order with no Pay record gets one now, so the page can
                            // offer a pay link. If ToPay fails, payUrl stays empty and no link is
                            // shown.
                            var pay_return = Models.Pay.ToPay(row.wkey, "feeorder", row.id, icommon);
                            if (pay_return.success)
                            {
                                pay = pay_return.data;
                                payUrl = "/wx/pay/" + pay.id;
                            }
                        }
                        else
                        {
                            payUrl = "/wx/pay/" + pay.id;
                        }
                    }
                    var stu = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                    // The amount due is the full price minus the discount, formatted to two
                    // decimals.
                    this.ViewBag.Amount = (row.fullprice - row.discount).ToString("F2");
                    this.ViewBag.Discount = row.discount > 0 ? "已优惠 " + row.discount.ToString("F2") + " 元" : "";
                    this.ViewBag.Payway = payway;
                    this.ViewBag.Step = status;
                    this.ViewBag.Color = statucolor;
                    this.ViewBag.Student = row.student;
                    this.ViewBag.StudentId = stu.studentid;
                    this.ViewBag.StudentName = stu.name;
                    this.ViewBag.WePayUrl = payUrl;
                    this.ViewBag.OrganName = Organ.GetFullName(icommon, row.organ);
                    this.ViewBag.Create = DateTools.FormatUnix(row.create, "yyyy-MM-dd HH:mm:ss");
                }

                // Detail lines are ordered by count, largest first, then by fee scale.
                var list = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == id).OrderByDescending(a => a.count).ThenBy(a => a.feescale).ToList();
                if (list.Count > 0)
                {
                    string html = "";
                    foreach (var detail in list)
                    {
                        string tiptext = "";
                        // Period text is built only when both ends are 10-character dates. The
                        // same date shows that date; the same year-month (the first seven
                        // characters) shows that month followed by "月"; otherwise it shows "start月
                        // 至 end月".
                        if (detail.begintime.Length == 10 && detail.endtime.Length == 10)
                        {
                            if (detail.begintime == detail.endtime)
                            {
                                tiptext = detail.begintime;
                            }
                            else
                            {
                                if (detail.begintime.Substring(0, 7) == detail.endtime.Substring(0, 7))
                                {
                                    tiptext = detail.begintime.Substring(0, 7) + "月";
                                }
                                else
                                {
                                    tiptext = detail.begintime.Substring(0, 7) + "月 至 " + detail.endtime.Substring(0, 7) + "月";
                                }
                            }
                        }

                        html += "<tr>";
                        // The fee scale name is HTML-encoded, and the unit price sits in a
                        // right-floated span in the same cell.
                        html += "  <td align=\"left\"><span class=\"right\">" + detail.price.ToString("F2") + "</span>" + System.Net.WebUtility.HtmlEncode(detail.feescalename) + "</td>";
                        // Whole counts lose their ".00" suffix, so 2 shows as "2", while 1.5 stays
                        // "1.50".
                        html += "  <td>" + detail.count.ToString("F2").Replace(".00", "") + "</td>";
                        html += "  <td></td>";
                        html += "  <td align=\"right\">" + detail.amount.ToString("F2") + "</td>";
                        html += "</tr>";
                        html += "<tr>";
                        html += "  <td colspan=\"2\" align=\"left\">" + tiptext + "</td>";
                        // The remark appears only on lines that carry a discount.
                        html += "  <td colspan=\"2\" align=\"right\">" + (detail.discount > 0 ? detail.remark : "") + "</td>";
                        html += "</tr>";
                    }
                    this.ViewBag.HtmlList = html;
                }
                else if (row != null)
                {
                    // This error is set only when the order itself is valid but has no detail
                    // lines.
                    errorMsg = "订单详情加载失败";
                }
            }
            return View();
        }

        /// <summary>
        /// 绑定的学员列表
        /// </summary>
        /// <returns></returns>
        public IActionResult student()
        {
            try
            {
                var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                if (user != null && !string.IsNullOrEmpty(user.mobile))
                {
                    var list = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).ToList();
                    // A user with a mobile but no linked students sees the placeholder message
                    // instead of a list.
                    if (list.Count == 0)
                    {
                        this.ViewBag.HtmlList = "<div style=\"padding:12rem 6rem 6rem 6rem;color:#999999;font-size:0.8rem;text-align:center;\">暂无绑定的学员信息</div>";
                    }
                    else
                    {
                        string html = "";
                        // The selected student comes from the "student" request value, then from
                        // the "student" cookie, and otherwise is the first student in the list.
                        string selectedId = GetRequest("student", "");
                        string num_lable = icommon.GetLabel("studentid", "学号");
                        if (string.IsNullOrEmpty(selectedId))
                        {
                            selectedId = base.GetCookies("student");
                        }
                        foreach (var student in list)
                        {
                            var _class = string.IsNullOrEmpty(student.classes) ? null : db.Classes.Where(a => a.wkey == student.wkey && a.id == student.classes).FirstOrDefault();
                            string avatar = string.IsNullOrEmpty(student.avatar) ? "/img/avatar.svg" : student.avatar;
                            // If selectedId is empty, the first student is chosen, and setting
                            // selectedId makes the rest go to the list. If selectedId matches no
                            // linked student, nobody fills the header and every student appears in
                            // the list.
                            if (string.IsNullOrEmpty(selectedId) || selectedId == student.id)
                            {

                                selectedId = student.id;
                                this.ViewBag.Avatar = avatar;
                                this.ViewBag.Student = student.id;
                                this.ViewBag.StudentName = student.name;
                                this.ViewBag.StudentId = num_lable + "：" + student.studentid;
                                this.ViewBag.SchoolName = Organ.GetName(icommon, student.organ);
                                this.ViewBag.GradeName = _class == null || string.IsNullOrEmpty(_class.grade) ? "" : Wlniao.i.Enum.GetName(icommon, _class.grade);
                                this.ViewBag.ClassName = _class == null || string.IsNullOrEmpty(_class.name) ? "" : _class.name;
                                // The balance is the sum of this student's prepaid records that
                                // are marked paid (ispay 1).
                                this.ViewBag.Balance = db.RetainerFee.Where(a => a.wkey == _wkey && a.student == student.id && a.ispay == 1).Sum(a => a.amount).ToString("F2");
                            }
                            else
                            {
                                // Each student that is not selected is shown as a card that calls
                                // Select with its id.
                                html += "<div class=\"student\" onclick=\"Select('" + student.id + "')\">";
                                html += "  <div class=\"avatar\"><img src=\"" + avatar + "\" /></div>";
                                html += "  <div>";
                                html += "      <h3>" + System.Net.WebUtility.HtmlEncode(student.name) + "<em>" + num_lable + "：" + System.Net.WebUtility.HtmlEncode(student.studentid) + "</em></h3>";
                                html += "      <p>" + Organ.GetName(icommon, student.organ) + (_class == null || string.IsNullOrEmpty(_class.name) ? "" : _class.name) + "</p>";
                                html += "  </div>";
                                html += "</div>";
                            }
                        }
                        this.ViewBag.HtmlList = html;
                        this.ViewBag.OrganName = icommon.Setting("OrganName", "");
                        this.ViewBag.iHostDomain = icommon.Host;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown on the page through errorMsg instead of propagating.
                errorMsg = ex.Message;
            }
            return View();
        }

        /// <summary>
        /// 账户充值
        /// </summary>
        /// <returns></returns>
        public IActionResult recharge()
        {
            // Both branches need the student: the JSON submit checks it, and the page view
            // redirects without it.
            string _student = GetRequest("student", "");
            // The checks run in order, and the first failure returns its errMsg: missing student,
            // missing amount, non-numeric amount, then amount not above zero.
            if (method == "recharge")
            {
                double amount = 0;
                string _amount = GetRequest("amount", "");
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new { errMsg = "缴费学员未选择，请选择" });
                }
                if (string.IsNullOrEmpty(_amount))
                {
                    return Json(new { errMsg = "充值金额未填写，请填写" });
                }
                // Text such as "abc" fails to parse. "0" parses but is rejected by the check that
                // follows.
                if (!double.TryParse(_amount, out amount))
                {
                    return Json(new { errMsg = "充值金额格式错误，请修改" });
                }
                if (amount <= 0)
                {
                    return Json(new { errMsg = "充值金额必须大于零" });
                }

                // The student must exist in this _wkey and have a name before a top-up record is
                // created.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (null == stu || string.IsNullOrEmpty(stu.name))
                {
                    return Json(new { errMsg = "提交失败，要编辑的记录无效" });
                }

                // The top-up starts unpaid, with paytime 0 and an empty payid. Its Pay record is
                // created only after it is saved.
                var retainer = new RetainerFee
                {
                    id = MyContext.NewId(),
                    wkey = _wkey,
                    organ = stu.organ,
                    student = _student,
                    create = DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = "",
                };
                retainer.type = 1;
                retainer.amount = amount;
                retainer.remarks = "家长微信充值";
                db.Add(retainer);
                // ToPay runs only when the save wrote rows. If ToPay then fails, the saved top-up
                // stays unpaid and the caller gets the generic error.
                if (db.SaveChanges() > 0)
                {
                    var pay_return = Models.Pay.ToPay(_wkey, "retainer", retainer.id, icommon);
                    if (pay_return.success)
                    {
                        return Json(new { success = true, errMsg = "预缴订单已生成，请尽快支付", href = "/wx/pay/" + pay_return.data.id });
                    }
                }
                return Json(new { errMsg = "充值订单生成失败，请稍后再试" });
            }
            else
            {
                // Opening the top-up page without a student sends the user back to the student
                // page to choose one.
                if (string.IsNullOrEmpty(_student))
                {
                    return Redirect("/wx/student");
                }
            }
            return View();
        }

    
        /// <summary>
        /// 订单支付，确认支付成功
        /// </summary>
        /// <param name="payid"></param>
        /// <returns></returns>
        [Route("wx/pay/{payid}")]
        public IActionResult pay(string payid)
        {
            // "do=check" is the polling call: it re-checks the payment and, once paid, returns
            // where to go next.
            if (method == "check")
            {
                var payset = db.Pay.Where(a => a.wkey == _wkey && a.id == payid).FirstOrDefault();
                if (payset == null)
                {
                    return Json(new { success = false, errMsg = "要支付的订单无效" });
                }
                // The check gets an iCommon built from the host stored for the payment's own wkey,
                // not from the request's icommon.
                payset.PayCheck(iCommon.Create(Models.Token.GetHost(payset.wkey, db), true));
                // A paytime above zero marks the payment as done. Fee orders go back to their
                // detail page, top-ups to the student page, and anything else to /wx.
                if (payset.paytime > 0)
                {
                    if (payset.from == "feeorder")
                    {
                        return Json(new { success = true, href = "/wx/orderview?id=" + payset.fromid });
                    }
                    if (payset.from == "retainer")
                    {
                        return Json(new { success = true, href = "/wx/student" });
                    }
                    return Json(new { success = true, href = "/wx" });
                }
                return Json(new { success = false, errMsg = "订单暂未支付，请稍后再查询" });
            }

            if (UserAgent.Contains("MicroMessenger"))
            {
                this.ViewBag.UserAgent = "weixin";
            }
            if (string.IsNullOrEmpty(payid))
            {
                errorMsg = "payid missing";
            }
            else
            {
                // The payer's openid arrives as toolkitId. Inside WeChat without it, the user is
                // sent to the authorization endpoint with this page as redirect_uri, so the flow
                // returns here.
                var openid = base.GetRequest("toolkitId", "");
                if (string.IsNullOrEmpty(openid) && UserAgent.Contains("MicroMessenger"))
                {
                    // The return URL is built with the http scheme and the request host name,
                    // without a port.
                    string url = "https://openapi.wlniao.com/wx/auth?scope=snsapi_code&redirect_uri=" + StringUtil.UrlEncode("http://" + base.Request.Host.Host + "/wx/pay/" + payid);
                    return Redirect(url);
                }
                else if(string.IsNullOrEmpty(openid))
                {
                    // Outside WeChat there is no way to get an openid, so the page stops with this
                    // message.
                    errorMsg = "请在微信内访问此页面";
                }
                else
                {
                    var payset = db.Pay.Where(a => a.wkey == _wkey && a.id == payid).FirstOrDefault();
                    if (payset == null)
                    {
                        errorMsg = "要支付的订单无效";
                    }
                    else
                    {
                        // The client IP is passed to the payment order. Loopback or the listed LAN
                        // address is replaced by Tool.GetIP. Otherwise the first x-forwarded-for
                        // entry is used, with a "host:port" form cut down to the host.
                        string ip = HttpContext.Connection.RemoteIpAddress.ToString();
                        if (ip == "::1" || ip == "192.168.1.1")
                        {
                            ip = Tool.GetIP();
                        }
                        else if (Request.Headers.ContainsKey("x-forwarded-for"))
                        {
                            var forwardedIp = Request.Headers["x-forwarded-for"].ToString().Split(',')[0].Trim();
                            if (System.Net.IPEndPoint.TryParse(forwardedIp, out var forwardedEndPoint))
                            {
                                forwardedIp = forwardedEndPoint.Address.ToString();
                            }
                            if (!string.IsNullOrEmpty(forwardedIp))
                            {
                                ip = forwardedIp;
                            }
                        }
                        // The notification base is Program.iAppUrl when set. Otherwise it comes
                        // from AppHost with any query string cut and trailing slashes trimmed, so
                        // "base/?x=1" becomes "base".
                        string iAppUrl = Program.iAppUrl;
                        if (string.IsNullOrEmpty(Program.iAppUrl))
                        {
                            iAppUrl = icommon.AppHost(iCommon.iApp);
                            if (iAppUrl.IndexOf('?') > 0)
                            {
                                iAppUrl = iAppUrl.Substring(0, iAppUrl.IndexOf('?'));
                            }
                            iAppUrl = iAppUrl.TrimEnd('/');
                        }
                        // The WeChat JSAPI order uses the payment's payid and amount, its remarks
                        // or a default description, the openid and the client IP. Its notify URL
                        // ends with this Pay record's id, not with payid.
                        var JsApi = icommon.NewWxMpPay(payset.payid, payset.amount, string.IsNullOrEmpty(payset.remarks) ? "幼儿园在线缴费" : payset.remarks, openid, ip, "", iAppUrl + "/wx_notice/" + payid);
                        this.ViewBag.JsApi = JsApi;
                        this.ViewBag.OpenId = openid;
                        this.ViewBag.Id = payset.id;
                        this.ViewBag.PayId = payset.payid;
                        this.ViewBag.Amount = payset.amount.ToString("F2");
                        this.ViewBag.Remarks = payset.remarks;
                    }
                    // On this path the view is returned, even when the payment was not found and
                    // errorMsg is set.
                    return View();
                }
            }
            // Requests with no payid, and non-WeChat requests without an openid, end with this
            // plain-text response.
            return Content("wepay");
        }
        
    }
}
