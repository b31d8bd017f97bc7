/*
 * Removes every character the current platform disallows in file names from a string.
 */
using System.Linq;
using System.IO;

namespace ScaResolver.Utils;

public static class Sanitizers
{
    public static string SanitizeFileName(this string file)
    {
        // Each invalid character is deleted in turn, so a null input throws on the first Replace.
        return Path.GetInvalidFileNameChars()
            .Aggregate(file, (s, c) => s.Replace(c.ToString(), string.Empty));
    }
}
