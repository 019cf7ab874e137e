using System.Text.Json.Serialization;

namespace MideMex.MidaLia.SystemDictionaries.DingTalks;

/// <summary>
/// 第三方登录类型（按名称或数值传入）
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ThirdPartyLoginType
{
    /// <summary>PC端扫码登录</summary>
    PC = 0,

    /// <summary>应用内免登</summary>
    App = 1
}
