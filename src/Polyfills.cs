/*
 * Newer library members that the Polyfill package doesn't fill on net48, with .NET's behaviour:
 * Environment.TickCount64, Path.GetFullPath(path, basePath) and string.EnumerateRunes with
 * Rune.GetUnicodeCategory.
 */
using System.Diagnostics;
using System.Globalization;

namespace Lorlelio;

internal readonly record struct Rune(int Value)
{
    public static UnicodeCategory GetUnicodeCategory(Rune rune) =>
        CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(rune.Value), 0);
}

internal static class Polyfills
{
    extension(Environment)
    {
        /// <summary>Milliseconds from a monotonic clock, as a 64-bit count that doesn't wrap.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath) =>
            Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));
    }

    extension(string text)
    {
        /// <summary>Code points of the string; a lone surrogate gives U+FFFD.</summary>
        public IEnumerable<Rune> EnumerateRunes()
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    yield return new Rune(char.ConvertToUtf32(text[i], text[++i]));
                else
                    yield return new Rune(char.IsSurrogate(text[i]) ? 0xFFFD : text[i]);
            }
        }
    }
}
