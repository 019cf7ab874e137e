/*
 * Carries the two values the DingTalk and WeCom grants read as request parameters.
 */
using MideMex.MidaLia.SystemDictionaries.DingTalks;

namespace MideMex.MidaLia.Models;

public class LoginRequest
{
    public required ThirdPartyLoginType ThirdPartyLoginType { get; set; }

    public required string AuthCode { get; set; }
}
