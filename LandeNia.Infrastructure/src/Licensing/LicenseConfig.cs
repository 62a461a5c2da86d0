/*
 * Holds licensing settings as compile-time constants: a product code, a service endpoint, two
 * keys, a device maximum of 3 and 30 offline grace days.
 */
namespace LandeNia.Infrastructure.Licensing;

public static class LicenseConfig
{
    public const string ProductCode = "PANDAFILE";

    public const string FunctionUrl = "https://license-service.example/functions/v1/license";

    public const string SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY";

    public const string Ed25519PublicKeyBase64 = "YOUR_ED25519_PUBLIC_KEY_BASE64";

    public const int MaxDevices = 3;
    public const int OfflineGraceDays = 30;
}
