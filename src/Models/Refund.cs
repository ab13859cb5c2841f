/*
 * Refund maps one refund record for a student of an organ. It holds who created and who verified
 * it through createsid and verifysid, and the fee scale by id and by name. It also keeps a count,
 * an amount, the reasons text, a state and two Int64 values, verify and create. The attributes
 * make id the required key and cap each string column at the length given.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 退款记录
    /// </summary>
    public class Refund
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
        public String createsid { get; set; }
        [StringLength(50)]
        public String verifysid { get; set; }
        [StringLength(50)]
        public String feescale { get; set; }
        [StringLength(50)]
        public String feescalename { get; set; }
        public double count { get; set; }
        public double amount { get; set; }
        [StringLength(500)]
        public String reasons { get; set; }
        public int state { get; set; }
        public Int64 verify { get; set; }
        public Int64 create { get; set; }
    }
}
