using System.Windows;
using System.Windows.Media;
using H.NotifyIcon;
using IceWhisper.Core.Models;

namespace IceWhisper.UI;

/// <summary>
/// Draws the tray icon in code, one look per state: a grey rounded square when not ready, an ice
/// blue disc when idle, a red disc with a white ring while recording or streaming, and an amber
/// disc while transcribing. The images are H.NotifyIcon GeneratedIconSource shapes,
/// because the tray icon turns only those (or image files) into a Windows icon; a plain rendered
/// bitmap is refused there.
/// </summary>
internal static class TrayIconImageFactory
{
    private enum Look
    {
        NotReady,
        Idle,
        Recording,
        Transcribing
    }

    /// <summary>
    /// One image per look, made on the UI thread and reused: the tray re-creates its icon only when
    /// IconSource changes to another instance, so repeated updates in the same state cost nothing.
    /// </summary>
    private static readonly Dictionary<Look, ImageSource> Cache = new();

    public static ImageSource Create(PipelineState state, bool isReady)
    {
        var look = state switch
        {
            PipelineState.Capturing or PipelineState.SpeechDetected or PipelineState.Streaming => Look.Recording,
            PipelineState.Transcribing => Look.Transcribing,
            // The pipeline's busy states show even when not ready, so a running recording stays
            // visible after an error.
            _ => isReady ? Look.Idle : Look.NotReady
        };

        if (!Cache.TryGetValue(look, out var image))
        {
            image = Draw(look);
            Cache[look] = image;
        }

        return image;
    }

    private static ImageSource Draw(Look look)
    {
        var icon = new GeneratedIconSource
        {
            Size = 64,
            BorderBrush = Brushes.White,
            Margin = new Thickness(4)
        };

        switch (look)
        {
            case Look.NotReady:
                icon.BackgroundType = BackgroundType.RoundedRectangle;
                icon.CornerRadius = new CornerRadius(12);
                icon.Background = CreateBrush(0x7A, 0x80, 0x8A);
                break;
            case Look.Idle:
                icon.BackgroundType = BackgroundType.Ellipse;
                icon.Background = CreateBrush(0x3F, 0xA9, 0xF5);
                break;
            case Look.Recording:
                icon.BackgroundType = BackgroundType.Ellipse;
                icon.Background = CreateBrush(0xE5, 0x39, 0x35);
                icon.BorderThickness = 6f;
                break;
            case Look.Transcribing:
                icon.BackgroundType = BackgroundType.Ellipse;
                icon.Background = CreateBrush(0xFB, 0x8C, 0x00);
                break;
        }

        return icon;
    }

    private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
