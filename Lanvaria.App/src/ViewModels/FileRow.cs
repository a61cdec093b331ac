/*
 * Immutable row for one file, holding only preformatted text plus a flag; ToString joins the path
 * and on-disk size text.
 */
namespace Lanvaria.App.ViewModels;

public sealed record FileRow(
    string FullPath,
    string SizeOnDiskText,
    string LogicalSizeText,
    bool   LogicalDiffers,
    string ModifiedText)
{
    public override string ToString() => FullPath + ", " + SizeOnDiskText;
}
