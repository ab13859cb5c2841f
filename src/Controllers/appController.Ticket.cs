/*
 * Renders a printable payment receipt for a paid record in the current `_wkey` scope. It looks the
 * payment up by payid or id and sends unpaid records to the payment page. Otherwise it builds HTML
 * table rows from either fee-order details or a single prepaid-fee record, and pads the table to
 * four rows. It then checks that the rows add up to the stored amount and fills ViewBag, including
 * the total written in Chinese currency words. Every path except the redirect returns the same
 * view, with `errorMsg` set whenever a step fails.
 */
namespace App.Controllers
{
    using Models;
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;
    using Wlniao;
    using Wlniao.Text;
    using Wlniao.i;

    /// <summary>
    /// 专用页面控制器
    /// </summary>
    public partial class appController : iController
    {
        #region 单据显示相关
        /// <summary>
        /// 收费小票
        /// </summary>
        public IActionResult ticket()
        {
            // An empty or missing id skips all lookups, and the view is returned with only the
            // error message set.
            var id = GetRequest("id", "");
            var borderCss = "2px solid #111111";
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未指定要查看的单据";
            }
            else
            {
                Pay pay = null;
                // An all-digit id is matched against `payid`, and any other id against the
                // record's `id`. Both lookups are limited to the caller's `_wkey`.
                if (StringUtil.IsNumber(id))
                {
                    pay = db.Pay.Where(a => a.wkey == _wkey && a.payid == id).FirstOrDefault();
                }
                else
                {
                    pay = db.Pay.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                }
                if (pay == null)
                {
                    errorMsg = "要查看的单据无效";
                }
                else
                {
                    // A `paytime` of zero marks the payment as not yet made, so the user is
                    // redirected to the pay page for that record instead of getting a receipt.
                    if (pay.paytime == 0)
                    {
                        return Redirect("/pay?id=" + pay.id);
                    }
                    var d = DateTools.Convert(pay.paytime);
                    var org = Organ.GetFullName(icommon,pay.organ);
                    // A payee value shorter than 15 characters is not looked up, and the empty
                    // name later shows as "无".
                    var usr = pay.payee.Length < 15 ? "" : Account.GetName(icommon,pay.payee);
                    var name = "";
                    var list = "";
                    var index = 0;
                    var total = 0.0D;
                    // The source type picks how rows are built. Any value other than "feeorder" or
                    // "retainer" adds no rows and leaves `name` empty, so the check further down
                    // fails.
                    if (pay.from == "feeorder")
                    {
                        var order = db.FeeOrder.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                        if (order != null)
                        {
                            var stu = db.Student.Where(a => a.wkey == order.wkey && a.id == order.student).FirstOrDefault();
                            name = stu.name;
                            // Rows are ordered by count, largest first, then by fee scale. The row
                            // number comes from `index`, which the padding loop below keeps using.
                            foreach (var detail in db.FeeOrderDetail.Where(a => a.wkey == pay.wkey && a.feeorder == pay.fromid).OrderByDescending(a => a.count).ThenBy(a => a.feescale))
                            {
                                var datestr = "";
                                // A date column is filled only when both dates are 10 characters
                                // long. Equal dates show once, and otherwise they show as a range
                                // joined by "至".
                                if (detail.begintime.Length == 10 && detail.endtime.Length == 10)
                                {
                                    if (detail.begintime == detail.endtime)
                                        datestr = detail.begintime;
                                    else
                                        datestr = detail.begintime + " 至 " + detail.endtime;
                                }
                                index++;
                                list += "<tr>";
                                list += "  <td style=\"border:" + borderCss + ";border-top:none\">" + index + "</td>";
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + System.Net.WebUtility.HtmlEncode(detail.feescalename) + "</td>";
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + datestr + "</td>";
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + detail.price.ToString("F2") + "</td>";
                                // Count prints with two decimals and ".00" removed, so 3 becomes
                                // "3" and 1.5 stays "1.50".
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + detail.count.ToString("F2").Replace(".00", "") + "</td>";
                                // A discount cell stays blank unless the discount is positive.
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + (detail.discount > 0 ? detail.discount.ToString("F2").Replace(".00", "") : "") + "</td>";
                                // Each row's subtotal is amount minus discount, and the same value
                                // adds to `total`. For example, amount 100 with discount 10 shows
                                // and adds 90.00.
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + (detail.amount - detail.discount).ToString("F2") + "</td>";
                                list += "</tr>";
                                total += detail.amount - detail.discount;
                            }
                        }
                        else
                        {
                            errorMsg = "缴费清单加载失败";
                        }
                    }
                    else if (pay.from == "retainer")
                    {
                        var ret = db.RetainerFee.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                        if (ret != null)
                        {
                            index++;
                            // A prepaid-fee payment produces exactly one row, numbered 1.
                            name = db.Student.Where(a => a.wkey == _wkey && a.id == ret.student).Select(a => a.name).FirstOrDefault();
                            list += "<tr>";
                            list += "  <td style=\"border:" + borderCss + ";border-top:none\">" + index + "</td>";
                            // The type code picks the row label: 0 to 4 each have their own label,
                            // and any other code shows "其他".
                            if (ret.type == 0)
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">费用抵扣</td>";
                            else if (ret.type == 1)
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">预缴费用</td>";
                            else if (ret.type == 2)
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">预缴定金</td>";
                            else if (ret.type == 3)
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">退费入账</td>";
                            else if (ret.type == 4)
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">退款提现</td>";
                            else
                                list += "  <td style=\"border:" + borderCss + ";border-top:none;border-left:none\">其他</td>";
                            // Four empty cells fill the date, price, count and discount columns,
                            // so this row has the same seven cells as a fee-detail row.
                            list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                            list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                            list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                            list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                            // The displayed amount comes from the payment record, while `total`
                            // adds the prepaid-fee record's amount. The comparison below checks
                            // the two against each other.
                            list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\">" + pay.amount.ToString("F2") + "</td>";
                            list += "</tr>";
                            total += ret.amount;
                        }
                        else
                        {
                            errorMsg = "预缴费用信息加载失败";
                        }
                    }
                    // Blank numbered rows are added until there are at least four. One fee detail
                    // gives blank rows 2, 3 and 4, and five details add none.
                    while(index < 4)
                    {
                        index++;
                        list += "<tr><td style=\"border:" + borderCss + ";border-top:none\">" + index + "</td>";
                        list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                        list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                        list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                        list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                        list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td>";
                        list += "<td style=\"border:" + borderCss + ";border-top:none;border-left:none\"></td></tr>";
                    }
                    var totalstr = total.ToString("F2");
                    // The receipt is shown only when the organ name and student name are both
                    // found and the rounded row total equals the stored amount. For example, rows
                    // of 90.00 and 50.00 need `pay.amount` to format as "140.00".
                    if (string.IsNullOrEmpty(org) || string.IsNullOrEmpty(name) || totalstr != pay.amount.ToString("F2"))
                    {
                        errorMsg = "单据生成失败，请稍后再试";
                    }
                    else
                    {
                        ViewBag.Border = borderCss;
                        ViewBag.HtmlList = list;
                        ViewBag.OrganName = org;
                        ViewBag.StudentName = name;
                        ViewBag.PayId = pay.payid;
                        // An empty payment order number or account name prints as "无".
                        ViewBag.PayOrder = string.IsNullOrEmpty(pay.payorder) ? "无" : pay.payorder;
                        ViewBag.AccountName = string.IsNullOrEmpty(usr) ? "无" : usr;
                        ViewBag.Year = d.Year.ToString();
                        ViewBag.Month = d.Month.ToString();
                        ViewBag.Day = d.Day.ToString();
                        ViewBag.TotalPrice = totalstr;
                        // Pay-way codes 1 to 7 map to labels, and any other code leaves the label
                        // blank.
                        switch (pay.payway)
                        {
                            case 1:
                                ViewBag.PayWay = "现金";
                                break;
                            case 2:
                                ViewBag.PayWay = "刷卡";
                                break;
                            case 3:
                                ViewBag.PayWay = "微信支付";
                                break;
                            case 4:
                                ViewBag.PayWay = "支付";
                                break;
                            case 5:
                                ViewBag.PayWay = "转账代扣";
                                break;
                            case 6:
                                ViewBag.PayWay = "预缴抵扣";
                                break;
                            case 7:
                                ViewBag.PayWay = "其他";
                                break;
                            default:
                                ViewBag.PayWay = "";
                                break;
                        }
                        //人民币大小写自动转换
                        var parr = totalstr.SplitBy(new string[] { "." });
                        // The total has already been formatted with two decimals, so splitting on
                        // "." gives the whole-yuan part and a two-digit fen part. For example,
                        // "120.50" splits into "120" and "50".
                        var chnp = "";
                        // A whole part of "0" adds no yuan text, so amounts under one yuan start
                        // straight from the fen part.
                        if (parr[0] != "0")
                        {
                            chnp = StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(parr[0])) + "元";
                        }
                        // A fen part of "00" ends the text with "整", as in the yuan words for 120
                        // followed by "元整".
                        if (parr[1] == "00")
                        {
                            chnp += "整";
                        }
                        else if (parr[1][0] == '0')
                        {
                            // A fen part with a leading zero, such as "05", converts 5 and appends
                            // "分". "零" goes in front only when a yuan part exists, so "0.05" gets
                            // no "零".
                            if (chnp.Length > 0){
                                chnp += "零";
                            }
                            chnp += StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(parr[1])) + "分";
                        }
                        else
                        {
                            // Any other fen part, such as "50", always gets "零" before the
                            // converted number and "分".
                            chnp += "零";
                            chnp += StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(parr[1])) + "分";
                        }
                        ViewBag.CHNTotalPrice = chnp;
                    }
                }
            }
            // Success and error cases share one view, and only the ViewBag values or `errorMsg`
            // set above differ between them.
            return View("~/Views/app/ticket.cshtml");
        }
        #endregion
    }
}
