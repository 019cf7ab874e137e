/*
 * Authenticates a device by its DeviceId as the token extension grant named "Device".
 * GetResultsAsync validates the request parameter, looks up a DeviceBind record and, on success,
 * stores the device id in ProviderKey. FindUserAsync later reads ProviderKey to load the user the
 * device is bound to, so it depends on GetResultsAsync having run first and returned Errcode 0.
 */
using System;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using MideMex.MidaLia.DingTalk.Auth;
using MideMex.MidaLia.SystemBase.Devices;
using MideMex.MidaLia.SystemDictionaries.DingTalks;
using Volo.Abp.Identity;

namespace MideMex.MidaLia.Grants;



public class DeviceTokenExtensionGrant : AbstractTokenExtensionGrant
{
    public override string Name => "Device";

    private IRepository<DeviceBind, Guid> DeviceBindRepository => LazyServiceProvider
        .LazyGetRequiredService<IRepository<DeviceBind, Guid>>();

    protected override async Task<GrantResult> GetResultsAsync()
    {
        // An empty value returns error 400 before any database access.
        string deviceId = GrantContext.Request.GetParameter("DeviceId").ToString();
        //参数校验
        if (string.IsNullOrEmpty(deviceId))
        {
            return new GrantResult
            {
                Errcode = 400, // 错误代码
                Errmsg = "code参数为空！" // 错误描述
            };
        }

        try
        {
            // If several bindings share this DeviceId, only the first one returned is used.
            var deviceBind = await DeviceBindRepository.FirstOrDefaultAsync(a => a.DeviceId == deviceId);
            // 返回结果
            if (deviceBind != null)
            {
                // FindUserAsync looks the binding up again by this key, so it must hold the device
                // id here.
                ProviderKey = deviceId;
                return new GrantResult
                {
                    Errcode = 0, // 错误代码
                    Errmsg = "", // 错误描述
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

    // 设备登录为设备绑定的用户
    protected override async Task<IdentityUser?> FindUserAsync()
    {
        // Precondition: a binding exists for ProviderKey; the user is then found by the BindUser
        // id in string form.
        var deviceBind = await DeviceBindRepository.FirstOrDefaultAsync(a => a.DeviceId == ProviderKey);
        return await UserManager.FindByIdAsync(deviceBind!.BindUser.ToString());
    }
}
