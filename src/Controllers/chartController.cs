/*
 * Builds a prepaid-fee report as an HTML table and lets the browser download a posted table as an
 * .xls file. OnActionExecuting runs before each action. For actions whose name starts with
 * "export" it only runs the base filter. Otherwise it reads organ, start and end from the request,
 * answers with an inline HTML error page when a date is missing, stretches the dates to whole days
 * and checks the School_Report permission for the organ. yjfbb reads the organ, start and end
 * fields set there to query RetainerFee joined with Pay, and puts the rendered rows in
 * ViewBag.Table for the shared _chart view. export2xls works in two steps: a POST with a "table"
 * field stores the markup in exportCache, and a later request wraps that cached markup in a styled
 * document sent as an Excel attachment.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Wlniao;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using System.Data;
using Pomelo.EntityFrameworkCore.MySql;
using Microsoft.EntityFrameworkCore;
using Wlniao.i;
using Microsoft.Extensions.Primitives;

namespace App.Controllers
{
    public partial class chartController : iController
    {

        /// <summary>
        /// 操作过滤器
        /// </summary>
        /// <param name="filterContext">过滤器上下文</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Export actions skip the date and organ checks, so the plain second request of
            // export2xls succeeds without any report parameters.
            if (filterContext.ActionDescriptor.RouteValues["action"].ToLower().StartsWith("export"))
            {
                //导出
                base.OnActionExecuting(filterContext);
                return;
            }
            // organ is kept in a field because yjfbb titles and filters the report by it; an empty
            // value means the query gets no organ condition.
            organ = GetRequest("organ", "");
            string start_date = GetRequest("start", "");
            string end_date = GetRequest("end", "");
            // Setting filterContext.Result stops the action from running, and on this path
            // base.OnActionExecuting is never called.
            if (string.IsNullOrEmpty(start_date))
            {
                this.errorMsg = "报表开始时间未选择";
                ContentResult content = new ContentResult();
                content.ContentType = "text/html;charset=utf-8";
                // The placeholders are filled by plain string replacement, so errorTitle,
                // errorIcon and errorMsg go into the page exactly as stored, without HTML
                // encoding.
                string htmlTemp = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>";
                htmlTemp = htmlTemp.Replace("{{errorTitle}}", errorTitle);
                htmlTemp = htmlTemp.Replace("{{errorIcon}}", errorIcon);
                htmlTemp = htmlTemp.Replace("{{errorMsg}}", errorMsg);
                content.Content = htmlTemp;
                filterContext.Result = content;
            }
            else if (string.IsNullOrEmpty(end_date))
            {
                // Same error page as above, shown when the start date is present but the end date
                // is not.
                this.errorMsg = "报表结束时间未选择";
                ContentResult content = new ContentResult();
                content.ContentType = "text/html;charset=utf-8";
                string htmlTemp = "<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>";
                htmlTemp = htmlTemp.Replace("{{errorTitle}}", errorTitle);
                htmlTemp = htmlTemp.Replace("{{errorIcon}}", errorIcon);
                htmlTemp = htmlTemp.Replace("{{errorMsg}}", errorMsg);
                content.Content = htmlTemp;
                filterContext.Result = content;
            }
            else
            { 
                // Start is padded to the first second of its day and end to the last, so start
                // equal to end covers that whole day from 00:00:00 to 23:59:59.
                start = DateTools.ConvertToUnspecified(start_date + " 00:00:00");
                end = DateTools.ConvertToUnspecified(end_date + " 23:59:59");
                // The permission check on organ runs only after the base filter; when it fails,
                // the action result is replaced by NoPermission().
                base.OnActionExecuting(filterContext);
                if (!PermissionOrgan(organ, "School_Report"))
                {
                    filterContext.Result = NoPermission();
                }
            }
           
        }

        /// <summary>
        /// 默认报表展示界面
        /// </summary>
        /// <returns></returns>
        [StandardModel]
        public IActionResult index()
        {
            // The student-id column label can be configured, and the given default text is used
            // when none is set.
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View();
        }

        public IActionResult export2xls()
        {
            // First step: store the posted table markup and return its length so the client can
            // confirm the upload before it requests the file.
            if (Request.Method == "POST" && Request.Form.ContainsKey("table"))
            {
                exportCache = Request.Form["table"];
                return Json(new { success = true, length = exportCache.Length });
            }
            else if (!string.IsNullOrEmpty(exportCache))
            {
                // The name parameter becomes the download file name; when it is missing, the
                // current time formatted down to the minute is used instead.
                string name = this.GetRequest("name", "");
                if (string.IsNullOrEmpty(name))
                {
                    name = Wlniao.DateTools.Format("yyyy年MM月dd日 HH点mm分");
                }
                string html = "<html>\n<head><meta charset=\"utf-8\" /><style type=\"text/css\">\n";
                html += "*{margin:0;padding:0;}";
                html += "table{margin:0 auto;border-collapse:collapse;border:none;}";
                html += "td{border-collapse:collapse;font-family:宋体;font-size:10pt;padding:2pt;text-align:center;border:" + borderStyle + "}";
                html += "</style></head>\n<body>\n";
                // Only these three exact spellings of the line-break tag are removed; other
                // variants stay in the output.
                html += exportCache.Replace("<br>", "").Replace("<br >", "").Replace("<br/>", "");
                html += "\n</body>\n</html>";
                // strLength carries the character count of the document, which differs from its
                // byte count once it is UTF-8 encoded.
                Response.Headers.Add("strLength", html.Length.ToString());
                // The name is URL-encoded so that non-ASCII file names survive in the header.
                Response.Headers.Add("Content-Disposition", "attachment;filename="+ Wlniao.Text.StringUtil.UrlEncode(name)+".xls");
                return Content(html, "application/ms-excel", Encoding.UTF8);
            }
            else
            {
                // With neither a posted table nor cached markup there is nothing to send, so only
                // a failure flag is returned.
                return Json(new { success = false });
            }
        }
        /// <summary>
        /// 生成数据
        /// </summary>
        /// <returns></returns>
        public IActionResult yjfbb()
        {
            // cols must equal the eight cells in each row built below, because the title and date
            // rows span exactly this many columns.
            int cols = 8;
            string content = "";

            string title = Organ.GetFullName(icommon, organ) + "预缴费报表";
            content += "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            // The label is a single date when start and end fall on the same day, a month when end
            // is start plus one month minus one day, a year when end is start plus one year minus
            // one day, and a range otherwise. Start is never required to be the 1st, so start on
            // the 15th and end on the 14th of the next month is labelled with start's month.
            string date_range = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                DateTime tmp_end = start.AddMonths(1).AddDays(-1);
                if (tmp_end.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    date_range = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    tmp_end = start.AddYears(1).AddDays(-1);
                    if (tmp_end.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        date_range = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        date_range = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            content += "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + date_range + "</td></tr>";

            string sub = "<tr style=\"\">";
            sub += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            sub += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">学员姓名</td>";
            sub += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            sub += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">时间</td>";
            sub += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费</td>";
            sub += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">抵扣</td>";
            sub += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">余额</td>";
            sub += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            sub += "</tr>";
            content += sub;
            // Only fee records of types 2 and 3 under the current wkey are included.
            Expression<Func<Models.RetainerFee, bool>> searchExp = (q => q.wkey == _wkey && q.type > 1 && q.type < 4);
            if (!string.IsNullOrEmpty(organ))
            {
                Expression<Func<Models.RetainerFee, bool>> and = (q => q.organ == organ);
                searchExp = searchExp.And(and);
            }
            // The inner join drops fee records that have no Pay row with a matching id. The date
            // filter applies to the payment time, and ToList loads the results so the later sums
            // run in memory.
            var list = db.RetainerFee.Where(searchExp).Join(
                db.Pay,
                t => t.payid,
                c => c.id,
                (a, c) => new
                {
                    student = a.student,
                    amount = a.amount,
                    balance= a.balance,
                    type = a.type,
                    remarks = a.remarks,
                    ispay = a.ispay,
                    payid = a.payid,
                    paytime = c.paytime,
                    payway = c.payway,
                    payamount = c.payamount
                }
            ).Where(a=> a.paytime >= start.GetUnix() && a.paytime <= end.GetUnix()).ToList();
            var n = 0;
            // Rows are numbered in payid order. Each row runs its own student lookup, and a
            // missing student leaves the name and id cells empty.
            foreach (var item in list.OrderBy(a=>a.payid))
            {
                var data = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                var row = "<tr>";
                row += "<td style=\"border:" + borderStyle + "\">" + (++n) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(data?.name) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(data?.studentid) + "</td>";
                row += "<td style=\"text-align:center;border:" + borderStyle + "\">" + DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                // A positive amount goes in the payment column and a negative one in the deduction
                // column, so a zero amount leaves both blank. A balance is shown only when it is
                // positive.
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + ((item.amount > 0) ? item.amount.ToString("F2") : "") + "</td>";
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + ((item.amount < 0) ? item.amount.ToString("F2") : "") + "</td>";
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + ((item.balance > 0) ? item.balance.ToString("F2") : "") + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(item.remarks) + "</td>";
                row += "</tr>";
                // Any cell whose text is exactly 0.00 is shown blank.
                content += row.Replace(">0.00</td>", "></td>");
            }
            // The totals row is added only when at least one detail row was written.
            if (n > 0)
            {
                string footer = "<tr>";
                footer += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                footer += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                footer += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                footer += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // The three totals are the sum of positive amounts, the sum of negative amounts
                // and the net sum of all amounts. For example, amounts 100 and -30 give 100.00,
                // -30.00 and 70.00.
                footer += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.amount > 0).Sum(a => a.amount).ToString("F2") + "</td>";
                footer += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.amount < 0).Sum(a => a.amount).ToString("F2") + "</td>";
                footer += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.amount).ToString("F2") + "</td>";
                footer += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                footer += "</tr>";
                // A zero total, such as when there are no deductions, is blanked the same way as
                // in the detail rows.
                content += footer.Replace(">0.00</td>", "></td>");
            }
           
            // The borderless signature row also has eight cells, so its labels line up with the
            // table's columns.
            string td = "<tr>";
            td += "<td style=\"border:0\"></td>";
            td += "<td style=\"border:0;text-align:left;\">制表：</td>";
            td += "<td style=\"border:0\"></td>";
            td += "<td style=\"border:0\"></td>";
            td += "<td style=\"border:0;text-align:left;\">审核：</td>";
            td += "<td style=\"border:0\"></td>";
            td += "<td style=\"border:0;text-align:left;\">财务：</td>";
            td += "<td style=\"border:0\"></td>";
            td += "</tr>";
            content += td;
            // The finished rows go to the shared chart view through ViewBag.Table.
            ViewBag.Table = content;
            return View("~/Views/_chart.cshtml");
        }
    }
}
