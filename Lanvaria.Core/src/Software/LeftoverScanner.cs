using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Software;

/// <summary>
/// Scans folders whose uninstaller is no longer there.
/// </summary>
/// <remarks>
/// Every object read here is a directory entry, not a path typed somewhere — metadata comes from the enumerator or is skipped, reparse points are listed but never crossed, and a folder we cannot read turns into <see cref="FolderInfo"/> flags rather than an exception.
/// </remarks>
public sealed class LeftoverScanner {
	private const int CheckEvery = 256;
	private const FileAttributes HiddenSystem = FileAttributes.Hidden | FileAttributes.System;

	private static readonly TimeSpan FutureTolerance = TimeSpan.FromDays(1);

	private static readonly HashSet<string> ExecutableExtensions =
		new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".msi", ".bat", ".cmd", ".ps1", ".jar", ".com", ".scr" };

	/// <summary>
	/// Nothing is skipped by attribute and inaccessible entries throw, so hidden entries are
	/// counted and read failures reach the catch blocks.
	/// </summary>
	private static readonly EnumerationOptions Options = new() {
		RecurseSubdirectories = false,
		AttributesToSkip = FileAttributes.None,
		IgnoreInaccessible = false,
		ReturnSpecialDirectories = false,
	};

	private readonly IReadOnlyList<LeftoverRoot> _roots;
	private readonly OrphanRules _rules;
	private readonly NameMatcher _names;
	private readonly Func<RunningProcesses> _processes;
	private readonly LeftoverScanLimits _limits;
	private readonly Func<DateTime> _now;
	private readonly HashSet<string> _personalMarkers;
	private readonly List<Regex> _personalFiles;

	public LeftoverScanner(
		IReadOnlyList<LeftoverRoot> roots,
		OrphanRules rules,
		Func<RunningProcesses>? processes = null,
		LeftoverScanLimits? limits = null,
		Func<DateTime>? nowUtc = null) {
		_roots = roots;
		_rules = rules;
		_names = new NameMatcher(rules);
		_processes = processes ?? (() => RunningProcessPaths.Read());
		_limits = limits ?? new LeftoverScanLimits();
		_now = nowUtc ?? (() => DateTime.UtcNow);
		// Trimmed here because entry names are trimmed before lookup.
		_personalMarkers = new HashSet<string>(rules.PersonalDataMarkers.Select(static m => m.Trim()), StringComparer.OrdinalIgnoreCase);
		_personalFiles = [.. rules.PersonalDataFilePatterns.Select(OrphanDetector.GlobToRegex)];
	}

	/// <summary>
	/// The roots to list, in the order they were requested.
	/// </summary>
	public IReadOnlyList<LeftoverRoot> Roots => _roots;

	/// <summary>
	/// Runs off the calling thread: every larger scanner exposes an <c>ScanAsync</c>, and the measuring below ends in a tree walk per folder.
	/// </summary>
	public Task<LeftoverScan> ScanAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct) =>
		Task.Run(() => ScanCoreAsync(progress, ct), ct);

	private async Task<LeftoverScan> ScanCoreAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct) {
		ct.ThrowIfCancellationRequested();
		var notes = new List<string>();

		var children = new List<Child>();
		var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var root in _roots) {
			ct.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(root.Path) || !Path.IsPathFullyQualified(root.Path)) {
				continue; // An environment variable that pointed nowhere would make this list the current directory.
			}

			// Roots naming the same folder, with or without a trailing separator or in another
			// case, are listed once, under the first root's location.
			if (listed.Add(Path.TrimEndingDirectorySeparator(root.Path))) {
				children.AddRange(ListRoot(root, notes));
			}
		}

		RunningProcesses processes;
		try {
			processes = _processes();
		} catch (Exception ex) {
			// A missing image path is not a verdict, so a failed snapshot tells us nothing about any folder.
			processes = new RunningProcesses([], 1);
		}
		var running = processes.Paths.Where(static p => !string.IsNullOrWhiteSpace(p)).ToList();
		// One timestamp for the whole scan, so every folder gets the same future ceiling.
		var now = _now();

		// Each worker writes only its own slot, so results keep listing order however the workers
		// finish; null slots are dropped at the end.
		var results = new FolderInfo[children.Count];
		int done = 0;
		progress?.Report(new LeftoverScanProgress(0, children.Count, null));
		await Parallel.ForEachAsync(
			Enumerable.Range(0, children.Count),
			new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _limits.Parallelism), CancellationToken = ct },
			(i, token) => {
				var child = children[i];
				FolderInfo? info;
				try {
					info = Measure(child, running, now, token);
				} catch (OperationCanceledException) {
					// Cancellation must propagate; the catch below would otherwise turn it into an
					// Unreadable entry.
					throw;
				} catch (Exception) {
					// Listed (its name exists) but unmeasurable — keep it, flagged, never hidden.
					info = Directory.Exists(child.Path)
						? new FolderInfo(child.Path, 0, Newest(now, child.LastWriteUtc, child.CreationUtc), false, false, child.Root.Location, null, false, false, null) { Unreadable = true }
						: null;
				}
				results[i] = info;
				// Workers finish concurrently, so the count is incremented atomically and reports
				// may arrive out of order.
				int n = Interlocked.Increment(ref done);
				progress?.Report(new LeftoverScanProgress(n, children.Count, child.Path));
				return ValueTask.CompletedTask;
			}).ConfigureAwait(false);

		return new LeftoverScan([.. results.OfType<FolderInfo>()], notes) { UninspectedProcesses = processes.Uninspected };
	}

	/// <summary>
	/// One level of a root, as directory entries. A root missing today is fine: per-user roots are created lazily by programs that never ran this session.
	/// </summary>
	private static List<Child> ListRoot(LeftoverRoot root, List<string> notes) {
		var children = new List<Child>();
		try {
			if (!Directory.Exists(root.Path)) {
				// A missing InstallShield root is expected and gets no note.
				if (!FolderLocations.Is(root.Location, "InstallShield")) {
					notes.Add($"{root.Path} : introuvable, emplacement ignoré.");
				}
				return children;
			}
			foreach (var entry in new FileSystemEnumerable<Entry>(root.Path, Transform, Options)) {
				// A folder is dropped only when both Hidden and System are set; either alone is
				// still listed.
				if (entry.IsDirectory && (entry.Attributes & FileAttributes.ReparsePoint) == 0 && (entry.Attributes & HiddenSystem) != HiddenSystem) {
					children.Add(new Child(root, Path.Combine(root.Path, entry.Name), entry.Attributes, entry.LastWriteUtc, entry.CreationUtc));
				}
			}
		} catch (UnauthorizedAccessException) {
			notes.Add($"{root.Path} : accès admin requis, emplacement ignoré.");
			// A root that fails partway contributes nothing rather than a partial list.
			children.Clear();
		} catch (Exception ex) when (ex is IOException or System.Security.SecurityException) {
			notes.Add($"{root.Path} : illisible ({ex.Message}), emplacement ignoré.");
			children.Clear();
		}

		// Sorted per root by folder name; the roots themselves keep the requested order.
		children.Sort(static (a, b) => string.Compare(Path.GetFileName(a.Path), Path.GetFileName(b.Path), StringComparison.OrdinalIgnoreCase));
		return children;
	}

	private static Entry Transform(ref FileSystemEntry entry) =>
		new(entry.FileName.ToString(), entry.IsDirectory, entry.Attributes, entry.Length, entry.LastWriteTimeUtc.UtcDateTime, entry.CreationTimeUtc.UtcDateTime);

	private bool SkippedByName(Child child) {
		// Name rules never apply to the children of an InstallShield root.
		if (FolderLocations.Is(child.Root.Location, "InstallShield")) {
			return false;
		}
		string name = Path.GetFileName(child.Path);
		return _rules.SystemFolders.Any(s => s.Matches(name, child.Root.Location)) || _names.IsNeverCandidate(name);
	}

	/// <summary>Newest of these times, bounded above by (now + a day), so one future stamp cannot pin it.</summary>
	private static DateTime Newest(DateTime now, params DateTime[] times) {
		// With now at noon, stamps of tomorrow 11:00, the day after and last week give tomorrow
		// 11:00; if none fit, now is returned.
		var ceiling = now + FutureTolerance;
		var newest = DateTime.MinValue;
		foreach (var t in times) {
			if (t <= ceiling && t > newest) {
				newest = t;
			}
		}
		return newest == DateTime.MinValue ? now : DateTime.SpecifyKind(newest, DateTimeKind.Utc);
	}

	/// <summary>Sizes and inspects one child. Null ⇒ it vanished since listing.</summary>
	private FolderInfo? Measure(Child child, IReadOnlyList<string> running, DateTime now, CancellationToken ct) {
		bool installShield = FolderLocations.Is(child.Root.Location, "InstallShield");

		if (SkippedByName(child)) {
			// A named exception: it says nothing about the folder itself. Shown, unsized.
			if (!Directory.Exists(child.Path)) {
				return null;
			}
			// A folder skipped by name is still checked for running processes.
			return new FolderInfo(child.Path, 0, Newest(now, child.LastWriteUtc, child.CreationUtc), false, IsRunningFrom(child.Path, running), child.Root.Location, null, false, false, null) { PartialScan = true };
		}

		var walk = new Walk(this, now, ct);
		walk.Consider(child.LastWriteUtc);
		walk.Consider(child.CreationUtc);

		// Reaching this cap is a measuring boundary, not a verdict about the folder.
		long perDirectoryCap = Math.Min(_limits.PersonalBound, _limits.MaxEntries);

		var queue = new List<(string Path, int Depth)>();
		var pending = new Stack<(string Path, int Depth)>();
		bool unread = !walk.Read(child.Path, 0, queue, perDirectoryCap);
		if (walk.Vanished) {
			return null; // Gone since it was listed.
		}

		// Below the top level depth does not change the answer, and reading it all would make an IE or driver folder the cost of the whole listing. Reversed, so the stack pops in reading order.
		if (!unread) {
			var batch = new List<(string Path, int Depth)>();
			for (int i = 0; i < queue.Count; i++) {
				ct.ThrowIfCancellationRequested();
				if (!walk.Read(queue[i].Path, queue[i].Depth, batch, perDirectoryCap)) {
					unread = true;
					break;
				}
			}
			for (int j = batch.Count - 1; j >= 0; j--) {
				pending.Push(batch[j]);
			}
		}
		// Read returns false only when the budget runs out, so unread means the first two levels,
		// where personal-data names are checked, were cut short; an unfinished check counts as a
		// hit.
		if (unread) {
			walk.Personal = true; // The answer is displayed and never automatic, so an unread folder errs to caution.
			walk.Partial = true;
		}

		if (!unread) {
			var batch = new List<(string Path, int Depth)>();
			while (pending.Count > 0) {
				ct.ThrowIfCancellationRequested();
				var (dir, depth) = pending.Pop();
				batch.Clear();
				// Deeper levels carry no personal-data checks, so running out of budget here marks
				// the result partial only.
				if (!walk.Read(dir, depth, batch, _limits.MaxEntries)) {
					walk.Partial = true;
					break;
				}
				for (int i = batch.Count - 1; i >= 0; i--) {
					pending.Push(batch[i]);
				}
			}
		}

		var newest = walk.Newest == DateTime.MinValue ? now : DateTime.SpecifyKind(walk.Newest, DateTimeKind.Utc);

		// The top-level name list is withheld for an unreadable folder, and the product name is
		// read only under an InstallShield root.
		return new FolderInfo(child.Path, walk.Size, newest, walk.Exe, IsRunningFrom(child.Path, running), child.Root.Location, walk.Unreadable ? null : walk.Top, false, false, installShield ? SetupIni.ProductName(child.Path) : null) {
			MayHoldPersonalData = walk.Personal,
			ContainsDrivers = walk.Drivers,
			Unreadable = walk.Unreadable,
			PartialScan = walk.Partial && !walk.Unreadable,
		};
	}

	private static bool IsRunningFrom(string folder, IReadOnlyList<string> running) {
		// The trailing separator keeps C:\App from matching a process running from
		// C:\AppData\x.exe.
		string prefix = Path.TrimEndingDirectorySeparator(folder) + @"\";
		foreach (var path in running) {
			// Running paths are normalized to backslashes; the folder path is used as listed.
			if (path.Replace('/', '\\').StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// One child directory of a scan root: everything measurement needs, taken from the single listing those roots already pay for.
	/// </summary>
	private readonly record struct Child(LeftoverRoot Root, string Path, FileAttributes Attributes, DateTime LastWriteUtc, DateTime CreationUtc);

	/// <summary>
	/// One directory entry, cut down to what the walk reads — an enumerator's own entry cannot cross a call.
	/// </summary>
	private readonly record struct Entry(string Name, bool IsDirectory, FileAttributes Attributes, long Length, DateTime LastWriteUtc, DateTime CreationUtc);

	/// <summary>
	/// Bounds, the personal-data reach, and the inspection flags, accumulated as directories are read.
	/// </summary>
	private sealed class Walk {
		private readonly LeftoverScanner _owner;
		private readonly CancellationToken _ct;
		private readonly Stopwatch _clock = Stopwatch.StartNew();
		private readonly DateTime _future;

		public readonly List<string> Top = [];
		public long Size;
		public long Entries;
		public DateTime Newest = DateTime.MinValue;
		public bool Exe, Drivers, Personal, Partial, Unreadable, Vanished;

		public Walk(LeftoverScanner owner, DateTime now, CancellationToken ct) {
			_owner = owner; _ct = ct; _future = now + FutureTolerance;
		}

		public void Consider(DateTime t) {
			if (t <= _future && t > Newest) {
				Newest = t;
			}
		}

		/// <summary>
		/// Checked before an entry is counted, so one call never pushes Entries past its cap.
		/// </summary>
		private bool OverBudget(long cap) => Entries >= cap || _clock.Elapsed >= _owner._limits.MaxDuration;

		/// <summary>
		/// Reads one directory. <paramref name="cap"/> bounds the entries counted so far and <see cref="OverBudget"/> checks it together with the time limit; the had-to-stop answer is the same either way: whatever was read still counts, and the folder is kept.
		/// </summary>
		public bool Read(string dir, int depth, ICollection<(string Path, int Depth)> next, long cap) {
			// Entries of a directory at depth d sit at d + 1, so the childDepth <= 2 checks cover
			// the folder's own entries and those one level down.
			int childDepth = depth + 1;
			int entriesRead = 0;
			try {
				foreach (var entry in new FileSystemEnumerable<Entry>(dir, Transform, Options)) {
					if (OverBudget(cap)) {
						return false;
					}
					entriesRead++;
					Entries++;
					// Cancellation is checked once every 256 entries to keep it off the per-entry
					// path.
					if (Entries % CheckEvery == 0) {
						_ct.ThrowIfCancellationRequested();
					}
					Consider(entry.LastWriteUtc);
					Consider(entry.CreationUtc);
					if (depth == 0 && Top.Count < _owner._limits.TopLevelCap) {
						Top.Add(entry.Name);
					}
					if (entry.IsDirectory) {
						if (childDepth <= 2 && _owner._personalMarkers.Contains(entry.Name.Trim())) {
							Personal = true;
						}
						// Listed, never followed: a reparse point can lead somewhere we were not pointed at.
						if ((entry.Attributes & FileAttributes.ReparsePoint) == 0) {
							next.Add((Path.Combine(dir, entry.Name), childDepth));
						}
						continue;
					}
					long size = Lanvaria.Core.Scan.SizeOnDisk.Get(Path.Combine(dir, entry.Name), entry.Length, entry.Attributes);
					// Non-positive sizes are ignored and the sum saturates at long.MaxValue
					// instead of wrapping negative.
					Size = size <= 0 ? Size : Size > long.MaxValue - size ? long.MaxValue : Size + size;
					var ext = Path.GetExtension(entry.Name);
					if (ExecutableExtensions.Contains(ext)) {
						Exe = true;
					} else if (ext.Equals(".sys", StringComparison.OrdinalIgnoreCase)) {
						Drivers = true;
					}
					// Once Personal is set, the pattern matches are skipped.
					if (childDepth <= 2 && !Personal && _owner._personalFiles.Any(rx => rx.IsMatch(entry.Name.Trim()))) {
						Personal = true;
					}
				}
			} catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) {
				// Pressing on is safe for every flag: what is seen is only ever added, and an inspection we could not do is never treated as one we did.
				if (depth == 0 && entriesRead == 0) {
					if (!Directory.Exists(dir)) {
						Vanished = true; // The folder is gone.
					} else {
						Unreadable = true; // The folder is still there but could not be read.
					}
				} else {
					Partial = true;
					if (depth == 1) {
						Personal = true; // The likeliest -Data folder was not read — exactly the case to be cautious about.
					}
				}
			}
			// True even after a caught read error: the flags already record it, and false is kept
			// for the budget so callers stop only then.
			return true;
		}
	}
}
