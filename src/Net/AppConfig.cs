namespace WelneLia.Core.Net;

/// <summary>
/// Where the TELNELIN backend is: the TELNELIN_API environment variable when set, else the
/// project's own address, with the key the backend expects on every call.
/// </summary>
public static class AppConfig
{
    public static string SupabaseUrl =>
        Environment.GetEnvironmentVariable("TELNELIN_API") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://your-project.supabase.example";

    public const string SupabaseAnonKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
}
