/*
 * Fills the view bag with "yyyy-MM-dd" date strings relative to the current time: today,
 * yesterday, and the start and end of the current and previous month, the current and previous
 * quarter, and the previous year. It then renders the fee chart view.
 */
using System;
using System.Text;
using Wlniao;
using Wlniao.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        public IActionResult feechart() {
            var now = Wlniao.DateTools.GetNow();
            // Zero-based offset of the quarter's first month from January. May gives 5/3*3 = 3
            // (April). June gives 6, so the next line reduces multiples of three to 3.
            var quarterOffset = now.Month/3*3;
            if (now.Month%3==0)quarterOffset -= 3;
            ViewBag.Today = now.ToString("yyyy-MM-dd");
            ViewBag.Yeserday = now.AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.MonthStart = now.ToString("yyyy-MM-01");
            // Month end is the first of next month minus one day, so month lengths and leap years
            // need no table.
            ViewBag.MonthEnd = Wlniao.DateTools.Convert(now.AddMonths(1).ToString("yyyy-MM-01")).AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.QuarterStart = new DateTime(now.Year,1,1).AddMonths(quarterOffset).ToString("yyyy-MM-01");
            ViewBag.QuarterEnd = new DateTime(now.Year,1,1).AddMonths(quarterOffset + 3).AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.PrevYearStart = now.AddYears(-1).ToString("yyyy-01-01");
            ViewBag.PrevYearEnd = now.AddYears(-1).ToString("yyyy-12-31");
            ViewBag.PrevMonthStart = now.AddMonths(-1).ToString("yyyy-MM-01");
            ViewBag.PrevMonthEnd = Wlniao.DateTools.Convert(now.ToString("yyyy-MM-01")).AddDays(-1).ToString("yyyy-MM-dd");
            // In the first quarter the offset becomes -3, which steps back to October of the
            // previous year, so AddMonths handles the year rollover.
            ViewBag.PrevQuarterStart = new DateTime(now.Year,1,1).AddMonths(quarterOffset - 3).ToString("yyyy-MM-01");
            ViewBag.PrevQuarterEnd = new DateTime(now.Year,1,1).AddMonths(quarterOffset).AddDays(-1).ToString("yyyy-MM-dd");
            return View("~/Views/charge/feechart.cshtml");
        }
    }
}
