// Stand-in for the SylaVia service (not the real one): a small HTTP server bound to 127.0.0.1.
// GET ?restaurant_id=ID answers {"success":true,"actions":[...]} with the commands that the JSON
// commands file holds for that restaurant ({"ID": [command, ...]}) and that were not handed out yet;
// the file is read again on every GET, so commands appended to it go out on the next poll.
// Every POST body (the plug-in's answers) is printed on one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SylaViaService
{
    public class Service : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string commandsFile;
        readonly Dictionary<string, int> handedOut = new Dictionary<string, int>();

        /// <summary>The POST bodies received, in order.</summary>
        public readonly List<string> Posted = new List<string>();

        public Service(string prefix, string commandsFile)
        {
            this.commandsFile = commandsFile;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                if (context.Request.HttpMethod == "POST")
                {
                    var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (Posted)
                        Posted.Add(body);
                    Console.WriteLine($"POST {body}");
                    answer = "{\"success\":true}";
                }
                else
                {
                    var restaurant = context.Request.QueryString["restaurant_id"] ?? "";
                    answer = JsonConvert.SerializeObject(new { success = true, actions = TakeCommands(restaurant) });
                    Console.WriteLine($"GET restaurant_id={restaurant}: {answer}");
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        List<JToken> TakeCommands(string restaurant)
        {
            var all = File.Exists(commandsFile) ? JObject.Parse(File.ReadAllText(commandsFile))[restaurant]?.ToList() ?? new List<JToken>() : new List<JToken>();
            handedOut.TryGetValue(restaurant, out var count);
            handedOut[restaurant] = Math.Max(count, all.Count);
            return all.Skip(count).ToList();
        }

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Использование: mono SylaViaService.exe <команды.json> [http://127.0.0.1:8085/]");
                return;
            }
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8085/";
            using (new Service(prefix, Path.GetFullPath(args[0])))
            {
                Console.WriteLine($"SylaVia stand-in listens on {prefix}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
