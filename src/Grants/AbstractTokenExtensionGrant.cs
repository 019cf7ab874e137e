/*
 * Base for custom OpenIddict grant types. A subclass's GetResultsAsync reports success through
 * Errcode 0 and sets ProviderKey; HandleAsync then looks up the user and either signs them in with
 * a principal carrying the requested scopes, all claims bound for the access token, or forbids
 * with invalid_grant. GrantContext and LazyServiceProvider are set at the start of HandleAsync, so
 * subclasses can use them from GetResultsAsync onward.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.OpenIddict.ExtensionGrantTypes;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace MideMex.MidaLia.Grants;

/// <summary>
/// 第三方登录授权：GetResultsAsync 得到 ProviderKey（用户名）后签发 token
/// </summary>
public abstract class AbstractTokenExtensionGrant : ITokenExtensionGrant, ITransientDependency
{
    public abstract string Name { get; }

    protected ExtensionGrantContext GrantContext { get; private set; }

    protected IAbpLazyServiceProvider LazyServiceProvider { get; private set; }

    /// <summary>
    /// Must be set by GetResultsAsync before FindUserAsync runs; the default lookup passes it as
    /// the user name with a null-forgiving operator.
    /// </summary>
    protected string? ProviderKey { get; set; }

    protected IdentityUserManager UserManager => LazyServiceProvider.LazyGetRequiredService<IdentityUserManager>();

    protected abstract Task<GrantResult> GetResultsAsync();

    public async Task<IActionResult> HandleAsync(ExtensionGrantContext context)
    {
        GrantContext = context;
        LazyServiceProvider = context.HttpContext.RequestServices.GetRequiredService<IAbpLazyServiceProvider>();
        var result = await GetResultsAsync();
        var user = result.Errcode == 0 ? await FindUserAsync() : null;
        if (user is null)
        {
            // The description is the subclass's Errmsg when Errcode is non-zero, otherwise a fixed
            // text saying no matching user was found.
            return new ForbidResult(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, new AuthenticationProperties(new Dictionary<string, string?>
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = result.Errcode == 0 ? "未找到对应用户" : result.Errmsg
            }));
        }
        var principal = await LazyServiceProvider.LazyGetRequiredService<IUserClaimsPrincipalFactory<IdentityUser>>().CreateAsync(user);
        principal.SetScopes(context.Request.GetScopes()).SetDestinations(_ => [OpenIddictConstants.Destinations.AccessToken]);
        return new Microsoft.AspNetCore.Mvc.SignInResult(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, principal);
    }

    /// <summary>
    /// 用户名为 ProviderKey 的用户
    /// </summary>
    protected virtual Task<IdentityUser?> FindUserAsync() => UserManager.FindByNameAsync(ProviderKey!);
}

/// <summary>
/// Errcode 0 means the external lookup succeeded; any other value makes HandleAsync reject the
/// request with Errmsg.
/// </summary>
public class GrantResult
{
    public int Errcode { get; set; }

    public string? Errmsg { get; set; }

    public string? UserKey { get; set; }
}
