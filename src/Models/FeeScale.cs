/*
 * Fee scale entity naming a charge within a wkey and organ, with an optional fee number, a unit
 * price, remarks and a state.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Models
{
    public class FeeScale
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
        public string name { get; set; }

        [StringLength(50)]
        public string feenumber { get; set; }
        
        public double price { get; set; }
        [StringLength(500)]
        public string remarks { get; set; }

        /// <summary>
        /// count and date are NotMapped, so they exist only on loaded instances for in-memory use
        /// and are lost when the row is saved and reloaded.
        /// </summary>
        [NotMapped]
        public double count { get; set; }
        [NotMapped]
        public string date { get; set; }

        public int state { get; set; }
    }
}
