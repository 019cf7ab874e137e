// Stand-in for ABP's localization package (not served): called members only.
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization;

/// <summary>
/// Stores names as given, unlike ABP, which rejects a blank culture name.
/// </summary>
public class LanguageInfo(string cultureName, string uiCultureName, string displayName)
{
    public string CultureName { get; } = cultureName;

    public string UiCultureName { get; } = uiCultureName;

    public string DisplayName { get; } = displayName;
}

public class AbpLocalizationOptions
{
    public List<LanguageInfo> Languages { get; } = new();
}

public interface ILanguageProvider
{
    Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync();
}

public class DefaultLanguageProvider(IOptions<AbpLocalizationOptions> options) : ILanguageProvider, ITransientDependency
{
    public Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync() => Task.FromResult<IReadOnlyList<LanguageInfo>>(options.Value.Languages);
}
