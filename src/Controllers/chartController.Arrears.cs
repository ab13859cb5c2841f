/*
 * Builds an arrears-detail report as one HTML string and hands it to the shared chart view through
 * ViewBag.Table. Rows are appended in this order: a title, a line naming the start–end period, a
 * header, one row per fee order detail whose order is still unpaid, a totals row when any detail
 * was listed, and a borderless signature row. Details, fee scales and students are filtered by
 * _wkey. Names and codes read from the database are HTML-encoded before they enter the markup, and
 * money cells that come out as 0.00 are left blank.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.i;
using Models;

namespace App.Controllers
{
    //报表控制器
    public partial class chartController : iController
    {
        public IActionResult qfmxb()
        {
            // colspan matches the twelve cells of the header, data, totals and signature rows, so
            // the title and date rows span the full width. Changing the column count means
            // changing this value too.
            int colspan = 12;
            string table = "";
            var title = WebUtility.HtmlEncode(Organ.GetFullName(icommon, organ) + "欠费明细表");
            //标题
            table += "<tr><td colspan=\"" + colspan + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            //时间行
            var dateRange = "日期：" + start.ToString("yyyy-MM-dd");
            // A single day gives a 日期 label. Otherwise the range counts as a month when end is the
            // day before start plus one month; a start on the 15th with an end on the 14th of the
            // next month qualifies. It counts as a year when end is the day before start plus one
            // year. Any other range prints as start 至 end. Comparing formatted dates ignores the
            // time of day.
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var periodEnd = start.AddMonths(1);
                periodEnd = periodEnd.AddDays(-1);
                if (periodEnd.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    dateRange = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    periodEnd = start.AddYears(1);
                    periodEnd = periodEnd.AddDays(-1);
                    if (periodEnd.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        dateRange = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        dateRange = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            table += "<tr><td colspan=\"" + colspan + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + dateRange + "</td></tr>";
            //表头
            string head = "<tr style=\"\">";
            head += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">" + "序号" + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + "费用名称" + "</td>";
            head += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">" + "欠费人姓名" + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            head += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">" + "欠费期间" + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + "单价（元）" + "</td>";
            head += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">" + "数量" + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + "优惠（元）" + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + "应收（元）" + "</td>";
            head += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">" + "欠费日期" + "</td>";
            head += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">" + "备注" + "</td>";
            head += "</tr>";
            table += head;
            //数据
            Expression<Func<FeeOrderDetail, bool>> where = c => c.wkey == _wkey;
            // Without an organ, the report covers every detail of the tenant.
            if (!string.IsNullOrEmpty(organ))//学校筛选
            {
                where = where.And(a => a.organ == organ);
            }
            int number = 0;
            // Fee scales are loaded once into memory, so each detail finds its scale without
            // another query.
            var scales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // The first join keeps only details whose order has ispay 0; the second join to
            // FeeOrder adds the order's student and create time. ToList runs the query, and the
            // sort by create time then happens in memory, so the oldest arrears come first.
            var list = db.FeeOrderDetail.Where(where).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new
            {
                l.feescale,
                l.feeorder,
                l.count,
                l.amount,
                l.discount,
                l.begintime,
                l.endtime,
                r.ispay,
                r.payid,
            }).Where(a => a.ispay == 0).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new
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
                r.student,
                r.create,
            }).ToList().OrderBy(a => a.create);
            foreach (var item in list)
            {
                // A detail whose student is not found still gets a row. HtmlEncode of null yields
                // null, so its name and number cells stay empty.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                var scale = scales.Where(a => a.id == item.feescale).FirstOrDefault();
                // A detail pointing at no known fee scale is shown as 其他 with no code and price 0,
                // which leaves its price cell blank.
                if (scale == null)
                {
                    scale = new FeeScale() { name = "其他", feenumber = "", price = 0 };
                }
                number += 1;
                string line = "<tr>";
                line += "<td style=\"border:" + borderStyle + "\">" + number + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.feenumber) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.name) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.name) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.studentid) + "</td>";
                //欠费时间
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(item.begintime + " - " + item.endtime) + "</td>";
                line += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (scale.price > 0 ? scale.price.ToString("F2") : "") + "</td>";
                // Quantities drop a .00 ending: 3 shows as 3, while 2.5 stays 2.50.
                line += "<td style=\"border:" + borderStyle + "\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                line += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.discount.ToString("F2") + "</td>";
                // Receivable is amount minus discount; amount 300 with discount 50 gives 250.00.
                line += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(item.create, "yyyy-MM-dd") + "</td>";
                line += "<td style=\"border:" + borderStyle + "\"></td>";
                line += "</tr>";
                // Blanking only matches a cell whose whole text is 0.00, because of the leading >.
                // A value of 10.00 is left alone, since its 0.00 follows a 1, while a zero
                // discount shows as an empty cell.
                table += line.Replace(">0.00</td>", "></td>");
            }
            // Totals are summed over the same in-memory list as the rows above, so they agree with
            // them.
            if (number > 0)
            {
                string pageTotal = "<tr>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "合计" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.discount).ToString("F2") + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + "" + "</td>";
                pageTotal += "</tr>";
                // Zero totals are blanked the same way as in the data rows.
                table += pageTotal.Replace(">0.00</td>", "></td>");
            }
            // The signature row has twelve borderless cells, with labels in the second, seventh
            // and tenth.
            string thingsLine = "<tr>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0;text-align:left;\">" + "制表：" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0;text-align:left;\">" + "审核：" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0;text-align:left;\">" + "财务：" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "<td style=\"border:0\">" + "" + "</td>";
            thingsLine += "</tr>";
            table += thingsLine;
            // The view at ~/Views/_chart.cshtml receives the finished table through ViewBag.Table.
            ViewBag.Table = table;
            return View("~/Views/_chart.cshtml");
        }
    }
}
