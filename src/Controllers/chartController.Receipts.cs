/*
 * Builds an HTML table report of fee order lines whose order has ispay equal to 1 and whose
 * payment time lies between start and end, for the current _wkey and, when set, one organ. One
 * joined query collects the rows. The code then appends a title row, a period row, a header row,
 * one row per item sorted by payment time, a totals row when any rows exist, and a signature row.
 * The finished markup goes to a shared view through ViewBag.Table. start, end, organ, _wkey, db,
 * icommon, borderStyle and summarStyle are members of this partial class defined outside this
 * file.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using Models;
using Wlniao;
using System.IO.Compression;

namespace App.Controllers
{
    public partial class chartController: Wlniao.i.iController
    {
        public IActionResult skmxb()
        {           
            // Every row below emits exactly 13 cells, and the title and period rows span this many
            // columns, so adding or removing a column means changing this value and every row
            // together.
            int column = 13;
            string content = "";
            // The organ name is HTML-encoded before concatenation. The variable is reused further
            // down for the period label once the heading row is written.
            string title = System.Net.WebUtility.HtmlEncode(Wlniao.i.Organ.GetFullName(icommon, organ)) + "收款明细表";

            content += "<tr><td colspan=\"" + column + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            // Kept as an expression rather than a delegate so the tenant and organ filters are
            // translated into the database query instead of running in memory.
            System.Linq.Expressions.Expression<Func<FeeOrderDetail, bool>> where = c => c.wkey == _wkey;
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }

            int index = 0;
            // Fee scales are loaded once into memory so that looking up each row's scale does not
            // hit the database again.
            var feeScales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // The first join to FeeOrder supplies ispay and payid and keeps only lines whose order
            // has ispay equal to 1. The second join to the same table on the same id adds the
            // student. The join to Pay adds payment time, way and amount. Both time bounds are
            // inclusive, compared against start.GetUnix() and end.GetUnix(). ToList runs the query
            // once, and both the rows and the totals use the result.
            var details = db.FeeOrderDetail.Where(where).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new
            {
                l.feescale,
                l.feeorder,
                l.count,
                l.amount,
                l.discount,
                l.begintime,
                l.endtime,
                r.ispay,
                r.payid
            }).Where(a => a.ispay == 1).
            Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new
            {
                l.feeorder,
                l.feescale,
                l.count,
                l.amount,
                l.discount,
                l.begintime,
                l.endtime,
                l.ispay,
                l.payid,
                r.student
            }).
            Join(db.Pay, l => l.payid, r => r.id, (l, r) => new {
                l.feescale,
                l.count,
                l.amount,
                l.discount,
                l.begintime,
                l.endtime,
                l.student,
                r.paytime,
                r.payway,
                r.payamount
            }).Where(a => a.paytime >= start.GetUnix() && a.paytime<= end.GetUnix()).
            ToList();
            // Chooses the period label. When start and end fall on different days and end is one
            // month after start minus a day, for example the first to the last day of a month, it
            // shows the month.
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var d = start.AddMonths(1);
                d = d.AddDays(-1);
                if (d.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    title = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    // Otherwise it checks for a full year, start plus one year minus one day. Any
                    // other span shows both dates.
                    d = start.AddYears(1);
                    d = d.AddDays(-1);
                    if (d.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        title = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        title = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            else
            {
                // Same calendar day for start and end gives a single-date label.
                title = "日期：" + start.ToString("yyyy-MM-dd");
            }
            content += "<tr><td colspan=\"" + column + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + title + "</td></tr>";
            // The header labels for the fee code and student id come from icommon.GetLabel, with
            // the given text as fallback. The widths set the column sizes of the table.
            string content_tr = "<tr style=\"\">";
            content_tr += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            content_tr += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">缴款人姓名</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            content_tr += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">缴费期间</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            content_tr += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">优惠（元）</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">实收（元）</td>";
            content_tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费方式</td>";
            content_tr += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">缴费日期</td>";
            content_tr += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            content_tr += "</tr>";
            content += content_tr;
            // Sorting happens in memory on the materialized list, so rows appear in payment-time
            // order.
            foreach (var item in details.OrderBy(a => a.paytime))
            {
                string payway = "";
                // Maps payway codes 1 to 6 to display names. Any other code becomes 其他.
                item.payway.Switch((string v) => { payway = v; })
                .Case(1, "现金")
                .Case(2, "刷卡")
                .Case(3, "微信")
                .Case(4, "支付宝")
                .Case(5, "转账代扣")
                .Case(6, "预缴抵扣")
                .Default("其他");
                // Runs one student query per row. A missing student leaves the name and id cells
                // empty through the null-conditional access.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                var feeScale = feeScales.Where(a => a.id == item.feescale).FirstOrDefault();
                // A detail whose fee scale no longer exists still renders, with name 其他, an empty
                // code and a blank price.
                if (feeScale == null)
                {
                    feeScale = new FeeScale() { name = "其他" ,feenumber="", price=0 };
                }
                string content_td = "<tr>";
                // index numbers rows from 1, and its final value decides whether the totals row is
                // written.
                content_td += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(feeScale.feenumber) + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(feeScale.name) + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(student?.name) + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(student?.studentid) + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(item.begintime + " - " + item.endtime) + "</td>";
                // The unit price shows only when positive, so the placeholder scale's price of 0
                // appears as an empty cell.
                content_td += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (feeScale.price > 0 ? feeScale.price.ToString("F2") : "") + "</td>";
                // Trims a whole-number count: 2.00 becomes "2", while 1.50 stays "1.50".
                content_td += "<td style=\"border:" + borderStyle + "\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                content_td += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.discount.ToString("F2") + "</td>";
                // The received amount is amount minus discount. For example, 300 with a 20
                // discount shows 280.00.
                content_td += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + payway + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                content_td += "<td style=\"border:" + borderStyle + "\"></td>";
                content_td += "</tr>";
                // Blanks any cell whose whole text is 0.00, such as a zero discount, so zero money
                // values appear empty.
                content += content_td.Replace(">0.00</td>", "></td>");
            }
            // With no matching rows the totals row is omitted, and the table goes straight to the
            // signature row.
            if (index > 0)
            {
                string content_foot = "<tr>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // The totals are summed over the whole details list, which is exactly the set of
                // rows printed above, so they match the sum of the columns.
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + details.Sum(a => a.count).ToString("F2").Replace(".00","") + "</td>";
                content_foot += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + details.Sum(a => a.discount).ToString("F2") + "</td>";
                content_foot += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + details.Sum(a => a.amount- a.discount).ToString("F2") + "</td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                content_foot += "</tr>";
                // The same zero-blanking as in the item rows applies to the totals.
                content += content_foot.Replace(">0.00</td>", "></td>");
            }
            // Signature row without borders for preparer, reviewer and finance, with 13 cells to
            // stay aligned with the table.
            string content_end = "<tr>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0;text-align:left;\">制表：</td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0;text-align:left;\">审核：</td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0;text-align:left;\">财务：</td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "<td style=\"border:0\"></td>";
            content_end += "</tr>";
            content += content_end;
            // The shared _chart view reads the accumulated rows from ViewBag.Table.
            ViewBag.Table = content;
            return View("~/Views/_chart.cshtml");
        }
    }
}
