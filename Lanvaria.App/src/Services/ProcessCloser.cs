using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.App.Services
{
    /// <summary>
    /// Fermeture douce d'une application par son nom de processus :
    /// <see cref="Process.CloseMainWindow"/> seulement, jamais
    /// de kill — une application peut refuser et rester ouverte. Un nom refusé
    /// par <c>ProcessNames</c> n'est pas demandé.
    /// </summary>
    public sealed class ProcessCloser : IProcessCloser
    {
        private readonly Func<string, IReadOnlyList<IClosableProcess>> _find;

        /// <summary>
        /// The finder can be injected so processes can be supplied without touching real ones. Null
        /// selects real enumeration.
        /// </summary>
        public ProcessCloser(Func<string, IReadOnlyList<IClosableProcess>>? find = null) =>
            _find = find ?? FindReal;

        public IReadOnlyList<string> Running(IEnumerable<string> names) =>
            ProcessGuard.Running(names);

        public int RequestClose(string name)
        {
            // Denial is checked on the name as given, before normalization.
            if (ProcessNames.IsDenied(name)) return 0;
            int asked = 0;
            foreach (var p in _find(ProcessNames.Normalize(name)))
            {
                // Every returned process is disposed, even one without a window or one that
                // throws.
                using (p)
                {
                    try
                    {
                        // This counts only processes whose close request was accepted. A true
                        // result does not mean the application has closed.
                        if (p.HasMainWindow && p.CloseMainWindow()) asked++;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                                               or Win32Exception)
                    {
                        // Processus disparu entre l'énumération et la demande,
                        // ou sans état de lecture : simplement pas demandé.
                    }
                }
            }
            // This is 0 when the name is denied, nothing is found, or no process has a main
            // window.
            return asked;
        }

        private static IReadOnlyList<IClosableProcess> FindReal(string name)
        {
            try
            {
                return Process.GetProcessesByName(name)
                              .Select(p => (IClosableProcess)new Real(p))
                              .ToList();
            }
            catch (Exception)
            {
                // A failed enumeration is treated as no process running.
                return Array.Empty<IClosableProcess>();
            }
        }

        /// <summary>Processus réel fermable proprement, <see cref="Process.CloseMainWindow"/> seulement.</summary>
        private sealed class Real : IClosableProcess
        {
            private readonly Process _process;
            public Real(Process p) => _process = p;
            /// <summary>
            /// A zero handle means no main window, so no close request is sent.
            /// </summary>
            public bool HasMainWindow => _process.MainWindowHandle != IntPtr.Zero;
            public bool CloseMainWindow() => _process.CloseMainWindow();
            public void Dispose() => _process.Dispose();
        }
    }
}
