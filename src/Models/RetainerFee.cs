/*
 * RetainerFee maps a prepaid amount for a student of an organ, with its type, purpose, remarks and
 * payment status. Pay.ToPay reads its organ, student, type and amount to build a payment.
 * Pay.updateFrom then marks it paid and fills payid, paytime, update and balance.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 预缴费，包括押金、充值等
    /// </summary>
    public class RetainerFee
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
        public double amount { get; set; }
        /// <summary>
        ///  1:充值;2:定金;9:其他
        /// </summary>
        public int type { get; set; }
        [StringLength(50)]
        public String purpose { get; set; }
        [StringLength(500)]
        public String remarks { get; set; }
        /// <summary>
        /// Set to 1 by Pay.updateFrom; only rows with ispay 1 count toward another row's balance.
        /// </summary>
        public int ispay { get; set; }
        [StringLength(50)]
        public String payid { get; set; }
        public Int64 create { get; set; }
        public Int64 update { get; set; }
        public Int64 paytime { get; set; }
        /// <summary>
        /// Total of the student's paid amounts, written at payment time by Pay.updateFrom.
        /// </summary>
        public double balance { get; set; }
    }
}
