using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IceWhisper.Platform;

/// <summary>
/// The global push-to-talk hotkey: a low-level keyboard hook on its own thread with a message loop.
/// Pressed is raised when the gesture's key goes down while exactly its modifiers are held, and
/// Released when that key, or one of its modifiers, is let go. The gesture's key is swallowed so
/// that, for example, CapsLock does not toggle. Keystrokes injected by software are ignored.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    [Flags]
    private enum Modifiers
    {
        None = 0,
        Ctrl = 1,
        Alt = 2,
        Shift = 4,
        Win = 8
    }

    /// <summary>
    /// Win32 values: WH_KEYBOARD_LL, WM_KEYDOWN, WM_SYSKEYDOWN, WM_QUIT and the LLKHF_INJECTED flag
    /// bit.
    /// </summary>
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint WmQuit = 0x0012;
    private const uint LlkhfInjected = 0x10;

    private static readonly Dictionary<string, Modifiers> ModifierNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = Modifiers.Ctrl,
        ["Control"] = Modifiers.Ctrl,
        ["Alt"] = Modifiers.Alt,
        ["Shift"] = Modifiers.Shift,
        ["Win"] = Modifiers.Win,
        ["Windows"] = Modifiers.Win
    };

    // Key spellings map to the normalized label and the virtual-key code the hook sees. The labels
    // are the ones HotkeySettingsSection records.
    private static readonly Dictionary<string, (string Label, int VirtualKey)> KeyNames = BuildKeyNames();

    private readonly object _gate = new();
    private readonly LowLevelKeyboardProc _hookProc;
    private Thread? _hookThread;
    /// <summary>
    /// Set by the hook thread before it signals ready, so it is visible once StartHookThread
    /// returns.
    /// </summary>
    private uint _hookThreadId;
    private Modifiers _modifiers;
    private int _virtualKey;
    /// <summary>
    /// True from an accepted down until its key up. While it is set, repeats and the up are
    /// swallowed, even after a modifier release has ended the press.
    /// </summary>
    private bool _keyDownSwallowed;
    /// <summary>
    /// True while Released is still owed for the current press.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Handlers run one after another in the order the keys arrived.
    /// </summary>
    private Task _eventChain = Task.CompletedTask;
    private bool _disposed;

    public HotkeyManager()
    {
        // The delegate is kept in a field so the garbage collector cannot free it while the hook
        // still calls it.
        _hookProc = HookCallback;
    }

    public event Action? Pressed;

    public event Action? Released;

    /// <summary>The registered gesture in normalized form, or empty when none is registered.</summary>
    public string Gesture { get; private set; } = string.Empty;

    /// <summary>
    /// Accepts modifiers (Ctrl, Alt, Shift, Win) and one key joined by '+', in any order and case;
    /// the normalized form lists Ctrl, Alt, Shift, Win, then the key, e.g. "Ctrl+Shift+K".
    /// </summary>
    public static bool TryNormalizeGesture(string gesture, out string normalized, out string? error)
    {
        normalized = string.Empty;
        if (!TryParse(gesture, out var modifiers, out var key, out error))
        {
            return false;
        }

        normalized = Format(modifiers, key.Label);
        return true;
    }

    public void Register(string gesture)
    {
        if (!TryParse(gesture, out var modifiers, out var key, out var error))
        {
            throw new ArgumentException(error, nameof(gesture));
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _modifiers = modifiers;
            _virtualKey = key.VirtualKey;
            // Resetting here means a press in flight under the old gesture raises no Released, and
            // its key up is not swallowed.
            _keyDownSwallowed = false;
            _active = false;
            Gesture = Format(modifiers, key.Label);
            // The thread and hook are created once; later calls only swap the gesture the running
            // hook checks.
            if (_hookThread is null)
            {
                // The hook thread takes no lock before it signals ready, so waiting for it while
                // holding _gate cannot deadlock.
                StartHookThread();
            }
        }
    }

    public void Unregister()
    {
        Thread? thread;
        uint threadId;
        lock (_gate)
        {
            // A zero key makes HandleKey pass every key through until the thread has quit.
            _virtualKey = 0;
            _active = false;
            Gesture = string.Empty;
            thread = _hookThread;
            threadId = _hookThreadId;
            _hookThread = null;
        }

        // The join happens outside the lock because the hook callback takes _gate on that thread.
        if (thread is not null)
        {
            // WM_QUIT ends the message loop; the thread then removes its hook.
            PostThreadMessageW(threadId, WmQuit, 0, 0);
            thread.Join();
        }
    }

    public void Dispose()
    {
        // Register after Dispose throws ObjectDisposedException. Unregister only sends WM_QUIT and
        // joins when a hook thread exists.
        Unregister();
        lock (_gate)
        {
            _disposed = true;
        }
    }

    private void StartHookThread()
    {
        // The thread only sets this before StartHookThread's Wait returns, so disposing it on
        // return is fine.
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            nint hook;
            try
            {
                _hookThreadId = GetCurrentThreadId();
                // Thread id 0 makes the hook global; the module handle is that of the running
                // executable.
                hook = SetWindowsHookExW(WhKeyboardLl, _hookProc, GetModuleHandleW(null), 0);
                if (hook == 0)
                {
                    failure = new Win32Exception(Marshal.GetLastWin32Error(), "SetWindowsHookEx failed.");
                }
            }
            catch (Exception ex)
            {
                failure = ex;
                hook = 0;
            }

            // Every path reaches Set, so the waiting caller never hangs.
            ready.Set();
            if (hook == 0)
            {
                return;
            }

            // A low-level hook is called on the thread that installed it, only while that thread
            // pumps messages.
            while (GetMessageW(out _, 0, 0, 0) > 0)
            {
            }

            // The message loop stops when GetMessageW returns 0 for WM_QUIT or -1 on error. The
            // hook is then removed on the thread that installed it.
            UnhookWindowsHookEx(hook);
        })
        {
            // As a background thread, it cannot keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = "IceWhisper hotkey hook"
        };
        thread.Start();
        ready.Wait();
        if (failure is not null)
        {
            thread.Join();
            throw new InvalidOperationException("The global keyboard hook could not be installed.", failure);
        }

        // The thread is recorded only on success, so a later Register tries to install the hook
        // again.
        _hookThread = thread;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must be passed on untouched.
        if (nCode >= 0)
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // Every message other than the two down messages is treated as a key up.
            var isDown = wParam is WmKeyDown or WmSysKeyDown;
            // Injected keys are never swallowed and never change the press state.
            if ((info.flags & LlkhfInjected) == 0 && HandleKey((int)info.vkCode, isDown))
            {
                // A nonzero return keeps the key from later hooks and from the focused window.
                return 1;
            }
        }

        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    /// <summary>Returns true when the key event is swallowed.</summary>
    private bool HandleKey(int virtualKey, bool isDown)
    {
        Action? handler = null;
        var swallow = false;
        lock (_gate)
        {
            // No gesture is registered.
            if (_virtualKey == 0)
            {
                return false;
            }

            if (virtualKey == _virtualKey)
            {
                if (isDown)
                {
                    // Auto-repeat downs of a held gesture are swallowed without raising again.
                    if (!_keyDownSwallowed && CurrentModifiers() == _modifiers)
                    {
                        _keyDownSwallowed = true;
                        _active = true;
                        handler = Pressed;
                    }

                    // A down with the wrong modifiers is passed through.
                    swallow = _keyDownSwallowed;
                }
                else if (_keyDownSwallowed)
                {
                    _keyDownSwallowed = false;
                    swallow = true;
                    if (_active)
                    {
                        _active = false;
                        handler = Released;
                    }
                }
            }
            else if (!isDown && _active && (ModifierOf(virtualKey) & _modifiers) != Modifiers.None)
            {
                _active = false;
                handler = Released;
            }

            if (handler is not null)
            {
                // Handlers may block on the UI thread, and Windows drops a hook that does not
                // return quickly, so they run in order on the thread pool instead of here.
                _eventChain = _eventChain.ContinueWith(_ => handler(), TaskScheduler.Default);
            }
        }

        return swallow;
    }

    private static Modifiers CurrentModifiers()
    {
        var modifiers = Modifiers.None;
        // A negative result means the high bit is set, so the key is down now. The codes are
        // VK_CONTROL, VK_MENU, VK_SHIFT and VK_LWIN/VK_RWIN.
        if (GetAsyncKeyState(0x11) < 0)
        {
            modifiers |= Modifiers.Ctrl;
        }

        if (GetAsyncKeyState(0x12) < 0)
        {
            modifiers |= Modifiers.Alt;
        }

        if (GetAsyncKeyState(0x10) < 0)
        {
            modifiers |= Modifiers.Shift;
        }

        if (GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0)
        {
            modifiers |= Modifiers.Win;
        }

        return modifiers;
    }

    /// <summary>
    /// The hook reports left/right codes such as 0xA0, so these are listed beside the generic
    /// codes.
    /// </summary>
    private static Modifiers ModifierOf(int virtualKey) => virtualKey switch
    {
        0x10 or 0xA0 or 0xA1 => Modifiers.Shift,
        0x11 or 0xA2 or 0xA3 => Modifiers.Ctrl,
        0x12 or 0xA4 or 0xA5 => Modifiers.Alt,
        0x5B or 0x5C => Modifiers.Win,
        _ => Modifiers.None
    };

    private static bool TryParse(string? gesture, out Modifiers modifiers, out (string Label, int VirtualKey) key, out string? error)
    {
        modifiers = Modifiers.None;
        key = default;
        error = null;
        if (string.IsNullOrWhiteSpace(gesture))
        {
            error = "The gesture is empty.";
            return false;
        }

        // '+' is the separator, so it cannot itself be a key. An empty part, as in "Ctrl++K",
        // fails as an unknown key.
        foreach (var rawPart in gesture.Split('+'))
        {
            var part = rawPart.Trim();
            if (ModifierNames.TryGetValue(part, out var modifier))
            {
                // A repeated modifier is accepted and counts once.
                modifiers |= modifier;
            }
            else if (!KeyNames.TryGetValue(part, out var found))
            {
                error = $"Unknown key '{part}' in gesture '{gesture}'.";
                return false;
            }
            else if (key.VirtualKey != 0)
            {
                error = $"Gesture '{gesture}' has more than one key.";
                return false;
            }
            else
            {
                key = found;
            }
        }

        // No entry in KeyNames has virtual key 0, so 0 means no key was given.
        if (key.VirtualKey == 0)
        {
            error = $"Gesture '{gesture}' has no key besides its modifiers.";
            return false;
        }

        if (modifiers == Modifiers.None)
        {
            error = $"Gesture '{gesture}' needs at least one modifier (Ctrl, Alt, Shift or Win).";
            return false;
        }

        return true;
    }

    private static string Format(Modifiers modifiers, string keyLabel)
    {
        var parts = new List<string>(5);
        foreach (var modifier in new[] { Modifiers.Ctrl, Modifiers.Alt, Modifiers.Shift, Modifiers.Win })
        {
            if (modifiers.HasFlag(modifier))
            {
                // The flag names match ModifierNames spellings, so a normalized gesture parses
                // back to itself.
                parts.Add(modifier.ToString());
            }
        }

        parts.Add(keyLabel);
        return string.Join('+', parts);
    }

    private static Dictionary<string, (string Label, int VirtualKey)> BuildKeyNames()
    {
        var names = new Dictionary<string, (string Label, int VirtualKey)>(StringComparer.OrdinalIgnoreCase)
        {
            // Aliases share one label, so "CapsLock" normalizes to "Caps".
            ["Caps"] = ("Caps", 0x14),
            ["CapsLock"] = ("Caps", 0x14),
            ["Space"] = ("Space", 0x20),
            ["Tab"] = ("Tab", 0x09),
            ["Enter"] = ("Enter", 0x0D),
            ["Return"] = ("Enter", 0x0D),
            ["Esc"] = ("Esc", 0x1B),
            ["Escape"] = ("Esc", 0x1B),
            ["Backspace"] = ("Backspace", 0x08)
        };
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            // A letter's virtual key is its uppercase character code, e.g. 'K' is 0x4B.
            names[letter.ToString()] = (letter.ToString(), letter);
        }

        for (var digit = 0; digit <= 9; digit++)
        {
            // E.g. '7' maps to 0x37.
            names[digit.ToString()] = (digit.ToString(), 0x30 + digit);
        }

        for (var function = 1; function <= 24; function++)
        {
            // F1 maps to 0x70 and F24 to 0x87.
            names["F" + function] = ("F" + function, 0x6F + function);
        }

        return names;
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// The layout must match the native KBDLLHOOKSTRUCT; dwExtraInfo is pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nuint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
        public uint lPrivate;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why installing the hook failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, nint hmod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessageW(uint idThread, uint msg, nuint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? lpModuleName);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
