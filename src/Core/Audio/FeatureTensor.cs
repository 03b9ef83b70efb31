/*
 * Feature values stored flat, with bin and frame counts giving the shape.
 */
namespace IceWhisper.Core.Audio;

public sealed record FeatureTensor(float[] Values, int Bins, int Frames);
