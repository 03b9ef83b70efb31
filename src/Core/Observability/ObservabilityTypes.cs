/*
 * Pairs an error or span payload with the envelope that describes its event.
 */
namespace IceWhisper.Core.Observability;

public sealed record ErrorEventRecord(
    ObservabilityEnvelope Envelope,
    ErrorEvent Payload);

public sealed record SpanEventRecord(
    ObservabilityEnvelope Envelope,
    SpanEvent Payload);
