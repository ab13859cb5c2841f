/*
 * Data-only entity for one line of a fee order: the fee scale charged, unit price, count, an
 * optional date range, a discount reference, and the stored discount and amount due. Nothing here
 * computes those last two. With price 300, count 3 and a discount of 100, the code that writes the
 * row must also store an amount of 800 to keep the documented price*count-discount rule.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Models
{
    public class FeeOrderDetail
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

        /// <summary>
        /// feeorder, feescale and feescalename are all required, so a line cannot be saved with any
        /// of them null.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string feeorder { get; set; }

        [Required]
        [StringLength(50)]
        public string feescale { get; set; }
        [Required]
        [StringLength(50)]
        public string feescalename { get; set; }
        
        /// <summary>
        /// 单价
        /// </summary>
        [Required]
        public double price { get; set; }
        /// <summary>
        /// 计数
        /// </summary>
        [Required]
        public double count { get; set; }
        /// <summary>
        /// 开始时间
        /// </summary>
        [StringLength(50)]
        public string begintime { get; set; }
        /// <summary>
        /// 结束时间
        /// </summary>
        [StringLength(50)]
        public string endtime { get; set; }
        /// <summary>
        /// 折扣id
        /// </summary>
        [StringLength(50)]
        public string discountid { get; set; }
        [StringLength(100)]
        public string remark { get; set; }

        /// <summary>
        /// 优惠(折扣)金额(单笔: price*count-discount = amount)
        /// </summary>
        public double discount { get; set; }
        /// <summary>
        /// 应收金额(单笔：price*count-discount)
        /// </summary>
        public double amount { get; set; }
    }
}
