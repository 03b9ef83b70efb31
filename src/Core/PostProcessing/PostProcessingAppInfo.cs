namespace IceWhisper.Core.PostProcessing;

/// <summary>
/// The app that receives the text; profiles are matched on ProcessName.
/// </summary>
public sealed record PostProcessingAppInfo(string AppName, string ProcessName, bool IsTerminal);
