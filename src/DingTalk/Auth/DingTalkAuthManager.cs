/*
 * Turns a DingTalk authorization code into a DingTalk userid over HTTP, using keys and base URLs
 * from the DingTalk configuration section. The scan-login path gets a user token from the newer
 * API, reads the unionId, then maps it to a userid through the oapi; the in-app path goes straight
 * to the oapi. PostOapiAsync fetches a fresh app access_token on every call and returns the result
 * object only when errcode is 0.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace MideMex.MidaLia.DingTalk.Auth;

/// <summary>
/// 钉钉身份验证：由授权码得到钉钉 userid，失败时返回 null
/// </summary>
public class DingTalkAuthManager(IConfiguration configuration) : ITransientDependency
{
    /// <summary>
    /// Static, so all transient instances share one client and its connections.
    /// </summary>
    private static readonly HttpClient _client = new();

    /// <summary>
    /// PC端扫码登录：授权码 → 用户token → unionId → userid
    /// </summary>
    public async Task<string?> GetCurrentUser(string code)
    {
        var apiUrl = configuration["DingTalk:ApiUrl"];
        var tokenResponse = await _client.PostAsJsonAsync($"{apiUrl}/v1.0/oauth2/userAccessToken", new
        {
            clientId = configuration["DingTalk:AppKey"],
            clientSecret = configuration["DingTalk:AppSecret"],
            code,
            grantType = "authorization_code"
        });
        if (!tokenResponse.IsSuccessStatusCode)
        {
            return null;
        }
        // A missing accessToken property throws KeyNotFoundException rather than yielding null.
        var userToken = (await tokenResponse.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        var request = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl}/v1.0/contact/users/me");
        request.Headers.Add("x-acs-dingtalk-access-token", userToken);
        var meResponse = await _client.SendAsync(request);
        if (!meResponse.IsSuccessStatusCode)
        {
            return null;
        }
        var unionId = (await meResponse.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("unionId").GetString();
        return (await PostOapiAsync("topapi/user/getbyunionid", new { unionid = unionId }))?.GetProperty("userid").GetString();
    }

    /// <summary>
    /// 应用内免登：授权码 → userid
    /// </summary>
    public async Task<string?> GetUserInfo(string code)
    {
        return (await PostOapiAsync("topapi/v2/user/getuserinfo", new { code }))?.GetProperty("userid").GetString();
    }

    // 以应用 access_token 调用 oapi，errcode 为 0 时返回 result
    private async Task<JsonElement?> PostOapiAsync(string path, object body)
    {
        var oapiUrl = configuration["DingTalk:OapiUrl"];
        // GetFromJsonAsync throws on a non-success HTTP status, so only a non-zero errcode returns
        // null here.
        var token = await _client.GetFromJsonAsync<JsonElement>(
            $"{oapiUrl}/gettoken?appkey={configuration["DingTalk:AppKey"]}&appsecret={configuration["DingTalk:AppSecret"]}");
        if (token.GetProperty("errcode").GetInt32() != 0)
        {
            return null;
        }
        var response = await _client.PostAsJsonAsync($"{oapiUrl}/{path}?access_token={token.GetProperty("access_token")}", body);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        return result.GetProperty("errcode").GetInt32() == 0 ? result.GetProperty("result") : null;
    }
}
