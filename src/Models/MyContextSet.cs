/*
 * Other half of the partial context, declaring one DbSet per entity. Each set exposes a table to
 * LINQ queries such as those in Classes.GetName and FeeOrder.WxPush.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Models
{
    public partial class MyContext : DbContext
    {
        /// <summary>
        /// 学期信息
        /// </summary>
        public DbSet<Term> Term { get; set; }
        /// <summary>
        /// Set names equal their entity type names, so inside an entity such as Classes the
        /// expression db.Classes resolves to this property.
        /// </summary>
        public DbSet<Grade> Grade { get; set; }
        /// <summary>
        /// 员工信息
        /// </summary>
        public DbSet<Staff> Staff { get; set; }
        /// <summary>
        /// 班级信息
        /// </summary>
        public DbSet<Classes> Classes { get; set; }
        /// <summary>
        /// 学生信息
        /// </summary>
        public DbSet<Student> Student { get; set; }
        /// <summary>
        /// 学生班级绑定
        /// </summary>
        public DbSet<Entrance> Entrance { get; set; }
        /// <summary>
        /// 支付流水
        /// </summary>
        public DbSet<Pay> Pay { get; set; }
        /// <summary>
        /// 退款流水
        /// </summary>
        public DbSet<Refund> Refund { get; set; }
        /// <summary>
        /// 缴费类型
        /// </summary>
        public DbSet<FeeScale> FeeScale { get; set; }
        /// <summary>
        /// 折扣券
        /// </summary>
        public DbSet<Discount> Discount { get; set; }
        /// <summary>
        /// 缴费单
        /// </summary>
        public DbSet<FeeOrder> FeeOrder { get; set; }
        /// <summary>
        /// FeeOrderDetail and FeeOrderMonthly rows refer to orders only through string ids; no
        /// navigation properties link them to FeeOrder.
        /// </summary>
        public DbSet<FeeOrderDetail> FeeOrderDetail { get; set; }
        public DbSet<FeeOrderMonthly> FeeOrderMonthly { get; set; }
        public DbSet<RetainerFee> RetainerFee { get; set; }
        public DbSet<Token> Token { get; set; }
    }
}
