/*
 * Builds a printable HTML refund report for one period and renders it through the shared chart
 * view. It emits, in order, a title row, a period row, a header row, one row per refund, a totals
 * row when there are refunds, and a signature footer. Refunds are selected by `_wkey`, state 3,
 * creation time within `start`..`end`, and optionally `organ`. Fee names and student details are
 * looked up for each refund. The report ends up as one markup string in `ViewBag.Table`.
 */
using System;
using System.Linq.Expressions;
using System.Linq;
using Wlniao;
using Wlniao.i;

namespace App.Controllers
{
    public partial class chartController : Wlniao.i.iController
    {
        public Microsoft.AspNetCore.Mvc.IActionResult tfmxb()
        {
            // All nine-cell rows below must match this column count, because the title and period
            // rows span it with colspan.
            int maxColumn = 9;
            string table = "";
            string title = Organ.GetFullName(icommon, organ) + "退费明细表";
            table += "<tr><td colspan=\"" + maxColumn + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";


            string time = "日期：" + start.ToString("yyyy-MM-dd");
            // Same-day ranges keep the single-date label. A range ending one day before start plus
            // one month is labelled as that month; for example, the 1st through the last day of a
            // month. One ending one day before start plus one year gets a year label. Any other
            // range shows both dates.
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                if (start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    time = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else if (start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    time = "时间：" + start.ToString("yyyy") + "年";
                }
                else
                {
                    time = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                }
            }
            table += "<tr><td colspan=\"" + maxColumn + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + time + "</td></tr>";

            string header = "<tr style=\"\">";
            header += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            header += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            header += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            header += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">退款人姓名</td>";
            header += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            header += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            header += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">金额（元）</td>";
            header += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">退费日期</td>";
            header += "<td style=\"font-weight:bolder;width:128pt;border:" + borderStyle + "\">退费原因</td>";
            header += "</tr>";
            table += header;

            // Creation times are compared as Unix values, with both ends inclusive.
            Expression<Func<Models.Refund, bool>> expression = a => a.wkey == _wkey && a.state == 3 && a.create >= start.GetUnix() && a.create <= end.GetUnix();
            if (!string.IsNullOrEmpty(organ))
            {
                // An empty `organ` leaves the report across all organs; otherwise the extra
                // condition is combined into the same predicate.
                expression = expression.And(a => a.organ == organ);
            }
            int count = 0;
            // Fee scales are loaded once and matched in memory; students are queried once per
            // refund inside the loop.
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            var refunds = db.Refund.Where(expression).ToList();
            // Rows are numbered in creation order, so the sequence number follows refund time, not
            // database order.
            foreach (var refund in refunds.OrderBy(a => a.create))
            {
                var scale = scales.Where(a => a.id == refund.feescale).FirstOrDefault();
                // A refund whose `feescale` id has no match still gets a row, with a placeholder
                // name and an empty fee code.
                if (scale == null)
                {
                    scale = new Models.FeeScale()
                    {
                        name = "其他",
                        feenumber = "",
                        price = 0
                    };
                }
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == refund.student).FirstOrDefault();

                string row = "<tr>";
                row += "<td style=\"border:" + borderStyle + "\">" + (++count) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(scale.feenumber) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(scale.name) + "</td>";
                // A missing student leaves both name and student-id cells empty through the
                // null-conditional access.
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(student?.name) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(student?.studentid) + "</td>";
                // A quantity that rounds to 0.00 is shown blank instead of as zero.
                row += "<td style=\"border:" + borderStyle + "\">" + (refund.count.ToString("F2") == "0.00" ? "" : refund.count.ToString("F2")) + "</td>";
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + refund.amount.ToString("F2") + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(refund.create, "yyyy-MM-dd") + "</td>";
                row += "<td style=\"text-align:left;border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(refund.reasons) + "</td>";
                row += "</tr>";
                // Any cell whose whole text is exactly 0.00 is blanked, including a zero amount.
                table += row.Replace(">0.00</td>", "></td>");

            }
            // With no refunds, the totals row is skipped and the footer follows the header
            // directly.
            if (count > 0)
            {
                string summary = "<tr>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // Whole totals lose their decimals, for example 12.00 becomes 12, while 12.50 is
                // kept.
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + refunds.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                summary += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + refunds.Sum(a => a.amount).ToString("F2") + "</td>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summary += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summary += "</tr>";
                // A zero amount total is blanked the same way as in data rows.
                table += summary.Replace(">0.00</td>", "></td>");
            }

            // The borderless footer leaves spaces for the preparer, reviewer and finance
            // sign-offs.
            string footer = "<tr>";
            footer += "<td style=\"border:0\"></td>";
            footer += "<td style=\"border:0;text-align:left;\">制表：</td>";
            footer += "<td style=\"border:0\"></td>";
            footer += "<td style=\"border:0\"></td>";
            footer += "<td style=\"border:0;text-align:left;\">审核：</td>";
            footer += "<td style=\"border:0\"></td>";
            footer += "<td style=\"border:0\"></td>";
            footer += "<td style=\"border:0;text-align:left;\">财务：</td>";
            footer += "<td style=\"border:0\"></td>";
            footer += "</tr>";
            table += footer;

            // The view reads the finished markup from `ViewBag.Table`.
            ViewBag.Table = table;
            return View("~/Views/_chart.cshtml");
        }
        /// <summary>
        /// Until assigned, `start` and `end` are DateTime.MinValue, so the query range collapses to
        /// that single instant.
        /// </summary>
        private DateTime start = DateTime.MinValue;
        private DateTime end = DateTime.MinValue;
        private string organ = "";
        /// <summary>
        /// Each controller instance owns its own context, which is released in `Dispose` before the
        /// base cleanup.
        /// </summary>
        protected Models.MyContext db = new Models.MyContext();
        protected override void Dispose(bool disposing)
        {
            db.Dispose();
            base.Dispose(disposing);
        }
        public chartController()
        {
        }
        private static string exportCache = "";
        /// <summary>
        /// Shared by every bordered cell; the footer overrides it with `border:0`.
        /// </summary>
        private static string borderStyle = "0.5pt solid #111111";
        private static string summarStyle = "background-color:#D3D3D3;";
    }
}
