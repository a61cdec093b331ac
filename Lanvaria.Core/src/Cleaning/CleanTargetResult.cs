/*
 * Declares the failures a cleaning target can report, the two deletion methods and reparse point
 * kinds; None comes first in both the failure and reparse enums, so it is their default value.
 */
namespace Lanvaria.Core.Cleaning;

public enum CleanFailure
{
    None,
    Protected,
    IsLink,
    Replaced,
    TypeChanged,
    Locked,
    AccessDenied,
    TooLargeForRecycleBin,
    RecycleBinUnavailable,
    RecycleBinRefused,
    CloudFile,
    UnsupportedReparsePoint,
    NotRecognized,
    StillPresent,
    IoError,
    Unexpected,
}

public enum DeleteMethod { RecycleBin, Permanent }

/// <summary>Le type de reparse point d'un chemin.</summary>
public enum ReparseKind { None, Link, DataFile, Cloud, Unknown }
