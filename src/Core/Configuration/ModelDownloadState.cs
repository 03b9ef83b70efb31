/*
 * Stages of a model download, from idle through verification to ready or failed.
 */
namespace IceWhisper.Core.Configuration;

public enum ModelDownloadState
{
    Idle,
    Downloading,
    Verifying,
    Ready,
    Failed
}
