using WpdConverter.Core.Services;

namespace WorksConverter.App.Views;

/// <summary>The Plus page on the services site, opened in the browser.</summary>
public static class PlusUpsellWindow
{
    public static string MarketingUrl => ServiceEndpoints.BaseUrl.TrimEnd('/') + "/plus";
}
