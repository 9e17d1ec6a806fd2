// Stand-in for the cloud services the program calls, which can't be had here: the Firebase Auth REST API (sign-up,
// sign-in with a password, password-reset email, secure-token refresh), Firestore's REST documents, the device
// licensing functions, the Stripe billing functions and the Queensland spatial layers (address, council, parcel,
// postcode; answered from the made-up parcels of parcels.json beside it). It serves them on 127.0.0.1 under one base
// address; the program reaches it when LITTLEHELPER_CLOUD holds that address (src/Scripts/CloudEndpoints.cs), each
// service's address as written following the base: http://127.0.0.1:8085/identitytoolkit.googleapis.com/v1/accounts:signUp, ...
// Accounts and Firestore documents are kept in memory while it runs. The licence always refuses (AccessLevel always
// reads 0), there is no update manifest, and billing and devices answer unpaid and refuse.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class CloudStandIn
{
    public static void Main(string[] args)
        => Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8085").WaitForShutdown();

    private static readonly Dictionary<string, (string Uid, string Password)> Accounts = new();
    private static readonly Dictionary<string, string> RefreshTokens = new(); // token -> uid
    private static readonly Dictionary<string, JsonObject> Documents = new();  // path -> fields

    public static IHost Start(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        app.Run(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            (int status, JsonObject json) answer;
            lock (Accounts) answer = Answer(ctx.Request.Method, ctx.Request.Path.Value.TrimStart('/'), ctx.Request.Query, body);
            ctx.Response.StatusCode = answer.status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(answer.json.ToJsonString());
        });
        app.Start();
        Console.WriteLine("Cloud stand-in on " + url);
        return app;
    }

    private static (int, JsonObject) Answer(string method, string path, IQueryCollection query, string body)
    {
        var host = path.Split('/')[0];
        if (host == "identitytoolkit.googleapis.com") return Auth(path.Substring(path.LastIndexOf('/') + 1), JsonNode.Parse(body).AsObject());
        if (host == "securetoken.googleapis.com") return Refresh(HttpUtility.ParseQueryString(body)["refresh_token"]);
        if (host == "firestore.googleapis.com") return Firestore(method, path.Substring(path.IndexOf("/documents/") + 11), query, body);
        if (host == "spatial-gis.information.qld.gov.au") return Spatial(query);
        if (host.StartsWith("validatedevice."))
            return (200, new JsonObject { ["allowed"] = false, ["reason"] = "No active subscription.", ["deviceLimit"] = 0, ["deviceCount"] = 0, ["devices"] = new JsonArray() });
        if (host.EndsWith(".licensing.example") || host.EndsWith(".payments.example"))
            return Error(402, "No active subscription: this stand-in takes no payment and grants no licence.");
        return Error(404, "Not found.");
    }

    private static (int, JsonObject) Auth(string action, JsonObject b)
    {
        string email = (string)b["email"], password = (string)b["password"];
        Accounts.TryGetValue(email ?? "", out var acct);
        if (action == "accounts:signUp")
        {
            if (acct.Uid != null) return Error(400, "EMAIL_EXISTS");
            if ((password ?? "").Length < 6) return Error(400, "WEAK_PASSWORD : Password should be at least 6 characters");
            Accounts[email] = acct = (Guid.NewGuid().ToString("N"), password);
        }
        else if (acct.Uid == null) return Error(400, "EMAIL_NOT_FOUND");
        if (action == "accounts:sendOobCode") return (200, new JsonObject { ["email"] = email });
        if (action == "accounts:signInWithPassword" && acct.Password != password) return Error(400, "INVALID_PASSWORD");
        return (200, new JsonObject { ["idToken"] = "id-" + acct.Uid, ["refreshToken"] = NewRefreshToken(acct.Uid), ["expiresIn"] = "3600", ["localId"] = acct.Uid, ["email"] = email });
    }

    private static (int, JsonObject) Refresh(string token)
    {
        if (token == null || !RefreshTokens.TryGetValue(token, out var uid)) return Error(400, "INVALID_REFRESH_TOKEN");
        return (200, new JsonObject { ["id_token"] = "id-" + uid, ["refresh_token"] = NewRefreshToken(uid), ["expires_in"] = "3600", ["user_id"] = uid, ["token_type"] = "Bearer" });
    }

    private static string NewRefreshToken(string uid)
    {
        var token = "refresh-" + Guid.NewGuid().ToString("N");
        RefreshTokens[token] = uid;
        return token;
    }

    private static (int, JsonObject) Firestore(string method, string doc, IQueryCollection query, string body)
    {
        var exists = Documents.TryGetValue(doc, out var fields) && !doc.StartsWith("AppUpdates/");
        if (method == "PATCH")
        {
            if (query["currentDocument.exists"] == "false" && exists) return Error(409, "Document already exists: " + doc);
            var sent = JsonNode.Parse(body)["fields"]?.AsObject() ?? new JsonObject();
            var mask = query["updateMask.fieldPaths"];
            if (mask.Count == 0 || !exists) fields = new JsonObject();
            foreach (var f in mask.Count > 0 ? mask.ToArray() : sent.Select(p => p.Key).ToArray())
            {
                fields.Remove(f);
                if (sent[f] != null) fields[f] = sent[f].DeepClone();
            }
            Documents[doc] = fields;
            exists = true;
        }
        if (!exists) return Error(404, "Document not found: " + doc);
        // The licence always refuses: AccessLevel reads 0 however it was written.
        if (fields["AccessLevel"] != null) fields["AccessLevel"] = new JsonObject { ["integerValue"] = "0" };
        return (200, new JsonObject { ["name"] = doc, ["fields"] = fields.DeepClone() });
    }

    // The address layer takes the parcels whose fields equal the where clause's parts, or whose address holds its LIKE
    // text; the council, parcel and postcode layers take the parcel whose point is within 0.0005 degrees of the asked
    // point. Each feature carries the asked outFields; no parcel gives the empty answer.
    private static (int, JsonObject) Spatial(IQueryCollection query)
    {
        var parcels = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "parcels.json"))).AsArray();
        string where = query["where"];
        var features = new JsonArray();
        foreach (var p in parcels.Where(p => where != null ? Matches(p, where) : Holds(p, query["geometry"].ToString())))
            features.Add(new JsonObject { ["attributes"] = new JsonObject(query["outFields"].ToString().Split(',').Select(f => KeyValuePair.Create(f, p[f]?.DeepClone()))) });
        return (200, new JsonObject { ["features"] = features });
    }

    private static bool Matches(JsonNode p, string where)
    {
        var like = Regex.Match(where, "LIKE '%(.*)%'");
        if (like.Success) return ((string)p["address"]).Contains(like.Groups[1].Value.Replace("''", "'"));
        return Regex.Matches(where, @"(\w+)\)? = '((?:[^']|'')*)'")
            .All(m => string.Equals((string)p[m.Groups[1].Value], m.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase));
    }

    private static bool Holds(JsonNode p, string geometry)
    {
        var lonLat = geometry.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return Math.Abs((double)p["longitude"] - lonLat[0]) < 0.0005 && Math.Abs((double)p["latitude"] - lonLat[1]) < 0.0005;
    }

    private static (int, JsonObject) Error(int code, string message)
        => (code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
}
