// Stands in for the weixin platform API (access token, jsapi ticket, menu create) on loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using EasyGame;

namespace WXApi
{
    /// <summary>
    /// Answers the token, ticket and menu routes under the prefix given as the first argument,
    /// issuing a fresh random token or ticket on each call, and then blocks in Run so that the
    /// process keeps serving.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var json = new JavaScriptSerializer();
            var holder = new WebServiceHolder();
            string token = null;
            // Prints each request and its reply; only the newest token is valid.
            void Serve(string method, string path, Func<WebServiceContext, object> handler)
            {
                holder.AddAction(method, path, ctx =>
                {
                    var valid = path.EndsWith("token") || (token != null && ctx.QueryString["access_token"] == token);
                    var reply = json.Serialize(valid ? handler(ctx) : new { errcode = 40001, errmsg = "invalid access_token" });
                    Log.Info("{0} {1} -> {2}", method, path, reply);
                    ctx.SendResponse(reply, "application/json");
                });
            }
            holder.AddHostUrl(args[0]);
            Serve("GET", "/cgi-bin/token", ctx =>
            {
                if (new[] { "appid", "secret" }.Any(key => string.IsNullOrEmpty(ctx.QueryString[key])))
                    return new { errcode = 41002, errmsg = "appid or secret missing" };
                token = Guid.NewGuid().ToString("N");
                return new { access_token = token, expires_in = 7200 };
            });
            Serve("GET", "/cgi-bin/ticket/getticket", ctx => new { errcode = 0, ticket = Guid.NewGuid().ToString("N") });
            Serve("POST", "/cgi-bin/menu/create", ctx =>
            {
                ctx.ReadBody();
                try
                {
                    if (json.Deserialize<Dictionary<string, object>>(ctx.RequestBody).ContainsKey("button"))
                        return new { errcode = 0, errmsg = "ok" };
                }
                catch
                {
                }
                return new { errcode = 47001, errmsg = "data format error" };
            });
            holder.Launch();
            Log.Info("listening on {0}", args[0]);
            new ServiceContext().Run();
        }
    }
}
