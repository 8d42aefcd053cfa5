/*
 * Tests whether KeyboardGuard lets injected input through. The constructor installs a separate
 * low-level keyboard hook on its own thread, which counts down and up messages for one probe key.
 * AutomationPassesGuardAsync injects a press and a release of that key with SendInput and waits up
 * to two seconds for both counts to rise. SendMouseAutomation injects a one-unit relative mouse
 * move and reports whether it was accepted. Dispose removes the hook.
 */
using System.Runtime.InteropServices;

namespace ValnoTia;

/// <summary>
/// A low-level keyboard hook installed before the guard, so it sees only what the guard
/// passes on, and senders of injected automation input.
/// </summary>
internal sealed class KeyboardGuardVerification : IDisposable
{
    private const ushort ProbeKey = 0x87; // VK_F24: no key on common keyboards, no command behind it
    private readonly KeyboardGuard.HookProc proc;
    private (Thread Thread, uint NativeId)? worker;
    private int downs, ups;

    internal KeyboardGuardVerification()
    {
        proc = (code, message, data) =>
        {
            // Offset 0 of the hook data is the virtual-key code; this hook only counts, and it
            // passes every message on.
            if (code >= 0 && Marshal.ReadInt32(data) == ProbeKey)
            {
                // Key down and system key down count as downs, and any other probe message counts
                // as an up.
                if (message is 0x100 or 0x104) Interlocked.Increment(ref downs);
                else Interlocked.Increment(ref ups);
            }
            return KeyboardGuard.CallNext(code, message, data);
        };
        worker = KeyboardGuard.StartHooks("ValnoTia verification keyboard", (KeyboardGuard.KeyboardHook, proc));
    }

    internal async Task<bool> AutomationPassesGuardAsync(KeyboardGuard guard)
    {
        // Counts are compared against their values before sending, so earlier probe presses cannot
        // make the check pass.
        int downsBefore = Volatile.Read(ref downs), upsBefore = Volatile.Read(ref ups);
        // Type 1 is keyboard input; because Input is a struct, release is a copy of the press with
        // the key-up flag added.
        var key = new Input { Type = 1 };
        key.Data.Key.Vk = ProbeKey;
        var release = key;
        release.Data.Key.Flags = 2; // KEYEVENTF_KEYUP
        // Fails at once when the guard is not running or SendInput reports fewer than both events
        // inserted.
        if (!guard.IsActive || SendInput(2, [key, release], Marshal.SizeOf<Input>()) != 2) return false;
        // Polls every 20 ms on the tick clock until 2000 ms have passed.
        for (long deadline = Environment.TickCount64 + 2_000; Environment.TickCount64 < deadline; await Task.Delay(20))
            if (Volatile.Read(ref downs) > downsBefore && Volatile.Read(ref ups) > upsBefore) return true;
        return false;
    }

    internal static bool SendMouseAutomation()
    {
        // Type 0 is mouse input.
        var move = new Input { Type = 0 };
        move.Data.Mouse.Dx = 1;
        move.Data.Mouse.Flags = 1; // MOUSEEVENTF_MOVE, relative
        return SendInput(1, [move], Marshal.SizeOf<Input>()) == 1;
    }

    public void Dispose() => KeyboardGuard.StopHooks(ref worker);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputData Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyInput Key;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx, Dy;
        public uint Data, Flags, Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInput
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
