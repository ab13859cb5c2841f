/*
 * Half of the EF Core context: it supplies new key values and points the context at the MySQL
 * connection string from DbConnectInfo.
 */
using System;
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
        /// Returns a GUID in its 36-character hyphenated form, which fits the 50-character id
        /// columns.
        /// </summary>
        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseMySql(DbConnectInfo.WLN_CONNSTR_MYSQL, new MariaDbServerVersion(new Version(10, 11)));
        }
    }
}
