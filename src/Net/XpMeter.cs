/*
 * Meters play time into whole owed minutes and charges them to the server in batches, while
 * separately polling the account entitlement. Tick drives everything: it collects finished spend
 * and sync tasks, accrues time only while play is allowed, then starts a new spend or sync if one
 * is due. At most one spend and one sync run at a time, and a sync is never started while a spend
 * is in flight. An epoch counter, bumped on every spend start, spend completion and Reset, lets a
 * sync result be discarded if a spend happened while it was running.
 */
namespace WelneLia.Core.Net;

public sealed class XpMeter
{
    public static XpMeter Instance { get; } = new();

    private static readonly TimeSpan RetryDelay          = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SyncEvery           = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan SyncEveryWhileBlocked = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ClaimEvery          = TimeSpan.FromMinutes(30);
    private const int OfflineGraceMinutes = 10;

    /// <summary>
    /// When a constructor argument is null, the default for that delegate is used: the account
    /// service spend call, the server fetch, or UTC now.
    /// </summary>
    private readonly Func<int, Guid, int, Task<SpendResult>> _spend;
    private readonly Func<bool, Task<Entitlement?>> _fetch;
    private readonly Func<DateTime> _now;

    private double _activeSeconds;
    private int _owedMinutes;
    private Task<SpendResult>? _inFlight;
    private int _inFlightMinutes;
    private Guid _inFlightSession;
    private bool _retryPending;
    private DateTime _nextAttemptUtc = DateTime.MinValue;

    private DateTime _nextSyncUtc = DateTime.MinValue;
    private DateTime _nextClaimUtc = DateTime.MinValue;
    private Task<Entitlement?>? _sync;
    /// <summary>
    /// Compared with _syncEpoch, which is the value captured when the current sync started.
    /// </summary>
    private int _epoch;
    private int _syncEpoch;

    private bool _haveEntitlement;
    private bool _entitled;
    private int _trialLeft;
    private bool _subscriptionRejected;

    public XpMeter()
        : this(null, null, null)
    {
    }

    public XpMeter(Func<int, Guid, int, Task<SpendResult>>? spend,
                   Func<bool, Task<Entitlement?>>? fetch, Func<DateTime>? now)
    {
        _spend = spend ?? AccountService.SpendMinutesAsync;
        _fetch = fetch ?? FetchFromServerAsync;
        _now = now ?? (() => DateTime.UtcNow);
    }

    private static async Task<Entitlement?> FetchFromServerAsync(bool claimMonthly)
    {
        if (!TelnelinSession.Instance.IsSignedIn)
            return null;
        return await AccountService.LoadAccountAsync(claimMonthly);
    }

    public int ServerBalance { get; private set; }
    /// <summary>
    /// Each owed minute not yet confirmed is taken off as 4 XP, floored at 0. For example, a
    /// balance of 100 with 3 owed minutes shows 88.
    /// </summary>
    public int DisplayBalance => Math.Max(0, ServerBalance - _owedMinutes * 4);

    public bool OutOfXp { get; private set; }
    public bool NeedsSubscription { get; private set; }
    /// <summary>
    /// Once 10 minutes are owed without being confirmed, play stops until spending catches up.
    /// </summary>
    public bool NeedsConnection => _owedMinutes >= OfflineGraceMinutes;
    public bool IsPlayable => !OutOfXp && !NeedsSubscription && !NeedsConnection;

    public int TrialXpLeft => Math.Max(0, _trialLeft - _owedMinutes * 4);

    public void Reset(Entitlement e)
    {
        _activeSeconds = 0;
        _owedMinutes = 0;
        _inFlight = null;
        _sync = null;
        _retryPending = false;
        _subscriptionRejected = false;
        _nextAttemptUtc = DateTime.MinValue;
        _nextClaimUtc = _now() + ClaimEvery;
        _epoch++;
        Apply(e);
        // The interval is set after Apply so it reflects the new state: 45 s when playable, 10 s
        // when blocked.
        _nextSyncUtc = _now() + (IsPlayable ? SyncEvery : SyncEveryWhileBlocked);
    }

    public void Reset(int serverBalance)
    {
        Reset(new Entitlement(MemberTier.Platinum, serverBalance, true, null, null, null,
            0, true, false, null, false, false, false));
        // Until a real entitlement arrives through Apply, NeedsSubscription can only turn true
        // from a server rejection.
        _haveEntitlement = false;
    }

    public void Refresh(Entitlement e)
    {
        _subscriptionRejected = false;
        Apply(e);
    }

    private void Apply(Entitlement e)
    {
        ServerBalance = e.Xp;
        _haveEntitlement = true;
        _entitled = e.Entitled;
        _trialLeft = e.TrialXpLeft;
        Recompute();
    }

