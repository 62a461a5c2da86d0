namespace LandeNia.Core;

/// <summary>
/// Product identity constants: the app version and the update endpoint.
/// </summary>
public static class AppInfo
{
    public const string ProductName = "LandeNia";
    public const string Version = "0.8.0";

    /// <summary>
    /// Endpoint that reports the newest published release of the product.
    /// </summary>
    public const string UpdateEndpoint = "https://api.updates.example/products/landenia/latest";
}
