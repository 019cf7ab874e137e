/*
 * Issues OAuth tokens to app clients. Each login is relayed to the token endpoint found in the
 * discovery document at the configured App:SelfUrl, and the response adds the user and whether
 * they hold the ADMIN role. Password login looks the user up across all tenants first and forwards
 * the tenant as a __Tenant cookie. The DingTalk, WeCom and device logins send custom grant types,
 * and refresh sends a refresh token; apart from the device login, which reads the user bound to
 * its DeviceBind row, these take the user id from the access token's "sub" claim. Every action
 * calls CheckIdsService before building its request. Failures surface either as a LoginException
 * or as a response with HasError set and ErrorCode 9.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.IdentityModel.Tokens.Jwt;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Identity;
using MideMex.MidaLia.DingTalk.Auth;
using MideMex.MidaLia.Models;
using MideMex.MidaLia.SystemBase.User;
using Volo.Abp.Domain.Repositories;
using MideMex.MidaLia.SystemBase.Devices;
using Volo.Abp.Data;
using MideMex.MidaLia.WeCom.Auth;
using Volo.Abp.MultiTenancy;

namespace MideMex.MidaLia.Controllers
{

    /// <summary>
    /// 身份验证
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class AuthController : AbpController
    {
        private readonly IConfiguration _configuration;
        private readonly IUserExpandStore _identityUserStore;
        private readonly IDataFilter _dataFilter;
        private readonly DingTalkAuthManager _dingTalkAuthManager;
        private readonly IIdentityUserRepository _identityUserRepository;
        private readonly IRepository<DeviceBind, Guid> _deviceBindRepository;
        private readonly WeComAuthManager _weComAuthManager;
        private readonly IIdentityRoleRepository _identityRoleRepository;
        /// <summary>
        /// Static, so a single HttpClient is shared by every controller instance and every
        /// concurrent request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public AuthController(IConfiguration configuration
                            , IUserExpandStore identityUserStore
                            , IDataFilter dataFilter
                            , DingTalkAuthManager dingTalkAuthManager
                            , IIdentityUserRepository identityUserRepository
                            , IRepository<DeviceBind, Guid> deviceBindRepository
                            , WeComAuthManager weComAuthManager
                            , IIdentityRoleRepository identityRoleRepository)
        {
            this._configuration = configuration;
            this._identityUserStore = identityUserStore;
            _dataFilter = dataFilter;
            _dingTalkAuthManager = dingTalkAuthManager;
            _identityUserRepository = identityUserRepository;
            _deviceBindRepository = deviceBindRepository;
            _weComAuthManager = weComAuthManager;
            _identityRoleRepository = identityRoleRepository;
        }

        /// <summary>
        /// Fetches the discovery document again on every call, so each login makes two HTTP round
        /// trips. HTTPS is not required for the address or its endpoints. A discovery failure
        /// throws a plain Exception rather than a LoginException.
        /// </summary>
        private async Task<DiscoveryDocumentResponse> CheckIdsService()
        {
            //请求身份认证服务
            var discoResponse = await _httpClient.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest
            {
                Address = _configuration["App:SelfUrl"],
                Policy =
                    {
                        RequireHttps = false
                    }
            });
            if (discoResponse.IsError)
            {
                throw new Exception("身份认证服务链接失败");
            }
            return discoResponse;
        }

        /// <summary>
        /// Returns true only for an 11-character string where every character is a digit. For
        /// example, "13800138000" passes, while a 10-digit string or "1380013800a" returns false.
        /// char.IsDigit also accepts non-ASCII decimal digits.
        /// </summary>
        private bool IsPhoneNumber(string input)
        {
            // 首先检查输入是否为空或null
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            // 检查输入是否全由数字组成
            if (input.All(char.IsDigit))
            {
                // 检查数字的长度是否为11
                return input.Length == 11;
            }

            // 如果输入不是数字或长度不是11，返回false
            return false;
        }

        /// <summary>
        /// 用户名密码登录
        /// </summary>
        [HttpPost]
        [LoginExceptionFilter]
        public async Task<LoginResponse> Login(PasswordLoginRequest request)
        {
            var isAdmin = false;
            IdentityUser user;
            // The multi-tenant filter is off only for this lookup, so a user name is found in any
            // tenant without a tenant context on the request. The user's own TenantId then drives
            // the token request and the role check.
            using (_dataFilter.Disable<IMultiTenant>())
            {
                user = await _identityUserStore.FindByNameAsync(request.UserName, CancellationToken.None);
            }
            if (user is null)
            {
                // An unknown user name gives the same message as a password rejected by the token
                // endpoint below.
                throw new LoginException("用户名密码错误");
            }
            var discoResponse = await CheckIdsService();
            //创建密码登录模型
            var passwordTokenRequest = new PasswordTokenRequest
            {
                Address = discoResponse.TokenEndpoint,
                ClientId = "MidaLia_App",
                UserName = user.UserName,
                Password = request.Password,
                Scope = "MidaLia offline_access",
            };
            // Host users have no TenantId and send no cookie. Tenant users send __Tenant=<guid>,
            // so the token endpoint resolves the same tenant the lookup found.
            if (user.TenantId.HasValue)
            {
                passwordTokenRequest.Headers.Add("Cookie", $"__Tenant={user.TenantId}");
            }
            //请求登录服务
            var tokenResponse = await _httpClient.RequestPasswordTokenAsync(passwordTokenRequest);
            if (tokenResponse.IsError)
            {
                throw new LoginException("用户名密码错误");
            }

            // The ADMIN role is looked up inside the user's tenant, and the tenant scope ends
            // before the response is built. If that tenant has no ADMIN role, the lookup returns
            // null and reading .Id throws.
            using (base.CurrentTenant.Change(user.TenantId))
            {
                var roleId = (await _identityRoleRepository.FindByNormalizedNameAsync("ADMIN", true)).Id;

                isAdmin = user.IsInRole(roleId);
            }

            return new LoginResponse
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpireInSeconds = tokenResponse.ExpiresIn,
                User = ObjectMapper.Map<IdentityUser, IdentityUserDto>(user),
                IsAdmin = isAdmin
            };
        }

        /// <summary>
        /// 钉钉登录
        /// </summary>
        [HttpPost]
        [LoginExceptionFilter]
        public async Task<LoginResponse> DingTalkLogin(LoginRequest request)
        {
            var discoResponse = await CheckIdsService();
            // Extra form fields for the custom "DingTalk" grant; ThirdPartyLoginType is sent as
            // its ToString() text.
            var par = new Parameters();
            par.Add("AuthCode", request.AuthCode);
            par.Add("ThirdPartyLoginType", request.ThirdPartyLoginType.ToString());
            var tokenRequest = new TokenRequest
            {
                Address = discoResponse.TokenEndpoint,
                ClientId = "MidaLia_App",
                Parameters = par,
                GrantType = "DingTalk"
            };
            //请求登录服务
            var tokenResponse = await _httpClient.RequestTokenAsync(tokenRequest);
            // Unlike password login, a rejected grant does not throw. It returns HasError with
            // ErrorCode 9 and the endpoint's error text.
            if (tokenResponse.IsError)
            {
                return new LoginResponse
                {
                    HasError = true,
                    Message = tokenResponse.Error,
                    ErrorCode = 9
                };
            }
            // ReadJwtToken only parses the token and does not validate its signature; the token
            // has just come from the token endpoint.
            var handler = new JwtSecurityTokenHandler();
            var token = handler.ReadJwtToken(tokenResponse.AccessToken);

            // The user id is the "sub" claim parsed as a Guid. A missing claim makes .Value throw,
            // and an unknown id makes GetAsync throw. The tenant filter stays on here and no
            // tenant change is made.
            var user = await _identityUserRepository.GetAsync(Guid.Parse(token.Claims.FirstOrDefault(a => a.Type == "sub").Value));


            // The role is resolved in the request's current tenant context, not explicitly in the
            // user's tenant as in Login.
            var roleId = (await _identityRoleRepository.FindByNormalizedNameAsync("ADMIN", true)).Id;


            return new LoginResponse
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpireInSeconds = tokenResponse.ExpiresIn,
                User = ObjectMapper.Map<IdentityUser, IdentityUserDto>(user),
                IsAdmin = user.IsInRole(roleId)
            };
        }

        /// <summary>
        /// 刷新Token
        /// </summary>
        [HttpPost]
        [LoginExceptionFilter]
        public async Task<LoginResponse> RefreshToken(Models.RefreshTokenRequest request)
        {
            var discoResponse = await CheckIdsService();
            // Fully qualified to tell it apart from Models.RefreshTokenRequest, the action's
            // parameter type.
            var tokenRequest = new IdentityModel.Client.RefreshTokenRequest
            {
                Address = discoResponse.TokenEndpoint,
                ClientId = "MidaLia_App",
                RefreshToken = request.RefreshToken,
                Scope = "MidaLia offline_access",
            };
            var tokenResponse = await _httpClient.RequestRefreshTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                // Any error from the endpoint is reported with this same expired-token message.
                throw new LoginException("RefreshToken已过期");
            }
            var handler = new JwtSecurityTokenHandler();
            var token = handler.ReadJwtToken(tokenResponse.AccessToken);

            IdentityUser user;
            // Looked up across all tenants because the refresh request carries no tenant.
            using (_dataFilter.Disable<IMultiTenant>())
            {
                user = await _identityUserRepository.GetAsync(Guid.Parse(token.Claims.FirstOrDefault(a => a.Type == "sub").Value));
            }

            // A using declaration, so the user's tenant stays current until the method returns,
            // covering the role lookup and the mapping.
            using var tenant = CurrentTenant.Change(user.TenantId);
            var roleId = (await _identityRoleRepository.FindByNormalizedNameAsync("ADMIN", true)).Id;

            return new LoginResponse
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpireInSeconds = tokenResponse.ExpiresIn,
                User = ObjectMapper.Map<IdentityUser, IdentityUserDto>(user),
                IsAdmin = user.IsInRole(roleId)
            };
        }

        /// <summary>
        /// 大屏登录
        /// </summary>
        [HttpGet]
        [LoginExceptionFilter]
        public async Task<TvLoginResponse> TvLogin(string deviceId)
        {
            // Device login uses the custom "Device" grant with DeviceId as its only parameter and
            // no user credential.
            var discoResponse = await CheckIdsService();
            var par = new Parameters();
            par.Add("DeviceId", deviceId);
            var tokenRequest = new TokenRequest
            {
                Address = discoResponse.TokenEndpoint,
                ClientId = "MidaLia_App",
                Parameters = par,
                GrantType = "Device"
            };
            //请求登录服务
            var tokenResponse = await _httpClient.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return new TvLoginResponse
                {
                    HasError = true,
                    Message = tokenResponse.Error,
                    ErrorCode = 9
                };
            }
            // The DeviceBind row is read only after the grant succeeds; if several rows share the
            // DeviceId, the first match is used.
            var device = await _deviceBindRepository.FirstOrDefaultAsync(a => a.DeviceId == deviceId);
            if (device is null)
            {
                // When no bind row exists, the response carries HasError and ErrorCode 9, and the
                // tokens issued above are not returned.
                return new TvLoginResponse
                {
                    HasError = true,
                    Message = tokenResponse.Error,
                    ErrorCode = 9
                };
            }

            // The reported user is the device's BindUser, passed to FindByIdAsync as a string.
            var user = await _identityUserStore.FindByIdAsync(device.BindUser.ToString(), CancellationToken.None);

            var roleId = (await _identityRoleRepository.FindByNormalizedNameAsync("ADMIN", true)).Id;


            // Along with the tokens, the response lists the device's dashboard bindings mapped to
            // DTOs.
            return new TvLoginResponse
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpireInSeconds = tokenResponse.ExpiresIn,
                User = ObjectMapper.Map<IdentityUser, IdentityUserDto>(user),
                DashboardBinds = ObjectMapper.Map<ICollection<DashboardBind>, List<DashboardBindDto>>(device.DashboardBinds),
                IsAdmin = user.IsInRole(roleId)
            };
        }

        /// <summary>
        /// 企业微信登录
        /// </summary>
        [HttpPost]
        [LoginExceptionFilter]
        public async Task<LoginResponse> WeComLogin(LoginRequest request)
        {
            // Same flow as DingTalkLogin; only the GrantType sent to the token endpoint differs.
            var discoResponse = await CheckIdsService();
            var par = new Parameters();
            par.Add("AuthCode", request.AuthCode);
            par.Add("ThirdPartyLoginType", request.ThirdPartyLoginType.ToString());
            var tokenRequest = new TokenRequest
            {
                Address = discoResponse.TokenEndpoint,
                ClientId = "MidaLia_App",
                Parameters = par,
                GrantType = "WeCom"
            };
            //请求登录服务
            var tokenResponse = await _httpClient.RequestTokenAsync(tokenRequest);
            if (tokenResponse.IsError)
            {
                return new LoginResponse
                {
                    HasError = true,
                    Message = tokenResponse.Error,
                    ErrorCode = 9
                };
            }
            var handler = new JwtSecurityTokenHandler();
            var token = handler.ReadJwtToken(tokenResponse.AccessToken);
            var user = await _identityUserRepository.GetAsync(Guid.Parse(token.Claims.FirstOrDefault(a => a.Type == "sub").Value));

            var roleId = (await _identityRoleRepository.FindByNormalizedNameAsync("ADMIN", true)).Id;

            return new LoginResponse
            {
                AccessToken = tokenResponse.AccessToken,
                RefreshToken = tokenResponse.RefreshToken,
                ExpireInSeconds = tokenResponse.ExpiresIn,
                User = ObjectMapper.Map<IdentityUser, IdentityUserDto>(user),
                IsAdmin = user.IsInRole(roleId)
            };
        }
    }
}
