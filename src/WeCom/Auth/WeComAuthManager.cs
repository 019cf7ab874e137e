/*
 * Exchanges a WeCom authorization code for a userid. It fetches a fresh corp access_token on every
 * call, then queries the user info endpoint, and returns null when either errcode is non-zero.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace MideMex.MidaLia.WeCom.Auth;

/// <summary>
/// 企业微信身份验证
/// </summary>
public class WeComAuthManager(IConfiguration configuration) : ITransientDependency
{
    private static readonly HttpClient _client = new();

    /// <summary>
    /// 授权码 → 企业微信 userid，失败时返回 null
    /// </summary>
    public async Task<string?> GetUserInfo(string code)
    {
        var apiUrl = configuration["WeCom:ApiUrl"];
        var token = await _client.GetFromJsonAsync<JsonElement>(
            $"{apiUrl}/cgi-bin/gettoken?corpid={configuration["WeCom:CorpId"]}&corpsecret={configuration["WeCom:Secret"]}");
        if (token.GetProperty("errcode").GetInt32() != 0)
        {
            return null;
        }
        // The code is URL-escaped before it goes into the query; a non-success HTTP status throws
        // instead of returning null.
        var user = await _client.GetFromJsonAsync<JsonElement>(
            $"{apiUrl}/cgi-bin/auth/getuserinfo?access_token={token.GetProperty("access_token")}&code={Uri.EscapeDataString(code)}");
        return user.GetProperty("errcode").GetInt32() == 0 ? user.GetProperty("userid").GetString() : null;
    }
}
