/*
 * Staff maps one staff member of an organ within a wkey. It holds the name, sex as an int, an
 * avatar string of up to 150 characters, a position, a type and an int del column. id is the
 * required key, and the Required and StringLength attributes set which columns must be present and
 * how long each string may be.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// 员工
    /// </summary>
    public class Staff
    {
        /// <summary>
        /// 员工ID
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public String id { get; set; }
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
        /// 姓名
        /// </summary>
        [Required]
        [StringLength(50)]
        public String name { get; set; }
        /// <summary>
        /// 性别 1.男、0.女
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 头像
        /// </summary>
        [StringLength(150)]
        public String avatar { get; set; }
        /// <summary>
        /// 职位
        /// </summary>
        [StringLength(50)]
        public String position { get; set; }
        /// <summary>
        /// type is free text of up to 50 characters, not an int code like sex.
        /// </summary>
        [StringLength(50)]
        public String type { get; set; }
        public int del { get; set; }
    }
}
