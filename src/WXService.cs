/*
 * Runs a WeChat callback endpoint and keeps the access token and jsapi ticket current for the
 * service manager. Launch registers the handlers, starts the web holder, and refreshes the token
 * at once and then hourly. UpdateToken fetches the access token, uses it to fetch the ticket, and
 * pushes both as JSON. Both handlers first pass checkSign, which recomputes the request's SHA-1
 * signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml;
using EasyGame;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace wxTokenService
{
    /// <summary>
    /// Operations that Program passes to LaunchCmdline so they can be invoked as commands.
    /// </summary>
    public interface ICmdline
    {

        void ConnectServiceManager(string ip, int port, string sessionId);
        void Launch(string host);
        void UpdateToken();

        void CreateMenu(string fn);
    }
    class WXService : ServiceBase,ICmdline
    {

        AppSetting Setting = EasyGame.Configuration<AppSetting>.AppSettings;
        
        public  WXService()
            : base(ProtocolFlag.NONE)

        {

        }


        WebServiceHolder _holder;

        /// <summary>
        /// Set only by UpdateToken and read by CreateMenu and the ticket request.
        /// </summary>
        string access_token;

        public void ConnectServiceManager(string ip, int port, string sessionId)
        {
            base.ConnectServiceManager(ip, port, sessionId, null);
            // The status moves on from RUNNING to PROVIDING once Launch has started the web
            // holder.
            base.UpdateStatus(ServiceStatus.RUNNING);

        }

        public void CreateMenu(string fn)
        {
            string cmd = File.ReadAllText(fn);
            // UpdateToken must run first. Otherwise access_token is null, and string.Format
            // inserts an empty string into the URL.
            string url = string.Format(Setting.createMenuUrl, this.access_token);
            var result = WebHelper.Post(url, cmd, "application/json", null);
            Log.Info("CreateMenu result: {0}", result);
        }

        public void UpdateToken()
        {
            
            Log.Debug("UpdateToken...");
            var result = WebHelper.Get(this.Setting.wxAccessTokenUrl, null);
            Log.Debug("AccessToken received.");
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> dict = js.Deserialize<Dictionary<string, object>>(result);
            // If the reply has no access_token key, this throws KeyNotFoundException and the
            // ticket is not requested.
            this.access_token = (string)dict["access_token"];
            result = WebHelper.Get(string.Format(this.Setting.wxJSTokenUrl, this.access_token), null);
            Log.Debug("jsapiTicket received.");
            dict = js.Deserialize<Dictionary<string, object>>(result);
            object ticket = dict["ticket"];
            // Doubled braces produce literal braces. For example, token abc and ticket xyz give
            // {"access_token":"abc","jsapi_ticket":"xyz" }.
            string json = string.Format("{{\"access_token\":\"{0}\",\"jsapi_ticket\":\"{1}\" }}", this.access_token, ticket);
            this.ServiceManager.UpdateCustumInfo(json);
            // The same JSON is stored as custom info and broadcast under "ticketUpdate".
            this.ServiceManager.Broadcast("ticketUpdate", json);

        }

        public void Launch(string host)
        {

            Log.Info("launch service....");


            
            this._holder = new WebServiceHolder();
            this._holder.AddHostUrl(host);
            var uri = new Uri(host);
            Log.Debug("local path: {0}", uri.LocalPath);
            _holder.AddAction("GET", uri.LocalPath + "event", OnWXEventGet);
            _holder.AddAction("POST", uri.LocalPath + "event", OnWXEventPost);

            _holder.Launch();


            base.UpdateStatus(ServiceStatus.PROVIDING);

            base.SetTimer(1000, -1, () =>
            {
                this.ServiceManager.UploadMonitorData(DateTime.Now, new MonitorSampleData[] { });
            });

            // This first fetch fills the token immediately instead of waiting for the timer, whose
            // 3600000 ms is one hour.
            UpdateToken();
            base.SetTimer(3600000, -1, () =>
            {

                UpdateToken();

            });


        }


        bool checkSign(WebServiceContext ctx)
        {
           
            string signature = ctx.QueryString["signature"];
            string timestamp = ctx.QueryString["timestamp"];
            string nonce = ctx.QueryString["nonce"];
            var tmpArr = new[] { Setting.token, timestamp, nonce };
            // The three strings are sorted and joined before hashing. For example, token b,
            // timestamp 3 and nonce a become 3ab.
            Array.Sort(tmpArr);
            string tmpStr = string.Join("", tmpArr);
            var sha1 = SHA1.Create();
            var hashBytes =  sha1.ComputeHash(Encoding.UTF8.GetBytes(tmpStr));
            sha1.Dispose();
            // Each byte becomes two lowercase hex digits, giving 40 characters. The comparison
            // below is case-sensitive.
            var sign = string.Join("", hashBytes.Select(h => h.ToString("x2")));
            if (signature != sign)
            {
                Log.Warning("sign mismatch: {0}!={1}", sign,signature);
                return false;
            }

            return true;
        }

        private XmlElement OpenXML(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external resources that the XML refers
            // to.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        void OnWXEventPost(WebServiceContext ctx)
        {
            try
            {
                if (checkSign(ctx))
                {
                    ctx.ReadBody();
                    // The parsed element is discarded. Malformed XML throws and is caught below,
                    // and no response is sent.
                    OpenXML(ctx.RequestBody);

                    ctx.SendResponse("", "text/html");
                }
                else
                {
                    ctx.SendHttpError(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception e)
            {
                Log.Error("onwxevent error: {0}\ncall stack: {1}", e.Message, e.StackTrace);
            }
        }

        void OnWXEventGet(WebServiceContext ctx)
        {

            try
            {
                // For the GET handshake, echostr is echoed back only when the signature matches.
                // Otherwise the body is empty.
                var echostr = ctx.QueryString["echostr"];
                if (checkSign(ctx))
                    ctx.SendResponse(echostr, "text/html");
                else
                ctx.SendResponse("", "text/html");
            }
            catch (Exception e)
            {
                Log.Error("onwxevent error: {0}\ncall stack: {1}", e.Message, e.StackTrace);
            }
        }
     
    
    }
}
