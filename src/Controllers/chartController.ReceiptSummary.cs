/*
 * Builds the HTML rows of a receipt summary table and passes them to the shared chart view through
 * ViewBag.Table. The skhzb action reads two settings that decide whether cash and card columns
 * appear. It writes a title row, a period row and a header row, then loads paid fee-order detail
 * lines joined with their order and payment for the requested period. Those lines are grouped by
 * fee scale into one row each, followed by a totals row when any row was written and an unbordered
 * signature row. The column count, header, data and footer cells all depend on the same two flags,
 * so they must change together.
 */
using System;
using System.Linq;
using Wlniao;
using Microsoft.AspNetCore.Mvc;
using Wlniao.i;
using Models;

namespace App.Controllers
{
    public partial class chartController : iController
    {

        /// <summary>
        /// Uses the controller members start, end, organ, _wkey, db and icommon and the style
        /// strings borderStyle and summarStyle; every outcome returns the same view, and only the
        /// table rows differ.
        /// </summary>
        public IActionResult skhzb()
        {
            // A setting counts as on only when its text is exactly "true"; a missing setting falls
            // back to "true", so both columns show by default.
            bool payway1 = icommon.Setting("payway1", "true") == "true"; //现金
            bool payway2 = icommon.Setting("payway2", "true") == "true"; //刷卡
            // Ten columns are always present: number, fee code, name, unit price, quantity,
            // online, prepaid deduction, other, total and remark. Each enabled payway adds one,
            // giving 10 to 12, which feeds the colspan of the two spanning rows.
            int columnCount = 10;
            if (payway1)
            {
                columnCount++;
            }
            if (payway2)
            {
                columnCount++;
            }
            string Table = "";
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "收款汇总表";
            Table += "<tr><td colspan=\"" + columnCount + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            string dtime = "日期：" + start.ToString("yyyy-MM-dd");
            // The period label uses the widest form that fits: a single day when start and end
            // share a date, else a month, else a year, else an explicit range.
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                // The month form is used when end's date equals start plus one month minus one
                // day, e.g. a start on the 1st of a 30-day month with an end on the 30th; only the
                // date parts are compared.
                DateTime ymd = start.AddMonths(1).AddDays(-1);
                if (ymd.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    dtime = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    // Same test for a whole year: start plus one year minus one day must fall on
                    // end's date.
                    ymd = start.AddYears(1).AddDays(-1);
                    if (ymd.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        dtime = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        dtime = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            Table += "<tr><td colspan=\"" + columnCount + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + dtime  + "</td></tr>";
            string tr = "<tr style=\"\">";
            tr += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">销售数量</td>";
            if (payway1)
            {
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">现金</td>";
            }
            if (payway2)
            {
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">刷卡</td>";
            }
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">在线支付</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">预缴抵扣</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">其他</td>";
            tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">总金额</td>";
            tr += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            tr += "</tr>";
            Table += tr;

            // Detail lines are always limited to the current _wkey; a null or empty organ leaves
            // the organ filter off, so every organ under that key is counted.
            System.Linq.Expressions.Expression<Func<FeeOrderDetail, bool>> expr = c => c.wkey == _wkey;        //查询条件集合
            if (!string.IsNullOrEmpty(organ))
            {
                expr = expr.And(a => a.organ == organ);
            }

            int rows = 0;

            // Keeps only details whose order has ispay equal to 1 and whose payment paytime lies
            // between start.GetUnix() and end.GetUnix(), both ends included. The inner joins drop
            // details without a matching order or payment. ToList loads the result once, and every
            // sum below works over this in-memory list.
            var list = db.FeeOrderDetail.Where(expr).Join(db.FeeOrder, a => a.feeorder, b => b.id, (a, b) => new { a.feescale, a.count, a.amount, a.discount, b.ispay, b.payid })
                .Where(a => a.ispay == 1).Join(db.Pay, a => a.payid, c => c.id, (a, c) => new
                {
                    a.feescale,
                    a.count,
                    a.amount,
                    a.discount,
                    a.ispay,
                    a.payid,
                    c.paytime,
                    c.payway,
                    c.payamount
                }).Where(a => a.paytime >= start.GetUnix() && a.paytime <= end.GetUnix()).ToList();

            // One row per distinct fee scale id, in ascending order; rows supplies the serial
            // number and later decides whether a totals row is written.
            foreach (var scaleId in list.OrderBy(a => a.feescale).Select(a => a.feescale).Distinct())
            {
                tr = "<tr>";
                var Scales = list.Where(a => a.feescale == scaleId).ToList();
                double amount = Scales.Sum(a => a.discount);
                // Each scale id runs its own lookup. An id with no scale under this _wkey still
                // gets a row, labelled 其他 with no code and no price.
                FeeScale scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == scaleId).FirstOrDefault();
                if (scale == null)
                {
                    scale = new FeeScale() {name = "其他",feenumber="",price=0};
                }
                tr += "<td style=\"border:" + borderStyle + "\">" + (++rows) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(scale.feenumber) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(scale.name) + "</td>";
                // A price of zero or less leaves the unit-price cell empty.
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (scale.price > 0 ? (scale.price).ToString("F2") : "") + "</td>";
                // Quantities drop a trailing .00, so 3 shows as 3 but 2.5 keeps 2.50.
                tr += "<td style=\"border:" + borderStyle + "\">" + Scales.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                if (payway1)
                {
                    // Each money cell sums amount minus discount over lines whose payway matches
                    // the column: 1 cash, 2 card, 3 or 4 online, 6 prepaid deduction, 5 or 7
                    // other. Other codes, and codes whose column is switched off, count only in
                    // the total.
                    tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + Scales.Where(a => a.payway == 1).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                }
                if (payway2)
                {
                    tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + Scales.Where(a => a.payway == 2).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                }
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + Scales.Where(a => a.payway == 3 || a.payway == 4).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + Scales.Where(a => a.payway == 6).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + Scales.Where(a => a.payway == 5 || a.payway == 7).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + Scales.Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\"></td>";
                tr += "</tr>";
                // Blanks any cell that rendered exactly 0.00; the leading > keeps values such as
                // 10.00 intact.
                Table += tr.Replace(">0.00</td>", "></td>");
            }

            // Skipped when no lines qualify, leaving only the title, period, header and footer
            // rows.
            if (rows > 0)
            {
                double discount = list.Sum(a => a.discount);
                tr = "<tr>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // Totals are taken from the whole list with the same filters as the rows, so each
                // equals the sum of its column.
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                if (payway1)
                {
                    tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 1).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                }
                if (payway2)
                {
                    tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 2).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                }
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 3 || a.payway == 4).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 6).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Where(a => a.payway == 5 || a.payway == 7).Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "</tr>";
                Table += tr.Replace(">0.00</td>", "></td>");
            }
            // The footer needs as many cells as the header: four before the first label, one per
            // enabled payway, then six more.
            tr = "<tr>";
            tr += "<td style=\"border:0\"></td>";
            tr += "<td style=\"border:0;text-align:left;\">制表：</td>";
            tr += "<td style=\"border:0\"></td>";
            tr += "<td style=\"border:0\"></td>";
            if (payway1)
            {
                tr += "<td style=\"border:0\"></td>";
            }
            if (payway2)
            {
                tr += "<td style=\"border:0\"></td>";
            }
            tr += "<td style=\"border:0;text-align:left;\">审核：</td>";
            tr += "<td style=\"border:0\"></td>";
            tr += "<td style=\"border:0\"></td>";
            tr += "<td style=\"border:0;text-align:left;\">财务：</td>";
            tr += "<td style=\"border:0\"></td>";
            tr += "<td style=\"border:0\"></td>";
            tr += "</tr>";
            Table += tr;
            ViewBag.Table = Table;
            return View("~/Views/_chart.cshtml");
        }
    }




}
