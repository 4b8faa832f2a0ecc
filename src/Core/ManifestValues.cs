namespace TelviRix.Core;

/// <summary>The values filled into a library's manifest template.</summary>
public sealed class ManifestValues
{
    public string PackageName { get; set; } = "";
    public string VersionCode { get; set; } = "";
    public string VersionName { get; set; } = "";
    public string MinSdk { get; set; } = "";
    public string TargetSdk { get; set; } = "";

    /// <summary>A problem message, or null when the values can be built.</summary>
    public string? Validate(LibraryInfo library)
    {
        if (new[] { PackageName, VersionCode, VersionName, MinSdk, TargetSdk }.Any(string.IsNullOrWhiteSpace))
            return "Fill in every field.";
        if (!int.TryParse(VersionCode, out _))
            return "The version code must be a whole number.";
        if (!int.TryParse(MinSdk, out var min) || !int.TryParse(TargetSdk, out var target))
            return "The min and target SDK must be whole numbers.";
        if (library.MinSdk is { } floor && min < floor)
            return $"{library.Title} needs a min SDK of at least {floor}.";
        if (target < min)
            return "The target SDK cannot be below the min SDK.";
        return null;
    }
}

/// <summary>The user's signing key: keystore file, its password (also the key's) and the key alias.</summary>
public sealed record SigningInfo(string Keystore, string Password, string Alias);
