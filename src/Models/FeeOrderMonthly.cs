/*
 * Data-only entity for one month's share of a fee, tied to an order id, a detail id and a fee
 * scale. It holds the year and month, price, count, amount, a sid, a lock flag and a creation
 * value; nothing here derives amount from price and count.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Models
{
    /// <summary>
    /// 按月缴费类
    /// </summary>
    public class FeeOrderMonthly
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
        public string orderid { get; set; }

        [Required]
        [StringLength(50)]
        public string detailid { get; set; }

        [Required]
        [StringLength(50)]
        public string feescale { get; set; }

        /// <summary>
        /// Year and month are separate ints, so a month's row is found by matching both fields
        /// rather than a single date value.
        /// </summary>
        [Required]
        public int year { get; set; }

        [Required]
        public int month { get; set; }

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

        [Required]
        public double amount { get; set; }

        [Required]
        [StringLength(50)]
        public string sid { get; set; }

        public int islock { get; set; }
        public long create { get; set; }
    }
}
