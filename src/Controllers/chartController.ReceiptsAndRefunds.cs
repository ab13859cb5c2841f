/*
 * Builds a receipts-and-refunds detail report for one organisation and date range as rows of an
 * HTML table, which a shared chart view then renders. Paid fee-order lines are joined through
 * their order and payment records, refunds in the same range are appended as negative rows, and
 * all rows are sorted by time and written out one per line. Fee names come from a fee-scale list
 * loaded once, while student names are looked up per row. A totals row and a signature row close
 * the table, and every database text goes through HtmlText before it is written.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using io = System.IO;
using Models;

namespace App.Controllers
{
    /// <summary>
    /// 报表输出
    /// </summary>
    public partial class chartController : Wlniao.i.iController
    {
        /// <summary>
        /// 收退款明细表
        /// </summary>
        /// <returns></returns>
        public IActionResult stkmx()
        {
            // Must equal the number of header cells written below (13), because the title and date
            // rows span the full width with this colspan.
            int columnCount = 13;
            string tableHtml = "";
            string fragment = string.Concat(HtmlText(Wlniao.i.Organ.GetFullName(icommon, organ)), "收退款明细表");
            tableHtml += "<tr><td colspan=\"" + columnCount + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + fragment + "</td></tr>";
            fragment = "日期：" + start.ToString("yyyy-MM-dd");
            // The date label is chosen from the range. Equal dates give a single day. An end one
            // day before start plus one month gives the month of start. An end one day before
            // start plus one year gives the year. Any other range is shown as "start 至 end".
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                if (start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    fragment = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else if (start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    fragment = "时间：" + start.ToString("yyyy") + "年";
                }
                else
                {
                    fragment = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                }
            }
            tableHtml += "<tr><td colspan=\"" + columnCount + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + fragment + "</td></tr>";
            fragment = "<tr style=\"\">";
            fragment += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            fragment += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">缴款人姓名</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            fragment += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">缴费期间</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            fragment += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">优惠（元）</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">实收（元）</td>";
            fragment += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费方式</td>";
            fragment += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">缴费日期</td>";
            fragment += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            fragment += "</tr>";
            tableHtml += fragment;
            // The filter starts with the _wkey match, and the organ condition is added only when
            // organ is non-empty, so an empty organ reports across all organs.
            Expression<Func<FeeOrderDetail, bool>> ExpFod = c => c.wkey == _wkey;
            if (!string.IsNullOrEmpty(organ))
            {
                ExpFod = ExpFod.And(a => a.organ == organ);
            }
            int index = 0;
            // Fee scales are loaded into memory once so that each row's lookup below does not
            // query the database.
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // Keeps only details whose order has ispay 1. It joins the order a second time to take
            // its student, then joins Pay for paytime and payway, and keeps payments whose Unix
            // time lies in the inclusive range. The result is a List<dynamic> so that refund rows
            // of a different anonymous shape can be added to it.
            var pays = db.FeeOrderDetail.Where(ExpFod).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new { l.feescale, l.feeorder, l.count, l.amount, l.discount, l.begintime, l.endtime, r.ispay, r.payid }).Where(a => a.ispay == 1).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new { l.feeorder, l.feescale, l.count, l.amount, l.discount, l.begintime, l.endtime, l.payid, r.student }).Join(db.Pay, l => l.payid, r => r.id, (l, r) => new { l.feescale, l.count, l.amount, l.discount, l.begintime, l.endtime, l.student, r.paytime, r.payway }).Where(a => a.paytime >= start.GetUnix() && a.paytime <= end.GetUnix()).ToList<dynamic>();
            //退款明细
            Expression<Func<Refund, bool>> ExpRef = c => c.wkey == _wkey && c.state == 3 && c.create >= start.GetUnix() && c.create <= end.GetUnix();
            if (!string.IsNullOrEmpty(organ))
            {
                ExpRef = ExpRef.And(a => a.organ == organ);
            }
            var refunds = db.Refund.Where(ExpRef).ToList();
            foreach (var item in refunds)
            {
                // Refunds take the payment row shape. The amount is negated and discount is 0, so
                // a refund of 50 shows -50.00 as received. The period strings are empty, and
                // payway -1 maps to the refund label.
                pays.Add(new { item.student, item.feescale, item.count, amount = (0 - item.amount), discount = 0.0, begintime = "", endtime = "", paytime = item.create, payway = -1 });
            }
            // Sorting by paytime interleaves payments and refunds chronologically. Refunds use
            // their create time as paytime.
            foreach (var item in pays.OrderBy(a => a.paytime))
            {
                string payway = "";
                ((int)item.payway).Switch<int, string>(v => payway = v).Case(1, "现金").Case(2, "刷卡").Case(3, "微信").Case(4, "支付宝").Case(5, "转账代扣").Case(6, "预缴抵扣").Case(-1, "退费").Default("其他");
                string sid = (string)item.student;
                // One student query runs per row. A missing student leaves stu null, and HtmlText
                // turns the null name and id into empty cells.
                Student stu = db.Student.Where(a => a.wkey == _wkey && a.id == sid).FirstOrDefault();
                FeeScale fee = scales.Where(a => a.id == (string)item.feescale).FirstOrDefault();
                // An unknown fee scale gets a placeholder with price 0, so the unit-price cell
                // below stays blank.
                if (fee == null)
                {
                    fee = new FeeScale { name = "其他", feenumber = "", price = 0 };
                }
                fragment = "<tr>";
                // The pre-increment numbers rows from 1. After the loop index equals the row
                // count, which decides whether the totals row is written.
                fragment += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\">" + HtmlText(fee.feenumber) + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\">" + HtmlText(fee.name) + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\">" + HtmlText(stu?.name) + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\">" + HtmlText(stu?.studentid) + "</td>";
                // Refund rows have empty period strings, so their cell shows only " - ".
                fragment += "<td style=\"border:" + borderStyle + "\">" + HtmlText((object)item.begintime) + " - " + HtmlText((object)item.endtime) + "</td>";
                fragment += "<td style=\"text-align:right;border:" + borderStyle + "\">" + ((fee.price > 0) ? fee.price.ToString("F2") : "") + "</td>";
                // Quantities drop a ".00" ending, so 3 prints as "3" while 2.5 prints as "2.50".
                fragment += "<td style=\"border:" + borderStyle + "\">" + ((double)item.count).ToString("F2").Replace(".00", "") + "</td>";
                fragment += "<td style=\"text-align:right;border:" + borderStyle + "\">" + ((double)item.discount).ToString("F2") + "</td>";
                // Received equals amount minus discount, for example 200 minus 20 gives 180.00.
                fragment += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (((double)item.amount) - ((double)item.discount)).ToString("F2") + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\">" + payway + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                fragment += "<td style=\"border:" + borderStyle + "\"></td>";
                fragment += "</tr>";
                // Any cell holding exactly 0.00 is blanked, so a zero discount shows as an empty
                // cell.
                tableHtml += fragment.Replace(">0.00</td>", "></td>");
            }
            // With no payment or refund rows, the totals row is skipped entirely.
            if (index > 0)
            {
                fragment = "<tr>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // The totals sum over every row in pays, including refunds, so the negated refund
                // amounts lower the received total.
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + pays.Sum(a => (double)a.count).ToString("F2").Replace(".00", "") + "</td>";
                fragment += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + pays.Sum(a => (double)a.discount).ToString("F2") + "</td>";
                fragment += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + pays.Sum(a => ((double)a.amount - (double)a.discount)).ToString("F2") + "</td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                fragment += "</tr>";
                tableHtml += fragment.Replace(">0.00</td>", "></td>");
            }
            // The signature row also has 13 cells so that it lines up with the columns above. Its
            // border is 0, which keeps it outside the grid.
            fragment = "<tr>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0;text-align:left;\">制表：</td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0\"></td>";

            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0;text-align:left;\">审核：</td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0;text-align:left;\">财务：</td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "<td style=\"border:0\"></td>";
            fragment += "</tr>";
            tableHtml += fragment;
            // The finished rows reach the shared chart view through ViewBag.Table.
            ViewBag.Table = tableHtml;
            return View("~/Views/_chart.cshtml");
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so absent values print as empty cells.
        /// HtmlEncode then escapes characters such as &lt; and &amp; before the text is placed in
        /// the markup.
        /// </summary>
        private static string HtmlText(object value)
        {
            return System.Net.WebUtility.HtmlEncode(System.Convert.ToString(value)) ?? "";
        }
    }

}
