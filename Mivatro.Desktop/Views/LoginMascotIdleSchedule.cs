/*
 * Decides when the mascot may blink or wave, using millisecond tick values. Waves come 7 to 10
 * seconds apart and blinks 3 to 5 seconds apart. Busy and quiet deadlines hold both back while a
 * gesture plays or after a defer.
 */
namespace Mivatro.Desktop.Views;

internal sealed class LoginMascotIdleSchedule(Random random) {
    long _nextBlink;
    long _nextWave;
    long _busyUntil;
    long _quietUntil;

    internal void Reset(long now) {
        _nextWave = now + random.Next(7000, 10001);
        _nextBlink = NextBlink(now);
        _busyUntil = _quietUntil = now;
    }
    internal void Defer(long now) => _quietUntil = Math.Max(_quietUntil, now + 4000);
    internal bool TryReserve(long now, int duration) {
        if (now < _busyUntil) return false;
        _busyUntil = now + duration;
        return true;
    }
    internal LoginIdleAction TakeDue(long now) {
        if (now < Math.Max(_busyUntil, _quietUntil)) return LoginIdleAction.None;
        if (now >= _nextWave) {
            _nextWave = now + random.Next(7000, 10001);
            // Holds the next blink until 820 ms after the wave starts, which is 200 ms past the
            // wave's 620 ms run.
            _nextBlink = Math.Max(_nextBlink, now + 820);
            _busyUntil = now + 620;
            return LoginIdleAction.Wave;
        }
        if (now < _nextBlink) return LoginIdleAction.None;
        _nextBlink = NextBlink(now);
        _busyUntil = now + 180;
        return LoginIdleAction.Blink;
    }
    long NextBlink(long now) {
        const int blinkDuration = 180, waveDuration = 620, clearance = 200;
        // Picks a blink start uniformly from now+3000 to now+5000 while skipping a gap around the
        // next wave. With now at 0 and the wave at 4000, starts 3000–3620 and 4820–5000 remain,
        // giving 802 slots.
        var firstStart = now + 3000L;
        var firstEnd = now + 5000L;
        long beforeWaveEnd = Math.Min(firstEnd, _nextWave - blinkDuration - clearance);
        var afterWaveStart = Math.Max(firstStart, _nextWave + waveDuration + clearance);
        var beforeCount = (int)Math.Max(0, beforeWaveEnd - firstStart + 1);
        var afterCount = (int)Math.Max(0, firstEnd - afterWaveStart + 1);
        var due = random.Next(beforeCount + afterCount);
        return due < beforeCount ? firstStart + due : afterWaveStart + due - beforeCount;
    }
    internal TimeSpan Delay(long now) =>
        TimeSpan.FromMilliseconds(Math.Max(1, Math.Max(Math.Min(_nextBlink, _nextWave),
            Math.Max(_busyUntil, _quietUntil)) - now));
}
