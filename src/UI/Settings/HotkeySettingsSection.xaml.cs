/*
 * Captures a hotkey from key presses in a text box rather than from typed text: a non-modifier key
 * pressed while at least one modifier is held becomes a gesture string such as "Ctrl+Alt+K" and is
 * written to the view model's HotkeyGesture. Lone modifier keys, unsupported keys and presses
 * without modifiers are swallowed and leave the gesture unchanged. Until Initialize is called, key
 * presses are left unhandled.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using IceWhisper.Platform;

namespace IceWhisper.UI.Settings;

public partial class HotkeySettingsSection : UserControl
{
    private SettingsViewModel? _viewModel;

    public HotkeySettingsSection()
    {
        InitializeComponent();
    }

    public void Initialize(SettingsViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    private void HotkeyGestureTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // When Alt is held, WPF reports the key as Key.System and puts the real key in SystemKey,
        // so Alt+K arrives as SystemKey K.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (IsModifierKey(key))
        {
            e.Handled = true;
            return;
        }

        var gesture = BuildGestureFromInputKey(key, Keyboard.Modifiers);
        if (string.IsNullOrWhiteSpace(gesture))
        {
            e.Handled = true;
            return;
        }

        // The normalized form is stored when HotkeyManager accepts the gesture; otherwise the
        // built string is stored as it is.
        if (HotkeyManager.TryNormalizeGesture(gesture, out var normalized, out _))
        {
            _viewModel.HotkeyGesture = normalized;
        }
        else
        {
            _viewModel.HotkeyGesture = gesture;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Typed characters are always discarded, so only the key-down path changes the gesture.
    /// </summary>
    private void HotkeyGestureTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = true;
    }

    private static bool IsModifierKey(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
    }

    /// <summary>
    /// Returns null when no modifier is held or the key has no label; otherwise modifiers are
    /// joined in fixed Ctrl, Alt, Shift, Win order before the key, so Shift+Ctrl with D5 gives
    /// "Ctrl+Shift+5".
    /// </summary>
    private static string? BuildGestureFromInputKey(Key key, ModifierKeys modifiers)
    {
        if (modifiers == ModifierKeys.None)
        {
            return null;
        }

        var keyLabel = TryGetHotkeyKeyLabel(key);
        if (string.IsNullOrWhiteSpace(keyLabel))
        {
            return null;
        }

        var parts = new List<string>(capacity: 5);
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(keyLabel);
        return string.Join('+', parts);
    }

    private static string? TryGetHotkeyKeyLabel(Key key)
    {
        if (key >= Key.A && key <= Key.Z)
        {
            return key.ToString();
        }

        if (key >= Key.D0 && key <= Key.D9)
        {
            // Top-row and keypad digits both map to their digit by offset from D0 or NumPad0, so
            // NumPad7 and D7 both give "7".
            return (key - Key.D0).ToString();
        }

        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            return (key - Key.NumPad0).ToString();
        }

        if (key >= Key.F1 && key <= Key.F24)
        {
            return key.ToString();
        }

        return key switch
        {
            Key.CapsLock => "Caps",
            Key.Space => "Space",
            Key.Tab => "Tab",
            Key.Enter => "Enter",
            Key.Escape => "Esc",
            Key.Back => "Backspace",
            _ => null
        };
    }
}
