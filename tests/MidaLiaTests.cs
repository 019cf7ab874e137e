using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MideMex.MidaLia.BusinessBase.Composites;
using MideMex.MidaLia.BusinessDefinitions.Notifications;
using MideMex.MidaLia.Models;
using MideMex.MidaLia.SystemBase.Devices;
using Volo.Abp.Identity;
using SignInServer;
using Xunit;

namespace MideMex.MidaLia.Tests;

// 在本机端口上启动程序与钉钉/企业微信登录替身
public class AppFixture : IAsyncLifetime
{
    public readonly string Url = $"http://127.0.0.1:{FreePort()}", SignInUrl = $"http://127.0.0.1:{FreePort()}";
    public WebApplicationFactory<Program> Factory;
    public IConfiguration Config => Factory.Services.GetRequiredService<IConfiguration>();
    private WebApplication _signIn;

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port; the listener is stopped at once and only
        // the number is kept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("App:SelfUrl", Url)
            .UseSetting("DingTalk:ApiUrl", SignInUrl).UseSetting("DingTalk:OapiUrl", SignInUrl).UseSetting("WeCom:ApiUrl", SignInUrl)
            .UseSetting("ConnectionStrings:Default", $"Data Source={Path.GetTempPath()}{Guid.NewGuid()}.db"));
        // UseKestrel must precede StartServer so the app listens on a real socket, which the plain
        // HttpClient and SignalR connections need.
        Factory.UseKestrel();
        Factory.StartServer();
        string[] keys = ["DingTalk:AppKey", "DingTalk:AppSecret", "WeCom:CorpId", "WeCom:Secret"];
        _signIn = SignInServerApp.Build(["--urls", SignInUrl, .. keys.Select(k => $"--{k}={Config[k]}")]);
        await _signIn.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _signIn.StopAsync();
        await Factory.DisposeAsync();
    }
}

public class MidaLiaTests(AppFixture app) : IClassFixture<AppFixture>
{
    /// <summary>
    /// A plain HttpClient rather than Factory.CreateClient, so requests go over the network to the
    /// Kestrel URL.
    /// </summary>
    private readonly HttpClient _client = new() { BaseAddress = new Uri(app.Url) };

    /// <summary>
    /// Reads the body as T whatever the status code, so error responses are asserted through their
    /// fields.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object body) =>
        (await (await _client.PostAsJsonAsync(path, body)).Content.ReadFromJsonAsync<T>())!;

    /// <summary>
    /// A missing password falls back to the configured admin password, so LoginAsync("admin")
    /// succeeds.
    /// </summary>
    private Task<LoginResponse> LoginAsync(string userName, string? password = null) =>
        PostAsync<LoginResponse>("/api/Auth/Login", new { userName, password = password ?? app.Config["App:AdminPassword"] });

    private async Task<string> CodeAsync(string userId) =>
        await (await _client.PostAsync($"{app.SignInUrl}/code?userid={userId}", null)).Content.ReadAsStringAsync();

    /// <summary>
    /// Seeds data straight through a fresh scope's DbContext, bypassing the API.
    /// </summary>
    private async Task AddAsync(object entity)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbContext>();
        db.Add(entity);
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Password_login()
    {
        var response = await LoginAsync("admin");
        Assert.NotNull(response.AccessToken);
        Assert.Equal("admin", response.User!.UserName);
        Assert.True(response.IsAdmin);
        // A wrong password and an unknown user must give the same error message.
        foreach (var wrong in new[] { await LoginAsync("admin", "wrong"), await LoginAsync("nobody") })
        {
            Assert.True(wrong.HasError);
            Assert.Equal("用户名密码错误", wrong.Message);
        }
    }

    [Fact]
    public async Task Refresh_token()
    {
        var login = await LoginAsync("admin");
        var refreshed = await PostAsync<LoginResponse>("/api/Auth/RefreshToken", new { refreshToken = login.RefreshToken });
        Assert.NotNull(refreshed.AccessToken);
        Assert.Equal(login.User!.Id, refreshed.User!.Id);
        var bad = await PostAsync<LoginResponse>("/api/Auth/RefreshToken", new { refreshToken = "bad" });
        Assert.Equal("RefreshToken已过期", bad.Message);
        // A role named admin and a user in a new tenant test that refresh keeps the same user
        // outside the host tenant.
        var tenantId = Guid.NewGuid();
        await AddAsync(new IdentityRole(Guid.NewGuid(), "admin") { TenantId = tenantId });
        // NormalizedUserName and SecurityStamp are set by hand because the user is added through
        // the DbContext, not the user manager.
        await AddAsync(new IdentityUser(Guid.NewGuid(), "li", "li@x.cn") { TenantId = tenantId, NormalizedUserName = "LI", SecurityStamp = "s",
            PasswordHash = new Microsoft.AspNetCore.Identity.PasswordHasher<IdentityUser>().HashPassword(null!, "Li12345!") });
        login = await LoginAsync("li", "Li12345!");
        refreshed = await PostAsync<LoginResponse>("/api/Auth/RefreshToken", new { refreshToken = login.RefreshToken });
        Assert.Equal(login.User!.Id, refreshed.User!.Id);
    }

