/*
 * Immutable row pairing an extension's raw size with preformatted size, count and share strings;
 * ToString joins extension and size text.
 */
namespace Lanvaria.App.ViewModels;

public sealed record ExtensionRow(string Extension, long Size, string SizeText, string CountText, string ShareText)
{
    public override string ToString() => Extension + ", " + SizeText;
}
