using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Caches;

/// <summary>Mesure les règles du catalogue : découverte des chemins, vérifications de sécurité, mesure de taille sur disque et balayage de la corbeille. La mesure n'est qu'une estimation locale.</summary>
public sealed class CacheScanner {
	/// <summary>
	/// Cancellation is checked once per this many directory entries during measurement.
	/// </summary>
	private const int CheckEvery = 256;
	/// <summary>
	/// At most this many rules are measured at once.
	/// </summary>
	private const int Parallelism = 4;
	private readonly PathExpander _expander;
	private readonly PathGuard _guard;
	private readonly GuardContext _ctx;
	private readonly Func<IEnumerable<string>, IReadOnlyList<string>> _running;
	private readonly IRecycleBinShell _bin;
	private readonly IReadOnlyList<string> _drives;
	/// <summary>Notes de l'expansion de la dernière analyse.</summary>
	public IReadOnlyList<string> LastScanNotes { get; private set; } = Array.Empty<string>();

	/// <param name="runningProcesses">Processus de la liste parmi ceux en cours ; réel en production, fixe en test.</param>
	/// <param name="fixedDrives">Disques à traiter pour le balayage de la corbeille ; par défaut les disques fixes prêts. Fixe en test.</param>
	public CacheScanner(PathExpander expander, PathGuard guard, GuardContext ctx,
			Func<IEnumerable<string>, IReadOnlyList<string>>? runningProcesses = null,
			IRecycleBinShell? recycleBin = null, IReadOnlyList<string>? fixedDrives = null) {
		_expander = expander ?? throw new ArgumentNullException(nameof(expander));
		_guard = guard ?? throw new ArgumentNullException(nameof(guard));
		_ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
		_running = runningProcesses ?? ProcessGuard.Running;
		_bin = recycleBin ?? new ShellRecycleBin();
		_drives = fixedDrives ?? DefaultDrives();
	}

	// --- Analyse ---

	/// <summary>Expansion des chemins d'une règle, remplaçable en test.</summary>
	internal Func<CacheRule, ExpandResult>? ExpandOverride { get; init; }

	/// <summary>Scanner pour la machine en cours, Steam découvert depuis le registre.</summary>
	public static CacheScanner ForCurrentMachine(Func<IEnumerable<string>, IReadOnlyList<string>>? runningProcesses = null,
			IRecycleBinShell? recycleBin = null) {
		string? path = null;
		try {
			path = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
		} catch (Exception) { }
		IReadOnlyList<string> steam;
		try {
			// A failing Steam lookup leaves the expander without Steam libraries instead of
			// failing construction.
			steam = SteamLibraryLocator.Find(path);
		} catch (Exception) {
			steam = Array.Empty<string>();
		}
		GuardContext ctx = PathGuard.CurrentUserContext();
		var guard = new PathGuard(ctx);
		return new CacheScanner(PathExpander.ForCurrentMachine(steam), guard, ctx, runningProcesses, recycleBin);
	}

	private static IReadOnlyList<string> DefaultDrives() {
		var list = new List<string>();
		try {
			foreach (DriveInfo drive in DriveInfo.GetDrives()) {
				try {
					// A drive that throws while being inspected is skipped; the others are still
					// listed.
					if (drive.DriveType == DriveType.Fixed && drive.IsReady) list.Add(drive.RootDirectory.FullName);
				} catch (Exception) { }
			}
		} catch (Exception) { }
		return list;
	}

	/// <summary>Mesure chaque règle. Les analyses sont parallèles et bornées (4). L'annulation aboutit sans liste partielle.</summary>
	public Task<IReadOnlyList<CacheFinding>> ScanAsync(IReadOnlyList<CacheRule> rules, IProgress<CacheScanProgress>? progress, CancellationToken ct) {
		ArgumentNullException.ThrowIfNull(rules);
		return Task.Run<IReadOnlyList<CacheFinding>>(async () => {
			ct.ThrowIfCancellationRequested();
			var results = new CacheFinding[rules.Count];
			int done = 0;
			await Parallel.ForEachAsync(Enumerable.Range(0, rules.Count),
				new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
				(i, token) => {
					// Each result goes to the slot of its rule, so the list keeps the rule order
					// even though rules finish in any order.
					results[i] = ScanRule(rules[i], token);
					int n = Interlocked.Increment(ref done);
					// A throwing progress handler is ignored so it cannot abort the scan.
					try { progress?.Report(new CacheScanProgress(n, rules.Count, rules[i].Id)); } catch (Exception) { }
					return ValueTask.CompletedTask;
				});
			// Checked again after the loop so a cancellation late in the scan still ends without
			// returning a partial list.
			ct.ThrowIfCancellationRequested();
			// Notes laissées par l'expansion des chemins.
			LastScanNotes = _expander.Notes;
			return results;
		}, ct);
	}