    [Fact]
    public async Task Register_then_login()
    {
        var result = await PostAsync<RegisterResult>("/api/UserRegister/Register", new { userName = "wang", phoneNo = "13900000000", password = "Wang123!" });
        var login = await LoginAsync("wang", "Wang123!");
        Assert.Equal(result.UserId, login.User!.Id);
        Assert.False(login.IsAdmin);
        // The password "abc" is rejected by the password rules, and the failure text carries the
        // prefix.
        var weak = await PostAsync<RegisterResult>("/api/UserRegister/Register", new { userName = "zhao", phoneNo = "13900000001", password = "abc" });
        Assert.False(weak.Success);
        Assert.StartsWith("注册失败: ", weak.Message);
    }

    [Fact]
    public async Task DingTalk_login_pc_and_in_app()
    {
        // Covers the PC scan flow with the string "PC" and the in-app flow with the number 1; each
        // gets a fresh code.
        foreach (var type in new object[] { "PC", 1 })
        {
            var code = await CodeAsync("admin");
            var response = await PostAsync<LoginResponse>("/api/Auth/DingTalkLogin", new { thirdPartyLoginType = type, authCode = code });
            Assert.Equal("admin", response.User!.UserName);
            var again = await PostAsync<LoginResponse>("/api/Auth/DingTalkLogin", new { thirdPartyLoginType = type, authCode = code });
            Assert.Equal(9, again.ErrorCode);
        }
    }

    [Fact]
    public async Task WeCom_login()
    {
        var response = await PostAsync<LoginResponse>("/api/Auth/WeComLogin", new { thirdPartyLoginType = "App", authCode = await CodeAsync("admin") });
        Assert.Equal("admin", response.User!.UserName);
        var bad = await PostAsync<LoginResponse>("/api/Auth/WeComLogin", new { thirdPartyLoginType = "App", authCode = "bad" });
        Assert.Equal(9, bad.ErrorCode);
    }

    [Fact]
    public async Task Tv_login()
    {
        var admin = (await LoginAsync("admin")).User!.Id;
        // Binds device tv-01 to admin with two dashboards; tv-02 has no binding and must give 9.
        await AddAsync(new DeviceBind { DeviceId = "tv-01", BindUser = admin, DashboardBinds = { new() { DashboardName = "产量" }, new() { DashboardName = "质量" } } });
        var response = await _client.GetFromJsonAsync<TvLoginResponse>("/api/Auth/TvLogin?deviceId=tv-01");
        Assert.Equal(admin, response!.User!.Id);
        // Names are sorted before comparing, so the order the API returns doesn't matter.
        Assert.Equal(["产量", "质量"], response.DashboardBinds.Select(d => d.DashboardName).Order());
        Assert.Equal(9, (await _client.GetFromJsonAsync<TvLoginResponse>("/api/Auth/TvLogin?deviceId=tv-02"))!.ErrorCode);
    }

