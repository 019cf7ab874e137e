// Stand-in for DingTalk's and WeCom's sign-in servers: POST /code?userid= issues a one-time code for that user.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace SignInServer;

/// <summary>
/// Imitates the WeCom and DingTalk sign-in APIs from in-memory dictionaries. POST /code stores a
/// random code for a user id, and app tokens are issued only for the configured key and secret.
/// Each user lookup removes its code, so a code works once. The DingTalk PC path turns a code into
/// a user token, then into a union id reused per user, which getbyunionid maps back.
/// </summary>
public static class SignInServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var codes = new ConcurrentDictionary<string, string>();
        var tokens = new ConcurrentDictionary<string, string>();
        var unionIds = new ConcurrentDictionary<string, string>();
        string Issue(ConcurrentDictionary<string, string> store, string value)
        {
            var key = Guid.NewGuid().ToString("N");
            store[key] = value;
            return key;
        }
        string? Take(string? code) => code != null && codes.TryRemove(code, out var userId) ? userId : null;
        bool HasToken(string? token, string owner) => token != null && tokens.TryGetValue(token, out var value) && value == owner;
        IResult AppToken(string owner, bool valid) => valid
            ? Results.Json(new { errcode = 0, access_token = Issue(tokens, owner), expires_in = 7200 })
            : Results.Json(new { errcode = 40001, errmsg = "invalid credential" });
        IResult DingTalkUser(string? userId) => userId is null
            ? Results.Json(new { errcode = 40078, errmsg = "invalid code" })
            : Results.Json(new { errcode = 0, result = new { userid = userId } });

        app.MapPost("/code", (string userid) => Issue(codes, userid));

        // 企业微信
        app.MapGet("/cgi-bin/gettoken", (string corpid, string corpsecret) =>
            AppToken("WeCom", corpid == config["WeCom:CorpId"] && corpsecret == config["WeCom:Secret"]));
        app.MapGet("/cgi-bin/auth/getuserinfo", (string access_token, string code) => HasToken(access_token, "WeCom") && Take(code) is { } userId
            ? Results.Json(new { errcode = 0, userid = userId })
            : Results.Json(new { errcode = 40029, errmsg = "invalid code" }));

        // 钉钉 应用内免登
        app.MapGet("/gettoken", (string appkey, string appsecret) =>
            AppToken("DingTalk", appkey == config["DingTalk:AppKey"] && appsecret == config["DingTalk:AppSecret"]));
        app.MapPost("/topapi/v2/user/getuserinfo", (string access_token, CodeBody body) =>
            DingTalkUser(HasToken(access_token, "DingTalk") ? Take(body.Code) : null));

        // 钉钉 PC 扫码
        app.MapPost("/v1.0/oauth2/userAccessToken", (OAuthBody body) =>
            body.ClientId == config["DingTalk:AppKey"] && body.ClientSecret == config["DingTalk:AppSecret"] && Take(body.Code) is { } userId
                ? Results.Json(new { accessToken = Issue(tokens, "user:" + userId), expireIn = 7200 })
                : Results.Json(new { code = "invalidAuthCode", message = "invalid code" }, statusCode: 400));
        app.MapGet("/v1.0/contact/users/me", (HttpRequest request) =>
            tokens.TryGetValue(request.Headers["x-acs-dingtalk-access-token"].ToString(), out var owner) && owner.StartsWith("user:")
                ? Results.Json(new { unionId = unionIds.FirstOrDefault(p => p.Value == owner[5..]).Key ?? Issue(unionIds, owner[5..]) })
                : Results.Json(new { code = "InvalidAuthentication", message = "invalid token" }, statusCode: 401));
        app.MapPost("/topapi/user/getbyunionid", (string access_token, UnionIdBody body) =>
            DingTalkUser(HasToken(access_token, "DingTalk") && unionIds.TryGetValue(body.UnionId, out var userId) ? userId : null));
        return app;
    }

    public record CodeBody(string Code);

    public record UnionIdBody(string UnionId);

    public record OAuthBody(string ClientId, string ClientSecret, string Code);
}
