/*
 * Term maps one year and term row with its state and creation time and builds a display name from
 * year and term in memory.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;

namespace Models
{
    /// <summary>
    /// 学年学期
    /// </summary>
    public class Term
    {
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        [Required]
        [StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 学年
        /// </summary>
        public int year { get; set; }
        /// <summary>
        /// 学期
        /// </summary>
        public int term { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }
        /// <summary>
        /// 状态-1无效;0未启用;1已启用
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 学年学期名称组合
        /// </summary>
        [NotMapped]
        public string name
        {
            // name is built on each read and is not stored because of NotMapped. It stays empty
            // when year is 0 or less. Otherwise the callback given to Switch puts the year and 年
            // before the season text from the Case matching term, so year 5 with term 3 reads 5年秋.
            get
            {
                var termname = "";
                if (year > 0)
                {
                    term.Switch<int, string>((s) =>
                    {
                        termname = year + "年" + s;
                    }).Case(1, "春").Case(2, "夏").Case(3, "秋").Case(4, "冬").Default("");
                }
                return termname;
            }
        }
    }
}