    private void Recompute()
    {
        // Out of XP when fewer than 4 display XP remain, meaning less than one minute's worth.
        OutOfXp = DisplayBalance < 4;
        // Once _subscriptionRejected is set, only Refresh or Reset clears it.
        NeedsSubscription = _subscriptionRejected
            || (_haveEntitlement && !_entitled && TrialXpLeft < 4);
    }

    public void Tick(double activeSeconds)
    {
        PollInFlight();
        PollSync();

        if (IsPlayable)
        {
            _activeSeconds += activeSeconds;
            // Time accrues only while playable, and leftover seconds carry over to the next Tick.
            // For example, 30 s carried plus a 95 s tick makes 125 s, which becomes two owed
            // minutes with 5 s carried.
            while (_activeSeconds >= 60)
            {
                _activeSeconds -= 60;
                _owedMinutes++;
                Recompute();
            }
        }

        StartSpendIfDue();
        StartSyncIfDue();
    }

    public void SyncSoon() => _nextSyncUtc = DateTime.MinValue;

    private void PollInFlight()
    {
        if (_inFlight == null || !_inFlight.IsCompleted)
            return;
        var task = _inFlight;
        // A faulted or cancelled task is treated as Error, which schedules a retry of the same batch.
        var outcome = !task.IsCompletedSuccessfully ? new SpendResult(SpendOutcome.Error, ServerBalance) : task.Result;
        _inFlight = null;
        // Bumping the epoch makes PollSync discard any sync started before this spend finished.
        _epoch++;

        switch (outcome.Outcome)
        {
            case SpendOutcome.Ok:
                ServerBalance = outcome.XpBalance;
                // Only the batch just sent is subtracted, so minutes that accrued during the
                // request stay owed.
                _owedMinutes = Math.Max(0, _owedMinutes - _inFlightMinutes);
                if (!_entitled)
                    _trialLeft = Math.Max(0, _trialLeft - _inFlightMinutes * 4);
                _retryPending = false;
                break;
            case SpendOutcome.InsufficientXp:
                // Zeroing the balance sets OutOfXp, which stops accrual; the same batch is still
                // retried after 15 s.
                ServerBalance = 0;
                _retryPending = true;
                _nextAttemptUtc = _now() + RetryDelay;
                break;
            case SpendOutcome.SubscriptionRequired:
                _subscriptionRejected = true;
                // Owed minutes are dropped rather than retried.
                _owedMinutes = 0;
                _retryPending = false;
                break;
            default:
                _retryPending = true;
                _nextAttemptUtc = _now() + RetryDelay;
                break;
        }
        Recompute();
    }

    private void StartSpendIfDue()
    {
        if (_inFlight != null || _owedMinutes <= 0)
            return;
        // A retry waits for its delay, then reuses the previous minute count and session Guid.
        // Only a fresh batch, capped at 10 minutes, gets a new Guid.
        if (_retryPending && _now() < _nextAttemptUtc)
            return;
        if (NeedsSubscription) return;
        if (!_retryPending)
        {
            _inFlightMinutes = Math.Min(_owedMinutes, OfflineGraceMinutes);
            _inFlightSession = Guid.NewGuid();
        }
        _epoch++;
        // The locally known balance is passed along with the batch.
        _inFlight = _spend(_inFlightMinutes, _inFlightSession, ServerBalance);
    }

    private void PollSync()
    {
        if (_sync == null || !_sync.IsCompleted)
            return;
        var task = _sync;
        _sync = null;
        var ent = !task.IsCompletedSuccessfully ? null : task.Result;

        if (ent == null)
        {
            _nextSyncUtc = _now() + SyncEveryWhileBlocked;
            return;
        }
        // A fetched entitlement may predate a spend that is in flight or that finished or started
        // since the fetch began. Such a result is dropped and the sync retried in 3 s.
        if (_inFlight != null || _epoch != _syncEpoch)
        {
            _nextSyncUtc = _now() + TimeSpan.FromSeconds(3);
            return;
        }
        StoreService.Seed(ent);
        Refresh(ent);
    }

    private void StartSyncIfDue()
    {
        if (_sync != null || _inFlight != null || _now() < _nextSyncUtc)
            return;
        // Monthly claiming is requested at most once per 30 minutes; after Reset the first claim
        // comes 30 minutes later.
        bool claimMonthly = _now() >= _nextClaimUtc;
        if (claimMonthly) _nextClaimUtc = _now() + ClaimEvery;
        _nextSyncUtc = _now() + (IsPlayable ? SyncEvery : SyncEveryWhileBlocked);
        _syncEpoch = _epoch;
        _sync = _fetch(claimMonthly);
    }
}
