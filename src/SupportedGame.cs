/*
 * Requires the file name client.exe in any case, plus either a paired launcher or matching product
 * and company strings; a null product or company never matches.
 */
namespace CysaTia.Windows;

internal static class SupportedGame
{
    internal static bool Matches(string filename, string? product, string? company, bool pairedLauncher = false)
        => filename.Equals("client.exe", StringComparison.OrdinalIgnoreCase) &&
            (pairedLauncher ||
                (string.Equals(product?.Trim(), "Tibia", StringComparison.OrdinalIgnoreCase) &&
                 (company?.Contains("CipSoft", StringComparison.OrdinalIgnoreCase) ?? false)));
}
