// Stand-in for Hugin, the Discord bot's service that Norvetec.Access's HuginBridge talks to. An HTTP server on
// 127.0.0.1 serving what the bridge calls (POST /event, GET /instructions?since=N, POST /instructions/ack; the secret
// in the X-Norvetec-Auth header), printing every event it receives. Its console lines act as the Discord side:
// `/claim CODE` matches a live link offer and queues a link instruction; the other lines queue moderation, chat relay,
// admin tier and hacksilver instructions. Start: dotnet NorvetecHugin.dll --port N --secret S
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class Hugin
{
    private const string Usage = "/user DISCORD_ID NAME | /claim CODE | /unlink ID | /ban ID REASON | /purge ID REASON | /unban ID | "
        + "/kick ID [REASON] | /say TEXT | /guildsay GUILD_ID TEXT | /tier ID TIER | /hacksilver ID AMOUNT | !quit";
    private static readonly object Gate = new object();
    private static readonly List<JObject> Instructions = new List<JObject>();
    private static readonly HashSet<string> Acked = new HashSet<string>();
    private static readonly Dictionary<string, (string player, string character, DateTime expires)> Offers =
        new Dictionary<string, (string, string, DateTime)>(StringComparer.OrdinalIgnoreCase);
    private static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 6);
    private static long _cursor;
    private static string _secret;
    // The Discord user typing at this console.
    private static string _userId = "100000000000000001";
    private static string _userName = "Hugo";

    public static int Main(string[] args)
    {
        var opts = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
        if (!opts.TryGetValue("port", out var port) || !opts.TryGetValue("secret", out _secret))
        {
            Console.WriteLine("usage: NorvetecHugin --port N --secret S");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => { while (true) { var ctx = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(ctx)); } }) { IsBackground = true }.Start();
        Console.WriteLine("[Hugin] Listening on http://127.0.0.1:" + port + "/ as Discord user " + _userName + " (" + _userId + ")");

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "!quit")
        {
            try { Handle(line.Trim()); }
            catch (Exception ex) { Console.WriteLine("[Hugin] " + line + " failed: " + ex.Message + "  (" + Usage + ")"); }
        }
        return 0;
    }

    private static void Serve(HttpListenerContext ctx)
    {
        int status = 200;
        string reply = "{}";
        string method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath;
        try
        {
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            lock (Gate)
            {
                if (ctx.Request.Headers["X-Norvetec-Auth"] != _secret)
                {
                    status = 401;
                    Console.WriteLine("[Hugin] Refused " + method + " " + path + ": wrong secret");
                }
                else if (method == "POST" && path == "/event") OnEvent(JObject.Parse(body));
                else if (method == "GET" && path == "/instructions")
                {
                    long since = long.Parse(ctx.Request.QueryString["since"] ?? "0");
                    var due = Instructions.Where(i => (long)i["cursor"] > since && !Acked.Contains((string)i["instruction_id"]));
                    reply = new JObject { ["instructions"] = new JArray(due), ["next_cursor"] = _cursor }.ToString(Formatting.None);
                }
                else if (method == "POST" && path == "/instructions/ack")
                {
                    var ids = JObject.Parse(body)["instruction_ids"].Select(t => (string)t).ToList();
                    Acked.UnionWith(ids);
                    Console.WriteLine("[Hugin] Acknowledged " + string.Join(", ", ids));
                }
                else status = 404;
            }
        }
        catch (Exception ex)
        {
            status = 400;
            Console.WriteLine("[Hugin] Bad request " + method + " " + path + ": " + ex.Message);
        }
        var bytes = Encoding.UTF8.GetBytes(reply);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private static void OnEvent(JObject evt)
    {
        Console.WriteLine("[Hugin] Event " + evt.ToString(Formatting.None));
        if ((string)evt["event"] == "link_offer")
            Offers[(string)evt["code"]] = ((string)evt["stable_player_id"], (string)evt["character_name"],
                DateTime.UtcNow.AddMinutes((int?)evt["ttl_minutes"] ?? 0));
    }

    /// <summary>One line typed on the Discord side.</summary>
    private static void Handle(string line)
    {
        if (line.Length == 0) return;
        var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => string.Join(" ", w.Skip(from));
        JObject Said() => new JObject { ["discord_id"] = _userId, ["discord_name"] = _userName };
        lock (Gate)
        {
            switch (w[0])
            {
                case "/user": _userId = w[1]; _userName = Rest(2); Console.WriteLine("[Hugin] Now typing as " + _userName + " (" + _userId + ")"); break;
                case "/claim":
                    if (!Offers.TryGetValue(w[1], out var offer) || offer.expires < DateTime.UtcNow)
                    {
                        Console.WriteLine("[Hugin] No live link offer with code " + w[1]);
                        break;
                    }
                    Offers.Remove(w[1]);
                    Console.WriteLine("[Hugin] " + _userName + " claimed code " + w[1] + " of " + offer.character + " (" + offer.player + ")");
                    Queue("link", offer.player, Said());
                    break;
                case "/unlink": Queue("unlink", w[1], new JObject()); break;
                case "/ban": Queue("ban", w[1], new JObject { ["reason"] = Rest(2), ["purge_builds"] = false }); break;
                case "/purge": Queue("ban", w[1], new JObject { ["reason"] = Rest(2), ["purge_builds"] = true }); break;
                case "/unban": Queue("unban", w[1], new JObject()); break;
                case "/kick": Queue("kick", w[1], new JObject { ["reason"] = Rest(2) }); break;
                case "/say": var s = Said(); s["message_text"] = Rest(1); Queue("chat_relay", null, s); break;
                case "/guildsay": var g = Said(); g["guild_id"] = w[1]; g["message_text"] = Rest(2); Queue("chat_relay", null, g); break;
                case "/tier": Queue("admin_tier", w[1], new JObject { ["tier"] = w[2] }); break;
                case "/hacksilver": Queue("hacksilver", w[1], new JObject { ["amount"] = long.Parse(w[2]) }); break;
                default: Console.WriteLine("[Hugin] Unknown line. " + Usage); break;
            }
        }
    }

    private static void Queue(string action, string player, JObject fields)
    {
        _cursor++;
        fields["cursor"] = _cursor;
        fields["instruction_id"] = Run + "-" + _cursor;
        fields["action"] = action;
        if (player != null) fields["stable_player_id"] = player;
        Instructions.Add(fields);
        Console.WriteLine("[Hugin] Queued " + action + " " + fields.ToString(Formatting.None));
    }
}
