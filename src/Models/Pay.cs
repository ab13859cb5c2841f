/*
 * Pay records one payment for a source document named by from and fromid, and only the from values
 * "retainer" and "feeorder" are acted on. ToPay finds or creates the Pay row for that source while
 * it is unpaid. It copies organ, student and amount from the source and issues a payid. PayCheck
 * asks iCommon.QueryWxPay about that payid and, when it is paid, fills in the payment fields. It
 * then calls updateFrom with the same context, so the Pay row, the source record and any discount
 * counters are saved by one SaveChanges. updateFrom can also run alone with its own context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Wlniao;
using Wlniao.i;
using Wlniao.Text;

namespace Models
{
    /// <summary>
    /// 支付单
    /// </summary>
    public class Pay
    {
        [Key]
        [Required]
        [StringLength(50)]
        public String id { get; set; }
        [Required]
        [StringLength(50)]
        public String wkey { get; set; }
        [Required]
        [StringLength(50)]
        public String organ { get; set; }
        [Required]
        [StringLength(50)]
        public String student { get; set; }
        [StringLength(50)]
        public String from { get; set; }
        [StringLength(50)]
        public String fromid { get; set; }
        /// <summary>
        /// Issued by CreatePayId when empty or when the payable amount changes; PayCheck queries
        /// the payment channel with it.
        /// </summary>
        [StringLength(50)]
        public String payid { get; set; }
        /// <summary>
        /// Amount to charge, set by ToPay from the source record; payamount holds what PayCheck
        /// gets back from the channel and defaults to 0.
        /// </summary>
        public double amount { get; set; }
        public int payway { get; set; }
        /// <summary>
        /// Zero means unpaid; ToPay treats paytime &gt; 0 as paid and stops recalculating the
        /// amount.
        /// </summary>
        public Int64 paytime { get; set; }
        public double payamount { get; set; }
        [StringLength(50)]
        public String payorder { get; set; }
        [StringLength(50)]
        public String payee { get; set; }
        [StringLength(500)]
        public String remarks { get; set; }
        public Int64 ticket { get; set; }
        public Int64 create { get; set; }
        /// <summary>
        /// 更新订单数据
        /// </summary>
        public void updateFrom(MyContext db = null)
        {
            // A context is created only when none is passed, and the using disposes only that one.
            // SaveChanges below also runs only for it, so a caller that passes db must save, as
            // PayCheck does.
            bool mydb = db == null;
            using var owned = mydb ? new MyContext() : null;
            if (mydb)
            {
                db = owned;
            }
            // Discount uses are consumed only while the stored FeeOrder still has ispay 0, so a
            // repeat call after the order was saved as paid does not decrement again.
            if (from == "feeorder" && db.FeeOrder.Any(a => a.wkey == wkey && a.id == fromid && a.ispay == 0))
            {
                string[] discountIds = db.FeeOrderDetail.Where(a => a.wkey == wkey && a.feeorder == fromid && !String.IsNullOrEmpty(a.discountid)).Select(a => a.discountid).ToArray();
                if (discountIds.Length > 0)
                {
                    // Only this student's discounts with times left are decremented, e.g. times 2
                    // drops to 1 and times 0 is left out. A discount listed on several detail rows
                    // is still decremented once, because the filter uses Contains.
                    List<Discount> discounts = db.Discount.Where(a => a.wkey == wkey && a.times > 0 && a.student == student && discountIds.Contains(a.id)).ToList();
                    if (discounts != null && discounts.Count > 0)
                    {
                        foreach (var discount in discounts)
                        {
                            discount.times--;
                        }
                        db.UpdateRange(discounts);
                    }
                }
            }
            if (from == "retainer")
            {
                RetainerFee data = db.RetainerFee.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                if (data != null)
                {
                    data.payid = id;
                    data.ispay = 1;
                    // balance is this student's other paid retainer amounts plus this one: other
                    // paid rows of 100 and 50 with this amount 30 give 180. The row itself is
                    // excluded by id != fromid, so it is not counted twice when already marked
                    // paid.
                    data.balance = db.RetainerFee.Where(a => a.wkey == wkey && a.student == student && a.ispay == 1 && a.id != fromid).Sum(a => a.amount) + data.amount;
                    // update is only touched when paytime actually changes.
                    if (data.paytime != paytime)
                    {
                        data.paytime = paytime;
                        data.update = Wlniao.DateTools.GetUnix();
                    }
                    db.Update(data);
                    if (mydb)
                    {
                        db.SaveChanges();
                    }
                }
            }
            else if (from == "feeorder")
            {
                FeeOrder data = db.FeeOrder.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                if (data != null)
                {
                    // paid takes the amount reported by the payment channel, not the computed
                    // order amount.
                    data.paid = payamount;
                    data.payid = id;
                    data.ispay = 1;
                    db.Update(data);
                    if (mydb)
                    {
                        db.SaveChanges();
                    }
                }
            }
        }
        public void CreatePayId()
        {
            // The payid is a yyMMddHHmmss timestamp followed by CreateRndStr(5), so ids made
            // within the same second differ only by the random part.
            payid = Wlniao.DateTools.Format("yyMMddHHmmss") + StringUtil.CreateRndStr(5);
        }
        public ApiResult<String> PayCheck(iCommon icommon)
        {
            ApiResult<String> apiResult = new ApiResult<String>();
            if (icommon != null)
            {
                ApiResult<Hashtable> queryRes = icommon.QueryWxPay(payid);
                // Only a successful query whose ispay value reads "true" in any letter case counts
                // as paid. Otherwise nothing is written and success stays false, as it also does
                // when icommon is null.
                if (queryRes.success && queryRes.data != null && queryRes.data.ContainsKey("ispay") && queryRes.data["ispay"].ToString().ToLower() == "true")
                {
                    using MyContext db = new MyContext();
                    payway = (int)PayInType.微信支付;
                    paytime = queryRes.data.ContainsKey("paytime") ? Wlniao.Convert.ToLong(queryRes.data["paytime"]) : Wlniao.DateTools.GetUnix();
                    // Missing fields fall back: paytime to the current Unix time, payamount to 0,
                    // payorder to empty. payee keeps its old value when absent.
                    payamount = queryRes.data.ContainsKey("payamount") ? Wlniao.Convert.ToDouble(queryRes.data["payamount"].ToString()) : 0;
                    payorder = queryRes.data.ContainsKey("payorder") ? queryRes.data["payorder"].ToString() : "";
                    if (queryRes.data.ContainsKey("payee"))
                    {
                        payee = queryRes.data["payee"].ToString();
                    }
                    // Update marks this Pay in db and updateFrom(db) adds the source changes
                    // without saving, so the one SaveChanges below commits both. Success means at
                    // least one row was written.
                    db.Update(this);
                    updateFrom(db);
                    apiResult.success = db.SaveChanges() > 0;
                }
            }
            return apiResult;
        }
        /// <summary>
        /// 生成支付链接，里的方法会自动更新支付单
        /// </summary>
        public static ApiResult<Models.Pay> ToPay(string wkey, string from, string fromid, iCommon icommon)
        {
            ApiResult<Models.Pay> Result = new ApiResult<Models.Pay>();
            // Both from and fromid are required; without them no database work is done.
            if (String.IsNullOrEmpty(from) || String.IsNullOrEmpty(fromid))
            {
                Result.message = "未指定要缴费的单据";
                return Result;
            }
            bool newpay = false;
            using MyContext db = new MyContext();
            // One Pay is reused per wkey, from and fromid. A row with an empty id is treated as
            // absent and replaced by a new one keyed with NewId.
            Result.data = db.Pay.Where(a => a.wkey == wkey && a.from == from && a.fromid == fromid).FirstOrDefault();
            if (Result.data == null || String.IsNullOrEmpty(Result.data.id))
            {
                newpay = true;
                Result.data = new Models.Pay
                {
                    wkey = wkey,
                    id = MyContext.NewId(),
                    from = from,
                    fromid = fromid,
                    amount = 0,
                    payid = "",
                    payway = 0,
                    payamount = 0,
                    payee = "",
                    remarks = "",
                    payorder = "",
                    ticket = 0,
                    paytime = 0,
                    create = Wlniao.DateTools.GetUnix(),
                };
            }
            string paycontent = "";
            double amount = 0;
            // Source data is reloaded only while unpaid, so a paid Pay keeps the amount it was
            // paid with.
            if (Result.data.paytime == 0)
            {
                if (Result.data.from == "retainer")
                {
                    Models.RetainerFee data = db.RetainerFee.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                    Result.data.organ = data.organ;
                    Result.data.student = data.student;
                    if (data.type == 1)
                    {
                        paycontent = "预缴充值";
                    }
                    else if (data.type == 2)
                    {
                        paycontent = "预缴定金";
                    }
                    else
                    {
                        // For retainer types other than 1 and 2 the student's name is used
                        // instead.
                        paycontent = db.Student.Where(a => a.wkey == data.wkey && a.id == data.student).Select(a => a.name).FirstOrDefault();
                    }
                    amount = data.amount;
                }
                else if (Result.data.from == "feeorder")
                {
                    Models.FeeOrder data = db.FeeOrder.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                    Result.data.organ = data.organ;
                    Result.data.student = data.student;
                    paycontent = data.content;
                    // A fee order's payable amount is fullprice minus discount, e.g. 120 - 20 =
                    // 100.
                    amount = data.fullprice - data.discount;
                }
                // Amounts are compared as two-decimal strings. Stored 100 and computed 100.004
                // both give "100.00" and keep the payid, while 100 against 90 issues a new payid
                // with amount 90. A computed amount of 0 or less never replaces an existing payid.
                if (String.IsNullOrEmpty(Result.data.payid) || (amount > 0 && Result.data.amount.ToString("F2") != amount.ToString("F2")))
                {
                    Result.data.CreatePayId();
                    Result.data.amount = amount;
                }
            }
            if (Result.data == null)
            {
                Result.message = "要支付的订单无效";
            }
            else if (Result.data.paytime > 0)
            {
                // An already-paid Pay is not saved here; updateFrom with its own context applies
                // the payment to the source record again and saves that.
                Result.data.updateFrom();
                Result.success = true;
                Result.message = "success";
            }
            else
            {
                if (newpay)
                {
                    db.Add(Result.data);
                }
                else
                {
                    db.Update(Result.data);
                }
                // Success requires exactly one written row, the Pay itself.
                if (db.SaveChanges() == 1)
                {
                    Result.success = true;
                    Result.message = "success";
                }
                else
                {
                    Result.message = "订单获取失败，请重试";
                }
            }
            return Result;
        }
    }
}
