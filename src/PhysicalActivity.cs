/*
 * Tracks user activity for the idle logic through two low-level hooks on one thread started by
 * KeyboardGuard.StartHooks. Physical key events and physical mouse messages reset the idle tick.
 * Physical moves also add their distance to the travel total and extend or restart the current
 * motion burst. Injected events only raise counters. Values written on the hook thread are read
 * through Interlocked or a lock, so other threads can poll them.
 */
using System.Runtime.InteropServices;

namespace ValnoTia;

/// <summary>
/// Watches physical keyboard and mouse input through low-level hooks on a thread of
/// their own. Injected input only moves the ignored-event counters.
/// </summary>
internal sealed class PhysicalActivity : IUserActivity
{
    private const uint WM_MOUSEMOVE = 0x200;
    private readonly KeyboardGuard.HookProc keyboardProc, mouseProc;
    private readonly object motionGate = new();
    private (Thread Thread, uint NativeId)? worker;
    /// <summary>
    /// The idle tick starts at construction, so idle time counts from creation until the first
    /// input arrives.
    /// </summary>
    private long lastActivityTick = Environment.TickCount64, mouseTravel, ignoredKeyboard, ignoredMouse;
    private MouseMotion motion;
    private (int X, int Y)? lastPoint; // hook thread only

    public long LastActivityTick => Interlocked.Read(ref lastActivityTick);
    public long MouseTravel => Interlocked.Read(ref mouseTravel);
    public MouseMotion Motion { get { lock (motionGate) return motion; } }
    internal bool IsActive => worker is not null;
    internal long IgnoredKeyboardEvents => Interlocked.Read(ref ignoredKeyboard);
    internal long IgnoredMouseEvents => Interlocked.Read(ref ignoredMouse);

    internal PhysicalActivity()
    {
        keyboardProc = OnKeyboard;
        mouseProc = OnMouse;
    }

    /// <summary>
    /// Flag 0x10 in keyboard hook data marks injected input.
    /// </summary>
    internal static bool IsPhysicalKeyboard(int code, nuint message, uint flags) => code >= 0 && (flags & 0x10) == 0;

    /// <summary>
    /// Flag 0x01 in mouse hook data marks injected input.
    /// </summary>
    internal static bool IsPhysicalMouse(int code, nuint message, uint flags) => code >= 0 && (flags & 0x01) == 0;

    public void Start() => worker ??= KeyboardGuard.StartHooks("ValnoTia activity",
        (KeyboardGuard.KeyboardHook, keyboardProc), (KeyboardGuard.MouseHook, mouseProc));

    public void ResetIdle() => Interlocked.Exchange(ref lastActivityTick, Environment.TickCount64);

    private nint OnKeyboard(int code, nuint message, nint data)
    {
        // Negative codes neither reset nor count, and every message is passed on.
        if (IsPhysicalKeyboard(code, message, (uint)Marshal.ReadInt32(data, 8))) ResetIdle();
        else if (code >= 0) Interlocked.Increment(ref ignoredKeyboard);
        return KeyboardGuard.CallNext(code, message, data);
    }

    private nint OnMouse(int code, nuint message, nint data)
    {
        if (code < 0) return KeyboardGuard.CallNext(code, message, data);
        (int X, int Y) point = (Marshal.ReadInt32(data), Marshal.ReadInt32(data, 4));
        if (!IsPhysicalMouse(code, message, (uint)Marshal.ReadInt32(data, 12)))
            Interlocked.Increment(ref ignoredMouse);
        else if (message == WM_MOUSEMOVE)
        {
            long now = Environment.TickCount64;
            if (lastPoint is { } last)
                Interlocked.Add(ref mouseTravel, (long)Math.Round(double.Hypot(point.X - last.X, point.Y - last.Y)));
            // A move within QuietGapMilliseconds of the last one carries StartedAt over. A longer
            // pause, or no earlier move (LastAt 0), starts a new burst at now.
            lock (motionGate)
                motion = new MouseMotion(motion.LastAt != 0 && now - motion.LastAt <= MouseMotion.QuietGapMilliseconds
                    ? motion.StartedAt : now, now);
            // Uses the same tick as the motion update instead of reading the clock again.
            Interlocked.Exchange(ref lastActivityTick, now);
        }
        else ResetIdle();
        // Injected moves also move the reference point, so their jumps never count as physical travel.
        if (message == WM_MOUSEMOVE) lastPoint = point;
        return KeyboardGuard.CallNext(code, message, data);
    }

    public void Dispose() => KeyboardGuard.StopHooks(ref worker);
}
