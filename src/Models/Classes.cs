/*
 * Class entity keyed by id and scoped by wkey, organ and grade, with a static lookup that turns a
 * wkey and id pair into the class's name. The lookup uses the caller's context when one is passed
 * and otherwise a short-lived one of its own.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;

namespace Models
{
    public class Classes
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
        public string grade { get; set; }
        
        [Required]
        [StringLength(50)]
        public string name { get; set; }
        
        public int sort { get; set; }

        [StringLength(1000)]
        public string remarks { get; set; }

        public int state { get; set; }

        /// <summary>
        /// Returns the name of the row that matches both wkey and id. It returns an empty string
        /// when either argument is null or empty, or when no row matches. The empty-input check
        /// runs before any context is opened.
        /// </summary>
        public static string GetName(string wkey, string id, MyContext db = null)
        {
            if (string.IsNullOrEmpty(wkey) || string.IsNullOrEmpty(id))
            {
                return "";
            }
            // owned stays null when the caller supplies db, so the using disposes only a context
            // this method created and leaves the caller's context open.
            using var owned = db == null ? new MyContext() : null;
            if (db == null)
            {
                db = owned;
            }
            var model = db.Classes.Where(a => a.wkey == wkey && a.id == id).FirstOrDefault();
            if (model != null)
            {
                return model.name;
            }
            return "";
        }
    }
}
