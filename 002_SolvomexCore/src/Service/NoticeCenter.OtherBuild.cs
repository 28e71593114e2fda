/*
 * Keeps a bounded, newest-first list of notices built from job ledger updates, printer board
 * reports and remote-join signals. OnJob records in-progress job IDs so that completion notices
 * appear only for jobs seen while sending. Hands-on notices are opened per printer serial and
 * state key, and are resolved when printing resumes, a job prints or the board shows no fault. All
 * list changes happen under one lock, and Changed is raised outside it only when something
 * changed.
 */
namespace Solvomex.Core.Service;
using Solvomex.Core.Discovery;

// ADR-035 軽量ノーティセンター。需要と運用の明細は record Notice。
// （ADR-034 で旧称の一層消去は撤回済み。送信中のエラーを紙の監視で即時解決する道も撤回し、
// JobRecord.IsTerminalの読み口で一本化した。監視状態を台帳に持たないため汚れる状態なく自然に閉じる。）
public sealed class NoticeCenter {
	/// <summary>
	/// Trim removes entries past this count, oldest resolved or informational ones first.
	/// </summary>
	public const int Keep = 50;

	public event Action? Changed;
	/// <summary>
	/// Clock used for notice timestamps and ResolvedAt; it can be replaced.
	/// </summary>
	public Func<DateTime> Now { get; set; } = () => DateTime.Now;
	// UI（Chrome）が開いている間だけ新しい通知を既読で流す（ADR-059）
	public Func<string, bool>? Watching { get; set; }

	// シリアルは小文字が来ることがある（mDNS）。台帳のSerialは大文字。
	private readonly object _gate = new();
	private readonly List<Notice> _all = [];
	private readonly Func<string, string> _printerName;
	/// <summary>
	/// A terminal record posts Printed or Failed only if its ID is removed from here, so a job
	/// never seen in progress gives no completion notice.
	/// </summary>
	private readonly HashSet<string> _alive = []; // 送信中のジョブID
	/// <summary>
	/// Incremented under the lock, so every notice gets a unique, rising Id.
	/// </summary>
	private long _next;

	public NoticeCenter(Func<string, string> printerName) => _printerName = printerName;

	public NoticeCenter Attach(PrintService svc, PrinterDirectory? printers = null) {
		svc.JobChanged += OnJob;
		if (printers is not null) printers.Seen += OnBoard;
		return this;
	}

	/// <summary>
	/// Returns a copy, so callers can iterate without holding the lock.
	/// </summary>
	public IReadOnlyList<Notice> All() { lock (_gate) return [.. _all]; }
	public int Unseen { get { lock (_gate) return _all.Count(n => !n.Seen); } }
	public int Unread { get { lock (_gate) return _all.Count(n => !n.Read); } }

	public void MarkAllSeen() => Mutate(() => {
		bool c = false;
		for (int i = 0; i < _all.Count; i++) if (!_all[i].Seen) { _all[i] = _all[i] with { Seen = true }; c = true; }
		return c;
	});
	public void MarkRead(long id) => Mutate(() => {
		int i = _all.FindIndex(n => n.Id == id);
		if (i < 0 || _all[i].Read) return false;
		_all[i] = _all[i] with { Read = true, Seen = true };
		return true;
	});
	public void MarkAllRead() => Mutate(() => {
		bool c = false;
		// Reading also marks a notice seen, so Unseen never counts a read notice.
		for (int i = 0; i < _all.Count; i++) if (!_all[i].Read) { _all[i] = _all[i] with { Read = true, Seen = true }; c = true; }
		return c;
	});
	// 通知は象徴（使い捨てゴミ — 永続層を掃除する一覧の×は別物）
	public void Remove(long id) => Mutate(() => _all.RemoveAll(n => n.Id == id) > 0);
	// 解決したのを片づける・失敗は拾うまで残す（ADR-034）
	public void Clear() => Mutate(() => _all.RemoveAll(n => n.State != NoticeState.Open) > 0);

	/// <summary>
	/// The change reports whether anything changed; Changed fires only then, after the lock is
	/// released.
	/// </summary>
	private void Mutate(Func<bool> change) { bool c; lock (_gate) c = change(); if (c) Changed?.Invoke(); }

	// 需要は台帳ではなく状態に紐づく（job.state に乗らないキーを増やさない — 放置防止）。
	public static bool NeedsHand(string key) => key is "state.paper" or "state.jam" or "state.door"
		or "state.toner" or "state.service";

