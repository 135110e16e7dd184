/*
 * Gates an update restart on idle time and running work. Callers wrap work in BeginWork and
 * dispose the returned lease, or call Touch for other activity; both refresh the shared
 * last-activity time under the same lock that TryBeginRestart reads. Once a restart begins,
 * further attempts fail until CancelRestart clears the flag.
 */
using System;
using System.Threading;

namespace ZenroFen.Services;

// Güncelleme sonrası yeniden başlatmanın yalnızca süren iş yokken ve son etkinlikten bu yana
// en az bir dakika geçmişken başlamasını sağlayan ortak durum. Durum kilitle korunur; zaman
// kaynağı dışarıdan verilebilir.
public sealed class UpdateActivity
{
    private readonly TimeProvider _clock;
    private readonly object _sync;
    private DateTimeOffset _lastActivity;
    private int _active;
    private bool _restarting;

    public UpdateActivity(TimeProvider? timeProvider = null)
    {
        _clock = timeProvider ?? TimeProvider.System;
        _sync = new object();
        // Starting at MinValue lets a restart pass the one-minute check at once if no activity has
        // been recorded yet.
        _lastActivity = DateTimeOffset.MinValue;
    }

    public bool IsRestarting
    {
        get { lock (_sync) return _restarting; }
    }

    public void Touch()
    {
        lock (_sync) _lastActivity = _clock.GetUtcNow();
    }

    public IDisposable BeginWork()
    {
        lock (_sync)
        {
            _active++;
            _lastActivity = _clock.GetUtcNow();
        }
        return new Lease(this);
    }

    // Yeniden başlatma sürmüyorsa, süren iş yoksa ve son etkinlikten bu yana en az bir dakika
    // geçtiyse yeniden başlatmayı işaretler ve true döner; aksi halde false döner.
    public bool TryBeginRestart()
    {
        lock (_sync)
        {
            // With last activity at 10:00:30 and now 10:01:20, 50 seconds have passed, which is
            // under a minute, so this returns false.
            if (_restarting || _active != 0 || _clock.GetUtcNow() - _lastActivity < TimeSpan.FromMinutes(1))
                return false;
            _restarting = true;
            return true;
        }
    }

    public void CancelRestart()
    {
        lock (_sync) _restarting = false;
    }

    private sealed class Lease : IDisposable
    {
        private UpdateActivity? _owner;

        public Lease(UpdateActivity owner) => _owner = owner;

        public void Dispose()
        {
            // Swapping in null means only the first Dispose, even with concurrent calls,
            // decrements the counter.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._sync)
            {
                owner._active--;
                // Ending work counts as activity, so the quiet minute starts after the last lease
                // is disposed.
                owner._lastActivity = owner._clock.GetUtcNow();
            }
        }
    }
}
