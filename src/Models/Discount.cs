/*
 * Data-only entity for a discount granted to a student within a wkey and organ, optionally tied to
 * a fee scale. It holds the discount mode, its factor, an allowed use count and a review state;
 * nothing in this class applies these values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;

namespace Models
{
    public class Discount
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
        public string organ { get; set; }

        [Required]
        [StringLength(50)]
        public string student { get; set; }

        /// <summary>
        /// Only student is required; studentid and studentname may be stored as null.
        /// </summary>
        [StringLength(50)]
        public string studentid { get; set; }
        [StringLength(50)]
        public string studentname { get; set; }
        
        /// <summary>
        /// createsid and verifysid have no Required attribute, so either may be stored as null.
        /// </summary>
        [StringLength(50)]
        public string createsid { get; set; }
        [StringLength(50)]
        public string verifysid { get; set; }

        [StringLength(50)]
        public string feescale { get; set; }

        /// <summary>
        /// 模式：0按金额扣减，1按比例扣减
        /// </summary>
        public int mode { get; set; }
        /// <summary>
        /// 折扣比例
        /// </summary>
        public double quotiety { get; set; }
        /// <summary>
        /// 使用次数，0为无限制
        /// </summary>
        public int times { get; set; }
        /// <summary>
        /// 折扣理由
        /// </summary>
        [StringLength(500)]
        public string reasons { get; set; }

        /// <summary>
        /// 状态：0待审核，1已审核，2已使用，5正在使用，9动作失效
        /// </summary>
        public int state { get; set; }
        public long verify { get; set; }
        public long create { get; set; }
    }
}
