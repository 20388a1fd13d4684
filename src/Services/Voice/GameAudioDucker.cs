/*
 * Lowers the game's audio while remote voice arrives, driven by a 100 ms timer. Other threads only
 * move the shared deadline `_duckUntilTicks`, using Interlocked. On each tick, under `_sync`, the
 * code refreshes the list of game process ids when due and compares the deadline with the clock.
 * It then ducks or releases, so all work on audio sessions stays on the timer thread. `Duck`
 * remembers each session's earlier volume, and `Release` writes those volumes back and disposes
 * the sessions.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace dorvonix.Services.Voice;

/// <summary>
/// Lowers the game's own audio sessions (StarCitizen.exe, on every active render device) while
/// remote voice arrives, by the configured percent, and restores them releaseMs after the last
/// voice packet. The game process is looked for every 2 s. Windows only; elsewhere it stays idle.
/// </summary>
public sealed class GameAudioDucker : IDisposable
{
    private const string GameProcessName = "StarCitizen";
    private const int TickMs = 100;
    /// <summary>
    /// Twenty ticks of 100 ms each give the two-second interval between process scans.
    /// </summary>
    private const int DetectEveryTicks = 20;
    private readonly object _sync = new();
    private readonly Timer? _timer;
    /// <summary>
    /// Each ducked session is kept here with the exact volume it had before ducking, so `Release`
    /// restores that value rather than dividing by the factor again.
    /// </summary>
    private readonly List<(AudioSessionControl Session, float Volume)> _ducked = [];
    private HashSet<uint> _gameProcessIds = [];
    private volatile bool _enabled = true;
    private volatile int _percent = 50;
    private volatile int _releaseMs = 400;
    /// <summary>
    /// Deadline in `Environment.TickCount64` milliseconds. Zero or any past value means no ducking
    /// is wanted.
    /// </summary>
    private long _duckUntilTicks;
    private int _ticks;
    private bool _ducking;
    /// <summary>
    /// The last values passed to `StateChanged`, kept so the event fires only when one of them
    /// changes.
    /// </summary>
    private bool _raisedDetected;
    private bool _raisedDucking;
    private bool _disposed;

    /// <summary>
    /// The first argument says whether a game process was found and the second whether ducking is
    /// active. Handlers run on the timer thread.
    /// </summary>
    public event Action<bool, bool>? StateChanged;

    public GameAudioDucker()
    {
        // Without the timer, `Tick` never runs, so on other platforms the deadline setters have no
        // effect.
        if (OperatingSystem.IsWindows())
            _timer = new Timer(_ => Tick(), null, TickMs, TickMs);
    }

    public void Configure(bool enabled, int percent, int releaseMs)
    {
        _enabled = enabled;
        // For example, 95 is clamped to 80, which leaves the game at 20 % of its volume rather
        // than almost silent.
        _percent = Math.Clamp(percent, 10, 80);
        _releaseMs = Math.Clamp(releaseMs, 150, 1000);
        // Clearing the deadline makes the next tick release a duck that is already in progress.
        if (!enabled)
            Interlocked.Exchange(ref _duckUntilTicks, 0);
    }

    /// <summary>Called for every remote voice packet, on the network thread.</summary>
    public void NotifyVoiceActivity()
    {
        if (!_enabled) return;
        // Each packet pushes the deadline forward. For example, the last packet at t=1000 with
        // releaseMs 400 keeps the game ducked until the first tick after t=1400.
        Interlocked.Exchange(ref _duckUntilTicks, Environment.TickCount64 + _releaseMs);
    }

    /// <summary>Ducks now for the given time, whether or not voice is arriving.</summary>
    public void TriggerTestDuck(int milliseconds)
    {
        // Negative durations become zero, which leaves the deadline at now and does not duck.
        Interlocked.Exchange(ref _duckUntilTicks, Environment.TickCount64 + Math.Max(0, milliseconds));
    }

    /// <summary>The link dropped: restore the game volume at the next tick.</summary>
    public void NotifyDisconnected() => Interlocked.Exchange(ref _duckUntilTicks, 0);

    private void Tick()
    {
        bool changed;
        bool detected, ducking;
        lock (_sync)
        {
            if (_disposed) return;
            try
            {
                // The post-increment makes the scan run on the very first tick, then on every
                // twentieth tick.
                if (_ticks++ % DetectEveryTicks == 0)
                    _gameProcessIds = FindGameProcesses();
                // Voice alone is not enough: with no game process found, nothing is ducked.
                var wantDuck = _gameProcessIds.Count > 0 && Environment.TickCount64 < Interlocked.Read(ref _duckUntilTicks);
                if (wantDuck && !_ducking)
                    Duck();
                else if (!wantDuck && _ducking)
                    Release();
            }
            catch (Exception ex)
            {
                App.Log("GAME DUCK", ex);
                // A failure part-way through `Duck` restores the sessions already lowered, so no
                // partial duck outlives the error.
                Release();
            }
            detected = _gameProcessIds.Count > 0;
            ducking = _ducking;
            // These flags are compared under the lock, but the event itself is raised after the
            // lock is left.
            changed = detected != _raisedDetected || ducking != _raisedDucking;
            _raisedDetected = detected;
            _raisedDucking = ducking;
        }
        // Raising the event outside `_sync` means a handler that calls back into this object
        // cannot block the timer thread.
        if (changed)
            StateChanged?.Invoke(detected, ducking);
    }

    private static HashSet<uint> FindGameProcesses()
    {
        var ids = new HashSet<uint>();
        foreach (var process in Process.GetProcessesByName(GameProcessName))
        {
            // Each Process holds a handle, so it is disposed at once and only its id is kept.
            using (process)
                ids.Add((uint)process.Id);
        }
        return ids;
    }

    private void Duck()
    {
        // For example, percent 50 gives factor 0.5, so a session at volume 0.8 is set to 0.4.
        var factor = 1f - _percent / 100f;
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (int index = 0; index < sessions.Count; index++)
                {
                    var session = sessions[index];
                    // Sessions of other processes are disposed right away; only the game's
                    // sessions are kept.
                    if (!_gameProcessIds.Contains(session.GetProcessID))
                    {
                        session.Dispose();
                        continue;
                    }
                    var volume = session.SimpleAudioVolume.Volume;
                    session.SimpleAudioVolume.Volume = volume * factor;
                    // The session is now owned by `_ducked`, and `Release` is responsible for
                    // disposing it.
                    _ducked.Add((session, volume));
                }
            }
        }
        _ducking = true;
    }

    private void Release()
    {
        foreach (var (session, volume) in _ducked)
        {
            // A failure to restore one session is logged, and the loop carries on, so the other
            // sessions are still restored and every session is disposed.
            try { session.SimpleAudioVolume.Volume = volume; }
            catch (Exception ex) { App.Log("GAME DUCK RESTORE", ex); }
            session.Dispose();
        }
        _ducked.Clear();
        _ducking = false;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Setting the flag under the same lock as `Tick` makes any later tick return at its
            // first check.
            _disposed = true;
            _timer?.Dispose();
            Release();
        }
    }
}
