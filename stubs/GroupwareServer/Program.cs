// Stand-in for the groupware server and its two mail hosts: answers what the app and its web view ask
// for, from groupware.json and its own state (device tokens, sessions). Routes go by path only, so it
// answers for every host that a proxy sends to it. It prints each request that it answers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class GroupwareServer
{
  public static TextWriter Log = Console.Out;
  public static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();
  public static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();
  const string LoginPage = "http://mgw.groupware.example/ekp/user.do?cmd=mobileLogin";

  public static void Main(string[] args) => Start(args).WaitForShutdown();

  public static WebApplication Start(string[] args)
  {
    var builder = WebApplication.CreateBuilder(args);
    builder.Logging.ClearProviders();
    var app = builder.Build();
    var data = JsonNode.Parse(System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "groupware.json")));
    IEnumerable<JsonNode> List(string name) => data[name].AsArray();
    JsonNode User(string id) => List("users").FirstOrDefault(u => (string)u["USER_ID"] == id);
    IEnumerable<JsonNode> Unread(string list, string user) => List(list).Where(n => (string)n["to"] == user && !(bool)n["read"]);
    string MailUser(HttpContext c) => Encoding.UTF8.GetString(Convert.FromBase64String(c.Request.Query["userid"]));

    app.Use(async (c, next) =>
    {
      await next();
      Log.WriteLine($"server: {c.Request.Method} {c.Request.Host}{c.Request.Path}{c.Request.QueryString} -> {c.Response.StatusCode}");
    });

    // Pages behind the login: without a session cookie they send to the mobile login page.
    void Page(string path, Func<HttpContext, string, IResult> page) => app.MapGet(path, (HttpContext c) =>
      Sessions.TryGetValue(c.Request.Cookies["SESSION"] ?? "", out var user) ? page(c, user) : Results.Redirect(LoginPage));
    IResult Html(string title, IEnumerable<(string Text, string Href)> links) => Results.Content(
      $"<html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1>"
      + string.Concat(links.Select(l => $"<p><a href=\"{WebUtility.HtmlEncode(l.Href)}\">{WebUtility.HtmlEncode(l.Text)}</a></p>"))
      + "</body></html>", "text/html; charset=utf-8");
    IResult File(JsonNode file) => file == null ? Results.NotFound()
      : Results.File(Encoding.UTF8.GetBytes((string)file["content"]), "application/octet-stream", (string)file["name"]);
    JsonNode Attachment(string list, string seq) => List(list).SelectMany(n => n["files"].AsArray()).FirstOrDefault(f => (string)f["seq"] == seq);
    var lists = new Dictionary<string, string> { ["note"] = "notes", ["app"] = "approvals", ["board"] = "board" };

    app.MapGet("/ekp/jsp/mobile/update.jsp", (string os) => (string)data["versions"][os ?? ""] ?? "");
    app.MapGet("/ekp/user.do", (string cmd, HttpContext c) =>
    {
      if (cmd == "mobileLogin")
        return Html("모바일 로그인", new (string, string)[0]);
      var user = User(c.Request.Query["user.userId"]);
      var rows = user == null ? new JsonArray("NONE") : new JsonArray(user["companies"].AsArray().Select(company =>
      {
        var row = company.DeepClone();
        row["USER_ID"] = (string)user["USER_ID"];
        row["PASSWORD"] = (string)user["PASSWORD"];
        return row;
      }).ToArray());
      return Results.Text(new JsonObject { ["result"] = rows }.ToJsonString(), "application/json");
    });
    app.MapGet("/ekp/jsp/mobile/settoken.jsp", (string cmd, string userId, string device, string token) =>
    {
      if (cmd == "out")
        Tokens.TryRemove(device, out _);
      else
        Tokens[device] = userId + " " + token;
      return "ok";
    });
    app.MapGet("/ekp/jsp/mobile/badgecount.jsp", (string userId) => (Unread("notes", userId).Count() + Unread("approvals", userId).Count()).ToString());
    app.MapGet("/interface/newmail.php", (HttpContext c) => Unread("mails", MailUser(c)).Count().ToString());
    app.MapGet("/ekp/jsp/mobile/getfilename.jsp", (string cmd, string fileseq) => (string)Attachment(lists[cmd], fileseq)?["name"] ?? "");
    app.MapGet("/ekp/jsp/mobile/loginPass.jsp", (HttpContext c) =>
    {
      var q = c.Request.Query;
      var user = User(q["user.userId"]);
      if (user == null || (string)user["PASSWORD"] != q["user.password"]
          || !user["companies"].AsArray().Any(m => (string)m["CMP_ID"] == q["user.cmpId"] && (string)m["DEPT_ID"] == q["user.deptId"]))
        return Html("로그인 실패", new (string, string)[0]);
      var session = Guid.NewGuid().ToString("N");
      Sessions[session] = (string)user["USER_ID"];
      c.Response.Cookies.Append("SESSION", session);
      return Results.Redirect(q.ContainsKey("url") ? "http://" + q["url"] : "/ekp/mobile/mobile.do");
    });
    app.MapGet("/ekp/jsp/mobile/goAppDown.jsp", () => Html("앱 다운로드", new[] { ("SolteTec " + (string)data["versions"]["android"], "/ekp/jsp/mobile/app.apk") }));

    Page("/ekp/mobile/mobile.do", (c, user) => Html("모바일 홈", new[] {
      ("업무연락", "/ekp/note/mobile/moNote.do?cmd=list&noteReq.boxType=I"), ("전자결재", "/ekp/eapp/mobile/app.do?cmd=appMain"),
      ("게시판", "/ekp/board/mobile/list.do"), ("조직도", "/ekp/organization/moDept.do?cmd=getDeptUserTreeOne&node=ROOT"),
      ("공정관리", "/ekp/jsp/daeboc/pmis/main.jsp?menu=1"), ("현장사진", "/ekp/jsp/mobile/fldDsc/list.jsp") }));
    // A list of posts' attachments, each linked to its download with the file's sequence number.
    IResult Attachments(string title, IEnumerable<JsonNode> posts, string download) => Html(title, posts.SelectMany(n => n["files"].AsArray()
      .Select(f => ((string)n["title"] + ": " + (string)f["name"], download + (string)f["seq"]))));
    Page("/ekp/note/mobile/moNote.do", (c, user) => c.Request.Query["cmd"] == "downloadFile"
      ? File(Attachment("notes", c.Request.Query["fileSeq"]))
      : Attachments("업무연락", List("notes").Where(n => (string)n["to"] == user), "/ekp/note/mobile/moNote.do?cmd=downloadFile&fileSeq="));
    Page("/ekp/eapp/mobile/app.do", (c, user) => c.Request.Query["cmd"] == "download"
      ? File(Attachment("approvals", c.Request.Query["fileSeq"]))
      : Attachments("전자결재", List("approvals").Where(n => (string)n["to"] == user), "/ekp/eapp/mobile/app.do?cmd=download&fileSeq="));
    Page("/ekp/board/mobile/list.do", (c, user) => Attachments("게시판", List("board"), "/ekp/board/updn.do?cmd=download&fileSeq="));
    Page("/ekp/board/updn.do", (c, user) => File(Attachment("board", c.Request.Query["fileSeq"])));
    Page("/ekp/organization/moDept.do", (c, user) => Html("조직도", List("org").Select(p => ((string)p["name"] + " " + (string)p["dept"], "tel:" + (string)p["tel"]))));
    Page("/ekp/jsp/mobile/setnotice.jsp", (c, user) => Html("알림설정: " + (Tokens.Values.Any(t => t.StartsWith(user + " ")) ? "푸시 알림 켜짐" : "푸시 알림 꺼짐"), new (string, string)[0]));
    Page("/ekp/jsp/daeboc/pmis/{*page}", (c, user) => Html("공정관리", new (string, string)[0]));
    Page("/ekp/jsp/mobile/fldDsc/{*page}", (c, user) => Html("현장사진", new (string, string)[0]));

    // The mail hosts: the interface logs the user in by the base64 of the id; the domain is kept as given.
    app.MapGet("/interface/interface.php", (HttpContext c) =>
    {
      var user = MailUser(c);
      var session = Guid.NewGuid().ToString("N");
      Sessions[session] = user;
      c.Response.Cookies.Append("SESSION", session);
      return Html("받은편지함", List("mails").Where(m => (string)m["to"] == user).SelectMany(m => m["files"].AsArray()
        .Select(f => ((string)m["subject"] + ": " + (string)f["name"], $"/interface/download.php?mbox=INBOX&uid={m["uid"]}&filename={Uri.EscapeDataString((string)f["name"])}&size={((string)f["content"]).Length}"))));
    });
    Page("/interface/download.php", (c, user) => File(List("mails").Where(m => (string)m["to"] == user && (string)m["uid"].ToString() == c.Request.Query["uid"])
      .SelectMany(m => m["files"].AsArray()).FirstOrDefault(f => (string)f["name"] == c.Request.Query["filename"])));

    app.Start();
    return app;
  }
}
