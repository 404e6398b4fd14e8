/*
 * Records for installed mod files, for an install state, and for a locally chosen mod pack
 * archive, which Apply stamps onto a Release.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorlelio;
internal record ModFile(string Name, long Size, string Sha256);
internal record Installed(string Key, string ArchiveHash, List<ModFile> Mods);

internal sealed record LocalPack(string Name, string Hash)
{
    public const string DriveId = "local-zip";
    public bool Valid => !string.IsNullOrWhiteSpace(Name) && Name.Length <= 64 && !Name.Any(char.IsControl) && ValidHash(Hash);
    /// <summary>
    /// Accepts only exactly 64 uppercase hex characters; lowercase hashes are rejected.
    /// </summary>
    internal static bool ValidHash(string hash) => hash is not null
        && System.Text.RegularExpressions.Regex.IsMatch(hash, "\\A[A-F0-9]{64}\\z");
    public Release Apply(Release project)
    {
        if (!Valid) throw new InvalidDataException("Выбери ZIP со сборкой заново.");
        // The revision combines "local-" with the first 12 hash characters.
        string revision = "local-" + Hash[..12];
        // The new local entry goes first and at most 29 older entries follow, so History never
        // exceeds 30 items.
        return project with { Revision = revision, DriveId = DriveId, Hash = Hash,
            History = new[] { new Update(revision, Name, "Локальная сборка", DateTimeOffset.MinValue) }.Concat(project.History.Take(29)).ToArray() };
    }
}