	private CacheFinding ScanRule(CacheRule rule, CancellationToken ct) {
		ct.ThrowIfCancellationRequested();
		var notes = new List<string>();
		IReadOnlyList<string> running = Array.Empty<string>();
		try {
			if (rule.Processes.Count > 0) {
				// A failing process query counts as no process running.
				try { running = _running(rule.Processes).ToList(); } catch (Exception) { running = Array.Empty<string>(); }
			}
			if (rule.Mode == RuleMode.RecycleBin)
				return new CacheFinding(rule, MeasureBins(notes, ct), running, notes);

			ExpandResult expanded = ExpandOverride?.Invoke(rule) ?? _expander.ExpandRule(rule);
			foreach (string denied in expanded.AccessDenied) notes.Add("Accès administrateur requis pour examiner : " + denied);
			var targets = new List<CacheTarget>();
			foreach (string path in expanded.Paths) {
				ct.ThrowIfCancellationRequested();
				string? refusal = null;
				if (rule.Mode is RuleMode.Folder or RuleMode.Contents) {
					// Cancellation is excluded from the catch so it reaches the caller instead of
					// turning into a refusal.
					try { refusal = CacheRuleSafety.Check(rule, path, _guard, _ctx); } catch (Exception ex) when (ex is not OperationCanceledException) { refusal = "Contrôle de sécurité impossible : " + ex.Message; }
				}
				if (refusal is not null) {
					// A refused path is kept with zero size and its reason; BuildSelection treats
					// any target with a refusal as not measured.
					targets.Add(new CacheTarget(path, true, 0, 0, 0, false, refusal));
					notes.Add("Ignoré : " + path + " : " + refusal);
					continue;
				}
				CacheTarget? measured = Measure(path, ct, out string? measureNote);
				if (measureNote is not null) notes.Add(measureNote);
				if (measured is null) continue;
				if (rule.Mode == RuleMode.Contents && !measured.IsDirectory) {
					targets.Add(new CacheTarget(path, false, 0, 0, 0, false, "Ce n'est pas un dossier."));
					notes.Add("Ignoré : " + path + " : Ce n'est pas un dossier.");
					continue;
				}
				targets.Add(measured);
			}
			return new CacheFinding(rule, targets, running, notes, null, expanded.AccessDenied);
		} catch (OperationCanceledException) {
			throw;
		} catch (Exception ex) {
			return new CacheFinding(rule, Array.Empty<CacheTarget>(), running, notes, "Analyse impossible : " + ex.Message);
		}
	}

	private List<CacheTarget> MeasureBins(List<string> notes, CancellationToken ct) {
		var targets = new List<CacheTarget>();
		foreach (string drive in _drives) {
			ct.ThrowIfCancellationRequested();
			RecycleBinQuery query;
			try {
				query = _bin.Query(drive);
			} catch (Exception) {
				// A failing query is handled like a query that reports not Ok, so the drive is
				// marked unreadable.
				query = new RecycleBinQuery(false, 0, 0);
			}
			if (!query.Ok) {
				targets.Add(new CacheTarget(drive, true, 0, 0, 0, false, Unreadable: true));
				notes.Add("Impossible de lire la corbeille de " + drive);
				continue;
			}
			// Negative sizes or counts from the shell are clamped to zero.
			targets.Add(new CacheTarget(drive, true, Math.Max(0, query.Size), Math.Max(0, query.Size), Math.Max(0, query.Items), false));
		}
		return targets;
	}

	// --- Mesure ---

	private static Raw Transform(ref FileSystemEntry e) =>
		new(e.FileName.ToString(), e.IsDirectory, e.Attributes, e.IsDirectory ? 0 : e.Length);
	private readonly record struct Raw(string Name, bool IsDirectory, FileAttributes Attributes, long Length);

	/// <summary>Attributs pour lesquels la taille sur disque peut différer de la longueur logique.</summary>
	private const FileAttributes NeedsNativeSize = FileAttributes.SparseFile | FileAttributes.Compressed | FileAttributes.Offline;

