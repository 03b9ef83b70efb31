/*
 * Exception for ONNX session setup and inference failures, with an optional cause.
 */
namespace IceWhisper.Core.Onnx;

public sealed class OnnxRuntimeException : Exception
{
    public OnnxRuntimeException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
