/*
 * Exchanges a DingTalk auth code for a user name as the grant "DingTalk". The ThirdPartyLoginType
 * parameter chooses GetCurrentUser for PC logins and GetUserInfo for every other type. A non-empty
 * user name goes into both ProviderKey and the result's UserKey. The result codes are 400 for an
 * empty code, 9 when no user is found, 500 when anything throws, and 0 on success.
 */
using System;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using MideMex.MidaLia.DingTalk.Auth;
using MideMex.MidaLia.WeCom.Auth;

namespace MideMex.MidaLia.Grants;

/// <summary>
/// Excludes this class from antiforgery validation and from the API explorer.
/// </summary>
[IgnoreAntiforgeryToken]
[ApiExplorerSettings(IgnoreApi = true)]
public class DingTalkTokenExtensionGrant : AbstractTokenExtensionGrant
{
    public override string Name => "DingTalk";

    private DingTalkAuthManager DingTalkAuthManager => LazyServiceProvider
        .LazyGetRequiredService<DingTalkAuthManager>();
    
    

    protected override async Task<GrantResult> GetResultsAsync()
    {
        string code = GrantContext.Request.GetParameter("AuthCode").ToString(); // 从请求中获取code
        //参数校验
        if (string.IsNullOrEmpty(code))
        {
            return new GrantResult
            {
                Errcode = 400, // 错误代码
                Errmsg = "code参数为空！" // 错误描述
            };
        }

        try
        {
            // The parse ignores case, so "pc" gives PC; a missing or unknown value throws and ends
            // as Errcode 500 in the catch below.
            var type = Enum.Parse<SystemDictionaries.DingTalks.ThirdPartyLoginType>(GrantContext.Request.GetParameter("ThirdPartyLoginType").ToString(),true);
            string? userName;
            //如果是PC端登录
            if (type == SystemDictionaries.DingTalks.ThirdPartyLoginType.PC)
                userName = await DingTalkAuthManager.GetCurrentUser(code);
            else
                userName = await DingTalkAuthManager.GetUserInfo(code);
            // 返回结果
            if (!userName.IsNullOrEmpty())
            {
                // Here ProviderKey holds the DingTalk user name, not an id.
                ProviderKey = userName;
                return new GrantResult
                {
                    Errcode = 0, // 错误代码
                    Errmsg = "", // 错误描述
                    UserKey = userName // 返回用户标识
                };
            }
            else
            {
                ProviderKey = "";
                return new GrantResult
                {
                    Errcode = 9, // 错误代码
                    Errmsg = "未找到对应用户", // 错误描述
                };
            }
        }
        catch (Exception ex)
        {
            return new GrantResult
            {
                Errcode = 500, // 错误代码
                Errmsg = "接口请求失败." + ex.Message // 错误描述
            };
        }
    }
}
