/*
 * Per-chunk voice-activity contract: Process maps a float chunk to a boolean.
 */
namespace IceWhisper.Core.Pipeline;

public interface IVadProcessor
{
    bool Process(float[] chunk);

    void Reset();
}
