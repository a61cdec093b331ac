/*
 * Declares an enumeration of association rules, three folder verdicts and an interface whose Read
 * returns an ExtraInstallResult; None and Candidate come first in their enums, so they are the
 * default values.
 */
namespace Lanvaria.Core.Software;

public enum AssociationRule
{
    None,
    Attributes,
    SystemFolder,
    NeverCandidate,
    KnownInstallPath,
    RunningProcess,
    ProgramName,
    ProgramPublisher,
    AppxName,
    AppxPublisher,
    Alias,
    ChildName,
    InstallShieldReferenced,
    InstallShieldProductInstalled,
    InstallShieldNotGuid,
    InstallShieldIncomplete,
    RecentExecutables,
    EmptyOutsideAppData,
    UnknownLocation,
    ExtraInstall,
    Drivers,
}

public enum FolderVerdict
{
    Candidate,
    Associated,
    Excluded,
}

public interface IExtraInstallSource
{
    ExtraInstallResult Read();
}
