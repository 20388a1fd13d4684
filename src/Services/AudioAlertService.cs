/*
 * Plays recorded voice clips when flight advisories newly appear. Update is called each frame with
 * the advisory list and compares it against the previous frame's set. It queues one request for
 * each known rule that has just turned non-Clear, subject to mute, the per-rule enable flag, a
 * 4-second re-arm window and whether the clip file exists. A background thread waits on the queue,
 * takes the highest severity first (oldest first within equal severity) and plays each clip up to
 * twice with a 0.9 s gap. It stops early on mute, disable, shutdown or, before the repeat, a
 * higher-severity request. The disabled set and mute flag are loaded from SettingsStore at
 * construction and saved on every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// Radio-alert system. Advisory transitions queue short recorded voice clips;
/// a background worker plays them one at a time with priority-first scheduling,
/// a per-rule re-arm cooldown, and one repeat per alert.
/// </summary>
public sealed record AudioRule(
    string Id,
    string Label,
    string VoiceLine,
    string Category,
    string FileName)
{
    /// <summary>
    /// Both caches are filled on first read and never refreshed, so a clip added or removed later
    /// is not seen by this instance.
    /// </summary>
    private string? _cachedFilePath;
    private bool? _cachedAvailable;

    /// <summary>
    /// Looks for the clip in a Sounds folder beside the executable, then in a Sounds folder three
    /// directory levels above it; if neither exists it returns the first path so Available reports
    /// false.
    /// </summary>
    public string FilePath
    {
        get
        {
            if (_cachedFilePath != null) return _cachedFilePath;

            string local = Path.Combine(AppContext.BaseDirectory, "Sounds", FileName);
            if (File.Exists(local)) return _cachedFilePath = local;

            string dev = Path.GetFullPath(
                Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Sounds", FileName));
            return _cachedFilePath = File.Exists(dev) ? dev : local;
        }
    }

    public bool Available => _cachedAvailable ??= File.Exists(FilePath);
}

public sealed class AudioAlertService : IDisposable
{
    private const double RepeatGapSeconds = 0.9;
    private const double RearmSeconds = 4.0;
    private const float PlaybackVolume = 0.85f;

    /// <summary>
    /// Ids must match Advisory.Id case-insensitively for Update to act on them; several rules share
    /// one clip, e.g. sink-rate and sink-rate-high both play the PULL UP clip.
    /// </summary>
    private static readonly AudioRule[] AllRules =
    {
        new("sink-rate",          "SINK RATE",          "PULL UP!",                "FLIGHT",     "PULL UP!.mp3"),
        new("sink-rate-high",     "HIGH SINK RATE",     "PULL UP!",                "FLIGHT",     "PULL UP!.mp3"),
        new("low-altitude",       "LOW ALTITUDE",       "ALTITUDE. ALTITUDE.",     "FLIGHT",     "Altitude!! Altitude!!.mp3"),
        new("gear-up",            "LANDING GEAR",       "GEAR. GEAR.",             "FLIGHT",     "GEAR GEAR.mp3"),
        new("gear-overspeed",     "GEAR OVERSPEED",     "GEAR. GEAR.",             "FLIGHT",     "GEAR GEAR.mp3"),
        new("decoupled-low",      "DECOUPLED LOW",      "DECOUPLED. ALTITUDE.",    "FLIGHT",     "DECOUPLED, ALTITUDE..mp3"),
        new("high-g",             "HIGH G",             "G-FORCE. G-FORCE.",       "FLIGHT",     "G-FORCE!! G-FORCE!!.mp3"),
        new("sustained-g",        "SUSTAINED G",        "SUSTAINED G.",            "FLIGHT",     "SUSTAINED GEFORCE.mp3"),
        new("g-loc-risk",         "G-LOC RISK",         "G-FORCE. G-FORCE.",       "FLIGHT",     "G-FORCE!! G-FORCE!!.mp3"),
        new("boost-low",          "BOOST LOW",          "BOOST LOW.",              "PROPULSION", "BOOST LOW.mp3"),
        new("boost-critical",     "BOOST CRITICAL",     "BOOST LOW.",              "PROPULSION", "BOOST LOW.mp3"),
        new("hydrogen-fuel-low",  "HYDROGEN FUEL LOW",  "HYDROGEN FUEL LOW.",      "PROPULSION", "Hydrogen Fuel low.mp3"),
        new("incoming-damage",    "INCOMING DAMAGE",    "INCOMING DAMAGE.",        "DEFENSE",    "Incoming damage!!!.mp3"),
        new("shield-failure",     "SHIELD FAILURE",     "SHIELD FAILURE.",         "DEFENSE",    "SHIELD Failure imininent!!!.mp3"),
        new("shield-down",        "SHIELDS DOWN",       "SHIELDS DOWN.",           "DEFENSE",    "SHIELDS DOWN!!.mp3"),
        new("shield-critical",    "SHIELDS CRITICAL",   "SHIELDS CRITICAL.",       "DEFENSE",    "SHIELDS CRITICAL.mp3"),
        new("hull-critical",      "HULL CRITICAL",      "HULL CRITICAL.",          "DEFENSE",    "HULL CRITICAL!!.mp3"),
        new("hull-failure",       "HULL FAILURE",       "HULL FAILURE.",           "DEFENSE",    "HULL FAILURE!.mp3"),
        new("annunciator-missiles","MISSILE ALERT",     "MISSILE! MISSILE!",       "DEFENSE",    "MISSILE! MISSILE!.mp3"),
        new("countermeasures-low","COUNTERMEASURES LOW","COUNTERMEASURES LOW.",    "WEAPONS",    "Countermeasures Low.mp3"),
        new("countermeasures-empty","NO COUNTERMEASURES","NO COUNTERMEASURES.",   "WEAPONS",    "NO COUNTERMEASURES.mp3")
    };

    public static IReadOnlyList<string> AllRuleIds { get; } = AllRules
        .Select(rule => rule.Id)
        .ToArray();

    /// <summary>
    /// _queueLock guards _queue and _sequence and is also the monitor the worker waits on;
    /// _stateLock guards _disabled and settings saves.
    /// </summary>
    private readonly object _queueLock = new();
    private readonly object _stateLock = new();
    private readonly List<PlaybackRequest> _queue = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Thread _worker;
    private readonly HashSet<string> _disabled;
    /// <summary>
    /// Used only by Update and Reset, which touch them without a lock.
    /// </summary>
    private readonly HashSet<string> _lastActive = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _lastPlayed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Increasing stamp that keeps equal-severity requests in arrival order.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Volatile because the worker and PlayFile poll it between and during clips.
    /// </summary>
    private volatile bool _muted;
    private volatile string? _lastError;

    public AudioAlertService()
    {
        // Settings are loaded before the worker starts, so the first queued clip already sees the
        // saved disabled set and mute flag.
        var (disabled, muted) = SettingsStore.LoadAudioSettings();
        _disabled = disabled;
        _muted = muted;

        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "dornetia-audio"
        };
        _worker.Start();
    }

    public IReadOnlyList<AudioRule> Rules => AllRules;
    public bool HasAvailableClips => AllRules.Any(rule => rule.Available);
    public int MissingClipCount => AllRules.Count(rule => !rule.Available);

    public bool Muted
    {
        get => _muted;
        // A no-op when unchanged, so no redundant save; muting also drops waiting requests, and a
        // clip in progress stops at PlayFile's next 60 ms poll.
        set
        {
            if (_muted == value) return;
            _muted = value;
            SaveSettings();
            if (value) ClearQueue();
        }
    }

    public string? LastError
    {
        get => _lastError;
        private set => _lastError = value;
    }

    public bool IsEnabled(string id)
    {
        lock (_stateLock)
        {
            return !_disabled.Contains(id);
        }
    }

    /// <summary>
    /// Disabling removes that rule's waiting requests and stops its current clip at the next poll;
    /// enabling re-queues nothing, and settings are saved either way.
    /// </summary>
    public void SetEnabled(string id, bool enabled)
    {
        lock (_stateLock)
        {
            if (enabled) _disabled.Remove(id);
            else _disabled.Add(id);
        }

        if (!enabled)
        {
            lock (_queueLock)
            {
                _queue.RemoveAll(request => request.Rule.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            }
        }

        SaveSettings();
    }

    /// <summary>
    /// Diffs the current advisory set against the last one seen and queues a
    /// clip for every advisory that newly became active. Call once per UI
    /// drive-frame with the already-built advisory list.
    /// </summary>
    public void Update(IReadOnlyList<Advisory> active)
    {
        var current = new Dictionary<string, AdvisorySeverity>(StringComparer.OrdinalIgnoreCase);
        foreach (var advisory in active)
        {
            // Severity Clear counts as inactive, so going to Clear and back re-triggers the alert.
            if (advisory.Severity == AdvisorySeverity.Clear) continue;
            // Advisories with no matching rule are ignored; if the list repeats an id, the last
            // entry's severity wins.
            if (!AllRules.Any(rule => rule.Id.Equals(advisory.Id, StringComparison.OrdinalIgnoreCase)))
                continue;
            current[advisory.Id] = advisory.Severity;
        }

        var now = DateTime.UtcNow;
        // Example: hull-critical is queued at t=0, stays active at t=1 (no queue), clears at t=2
        // and returns at t=3; that return falls inside the 4 s window, so it is skipped and not
        // retried while it stays active.
        foreach (var (id, severity) in current)
        {
            if (_lastActive.Contains(id)) continue;
            if (_muted || !IsEnabled(id)) continue;

            if (_lastPlayed.TryGetValue(id, out var lastPlayed)
                && (now - lastPlayed).TotalSeconds < RearmSeconds)
            {
                continue;
            }

            var rule = AllRules.First(rule => rule.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (!rule.Available) continue;

            Enqueue(rule, severity);
            // Records when the request was queued, not when it played, and is set even if Enqueue
            // dropped it as a duplicate.
            _lastPlayed[id] = now;
        }

        // Replaced by the full current set, including advisories skipped for mute, disable or
        // cooldown, so those do not fire later while they stay active.
        _lastActive.Clear();
        foreach (var id in current.Keys)
        {
            _lastActive.Add(id);
        }
    }

    /// <summary>
    /// Forgets both the previous frame's set and the cooldowns, so every active advisory can fire
    /// again on the next Update.
    /// </summary>
    public void Reset()
    {
        _lastActive.Clear();
        _lastPlayed.Clear();
        ClearQueue();
    }

    public void Dispose()
    {
        // Cancel then pulse wakes the worker from Monitor.Wait; the token's handle also cuts short
        // a repeat gap.
        _cts.Cancel();
        lock (_queueLock)
        {
            Monitor.PulseAll(_queueLock);
        }

        var exited = false;
        try
        {
            exited = _worker.Join(TimeSpan.FromMilliseconds(1200));
        }
        catch
        {
        }

        // The token source is disposed only if the worker exited within 1.2 s, since a
        // still-running worker keeps reading the token.
        if (exited)
        {
            _cts.Dispose();
        }
    }

    private void Enqueue(AudioRule rule, AdvisorySeverity severity)
    {
        lock (_queueLock)
        {
            // At most one waiting request per rule; each new request asks for two plays.
            if (_queue.Any(request => request.Rule.Id.Equals(rule.Id, StringComparison.OrdinalIgnoreCase)))
            {
                return; // already waiting
            }

            _queue.Add(new PlaybackRequest(rule, severity, ++_sequence, 2));
            Monitor.PulseAll(_queueLock);
        }
    }

    private void ClearQueue()
    {
        lock (_queueLock)
        {
            _queue.Clear();
        }
    }

    private bool HigherPriorityWaiting(AdvisorySeverity playing)
    {
        lock (_queueLock)
        {
            // Relies on the numeric order of AdvisorySeverity: a larger value ranks as more
            // urgent.
            return _queue.Any(request => request.Severity > playing);
        }
    }

    private void WorkerLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                PlaybackRequest request;
                lock (_queueLock)
                {
                    while (_queue.Count == 0 && !_cts.IsCancellationRequested)
                    {
                        // The 200 ms timeout lets the loop notice cancellation even without a
                        // pulse.
                        Monitor.Wait(_queueLock, 200);
                    }

                    if (_cts.IsCancellationRequested)
                    {
                        break;
                    }

                    // Example: waiting requests (severity 2, seq 5), (3, 7), (3, 6) give seq 6:
                    // highest severity, then oldest.
                    request = _queue
                        .OrderByDescending(item => item.Severity)
                        .ThenBy(item => item.Sequence)
                        .First();
                    _queue.Remove(request);
                }

                // Play the clip once, then repeat it unless something more
                // important arrived or we were muted.
                for (var play = 0; play < request.Plays; play++)
                {
                    if (_cts.IsCancellationRequested || _muted || !IsEnabled(request.Rule.Id))
                    {
                        break;
                    }

                    // Preemption is checked only before the repeat, so a first play always runs to
                    // its end unless muted, disabled or shut down; a dropped repeat is not
                    // re-queued.
                    if (play > 0 && HigherPriorityWaiting(request.Severity))
                    {
                        break;
                    }

                    PlayFile(request.Rule.FilePath, request.Rule.Id);

                    if (play + 1 < request.Plays && !_cts.IsCancellationRequested
                        && !_muted && IsEnabled(request.Rule.Id))
                    {
                        // WaitOne returns true when the token is cancelled, so this doubles as an
                        // interruptible sleep.
                        if (_cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(RepeatGapSeconds)))
                        {
                            break; // shutting down
                        }
                    }
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // shutdown race — ignore
        }
    }

    /// <summary>
    /// Blocks the worker until the clip ends, polling every 60 ms and giving up after 15 s; a clean
    /// finish clears LastError, and an exception is recorded and logged without stopping the
    /// worker.
    /// </summary>
    private void PlayFile(string path, string ruleId)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            reader.Volume = PlaybackVolume;

            using var finished = new ManualResetEventSlim(false);
            using var output = new WaveOut();
            // PlaybackStopped is raised both at the natural end and after Stop, releasing the
            // wait.
            output.PlaybackStopped += (_, _) => finished.Set();
            output.Init(reader);
            output.Play();

            // Bounded wait so shutdown or mute never blocks for long.
            var deadline = Environment.TickCount64 + 15000;
            while (!finished.Wait(60))
            {
                if (_cts.IsCancellationRequested || _muted || !IsEnabled(ruleId))
                {
                    output.Stop();
                    return;
                }

                if (Environment.TickCount64 >= deadline)
                {
                    output.Stop();
                    LastError = "Playback timeout.";
                    return;
                }
            }

            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            App.Log("AUDIO", ex);
        }
    }

    private void SaveSettings()
    {
        // Holding _stateLock keeps SetEnabled from changing the disabled set while it is being
        // saved.
        lock (_stateLock)
        {
            SettingsStore.SaveAudioSettings(_disabled, _muted);
        }
    }

    private sealed record PlaybackRequest(
        AudioRule Rule,
        AdvisorySeverity Severity,
        long Sequence,
        int Plays);
}