	// ジョブ台帳 → 通知センター。寿命は JobState ではなく IsTerminal の読み口で受ける。
	public void OnJob(JobRecord r) {
		bool changed = false;
		Notice? posted = null;
		lock (_gate) {
			string sn = r.PrinterSerial.ToUpperInvariant();
			if (!r.IsTerminal) {
				_alive.Add(r.Id);
				changed = ResolveFailure(r.Id); // 送れたので失敗は解ける
				if (NeedsHand(r.StateKey) && sn.Length > 0) {
					// Allows one open hands-on notice per serial and key, so two jobs hitting a
					// paper stop on one printer post one notice.
					if (!_all.Any(n => n is not null && n.Kind == NoticeKind.NeedsHand && n.State == NoticeState.Open && n.Serial == sn && n.Key == r.StateKey)) {
						posted = Make(NoticeKind.NeedsHand, r, sn, r.StateKey) with { State = NoticeState.Open };
					}
				} else if (r.State == JobState.Printing && sn.Length > 0) changed |= ResolveHand(sn); // 流れ始めた
			} else {
				// A finished print clears every open hands-on notice for that printer, whatever
				// its key.
				if (r.State == JobState.Printed && sn.Length > 0) changed = ResolveHand(sn);
				if (r.MessageKey == "job.dismissed") changed |= ResolveFailure(r.Id);
				if (_alive.Remove(r.Id)) {
					if (r.State == JobState.Printed) posted = Make(NoticeKind.Printed, r, sn, "");
					else if (r.State == JobState.Failed)
						// partialは印刷された分があるため、Partial付きの成功として積む（ADR-050）。
						posted = r.MessageKey == "job.partial"
							? Make(NoticeKind.Printed, r, sn, "") with { Partial = true }
							: Make(NoticeKind.Failed, r, sn, r.MessageKey.Length > 0 ? r.MessageKey : "job.failed") with { State = NoticeState.Open };
				}
			}
			// 監視中（ADR-059）は既読で積む
			if (posted is not null) {
				// Watching receives the uppercased serial.
				if (Watching?.Invoke(sn) ?? false) posted = posted with { Read = true, Seen = true };
				// Inserting at index 0 keeps newest first, which Trim relies on.
				_all.Insert(0, posted); Trim(); changed = true;
			}
		}
		if (changed) Changed?.Invoke();
	}

	// 端末に合図（ADR-053）
	public void OnRemoteJoined(string serial, string deviceName, string forHowLong) {
		string sn = serial.ToUpperInvariant();
		Mutate(() => { _all.Insert(0, new Notice(++_next, Now(), NoticeKind.RemoteJoined, "", deviceName, sn, _printerName(sn), forHowLong)); Trim(); return true; });
	}

	// 機番 → 需要の解消。大文字に正規化。Changedはロック外（OnJobと同じ理由）。
	// 故障なし・ウォームアップ中のときだけ解く。
	public void OnBoard(Solvomex.Core.Discovery.BoardInfo b) {
		// Boards that are updating or report any fault other than None or Warmup leave open
		// notices untouched.
		if (b.Updating || b.MachineFault is not (MachineFault.None or MachineFault.Warmup)) return;
		bool changed;
		lock (_gate) changed = ResolveHand(b.Serial.ToUpperInvariant());
		if (changed) Changed?.Invoke();
	}

	private bool ResolveHand(string sn) => Resolve(n => n.Kind == NoticeKind.NeedsHand && n.Serial == sn);
	private bool ResolveFailure(string jobId) => Resolve(n => n.Kind == NoticeKind.Failed && n.JobId == jobId);
	private bool Resolve(Func<Notice, bool> which) {
		bool c = false;
		// Resolved notices are also marked read and seen, so they drop out of Unseen and Unread.
		for (int i = 0; i < _all.Count; i++)
			if (_all[i].State == NoticeState.Open && which(_all[i]))
				{ _all[i] = _all[i] with { State = NoticeState.Resolved, ResolvedAt = Now(), Read = true, Seen = true }; c = true; }
		return c;
	}

	/// <summary>
	/// With 51 notices, this removes the last-indexed (oldest) non-open one; if all are open, it
	/// removes the oldest overall.
	/// </summary>
	private void Trim() { while (_all.Count > Keep) { int i = _all.FindLastIndex(n => n.State != NoticeState.Open); _all.RemoveAt(i >= 0 ? i : _all.Count - 1); } }
	private Notice Make(NoticeKind k, JobRecord r, string sn, string key)
		=> new(++_next, Now(), k, r.Id, r.Name, sn, _printerName(r.PrinterSerial), key);
}