    [Fact]
    public async Task Extension_grant_with_empty_code()
    {
        // Posts straight to connect/token with grant type WeCom and an empty AuthCode, which the
        // extension grant must reject with invalid_grant.
        var form = new Dictionary<string, string> { ["grant_type"] = "WeCom", ["client_id"] = "MidaLia_App", ["AuthCode"] = "", ["ThirdPartyLoginType"] = "PC" };
        var body = await (await _client.PostAsync("/connect/token", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
        // The match depends on the indented JSON layout, a newline and two spaces, of the error
        // body.
        Assert.Contains("\"error\": \"invalid_grant\",\n  \"error_description\": \"code参数为空！\"", body);
    }

    [Fact]
    public async Task Health_status_api_and_ui()
    {
        Assert.Contains("\"status\":\"Healthy\",\"totalDuration\"", await _client.GetStringAsync("/health-status"));
        Assert.Contains("\"status\":\"Healthy\",\"entries\":[{\"name\":\"MidaLia DbContext Check\",\"status\":\"Healthy\"}]", await _client.GetStringAsync("/health-api"));
        // The UI page embeds the health JSON HTML-encoded, hence &quot;.
        Assert.Contains("MidaLia DbContext Check&quot;,&quot;status&quot;:&quot;Healthy", await _client.GetStringAsync("/health-ui"));
    }

    [Fact]
    public async Task Index_page()
    {
        var page = await _client.GetStringAsync("/");
        // By default the page shows the app's client id in parentheses and English text;
        // culture=zh-Hans must drop the English.
        Assert.Contains("(MidaLia_App)", page);
        Assert.Contains("<p>English</p>", page);
        Assert.DoesNotContain("<p>English</p>", await _client.GetStringAsync("/?culture=zh-Hans"));
    }

    /// <summary>
    /// Same scheme as the stub client: WeCom:Token appended, parts sorted ordinally, concatenated,
    /// SHA-1, lowercase hex.
    /// </summary>
    private string Sign(params string[] values) => Convert.ToHexStringLower(SHA1.HashData(
        Encoding.UTF8.GetBytes(string.Concat(values.Append(app.Config["WeCom:Token"]).Order(StringComparer.Ordinal)))));

    // 企业微信回调加密：明文 = 16字节随机数 + 4字节网络序长度 + 消息 + CorpId，PKCS#7 补位到 32 字节
    private string Encrypt(string message)
    {
        // Appending = completes the base64 padding as the stub's Decrypt does; the first 16 key
        // bytes double as IV.
        var key = Convert.FromBase64String(app.Config["WeCom:EncodingAESKey"] + "=");
        var body = Encoding.UTF8.GetBytes(message);
        // HostToNetworkOrder before BitConverter writes the length big-endian, matching
        // ReadInt32BigEndian in Decrypt.
        var plain = RandomNumberGenerator.GetBytes(16).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)))
            .Concat(body).Concat(Encoding.UTF8.GetBytes(app.Config["WeCom:CorpId"]!)).ToList();
        // pad runs 1 to 32: a 52-byte plain text has remainder 20 and gets 12 bytes of value 12
        // (64 bytes in all); a multiple of 32 gets a full 32, which Decrypt strips by reading the
        // last byte.
        var pad = 32 - plain.Count % 32;
        using var aes = Aes.Create();
        aes.Key = key;
        return Convert.ToBase64String(aes.EncryptCbc(plain.Concat(Enumerable.Repeat((byte)pad, pad)).ToArray(), key[..16], PaddingMode.None));
    }

    [Fact]
    public async Task WeCom_url_check()
    {
        var echo = Encrypt("echo-123");
        // echostr is escaped because base64 may hold +, / and =; the signature is appended last so
        // a good and a bad one can be tried.
        var query = $"/api/WechatNotify/notify?timestamp=1&nonce=n&echostr={Uri.EscapeDataString(echo)}&msg_signature=";
        Assert.Equal("echo-123", await _client.GetStringAsync(query + Sign("1", "n", echo)));
        Assert.Equal("fail", await _client.GetStringAsync(query + "bad"));
    }

    [Fact]
    public async Task WeCom_pushed_messages()
    {
        async Task<string> PushAsync(string message, string? signature = null)
        {
            var encrypt = Encrypt(message);
            // A null signature signs correctly, a given string is sent as is, and an empty string
            // drops the whole query, so there is no timestamp, nonce or signature.
            var query = signature == "" ? "" : $"?timestamp=1&nonce=n&msg_signature={signature ?? Sign("1", "n", encrypt)}";
            var response = await _client.PostAsync("/api/WechatNotify/notify" + query, new StringContent($"<xml><Encrypt>{encrypt}</Encrypt></xml>"));
            return await response.Content.ReadAsStringAsync();
        }
        // Both CDATA and plain element text must be accepted as message types.
        Assert.Equal("success", await PushAsync("<xml><MsgType><![CDATA[text]]></MsgType><Content>你好</Content></xml>"));
        Assert.Equal("success", await PushAsync("<xml><MsgType>image</MsgType><PicUrl>http://127.0.0.1/a.png</PicUrl></xml>"));
        Assert.Equal("fail", await PushAsync("<xml><MsgType>text</MsgType></xml>", "bad"));
        Assert.Equal("fail", await PushAsync("<xml><MsgType>text</MsgType></xml>", ""));
    }

    private async Task<HubConnection> ConnectAsync()
    {
        var connection = new HubConnectionBuilder().WithUrl(app.Url + "/Notification").Build();
        await connection.StartAsync();
        return connection;
    }

    [Fact]
    public async Task Hub_message_reaches_every_client()
    {
        var received = new List<Task<string>>();
        // Two listeners connect concurrently, and each TaskCompletionSource completes on its
        // ReceiveMessage.
        foreach (var connection in await Task.WhenAll(ConnectAsync(), ConnectAsync()))
        {
            var source = new TaskCompletionSource<string>();
            connection.On<string>("ReceiveMessage", source.SetResult);
            received.Add(source.Task);
        }
        // A third connection sends, and both listeners must get the text within ten seconds.
        await (await ConnectAsync()).InvokeAsync("SendPersistentMessage", "停机");
        Assert.Equal(["停机", "停机"], await Task.WhenAll(received).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Stored_notification_is_sent()
    {
        var notification = new Notification { Id = Guid.NewGuid(), Subject = "巡检", SubTitle = "一号线", Details = "请巡检", NotificationType = 2, Url = "/x", SenderId = Guid.NewGuid() };
        await AddAsync(notification);
        var received = new TaskCompletionSource<Notification>();
        (await ConnectAsync()).On<Notification>("ReceiveNotification", received.SetResult);
        var sender = app.Factory.Services.GetRequiredService<IInternalNotificationSender>();
        // An id with no stored notification must make SendAsync throw.
        await Assert.ThrowsAnyAsync<Exception>(() => sender.SendAsync(Guid.NewGuid()));
        await sender.SendAsync(notification.Id);
        var got = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Equivalent compares only the listed properties against the received object, so
        // server-set fields are ignored.
        Assert.Equivalent(new { notification.Subject, notification.SubTitle, notification.Details, notification.NotificationType, notification.Url, notification.SenderId }, got);
    }
}
