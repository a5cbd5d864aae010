// Stands in for the EasyGame framework; the service manager link sends a line of text a call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EasyGame
{
    /// <summary>
    /// Imitates the framework with a single action queue: the Cmdline thread turns each input line
    /// into a reflective method call, timers and Exit also add actions, and Run executes them one
    /// at a time on the calling thread until the exit action clears its flag. Web requests do not
    /// pass through that queue; the Web thread dispatches each one by method and path, or answers
    /// 404. Configuration loads and saves settings as JSON, and a settings file that fails to load
    /// leaves the defaults in place.
    /// </summary>
    public static class Log
    {
        static void Write(string level, string format, object[] args)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, Thread.CurrentThread.Name, string.Format(format, args));
        }

        public static void Debug(string format, params object[] args) { Write("DEBUG", format, args); }
        public static void Info(string format, params object[] args) { Write("INFO", format, args); }
        public static void Warning(string format, params object[] args) { Write("WARN", format, args); }
        public static void Error(string format, params object[] args) { Write("ERROR", format, args); }
        public static void Fatal(string format, params object[] args) { Write("FATAL", format, args); }
    }

    public static class Configuration<T> where T : new()
    {
        public static T AppSettings = new T();

        public static bool Load(string file)
        {
            try
            {
                AppSettings = new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(file));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Save(string file)
        {
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(AppSettings));
        }
    }

    public class ServiceContext
    {
        internal static readonly BlockingCollection<Action> Actions = new BlockingCollection<Action>();
        bool running = true;

        public void LaunchCmdline(Type type, object target)
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Trim().Split(' ');
                    var method = type.GetMethod(words[0]);
                    var parameters = method?.GetParameters();
                    if (words[0] == "exit")
                        Exit();
                    else if (parameters?.Length == words.Length - 1)
                        Actions.Add(() => method.Invoke(target, parameters.Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType)).ToArray()));
                    else
                        Log.Warning("unknown command: {0}", line);
                }
            }) { IsBackground = true, Name = "Cmdline" }.Start();
        }

        public void Run()
        {
            while (running)
            {
                try
                {
                    Actions.Take()();
                }
                catch (Exception e)
                {
                    Log.Error("failed: {0}", (e as System.Reflection.TargetInvocationException)?.InnerException ?? e);
                }
            }
        }

        public void Exit()
        {
            Actions.Add(() => running = false);
        }
    }

    public enum ProtocolFlag { NONE }

    public enum ServiceStatus { RUNNING, PROVIDING }

    public class MonitorSampleData { }

    public class ServiceManager
    {
        internal StreamWriter Writer;

        internal void Send(string line) { Writer?.WriteLine(line); }
        public void UpdateCustumInfo(string json) { Send("info " + json); }
        public void Broadcast(string name, string json) { Send("broadcast " + name + " " + json); }
        public void UploadMonitorData(DateTime time, MonitorSampleData[] samples) { Send("monitor " + time.ToString("s") + " " + samples.Length); }
    }

    public class ServiceBase
    {
        readonly List<Timer> timers = new List<Timer>();
        protected readonly ServiceManager ServiceManager = new ServiceManager();

        public ServiceBase(ProtocolFlag flag) { }

        public void ConnectServiceManager(string ip, int port, string sessionId, object options)
        {
            ServiceManager.Writer = new StreamWriter(new TcpClient(ip, port).GetStream()) { AutoFlush = true, NewLine = "\n" };
            ServiceManager.Send("login " + sessionId);
        }

        public void UpdateStatus(ServiceStatus status)
        {
            ServiceManager.Send("status " + status);
        }

        public void SetTimer(int ms, int count, Action action)
        {
            timers.Add(new Timer(_ =>
            {
                if (count < 0 || count-- > 0)
                    ServiceContext.Actions.Add(action);
            }, null, ms, ms));
        }

        public void Close()
        {
            timers.ForEach(t => t.Dispose());
            ServiceManager.Writer?.Dispose();
        }
    }

    public static class WebHelper
    {
        public static string Get(string url, object options)
        {
            return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url);
        }

        public static string Post(string url, string body, string contentType, object options)
        {
            return new WebClient { Encoding = Encoding.UTF8, Headers = { [HttpRequestHeader.ContentType] = contentType } }.UploadString(url, body);
        }
    }

    public class WebServiceHolder
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Action<WebServiceContext>> actions = new Dictionary<string, Action<WebServiceContext>>();

        public void AddHostUrl(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void AddAction(string method, string path, Action<WebServiceContext> handler)
        {
            actions[method + " " + path] = handler;
        }

        public void Launch()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = new WebServiceContext { Http = listener.GetContext() };
                    if (actions.TryGetValue(ctx.Http.Request.HttpMethod + " " + ctx.Http.Request.Url.AbsolutePath, out var action))
                        action(ctx);
                    else
                        ctx.SendHttpError(HttpStatusCode.NotFound);
                }
            }) { IsBackground = true, Name = "Web" }.Start();
        }
    }

    public class WebServiceContext
    {
        internal HttpListenerContext Http;
        public string RequestBody;

        public NameValueCollection QueryString { get { return Http.Request.QueryString; } }

        public void ReadBody()
        {
            RequestBody = new StreamReader(Http.Request.InputStream, Encoding.UTF8).ReadToEnd();
        }

        public void SendResponse(string body, string contentType)
        {
            Http.Response.ContentType = contentType;
            Http.Response.Close(Encoding.UTF8.GetBytes(body), false);
        }

        public void SendHttpError(HttpStatusCode status)
        {
            Http.Response.StatusCode = (int)status;
            Http.Response.Close();
        }
    }
}
