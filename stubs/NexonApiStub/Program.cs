// Stand-in for the game's open API, which these machines cannot reach. It is not a rebuild of that
// server: it serves the three GET paths of AppSettings' defaults for the characters in
// characters.json, checks the x-nxopen-api-key header, and answers errors as HTTP 400 with an
// error code, so that 장비 조회 (NexonApi, ApiProfile) runs against it.
// Usage: NexonApiStub [PORT=5080] [KEY=test-key]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string key = args.Length > 1 ? args[1] : "test-key";
using var listener = ApiStub.Start(port, key);
Console.WriteLine($"API stand-in on http://127.0.0.1:{port}/ (key: {key}); Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);

public static class ApiStub
{
    public const string WrongKey = "OPENAPI00005";
    public const string BadParameter = "OPENAPI00004";

    /// <summary>Starts serving on 127.0.0.1:port until the returned listener is closed.</summary>
    public static HttpListener Start(int port, string key)
    {
        var characters = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "characters.json")))!.AsArray();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // closed
                var (status, body) = Answer(ctx.Request, key, characters);
                var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    static (int, JsonNode) Answer(HttpListenerRequest req, string key, JsonArray characters)
    {
        if (req.Headers["x-nxopen-api-key"] != key)
            return Error(WrongKey, "invalid api key");
        var query = HttpUtility.ParseQueryString(req.Url!.Query);
        JsonNode? Character(string field, string? value) =>
            characters.FirstOrDefault(c => value != null && (string?)c![field] == value);

        switch (req.Url.AbsolutePath.TrimEnd('/'))
        {
            case "/heroes/v2/id":
                var byName = Character("name", query["character_name"]);
                return byName == null ? Error(BadParameter, "unknown character name")
                    : (200, new JsonObject { ["ocid"] = (string?)byName["ocid"] });
            case "/heroes/v2/character/item-equipment":
            case "/heroes/v2/character/stat":
                var byOcid = Character("ocid", query["ocid"]);
                string field = req.Url.AbsolutePath.Contains("stat") ? "stat" : "item_equipment";
                return byOcid == null ? Error(BadParameter, "unknown ocid")
                    : (200, new JsonObject { [field] = byOcid[field]!.DeepClone() });
            default:
                return Error(BadParameter, "unknown path");
        }
    }

    static (int, JsonNode) Error(string code, string message)
        => (400, new JsonObject { ["error"] = new JsonObject { ["name"] = code, ["message"] = message } });
}
