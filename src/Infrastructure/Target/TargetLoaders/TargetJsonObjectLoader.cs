using System.IO.Compression;
using System.Text.Json;
using SourceGenerator.Domain.Logger;
using SourceGenerator.PublicComponents.Exceptions;
using SourceGenerator.Properties;

namespace SourceGenerator.Infrastructure.Target.TargetLoaders;

/// <summary>
/// Reads one JSON entry at the root of a target archive.
/// </summary>
internal static class TargetJsonObjectLoader<T>
{
    /// <summary>
    /// An absent entry gives null, and is logged unless it is optional; an entry that does not
    /// read as T throws.
    /// </summary>
    public static async Task<T?> LoadJsonObjectFromZip(string entryName, ZipArchive archive, ISourceGenLogger logger, bool isOptional = false)
    {
        var entry = archive.GetEntry(entryName);
        if (entry == null)
        {
            if (!isOptional)
                logger?.Log(string.Format(Strings.WrongFileAtTarget, entryName));
            return default;
        }
        try
        {
            await using var entryStream = entry.Open();
            return await JsonSerializer.DeserializeAsync<T>(entryStream, TargetServices.specificJsonOptions);
        }
        catch (Exception e)
        {
            throw new SourceGeneratorException(string.Format(Strings.UnknownFileContentOfTarget, entryName, e.Message));
        }
    }
}
