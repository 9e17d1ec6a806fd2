// Stand-in for the cloud services the program calls, which can't be had here: the Firebase Auth REST API (sign-up,
// sign-in with a password, password-reset email, secure-token refresh), Firestore's REST documents, the device
// licensing functions and the Stripe billing functions. It serves them on 127.0.0.1 under one base address; the
// program reaches it when LITTLEHELPER_CLOUD holds that address (Scripts/CloudEndpoints.cs), each service's address
// as written following the base: http://127.0.0.1:8085/identitytoolkit.googleapis.com/v1/accounts:signUp, ...
// Accounts and Firestore documents are kept in memory while it runs. The licence always refuses (AccessLevel is
// always 0), there is no update manifest, and billing and devices answer unpaid and refuse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

public static class CloudStandIn
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/";
        Start(prefix);
        Console.WriteLine("Cloud stand-in on " + prefix + " (Ctrl+C stops it)");
        Task.Delay(-1).Wait();
    }

    private static readonly Dictionary<string, (string Uid, string Password)> Accounts = new();
    private static readonly Dictionary<string, string> RefreshTokens = new(); // token -> uid
    private static readonly Dictionary<string, JsonObject> Documents = new();  // path -> fields

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, Error(500, ex.Message)); }
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/');
        var host = path.Split('/')[0];
        var body = new StreamReader(req.InputStream).ReadToEnd();
        lock (Accounts)
        {
            if (host == "identitytoolkit.googleapis.com") Auth(ctx, path.Substring(path.LastIndexOf('/') + 1), JsonNode.Parse(body).AsObject());
            else if (host == "securetoken.googleapis.com") Refresh(ctx, HttpUtility.ParseQueryString(body)["refresh_token"]);
            else if (host == "firestore.googleapis.com") Firestore(ctx, path.Substring(path.IndexOf("/documents/") + 11), body);
            else if (host.StartsWith("validatedevice."))
                Reply(ctx, 200, new JsonObject { ["allowed"] = false, ["reason"] = "No active subscription.", ["deviceLimit"] = 0, ["deviceCount"] = 0, ["devices"] = new JsonArray() });
            else if (host.EndsWith(".licensing.example") || host.EndsWith(".payments.example"))
                Reply(ctx, 402, Error(402, "No active subscription: this stand-in takes no payment and grants no licence."));
            else Reply(ctx, 404, Error(404, "Not found."));
        }
    }

    private static void Auth(HttpListenerContext ctx, string action, JsonObject b)
    {
        string email = (string)b["email"], password = (string)b["password"];
        Accounts.TryGetValue(email ?? "", out var acct);
        if (action == "accounts:signUp")
        {
            if (acct.Uid != null) { Reply(ctx, 400, Error(400, "EMAIL_EXISTS")); return; }
            if ((password ?? "").Length < 6) { Reply(ctx, 400, Error(400, "WEAK_PASSWORD : Password should be at least 6 characters")); return; }
            Accounts[email] = acct = (Guid.NewGuid().ToString("N"), password);
        }
        else if (acct.Uid == null) { Reply(ctx, 400, Error(400, "EMAIL_NOT_FOUND")); return; }
        if (action == "accounts:sendOobCode") { Reply(ctx, 200, new JsonObject { ["email"] = email }); return; }
        if (action == "accounts:signInWithPassword" && acct.Password != password) { Reply(ctx, 400, Error(400, "INVALID_PASSWORD")); return; }
        var refresh = NewRefreshToken(acct.Uid);
        Reply(ctx, 200, new JsonObject { ["idToken"] = "id-" + acct.Uid, ["refreshToken"] = refresh, ["expiresIn"] = "3600", ["localId"] = acct.Uid, ["email"] = email });
    }

    private static void Refresh(HttpListenerContext ctx, string token)
    {
        if (token == null || !RefreshTokens.TryGetValue(token, out var uid)) { Reply(ctx, 400, Error(400, "INVALID_REFRESH_TOKEN")); return; }
        Reply(ctx, 200, new JsonObject { ["id_token"] = "id-" + uid, ["refresh_token"] = NewRefreshToken(uid), ["expires_in"] = "3600", ["user_id"] = uid, ["token_type"] = "Bearer" });
    }

    private static string NewRefreshToken(string uid)
    {
        var token = "refresh-" + Guid.NewGuid().ToString("N");
        RefreshTokens[token] = uid;
        return token;
    }

    private static void Firestore(HttpListenerContext ctx, string doc, string body)
    {
        var exists = Documents.TryGetValue(doc, out var fields) && !doc.StartsWith("AppUpdates/");
        if (ctx.Request.HttpMethod == "PATCH")
        {
            var query = ctx.Request.QueryString;
            if (query["currentDocument.exists"] == "false" && exists) { Reply(ctx, 409, Error(409, "Document already exists: " + doc)); return; }
            var sent = JsonNode.Parse(body)["fields"]?.AsObject() ?? new JsonObject();
            var mask = query.GetValues("updateMask.fieldPaths");
            if (mask == null || !exists) fields = new JsonObject();
            foreach (var f in mask ?? PropertyNames(sent))
            {
                fields.Remove(f);
                if (sent[f] != null) fields[f] = sent[f].DeepClone();
            }
            Documents[doc] = fields;
            exists = true;
        }
        if (!exists) { Reply(ctx, 404, Error(404, "Document not found: " + doc)); return; }
        // The licence always refuses: AccessLevel reads 0 however it was written.
        if (fields["AccessLevel"] != null) fields["AccessLevel"] = new JsonObject { ["integerValue"] = "0" };
        Reply(ctx, 200, new JsonObject { ["name"] = doc, ["fields"] = fields.DeepClone() });
    }

    private static IEnumerable<string> PropertyNames(JsonObject o)
    {
        foreach (var p in o) yield return p.Key;
    }

    private static JsonObject Error(int code, string message) => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static void Reply(HttpListenerContext ctx, int status, JsonObject json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
