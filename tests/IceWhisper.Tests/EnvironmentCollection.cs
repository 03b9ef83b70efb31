namespace IceWhisper.Tests;

/// <summary>Tests that set process environment variables run one at a time in this collection.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection
{
}
