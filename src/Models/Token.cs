/*
 * Token stores one key with its wkey, token text, https value and update time, and keeps iCommon's
 * token list in step with the table. Init loads every stored non-empty token into iCommon. Set can
 * persist a token before registering it. GetHost picks the most recently updated key for a wkey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Wlniao;
using Wlniao.i;

namespace Models
{
    /// <summary>
    /// 授权的通行证
    /// </summary>
    public class Token
    {
        [Key]
        [Required]
        [StringLength(50)]
        public String key { get; set; }
        [StringLength(50)]
        public String wkey { get; set; }
        [StringLength(1000)]
        public String token { get; set; }

        public Int32 https { get; set; }

        public Int64 update { get; set; }

        /// <summary>
        /// 从数据库读取的参数设置
        /// </summary>
        public static void Init(Models.MyContext db = null)
        {
            // A context is created only when none is passed, and only that one is disposed at the
            // end.
            using var owned = db == null ? new MyContext() : null;
            if (db == null)
            {
                db = owned;
            }
            List<KeyValuePair<string, string>> Args = new List<KeyValuePair<string, string>>();
            // Rows with an empty token are skipped, so they are never registered.
            foreach (var token in db.Token.Where(a => !String.IsNullOrEmpty(a.token)).ToList())
            {
                Args.Add(new KeyValuePair<string, string>(token.key, token.token));
            }
            iCommon.SetToken(Args.ToArray());
        }
        /// <summary>
        /// 设置通行证
        /// </summary>
        public static void Set(string key, string wkey, string token, int https, bool save = false)
        {
            // An empty key makes the call do nothing.
            if (!String.IsNullOrEmpty(key))
            {
                if (save)
                {
                    using var db = new Models.MyContext();
                    var info = db.Token.Where(a => a.key == key).FirstOrDefault();
                    if (info == null)
                    {
                        info = new Token()
                        {
                            key = key,
                            wkey = wkey,
                            token = token,
                            https = https,
                            update = DateTools.GetUnix()
                        };
                        db.Add(info);
                    }
                    else if (!String.IsNullOrEmpty(token))
                    {
                        // An existing row changes only for a non-empty token that differs in token
                        // or wkey; https is overwritten only when the new value is above 0.
                        if (info.token != token || info.wkey != wkey)
                        {
                            if (https > 0)
                            {
                                info.https = https;
                            }
                            info.wkey = wkey;
                            info.token = token;
                            info.update = DateTools.GetUnix();
                            db.Update(info);
                        }
                    }
                    // iCommon is updated only when exactly one row was written, so an unchanged or
                    // skipped token leaves the in-memory entry as it was.
                    if (db.SaveChanges() == 1)
                    {
                        iCommon.SetToken(new KeyValuePair<string, string>(info.key, info.token));
                    }
                }
                else
                {
                    // Without save the pair goes straight to iCommon and the table is not touched.
                    iCommon.SetToken(new KeyValuePair<string, string>(key, token));
                }
            }
        }
        /// <summary>
        /// 获取最新的key，通过key确定域名
        /// </summary>
        public static string GetHost(string wkey, MyContext db = null)
        {
            if (!String.IsNullOrEmpty(wkey))
            {
                using var owned = db == null ? new MyContext() : null;
                if (db == null)
                {
                    db = owned;
                }
                // Prefers the newest row with a non-empty token and falls back to the newest row
                // of any kind. An empty wkey, or no row at all, returns an empty string.
                var info = db.Token.Where(a => a.wkey == wkey && !String.IsNullOrEmpty(a.token)).OrderByDescending(a => a.update).FirstOrDefault();
                if (info == null)
                {
                    info = db.Token.Where(a => a.wkey == wkey).OrderByDescending(a => a.update).FirstOrDefault();
                }
                if (info != null)
                {
                    return info.key;
                }
            }
            return "";
        }
    }
}