	/// <summary>Parcours itératif avec une pile explicite : une récursion par niveau risque le débordement de pile sur un arbre profond.</summary>
	/// <remarks>
	/// Chaque répertoire est entièrement lu avant que ses sous-dossiers soient empilés.
	/// </remarks>
	private static CacheTarget? Measure(string path, CancellationToken ct, out string? note) {
		note = null;
		FileAttributes rootAttributes;
		try {
			rootAttributes = File.GetAttributes(path);
		} catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
			return null;
		} catch (UnauthorizedAccessException) {
			// An unreadable root is kept as an access-denied target of zero size rather than
			// dropped, so the finding still lists it.
			return new CacheTarget(path, true, 0, 0, 0, true);
		} catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or NotSupportedException or System.Security.SecurityException) {
			note = "Illisible : " + path + " (" + ex.Message + ")";
			return new CacheTarget(path, true, 0, 0, 0, false, Unreadable: true);
		}
		// Jonction ou reparse point : jamais suivi, mesurer ne touche jamais au delà de la cible.
		if ((rootAttributes & FileAttributes.ReparsePoint) != 0) return new CacheTarget(path, (rootAttributes & FileAttributes.Directory) != 0, 0, 0, 0, false);
		if ((rootAttributes & FileAttributes.Directory) == 0) {
			try {
				long length = new FileInfo(path).Length;
				long onDisk = SizeOnDisk.Get(path, length, rootAttributes);
				return new CacheTarget(path, false, onDisk, length, 1, false);
			} catch (UnauthorizedAccessException) {
				return new CacheTarget(path, false, 0, 0, 0, true);
			} catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
				return null;
			} catch (Exception ex) when (ex is System.IO.IOException or ArgumentException or NotSupportedException) {
				note = "Illisible : " + path + " (" + ex.Message + ")";
				return new CacheTarget(path, false, 0, 0, 0, false, Unreadable: true);
			}
		}

		long sum = 0, logical = 0, files = 0;
		bool denied = false, unreadable = false;
		// AttributesToSkip is None so hidden and system files are counted too. IgnoreInaccessible
		// is false so a denied directory throws and sets the denied flag instead of being passed
		// over silently.
		var options = new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, ReturnSpecialDirectories = false };
		var pending = new Stack<string>();
		pending.Push(path);
		var children = new List<Raw>();
		int examined = 0;
		while (pending.Count > 0) {
			ct.ThrowIfCancellationRequested();
			string directory = pending.Pop();
			children.Clear();
			try {
				// Entries read before an enumeration error stay in children and are still counted
				// below, so a failing directory contributes what was read of it.
				foreach (Raw entry in new FileSystemEnumerable<Raw>(directory, Transform, options)) {
					children.Add(entry);
					// The counter is shared by both loops, so cancellation is checked once per 256
					// entries whether they are being read or tallied.
					if (++examined % CheckEvery == 0) ct.ThrowIfCancellationRequested();
				}
			} catch (UnauthorizedAccessException) {
				denied = true;
			} catch (DirectoryNotFoundException) {
			} catch (System.IO.IOException ex) {
				unreadable = true;
				// Only the first unreadable directory is named in the note; later ones only keep
				// the unreadable flag.
				note ??= "Illisible : " + directory + " (" + ex.Message + ")";
			}
			// A drive root such as "C:\" already ends in a backslash, so only other paths get one
			// appended; this keeps child paths from holding a doubled separator.
			string prefix = directory.EndsWith('\\') ? directory : directory + '\\';
			foreach (Raw raw in children) {
				if (++examined % CheckEvery == 0) ct.ThrowIfCancellationRequested();
				// Le parcours ne descend jamais dans un reparse point.
				if ((raw.Attributes & FileAttributes.ReparsePoint) != 0) continue;
				if (raw.IsDirectory) {
					pending.Push(prefix + raw.Name);
				} else {
					// Only sparse, compressed or offline files cost a native size query; for every
					// other file the logical length is taken as the size on disk.
					long onDisk = (raw.Attributes & NeedsNativeSize) != 0 ? SizeOnDisk.Get(prefix + raw.Name, raw.Length, raw.Attributes) : raw.Length;
					sum = Saturating.Add(sum, onDisk);
					logical = Saturating.Add(logical, raw.Length);
					files++;
				}
			}
		}
		return new CacheTarget(path, true, sum, logical, files, denied, Unreadable: unreadable);
	}

	// --- Sélection ---

	/// <summary>Clé de comparaison : '/' ramené à '\', antislashs finaux retirés, majuscules invariantes.</summary>
	private static string KeyOf(string p) => p.Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();

	/// <summary>Orthographe gardée pour la liste : '/' ramené à '\', fin de dossier retirée sauf sur une racine de disque.</summary>
	private static string Spelling(string p) {
		string s = p.Replace('/', '\\');
		// "C:\Temp\" becomes "C:\Temp", while a drive root like "C:\" keeps its backslash.
		return s.Length > 3 ? s.TrimEnd('\\') : s;
	}

	/// <summary>Ancêtres d'une clé, du parent vers la racine du disque. Les clés sont absolues : la suite s'arrête d'elle-même à «&#160;X:&#160;».</summary>
	private static IEnumerable<string> AncestorKeys(string key) {
		int i = key.LastIndexOf('\\');
		// Example: "C:\A\B" yields "C:\A" then "C:"; a bare "C:" yields nothing.
		while (i > 0) { yield return key[..i]; i = key.LastIndexOf('\\', i - 1); }
	}

	/// <summary>
	/// Construit les plans de nettoyage à partir des trouvailles sélectionnées : un seul candidat par chemin, un chemin couvert par un autre n'est nettoyé qu'une fois, ce que touche une règle sans suppression définitive part à la corbeille, et ce qui exige l'administrateur forme une demande séparée. Chaque décision laisse une note.
	/// </summary>
	public CacheSelection BuildSelection(IEnumerable<CacheFinding> selected, bool permanentRequested) {
		List<CacheFinding> all = selected.ToList();
		var notes = new List<string>();
		var noteItems = new List<SelectionNote>();
		// Notes are deduplicated by text. For a repeated text the ordinal-smallest rule id is
		// kept, null counting as smallest, so the result does not depend on finding order.
		void note(SelectionNoteKind kind, string n, string? path, string? ruleId) {
			int index = notes.IndexOf(n);
			if (index < 0) {
				notes.Add(n);
				noteItems.Add(new SelectionNote(kind, n, path, ruleId));
			} else if (string.CompareOrdinal(ruleId, noteItems[index].RuleId) < 0) {
				noteItems[index] = noteItems[index] with { RuleId = ruleId };
			}
		}
		List<CacheFinding> cleanables = all.Where(f => f.Rule.Mode is RuleMode.Folder or RuleMode.Contents).ToList();

		// Mode de suppression : définitive seulement si toutes les règles nettoyables l'autorisent et qu'au moins une trouvaille est nettoyable.
		DeleteMethod method = cleanables.Count > 0
			&& cleanables.All(f => f.Rule.PermanentDeleteAllowed)
			&& cleanables.Any(f => f.IsCleanable)
			? DeleteMethod.Permanent : DeleteMethod.RecycleBin;

		var infoOnly = new List<CacheFinding>();
		var binDrives = new List<string>();
		long binTotal = 0;
		foreach (CacheFinding f in all) {
			if (f.Rule.Mode == RuleMode.InfoOnly) { infoOnly.Add(f); continue; }
			if (f.Rule.Mode != RuleMode.RecycleBin) continue;
			// Une cible en erreur n'amène rien : ni nom de disque, ni compte.
			foreach (CacheTarget target in f.Targets.Where(t => t.Refusal is null && !t.AccessDenied && !t.Unreadable && (t.SizeOnDisk > 0 || t.FileCount > 0))) {
				if (!binDrives.Contains(target.Path, StringComparer.OrdinalIgnoreCase)) { binDrives.Add(target.Path); binTotal = Saturating.Add(binTotal, target.SizeOnDisk); }
			}
		}

		// Chaque emplacement mesuré devient un candidat, un seul par clé.
		var items = new List<Item>();
		var byKey = new Dictionary<string, Item>(StringComparer.Ordinal);
		// Zones couvertes par les règles qui n'autorisent pas la suppression définitive.
		var regions = new List<Region>();
		// Disques sur lesquels l'analyse d'une règle est incomplète.
		var gaps = new List<DriveGap>();
		foreach (CacheFinding f in cleanables) {
			bool wholeOut = !f.Rule.PermanentDeleteAllowed;
			foreach (CacheTarget target in f.Targets) {
				// Zero-size targets never become items, but for a rule without permanent deletion
				// they still mark a region below.
				bool measured = target.Refusal is null;
				if (measured && target.SizeOnDisk > 0) {
					string? refusal = null;
					// The safety check runs again on every selected target with a size,
					// independently of the scan result.
					try { refusal = CacheRuleSafety.Check(f.Rule, target.Path, _guard, _ctx); } catch (Exception ex) { refusal = "Contrôle de sécurité impossible : " + ex.Message; }
					if (refusal is null && f.Rule.Mode == RuleMode.Contents && !target.IsDirectory) refusal = "Ce n'est pas un dossier.";
					if (refusal is not null) { note(SelectionNoteKind.LeftOut, "Ignoré : " + target.Path + " : " + refusal, target.Path, f.Rule.Id); measured = false; }
					else AddItem(items, byKey, f, target);
				}
				// Une cible écartée ne vaut que pour ce qui la contient ou l'égale.
				if (wholeOut) AddRegion(regions, gaps, f, target.Path, !measured);
			}
			if (wholeOut) AddCoverage(regions, gaps, f);
		}
		// Sorting by key, then path, then rule id gives a total order, so lookups and the first
		// region picked in notes are deterministic.
		regions.Sort(ByKey);
		// Recouvrements retenus, à la clé près.
		var equalAt = regions.ToLookup(r => r.Key, StringComparer.Ordinal);
		// Each region is filed under every ancestor of its key, so looking up an item key yields
		// the regions below it. Example: region "C:\A\B" is filed under "C:\A" and "C:".
		var insideAt = regions.SelectMany(r => AncestorKeys(r.Key).Select(a => (Ancestor: a, Region: r))).ToLookup(x => x.Ancestor, x => x.Region, StringComparer.Ordinal);
		var gapsAt = gaps.ToLookup(g => g.DriveKey, StringComparer.Ordinal);
		// One note per rule and drive root, in ordinal order of rule id then root.
		foreach ((CacheRule r, string root) in gaps.Select(g => (g.Owner.Rule, g.Root)).Distinct().OrderBy(x => x.Rule.Id, StringComparer.Ordinal).ThenBy(x => x.Root, StringComparer.Ordinal))
			note(SelectionNoteKind.Info, $"{r.Name} : analyse incomplète sur {root} (la racine du disque n'a pas pu être listée) : ce que la règle vise peut s'y trouver sans avoir été vu.", root, r.Id);
		foreach (Item item in items) {
			foreach (Region r in equalAt[item.Key]) item.Touches.Add((r, Touch.Equal));
			foreach (Region r in insideAt[item.Key]) item.Touches.Add((r, Touch.Contains));
			// Une zone qui est un ancêtre de l'élément le contient, sauf si elle ne vaut que vers le haut.
			foreach (string up in AncestorKeys(item.Key)) foreach (Region r in equalAt[up].Where(r => !r.UpOnly)) item.Touches.Add((r, Touch.Inside));
			string drive = item.Key.Split('\\')[0];
			// An administrator item takes every gap on its drive; a user item takes a gap only
			// when its path fits the gap's remaining pattern.
			foreach (DriveGap g in gapsAt[drive]) if (item.Admin || ShapeMatches(item.Path, g.Rest)) item.Gaps.Add(g);
			item.Fate = Classify(item, permanentRequested);
		}
		// Un survivant est absorbé par son plus proche ancêtre survivant, sauf un élément administrateur sous un élément utilisateur.
		Dictionary<string, Item> survivorAt = items.Where(i => i.Survives).ToDictionary(i => i.Key, i => i, StringComparer.Ordinal);
		foreach (Item item in items.Where(i => i.Survives))
			item.AbsorbedBy = AncestorKeys(item.Key).Select(a => survivorAt.GetValueOrDefault(a)).FirstOrDefault(a => a is not null && (a.IsAdminItem || !item.IsAdminItem));
		foreach (Item item in items.Where(i => i.AbsorbedBy is not null)) item.AbsorbedBy!.Absorbed.Add(item);
		// Only unabsorbed survivors go into plans; absorbed items are reached through Absorbed
		// when processes are gathered.
		var fates = items.Where(i => i.Survives && i.AbsorbedBy is null).ToList();
		var adminFinals = fates.Where(i => i.IsAdminItem).ToList();
		foreach (Item item in items) NoteFate(item, survivorAt, note);
		foreach (Item item in items.Where(i => i.AbsorbedBy is not null))
			note(SelectionNoteKind.Redirected, item.AbsorbedBy!.IsAdminItem && !item.IsAdminItem
				? item.Path + " est déjà couvert par " + item.AbsorbedBy.Path + " (mode administrateur) : il n'est nettoyé qu'une fois."
				: item.Path + " est déjà couvert par " + item.AbsorbedBy.Path + " : il n'est nettoyé qu'une fois.", item.Path, null);

		// Un élément administrateur sous un élément utilisateur : sa taille est déduite de ce dernier.
		foreach (Item item in adminFinals) {
			foreach (Item up in AncestorKeys(item.Key).Select(a => survivorAt.GetValueOrDefault(a)).Where(u => u is not null && !u!.IsAdminItem && u.AbsorbedBy is null))
				note(SelectionNoteKind.Info, item.Path + " (mode administrateur) est dans " + up!.Path + " : sa taille n'est comptée qu'une fois.", item.Path, null);
		}
		List<Item> userItems = fates.Where(i => !i.IsAdminItem).ToList();
		CleanPlan? userPlan, userPlanRecycle;
		if (permanentRequested) {
			// With permanent deletion requested, items tied to a recycle-only rule form a separate
			// recycle-bin plan; both plans subtract the administrator items they contain.
			userPlan = MakePlan(userItems.Where(i => i.Fate == Fate.User).ToList(), adminFinals, DeleteMethod.Permanent, "");
			userPlanRecycle = MakePlan(userItems.Where(i => i.Fate == Fate.UserRecycle).ToList(), adminFinals, DeleteMethod.RecycleBin, ", corbeille");
			if (userPlanRecycle is not null)
				note(SelectionNoteKind.Info, "Suppression définitive demandée : les éléments de règles à décider (ou qui en contiennent) restent envoyés à la corbeille, dans un plan séparé.", null, null);
		} else {
			// Without the option, every user item goes to the recycle bin in a single plan.
			userPlan = MakePlan(userItems, adminFinals, DeleteMethod.RecycleBin, "");
			userPlanRecycle = null;
		}
		AdminCleanRequest? adminPlan = null;
		if (adminFinals.Count > 0) {
			// Règles qui exigent l'administrateur, et règles dont une zone touche un élément administrateur : pour celles-ci la suppression définitive doit être explicite.
			var requiredBy = adminFinals.SelectMany(i => i.Owners).Where(f => f.Rule.RequiresAdmin).Select(f => f.Rule.Id).Distinct().ToList();
			// Owners of administrator regions or gaps that touch an administrator item, sorted
			// ordinal, must each allow permanent deletion explicitly.
			List<string> touchers = adminFinals.SelectMany(i => i.Touches.Where(x => x.Region.Admin).Select(x => x.Region.Owner).Concat(i.Gaps.Where(g => g.Admin).Select(g => g.Owner)))
				.Select(f => f.Rule.Id).Distinct().Order(StringComparer.Ordinal).ToList();
			List<CleanItem> adminItems = adminFinals.Select(i => ToCleanItem(i, adminFinals)).ToList();
			adminPlan = new AdminCleanRequest(requiredBy, adminItems.Select(i => i.Path).ToList(), Saturating.Sum(adminItems.Select(i => i.SizeOnDisk)), adminItems) {
				RequiresExplicitPermanentRuleIds = touchers
			};
		}

		// The total adds the recycle bin contents and every plan total, permanent or not; a
		// missing plan counts as zero and the sum saturates.
		foreach (long? p in new[] { userPlan?.TotalBytes, userPlanRecycle?.TotalBytes, adminPlan?.EstimatedBytes })
			binTotal = Saturating.Add(binTotal, p ?? 0);
		List<string> running = all.SelectMany(f => f.RunningProcesses).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		return new CacheSelection(userPlan, userPlanRecycle, method, adminPlan, binDrives, infoOnly, running, binTotal, notes) { NoteItems = noteItems };
	}

	private static readonly Comparison<Region> ByKey = static (a, b) => {
		int c = string.CompareOrdinal(a.Key, b.Key);
		return c != 0 ? c : (c = string.CompareOrdinal(a.Path, b.Path)) != 0 ? c : string.CompareOrdinal(a.Owner.Rule.Id, b.Owner.Rule.Id);
	};

	/// <summary>Ajoute la cible au candidat de même clé ; la graphie gardée est la plus petite en ordre ordinal.</summary>
	private static void AddItem(List<Item> items, Dictionary<string, Item> byKey, CacheFinding f, CacheTarget t) {
		// Keeping the ordinal-smallest spelling makes the result independent of finding order.
		// Example: "C:\Temp" wins over "c:\temp" because 'C' sorts before 'c'.
		string key = KeyOf(t.Path);
		string spelling = Spelling(t.Path);
		if (!byKey.TryGetValue(key, out Item? item)) {
			item = new Item(key) { Path = spelling };
			byKey[key] = item;
			items.Add(item);
		} else if (string.CompareOrdinal(spelling, item.Path) < 0) {
			item.Path = spelling;
		}
		item.IsDirectory |= t.IsDirectory;
		item.ContentsOnly |= f.Rule.Mode == RuleMode.Contents && t.IsDirectory;
		// The same location measured by several rules counts once, at its largest size, never as a
		// sum.
		item.Size = Math.Max(item.Size, t.SizeOnDisk);
		// One owner that requires administrator rights is enough to make the whole item an
		// administrator item.
		item.Admin |= f.Rule.RequiresAdmin;
		if (!item.Owners.Contains(f)) item.Owners.Add(f);
	}

	private static void AddRegion(List<Region> regions, List<DriveGap> gaps, CacheFinding f, string path, bool upOnly) {
		string key = KeyOf(path);
		// Keys without a drive letter, such as UNC paths, give no region and no gap.
		if (key.Length < 2 || key[1] != ':' || !char.IsAsciiLetter(key[0])) return; // hors espace absolu : rien ne suit
		// A whole drive becomes a gap with an empty pattern, which matches every path on that
		// drive; an upward-only drive root adds nothing.
		if (key.Length == 2) { if (!upOnly) gaps.Add(new DriveGap(key, key + '\\', Array.Empty<string>(), f.Rule.RequiresAdmin, f)); return; } // racine de disque
		regions.Add(new Region(key, Spelling(path), f.Rule.RequiresAdmin, upOnly, f));
	}

	/// <summary>Entrée non développée : la partie littérale avant le premier joker délimite une zone ; si seul le disque est littéral, le reste du motif devient un trou sur ce disque.</summary>
	private static void AddUncertain(List<Region> regions, List<DriveGap> gaps, CacheFinding f, string entry) {
		string[] parts = entry.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0 || parts[0].Length != 2 || parts[0][1] != ':' || !char.IsAsciiLetter(parts[0][0])) return; // hors espace absolu : rien ne suit
		// Only '*' ends the literal part. Example: "C:\Users\*\AppData" gives region "C:\Users";
		// "C:\*\Cache" gives a gap on "C:" with the pattern "*", "Cache".
		int anchored = parts.TakeWhile(s => !s.Contains('*')).Count();
		// The drive is upper-cased to match the keys built by KeyOf.
		if (anchored == 1) { string drive = parts[0].ToUpperInvariant(); gaps.Add(new DriveGap(drive, drive + '\\', parts[1..], f.Rule.RequiresAdmin, f)); return; } // le reste est gardé tel quel
		AddRegion(regions, gaps, f, string.Join('\\', parts[..anchored]), false);
	}

	/// <summary>Zones d'une règle au-delà de ses cibles : entrées refusées à l'expansion et préfixes littéraux de ses motifs.</summary>
	private void AddCoverage(List<Region> regions, List<DriveGap> gaps, CacheFinding f) {
		foreach (string entry in f.ExpansionDenied ?? Array.Empty<string>()) AddUncertain(regions, gaps, f, entry);
		IReadOnlyList<PatternPrefix> prefixes;
		try {
			prefixes = _expander.LiteralPrefixes(f.Rule);
		} catch (Exception) {
			// Préfixes indisponibles : seules les entrées refusées comptent.
			prefixes = Array.Empty<PatternPrefix>();
		}
		foreach (PatternPrefix pre in prefixes) {
			// With an error the whole pattern stays uncertain; otherwise a literal prefix deeper
			// than the drive becomes an upward-only region.
			if (f.Error is not null) AddUncertain(regions, gaps, f, System.IO.Path.Join(pre.Path, pre.Remainder)); // analyse en erreur : le motif entier reste incertain
			else if (KeyOf(pre.Path).Length > 2) AddRegion(regions, gaps, f, pre.Path, true);
		}
	}

	private static bool ShapeMatches(string path, string[] rest) {
		string[] parts = path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
		// parts[0] is the drive, so path segment i+1 is compared with pattern segment i; segments
		// beyond the shorter of the two are not compared. Example: "C:\Games\X" against "*",
		// "Cache" fails on "X".
		for (int i = 0; i + 1 < parts.Length && i < rest.Length; i++)
			if (!GlobMatch(parts[i + 1], rest[i])) return false;
		return true;
	}

	/// <summary>
	/// Only '*' is a wildcard; every other character, '?' included, matches literally and without
	/// regard to case.
	/// </summary>
	private static bool GlobMatch(string name, string glob) =>
		Regex.IsMatch(name, "^" + Regex.Escape(glob).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

	private enum Touch { Equal, Inside, Contains }

	private sealed record Region(string Key, string Path, bool Admin, bool UpOnly, CacheFinding Owner);

	private sealed record DriveGap(string DriveKey, string Root, string[] Rest, bool Admin, CacheFinding Owner);

	private sealed class Item {
		public Item(string key) { Key = key; Path = ""; Owners = new(); Touches = new(); Gaps = new(); Absorbed = new(); }
		public string Key { get; }
		public string Path { get; set; }
		public bool IsDirectory { get; set; }
		public long Size { get; set; }
		public bool ContentsOnly { get; set; }
		public bool Admin { get; set; }
		public List<CacheFinding> Owners { get; }
		public List<(Region Region, Touch Touch)> Touches { get; }
		public List<DriveGap> Gaps { get; }
		public Fate Fate { get; set; }
		public Item? AbsorbedBy { get; set; }
		public List<Item> Absorbed { get; }
		public bool Survives => Fate is Fate.User or Fate.UserRecycle or Fate.Admin;
		public bool IsAdminItem => Fate == Fate.Admin;
	}

	private enum Fate { User, UserRecycle, Admin, Dropped, NeedsPermanent }

	private static Fate Classify(Item it, bool permanentRequested) {
		var shared = it.Touches.Where(x => !x.Region.Admin).ToList();
		bool gap = it.Gaps.Any(g => !g.Admin);
		// A user item touched by any region or gap goes to the recycle bin.
		if (!it.Admin) return it.Touches.Count > 0 || it.Gaps.Count > 0 ? Fate.UserRecycle : Fate.User;
		// Une zone non administrateur égale au chemin le réserve à la corbeille.
		if (shared.Any(x => x.Touch == Touch.Equal && !x.Region.UpOnly)) return Fate.UserRecycle;
		// Any other contact with a recycle-only region or gap drops an administrator item.
		if (shared.Count > 0 || gap) return Fate.Dropped;
		// Contact only with administrator regions needs explicit permanent deletion; without it
		// the item is held back and noted.
		if (it.Touches.Count > 0 || it.Gaps.Count > 0) return permanentRequested ? Fate.Admin : Fate.NeedsPermanent;
		return Fate.Admin;
	}

	private static void NoteFate(Item it, Dictionary<string, Item> survivorAt, Action<SelectionNoteKind, string, string?, string?> note) {
		if (it.Owners.Count >= 2)
			note(SelectionNoteKind.Info, it.Path + " est demandé par plusieurs règles : il n'est nettoyé qu'une fois.", it.Path, null);
		if (!it.Admin) return;
		switch (it.Fate) {
			case Fate.UserRecycle: {
				note(SelectionNoteKind.Redirected, it.Path + " n'est pas nettoyé en mode administrateur : une règle à décider le réserve à la corbeille.", it.Path, null);
				return;
			}
			case Fate.Dropped: {
				// Info when a surviving ancestor still cleans the location, Redirected otherwise.
				SelectionNoteKind kind = AncestorKeys(it.Key).Any(a => survivorAt.ContainsKey(a)) ? SelectionNoteKind.Info : SelectionNoteKind.Redirected;
				// The reason shown follows the order contains, inside, equal, gap; within each,
				// the first region by ByKey.
				Region? contains = it.Touches.Where(x => !x.Region.Admin && x.Touch == Touch.Contains).Select(x => x.Region).OrderBy(r => r, Comparer<Region>.Create(ByKey)).FirstOrDefault();
				if (contains is not null) { note(kind, it.Path + " n'est pas nettoyé : il contient " + contains.Path + ", réservé à la corbeille.", it.Path, null); return; }
				Region? inside = it.Touches.Where(x => !x.Region.Admin && x.Touch == Touch.Inside).Select(x => x.Region).OrderBy(r => r, Comparer<Region>.Create(ByKey)).FirstOrDefault();
				if (inside is not null) { note(kind, it.Path + " n'est pas nettoyé en mode administrateur : il est dans " + inside.Path + ", réservé à la corbeille.", it.Path, null); return; }
				Region? equal = it.Touches.Where(x => !x.Region.Admin && x.Touch == Touch.Equal).Select(x => x.Region).OrderBy(r => r, Comparer<Region>.Create(ByKey)).FirstOrDefault();
				if (equal is not null) { note(kind, it.Path + " n'est pas nettoyé en mode administrateur : « " + equal.Owner.Rule.Name + " » vise ce dossier ou son contenu, réservé à la corbeille.", it.Path, equal.Owner.Rule.Id); return; }
				DriveGap? gap = it.Gaps.Where(g => !g.Admin).OrderBy(g => g.Owner.Rule.Id, StringComparer.Ordinal).FirstOrDefault();
				if (gap is not null) { note(kind, $"{it.Path} n'est pas nettoyé en mode administrateur : l'analyse de « {gap.Owner.Rule.Name} » est incomplète sur {gap.Root}.", it.Path, gap.Owner.Rule.Id); return; }
				return;
			}
			case Fate.NeedsPermanent: {
				// Owners that require administrator rights but forbid permanent deletion are the
				// ones that need the option.
				var required = it.Owners.Where(f => f.Rule.RequiresAdmin && !f.Rule.PermanentDeleteAllowed).OrderBy(f => f.Rule.Id, StringComparer.Ordinal).ToList();
				foreach (CacheFinding f in required)
					note(SelectionNoteKind.NeedsPermanentOption, $"{f.Rule.Name} ({it.Path}) : ce nettoyage en mode administrateur est définitif. Coche « Supprimer définitivement » pour l'inclure.", it.Path, f.Rule.Id);
				if (required.Count > 0) {
					if (it.Owners.Count > required.Count)
						note(SelectionNoteKind.NeedsPermanentOption, it.Path + " n'est pas nettoyé : une règle de ce dossier exige la suppression définitive en mode administrateur.", it.Path, null);
				} else {
					Region? touched = it.Touches.Where(x => x.Region.Admin && x.Touch == Touch.Contains).Select(x => x.Region)
						.OrderBy(r => r, Comparer<Region>.Create(ByKey)).FirstOrDefault();
					if (touched is not null) {
						note(SelectionNoteKind.NeedsPermanentOption, it.Path + " n'est pas nettoyé : il contient " + touched.Path + ", dont le nettoyage en mode administrateur est définitif. Coche « Supprimer définitivement » pour l'inclure.", it.Path, null);
						return;
					}
					Region? equal = it.Touches.Where(x => x.Region.Admin && x.Touch == Touch.Equal).Select(x => x.Region)
						.OrderBy(r => r, Comparer<Region>.Create(ByKey)).FirstOrDefault();
					// An equal region is preferred to a containing one for this note.
					Region? inside = equal ?? it.Touches.Where(x => x.Region.Admin && x.Touch == Touch.Inside).Select(x => x.Region)
						.OrderBy(r => r, Comparer<Region>.Create(ByKey)).FirstOrDefault();
					if (inside is not null) {
						note(SelectionNoteKind.NeedsPermanentOption, $"{inside.Owner.Rule.Name} ({it.Path}) : ce nettoyage en mode administrateur est définitif. Coche « Supprimer définitivement » pour l'inclure.", it.Path, inside.Owner.Rule.Id);
						return;
					}
					DriveGap? gap = it.Gaps.Where(g => g.Admin).OrderBy(g => g.Owner.Rule.Id, StringComparer.Ordinal).FirstOrDefault();
					if (gap is not null)
						note(SelectionNoteKind.NeedsPermanentOption, $"{it.Path} n'est pas nettoyé : l'analyse de « {gap.Owner.Rule.Name} » est incomplète sur {gap.Root} et le nettoyage en mode administrateur est définitif. Coche « Supprimer définitivement » pour l'inclure.", it.Path, gap.Owner.Rule.Id);
				}
				return;
			}
		}
	}
	private static CleanItem ToCleanItem(Item it, List<Item> adminFinals) {
		// Un élément utilisateur ne compte pas la taille des éléments administrateur qu'il contient : ils ont leur propre demande.
		long amount = 0;
		if (!it.IsAdminItem) {
			// Matching on key plus a backslash keeps "C:\AB" from counting as inside "C:\A".
			// Example: a 500-byte user item holding a 200-byte administrator item reports 300,
			// never below zero.
			foreach (Item inner in adminFinals.Where(b => b.Key.StartsWith(it.Key + "\\", StringComparison.Ordinal)))
				amount = Saturating.Add(amount, inner.Size);
		}
		return new CleanItem(it.Path, it.IsDirectory, Math.Max(0, it.Size - amount), it.ContentsOnly, null);
	}

	/// <summary>Trouvailles liées à un élément : ses demandeurs, ceux des éléments qu'il absorbe, et les règles dont une zone l'égale ou est contenue en lui.</summary>
	private static IEnumerable<CacheFinding> Group(Item it) =>
		it.Owners.Concat(it.Absorbed.SelectMany(Group)).Concat(it.Touches.Where(x => x.Touch != Touch.Inside).Select(x => x.Region.Owner));

	private CleanPlan? MakePlan(List<Item> planItems, List<Item> adminFinals, DeleteMethod method, string suffix) {
		if (planItems.Count == 0) return null;
		// Findings are counted by reference, once each.
		int rules = planItems.SelectMany(i => i.Owners).Distinct(ReferenceEqualityComparer.Instance).Count();
		// Example title: "Nettoyage des caches (3 règles, corbeille)".
		string title = $"Nettoyage des caches ({rules} règle{(rules > 1 ? "s" : "")}{suffix})";
		return CleanPlan.Create(_guard, "caches", title, planItems.Select(i => ToCleanItem(i, adminFinals)), method, false,
			planItems.SelectMany(Group).SelectMany(f => f.RunningProcesses).Distinct(StringComparer.OrdinalIgnoreCase));
	}
}
