/*
 * Ways to deliver text: Unicode SendInput, clipboard paste, or terminal typing.
 */
namespace IceWhisper.Platform;

public enum TextInjectionMethod
{
    UnicodeSendInput,
    ClipboardPaste,
    TerminalTyping
}
