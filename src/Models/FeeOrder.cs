/*
 * Fee order entity for a student's charge in a term, organ and class, with full price, discount,
 * paid total, payment state and push state. WxPush reads a template id from icommon settings and
 * loads the student by wkey and id. It resolves parent account sids from up to two phone numbers
 * and sends one template message per sid, with a link to the order view. It then writes the
 * outcome into pushstate and pushreturn and saves this order through the supplied context.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Wlniao.i;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Models
{
    /// <summary>
    /// 只是一个管理类，本身不涉及到金额的计算
    /// </summary>
    public class FeeOrder
    {
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        
        [Required]
        [StringLength(50)]
        public string wkey { get; set; }

        [Required]
        [StringLength(50)]
        public string term { get; set; }

        [Required]
        [StringLength(50)]
        public string organ { get; set; }

        [Required]
        [StringLength(50)]
        public string classes { get; set; }

        [Required]
        [StringLength(50)]
        public string student { get; set; }

        [StringLength(200)]
        public string content { get; set; }

        /// <summary>
        /// 总金额
        /// </summary>
        public double fullprice { get; set; }
        /// <summary>
        /// 优惠金额（折扣）
        /// </summary>
        public double discount { get; set; }
        /// <summary>
        /// 已支付金额
        /// </summary>
        public double paid { get; set; }
        
        /// <summary>
        /// 是否已缴纳:0未缴纳；1已缴纳；2部分缴纳；3逾期未付；4全额退款；5部分退款
        /// </summary>
        [Required]
        public int ispay { get; set; }

        [Required]
        public int monthly { get; set; }

        [StringLength(50)]
        public string payid { get; set; }
        [StringLength(500)]
        public string remarks { get; set; }

        public long create { get; set; }
        /// <summary>
        /// 推送模板消息状态: 0和1标识推送失败，2表示后台排队中，3推送成功
        /// </summary>
        public int pushstate { get; set; }
        [StringLength(500)]
        public string pushreturn { get; set; }

        /// <summary>
        /// 微信推送缴费清单
        /// </summary>
        /// <param name="icommon"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public ApiResult<string> WxPush(iCommon icommon, MyContext db)
        {
            var result = new ApiResult<string>();
            // A null icommon yields an empty template id and an early return, so every later use
            // of icommon runs with a non-null instance.
            string tempid = icommon == null ? "" : icommon.Setting("WxFeeOrderNoticeCode", "");
            if (string.IsNullOrEmpty(tempid))
            {
                result.message = "推送失败：消息模板未设置，请前往公众平台获取";
                return result;
            }
            // If no student matches, nothing is saved and only the failure message is returned.
            var stu = db.Student.Where(a => a.wkey == wkey && a.id == student).FirstOrDefault();
            if(stu != null)
            {
                // Each phone number that resolves to a non-empty sid adds one entry. If both
                // numbers resolve to the same sid, it is added twice and that account gets two
                // pushes.
                List<string> sids = new List<string>();
                if (!string.IsNullOrEmpty(stu.telnumber1))
                {
                   var sid = User.GetSidByMobile(icommon, stu.telnumber1);
                    if (!string.IsNullOrEmpty(sid))
                    {
                        sids.Add(sid);
                    }
                }
                if (!string.IsNullOrEmpty(stu.telnumber2))
                {
                    var sid = User.GetSidByMobile(icommon, stu.telnumber2);
                    if (!string.IsNullOrEmpty(sid))
                    {
                        sids.Add(sid);
                    }
                }
                // pushstate 1 records that no parent account was found, and the order is still
                // saved below with this state.
                if(sids.Count == 0)
                {
                    pushstate = 1;
                    result.message = "推送失败：学员未绑定家长账号";
                }
                else
                {
                    // The iAppUrl environment value takes precedence, and the host reported by
                    // icommon is used only when it is empty.
                    var url = Program.iAppUrl;
                    if (string.IsNullOrEmpty(Program.iAppUrl))
                    {
                        url = icommon.AppHost(iCommon.iApp);
                    }
                    if (string.IsNullOrEmpty(url))
                    {
                        pushstate = 0;
                        result.message = "推送失败：公众号链接未配置";
                    }
                    else
                    {
                        // The link targets the wx/orderview action and carries the icommon host
                        // and this order's id as query values.
                        url = url + "/wx/orderview?ihost=" + icommon.Host + "&id=" + id;
                        foreach (var sid in sids)
                        {
                            List<string> data = new List<string>();
                            data.Add(stu.name);
                            data.Add(content);
                            // The amount shown is fullprice minus discount to two decimals, so 120
                            // and 20 give "100.00" followed by the unit and suffix. The paid total
                            // is not subtracted.
                            data.Add((fullprice - discount).ToString("F2") + "元@@ff6a00");
                            var wxResult = icommon.WxPush(sid, tempid, "尊敬的学生家长，你有一张待缴费清单@@1d76b1", "点击“详情”可查看缴费明细", url, data.ToArray());
                            if (wxResult.success)
                            {
                                pushstate = 3;
                                pushreturn = wxResult.message;
                                result.success = true;
                                result.message = "任务提交成功，将在后台推送";
                            }
                            else
                            {
                                // A failed send sets pushstate to 2 and records its reply only
                                // while pushstate is not already 3, whether that 3 came from an
                                // earlier sid or a previous call. One success among several sids
                                // therefore keeps state 3 and result.success true, while
                                // result.message ends up as the last sid's reply.
                                if (pushstate < 3)
                                {
                                    pushstate = 2;
                                    pushreturn = wxResult.message;
                                    result.message = wxResult.message;
                                }
                                else
                                {
                                    result.message = wxResult.message;
                                }
                            }
                        }
                    }
                }
                // Update marks every column of this entity as modified, so the whole row is
                // written, not just the push fields.
                db.Update(this);
                db.SaveChanges();
            }
            else
            {
                result.message = "学员信息加载失败，请稍后再试";
            }
            return result;
        }
    }
}
