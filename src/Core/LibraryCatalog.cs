using System.IO.Compression;
using System.Text.Json;

namespace TelviRix.Core;

/// <summary>A library the app can be built with; its files are the entry "Id.zip" of the resource pack.</summary>
public sealed record LibraryInfo(string Id, string Title, int? MinSdk);

public static class LibraryCatalog
{
    /// <summary>Reads the entry catalog.json of <see cref="ToolPaths.ResourcePack"/>.</summary>
    public static List<LibraryInfo> Load()
    {
        using var zip = ZipFile.OpenRead(ToolPaths.ResourcePack);
        var entry = zip.GetEntry("catalog.json") ?? throw new FileNotFoundException("'catalog.json' is missing in aapt.dll");
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<List<LibraryInfo>>(stream, JsonSerializerOptions.Web) ?? [];
    }
}
