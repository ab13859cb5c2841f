/*
 * Data-only entity that links a term and organ under a wkey to an optional student, class and
 * entry-time string, plus a lock flag and a creation value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Models
{
    public class Entrance
    {
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        
        [Required]
        [StringLength(50)]
        public string wkey { get; set; }
        
        /// <summary>
        /// Unlike term and organ, student and classes carry no Required attribute, so either may be
        /// stored as null.
        /// </summary>
        [StringLength(50)]
        public string student { get; set; }

        [Required]
        [StringLength(50)]
        public string term { get; set; }
        
        [Required]
        [StringLength(50)]
        public string organ { get; set; }
        
        [StringLength(50)]
        public string classes { get; set; }

        [StringLength(50)]
        public string entertime { get; set; }

        public int islock { get; set; }
        public long create { get; set; }
    }
}
