namespace DraroDor.Services;

/// <summary>
/// The Supabase project that SupabaseService and UpdateService call, read from the environment
/// settings DRARODOR_SUPABASE_URL and DRARODOR_SUPABASE_ANON_KEY.
/// </summary>
public static class SupabaseConfig
{
    public static string Url => Environment.GetEnvironmentVariable("DRARODOR_SUPABASE_URL") ?? string.Empty;
    public static string AnonKey => Environment.GetEnvironmentVariable("DRARODOR_SUPABASE_ANON_KEY") ?? string.Empty;
}
