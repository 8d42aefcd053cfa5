/*
 * While started, swallows physical key messages system-wide through a low-level keyboard hook, and
 * supplies the hook-thread plumbing that the other hook users share. StartHooks starts a
 * background thread that creates a message queue, installs the hooks, signals the caller and then
 * pumps messages, because low-level hook callbacks arrive through that thread's message loop.
 * StopHooks posts WM_QUIT to the thread and joins it, and the thread removes its own hooks on the
 * way out. A second Start keeps the running thread, and Stop with none running does nothing.
 */
using System.Runtime.InteropServices;

namespace ValnoTia;

/// <summary>
/// Swallows physical keys in a low-level keyboard hook while the animation is full
/// screen; injected automation and continuation requests go on to the next hook.
/// </summary>
internal sealed class KeyboardGuard : IDisposable
{
    internal delegate nint HookProc(int code, nuint message, nint data);

    /// <summary>
    /// These are the low-level hook kinds WH_KEYBOARD_LL and WH_MOUSE_LL.
    /// </summary>
    internal const int KeyboardHook = 13, MouseHook = 14;
    private const uint WM_QUIT = 0x12;
    /// <summary>
    /// Held in a field so the delegate stays alive for as long as native code may call it.
    /// </summary>
    private readonly HookProc proc;
    private (Thread Thread, uint NativeId)? worker;

    internal bool IsActive => worker is not null;
    internal int? WorkerThreadId => worker?.Thread.ManagedThreadId;

    /// <summary>
    /// Offset 8 of the hook data is the flags field; returning 1 stops the message, and anything
    /// else goes on through CallNext.
    /// </summary>
    internal KeyboardGuard() => proc = (code, message, data)
        => ShouldSuppress(code, message, (uint)Marshal.ReadInt32(data, 8)) ? 1 : CallNext(code, message, data);

    internal static bool ShouldSuppress(int code, nuint message, uint flags)
        => code >= 0 && (flags & 0x10) == 0 && message is 0x100 or 0x101 or 0x104 or 0x105;

    internal void Start() => worker ??= StartHooks("ValnoTia keyboard guard", (KeyboardHook, proc));

    internal void Stop() => StopHooks(ref worker);

    public void Dispose() => Stop();

    internal static nint CallNext(int code, nuint message, nint data) => CallNextHookEx(0, code, message, data);

    /// <summary>
    /// Installs the hooks on a new thread that runs their message loop, and returns once
    /// they stand. A thread that answers after the timeout removes its hooks and ends.
    /// </summary>
    internal static (Thread Thread, uint NativeId) StartHooks(string name, params (int Kind, HookProc Proc)[] hooks)
    {
        var ready = new ManualResetEventSlim();
        int state = 0; // 0 waiting, 1 answered, 2 abandoned
        uint nativeId = 0;
        string? failure = null;
        var thread = new Thread(() =>
        {
            nativeId = GetCurrentThreadId();
            PeekMessage(out _, 0, 0, 0, 0); // creates the queue that WM_QUIT is posted to
            var handles = new List<nint>();
            foreach (var (kind, hookProc) in hooks)
            {
                // The process's module handle with thread id 0 installs a global hook, as
                // low-level hooks require.
                nint handle = SetWindowsHookEx(kind, hookProc, GetModuleHandle(null), 0);
                if (handle == 0)
                {
                    // Installation stops at the first failure, and any hooks already set are
                    // removed when the thread exits below.
                    failure = $"SetWindowsHookEx failed with error {Marshal.GetLastPInvokeError()}.";
                    break;
                }
                handles.Add(handle);
            }
            // Only one side can change state from 0, the thread or the timed-out caller. If the
            // caller has already abandoned, answered is false, so the thread skips the message
            // loop, unhooks and ends.
            bool answered = Interlocked.CompareExchange(ref state, 1, 0) == 0;
            ready.Set();
            if (answered && failure is null)
                while (GetMessage(out _, 0, 0, 0) > 0) { }
            foreach (var handle in handles) UnhookWindowsHookEx(handle);
        }) { IsBackground = true, Name = name };
        thread.Start();
        // If the wait times out but the thread answered in the meantime, state is already 1, so no
        // exception is thrown and the call returns normally.
        if (!ready.Wait(TimeSpan.FromSeconds(5)) && Interlocked.CompareExchange(ref state, 2, 0) == 0)
            throw new TimeoutException($"The {name} thread did not answer.");
        if (failure is not null)
        {
            // Join waits for the failed thread to remove whatever it installed before the error is
            // raised.
            thread.Join();
            throw new InvalidOperationException(failure);
        }
        return (thread, nativeId);
    }

    /// <summary>Ends a hook thread from <see cref="StartHooks"/>, if any; its hooks go with it.</summary>
    internal static void StopHooks(ref (Thread Thread, uint NativeId)? worker)
    {
        if (worker is not { } running) return;
        // WM_QUIT goes to the native thread id that the thread recorded, because the message queue
        // belongs to that thread.
        PostThreadMessage(running.NativeId, WM_QUIT, 0, 0);
        running.Thread.Join();
        worker = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Window;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int kind, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nuint message, nint data);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, nint window, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg msg, nint window, uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint message, nuint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
