/*
 * Razor page model for the index page. OnGetAsync loads every OpenIddict application, the
 * configured languages and the current culture's display name. The repository and language
 * provider come in through the constructor. The public properties are filled only by OnGetAsync,
 * so they stay null until it runs.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.Mvc.UI.RazorPages;
using Volo.Abp.Localization;
using Volo.Abp.OpenIddict.Applications;

namespace MideMex.MidaLia.Pages;

public class IndexModel : AbpPageModel
{
    public List<OpenIddictApplication> Applications { get; protected set; }
    public IReadOnlyList<LanguageInfo> Languages { get; protected set; }
    public string CurrentLanguage { get; protected set; }

    protected IOpenIddictApplicationRepository OpenIdApplicationRepository { get; }
    protected ILanguageProvider LanguageProvider { get; }

    public IndexModel(IOpenIddictApplicationRepository openIdApplicationRepository,
        ILanguageProvider languageProvider)
    {
        OpenIdApplicationRepository = openIdApplicationRepository;
        LanguageProvider = languageProvider;
    }

    public async Task OnGetAsync()
    {
        // With no arguments the repository returns all registered applications, unpaged.
        Applications = await OpenIdApplicationRepository.GetListAsync();
        Languages = await LanguageProvider.GetLanguagesAsync();
        // Uses the culture of the current request, giving for example "English (United States)"
        // for en-US, not a language code.
        CurrentLanguage = CultureInfo.CurrentCulture.DisplayName;
    }
}
