namespace Renrelia.Plugins.PayU.Configuration;

using Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>The PayU region the merchant account belongs to; the plugin serves PayU India.</summary>
internal enum PayURegion
{
    India,
}

/// <summary>Which of PayU's environments the merchant account is in.</summary>
internal enum PayUEnvironment
{
    Test,
    Production,
}

/// <summary>The merchant's PayU settings, as the host keeps them for this plugin.</summary>
internal sealed class PayUSettings
{
    private PayUSettings(string merchantKey, string salt, PayURegion region, PayUEnvironment environment)
    {
        MerchantKey = merchantKey;
        Salt = salt;
        Region = region;
        Environment = environment;
    }

    [SecretMember]
    public string MerchantKey { get; }

    [SecretMember]
    public string Salt { get; }

    public PayURegion Region { get; }

    public PayUEnvironment Environment { get; }

    /// <summary>
    /// Reads the four settings through the host's <paramref name="getConfig"/>; <see langword="null"/>
    /// when one is missing, blank or names no region or environment of the plugin's.
    /// </summary>
    public static PayUSettings? TryRead(Func<string, string?> getConfig)
    {
        ArgumentNullException.ThrowIfNull(getConfig);

        var merchantKey = getConfig("MerchantKey")?.Trim();
        var salt = getConfig("Salt")?.Trim();

        return string.IsNullOrEmpty(merchantKey)
            || string.IsNullOrEmpty(salt)
            || !TryParse(getConfig("Region"), out PayURegion region)
            || !TryParse(getConfig("Environment"), out PayUEnvironment environment)
                ? null
                : new PayUSettings(merchantKey, salt, region, environment);
    }

    /// <summary>Only a member's name counts; a number that happens to parse does not.</summary>
    private static bool TryParse<T>(string? text, out T value)
        where T : struct, Enum
    {
        value = default;
        var name = Enum.GetNames<T>().FirstOrDefault(
            candidate => string.Equals(candidate, text?.Trim(), StringComparison.OrdinalIgnoreCase));

        return name is not null && Enum.TryParse(name, out value);
    }
}
