/*
 * Shape of a login reply: tokens and their lifetime in seconds, an error flag with code and
 * message, and the user with an admin flag. TvLoginResponse adds the dashboard bindings.
 */
using System.Collections.Generic;
using Volo.Abp.Identity;
using MideMex.MidaLia.SystemBase.Devices;

namespace MideMex.MidaLia.Models;

public class LoginResponse
{
    public string? AccessToken { get; set; } // Access Token（用于API调用认证）
    public string? RefreshToken { get; set; } // Refresh Token（用于获取新Access Token）
    public int ExpireInSeconds { get; set; } // Access Token有效期（秒）

    /// <summary>
    /// Tells the client whether to read ErrorCode and Message instead of the tokens.
    /// </summary>
    public bool HasError { get; set; }

    public int ErrorCode { get; set; }
    public string? Message { get; set; }

    public IdentityUserDto? User { get; set; }
    public bool IsAdmin { get; set; }
}

public class TvLoginResponse : LoginResponse
{
    public List<DashboardBindDto> DashboardBinds { get; set; }
}
