using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 学生
    /// </summary>
    public class Student
    {
        /// <summary>
        /// 学生ID
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public String id { get; set; }
        /// <summary>
        /// Each Required string here rejects null and empty values on validation. Name is capped at
        /// 20 characters, tighter than the 50 allowed for keys, and idnumber and phone numbers also
        /// stop at 20.
        /// </summary>
        [Required]
        [StringLength(50)]
        public String wkey { get; set; }
        /// <summary>
        /// 组织
        /// </summary>
        [Required]
        [StringLength(50)]
        public String organ { get; set; }
        /// <summary>
        /// 班级ID
        /// </summary>
        [StringLength(50)]
        public String classes { get; set; }
        /// <summary>
        /// 学号
        /// </summary>
        [StringLength(50)]
        public String studentid { get; set; }
        /// <summary>
        /// 姓名
        /// </summary>
        [Required]
        [StringLength(20)]
        public String name { get; set; }
        /// <summary>
        /// 姓名拼音
        /// </summary>
        [StringLength(50)]
        public String pinying { get; set; }
        /// <summary>
        /// 性别 1.男、0.女
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 身份证号
        /// </summary>
        [StringLength(20)]
        public String idnumber { get; set; }
        /// <summary>
        /// 头像
        /// </summary>
        [StringLength(150)]
        public String avatar { get; set; }
        /// <summary>
        /// 生日年
        /// </summary>
        public int birthdayyear { get; set; }
        /// <summary>
        /// 生日月
        /// </summary>
        public int birthdaymonth { get; set; }
        /// <summary>
        /// 生日日
        /// </summary>
        public int birthdayday { get; set; }
        /// <summary>
        /// 入学年
        /// </summary>
        public int enrollmentyear { get; set; }
        /// <summary>
        /// 主要联系人关系
        /// </summary>
        [StringLength(30)]
        public String relationship1 { get; set; }
        /// <summary>
        /// 主要联系人，家长姓名或监护人姓名
        /// </summary>
        [StringLength(20)]
        public String parentname1 { get; set; }
        /// <summary>
        /// 主要联系人，家长电话
        /// </summary>
        [StringLength(20)]
        public String telnumber1 { get; set; }
        /// <summary>
        /// 其他联系人关系
        /// </summary>
        [StringLength(30)]
        public String relationship2 { get; set; }
        /// <summary>
        /// 其他联系人姓名
        /// </summary>
        [StringLength(20)]
        public String parentname2 { get; set; }
        /// <summary>
        /// 其他联系人手机号
        /// </summary>
        [StringLength(20)]
        public String telnumber2 { get; set; }
        /// <summary>
        /// 学生状态，0待审核；1已审核；2已退学
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 备注
        /// </summary> 
        [StringLength(1000)]
        public String remarks { get; set; }
        /// <summary>
        /// 是否已加密
        /// </summary>
        public int islock { get; set; }
        /// <summary>
        /// State, sex, islock, del and the birthday parts are plain ints without range attributes,
        /// so values outside the documented codes are accepted and an unset field reads as zero.
        /// The three birthday fields are never checked together as a date, so year 2021, month 2,
        /// day 30 passes.
        /// </summary>
        public int del { get; set; }
    }
}
