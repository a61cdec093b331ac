using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace Lanvaria.Core.Common;

/// <summary>
/// Environnement du processus : élévation, faits Windows. Les fonctions métier n'appellent pas l'OS directement :
/// elles passent par ces ports, que les tests remplacent.
/// </summary>
public sealed class ProcessElevation : IProcessElevation
{
    /// <summary>
    /// This is the TokenElevation value of TOKEN_INFORMATION_CLASS.
    /// </summary>
    private const int TOKEN_ELEVATION = 20;

    public static ProcessElevation Instance { get; } = new();

    /// <summary>
    /// Le processus tourne dans un jeton élevé : lu sur le jeton courant par GetTokenInformation (TokenElevation),
    /// false en cas d'échec.
    /// </summary>
    public unsafe bool IsElevated
    {
        get
        {
            try
            {
                // Disposing the identity releases the token handle after the call.
                using var identity = WindowsIdentity.GetCurrent();
                uint elevation = 0;
                // The result is a 4-byte value where nonzero means elevated. A failed call reports
                // not elevated.
                return NativeMethods.GetTokenInformation(identity.Token, TOKEN_ELEVATION,
                    &elevation, sizeof(uint), out _) && elevation != 0;
            }
            catch (Exception) { return false; }
        }
    }
}
