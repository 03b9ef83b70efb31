/*
 * Tests the model bootstrap service against a local HttpListener that serves a JSON manifest and
 * the model files. The first test covers resuming a partial download with a Range request,
 * retrying after a 500, and finding a tampered file when validating. The second covers refusing a
 * manifest name that would land outside the models folder. The class is in the serial
 * "Environment" collection because the first test sets a process-wide environment variable for the
 * base URL; the finally block puts the old value back.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using IceWhisper.Platform;

namespace IceWhisper.Tests;

[Collection("Environment")]
public sealed class ModelBootstrapTests
{
    private static readonly string[] ParakeetFiles =
        ["encoder-parakeet-tdt-0.6b-v2.onnx", "decoder_joint-parakeet-tdt-0.6b-v2.onnx", "parakeet_vocab_1024.json", "silero_vad.onnx"];

    [Fact]
    public async Task DownloadsModelSetFromBaseUrlThenValidatesAndRejectsCorruption()
    {
        using var temp = new TempDirectory();
        // Random 150,000-byte contents give each file its own hash.
        var files = ParakeetFiles.ToDictionary(name => name, name => RandomNumberGenerator.GetBytes(150_000));
        using var server = new ModelServer(files, Manifest(files));
        var encoder = ParakeetFiles[0];
        var decoder = ParakeetFiles[1];
        File.WriteAllBytes(temp.File(encoder + ".download"), files[encoder][..60_000]);
        server.FailOnce.TryAdd(decoder, 0);

        var previous = Environment.GetEnvironmentVariable(ModelBootstrapService.ModelBaseUrlEnvironmentVariable);
        Environment.SetEnvironmentVariable(ModelBootstrapService.ModelBaseUrlEnvironmentVariable, server.BaseUrl);
        try
        {
            // No base URL is passed here, so the service must take it from the environment
            // variable.
            var service = new ModelBootstrapService(Serilog.Core.Logger.None, temp.Path);
            await service.DownloadParakeetModelsAsync(null, CancellationToken.None);

            Assert.True(service.TryResolveAndValidate(out var paths, out var error), error);
            Assert.Equal(files[encoder], File.ReadAllBytes(paths!.EncoderPath));
            Assert.Contains($"{encoder} bytes=60000-", server.Requests);
            Assert.Equal(2, server.Requests.Count(request => request.StartsWith(decoder)));

            var corrupted = File.ReadAllBytes(paths.DecoderPath);
            // Flipping one byte is enough to make the rehash fail validation.
            corrupted[0] ^= 0xFF;
            File.WriteAllBytes(paths.DecoderPath, corrupted);
            Assert.False(service.TryResolveAndValidate(out _, out error));
            Assert.Equal($"Checksum mismatch for {decoder}", error);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ModelBootstrapService.ModelBaseUrlEnvironmentVariable, previous);
        }
    }

    [Fact]
    public async Task ManifestFileNameOutsideTheModelsFolderIsRefused()
    {
        using var temp = new TempDirectory();
        var files = new Dictionary<string, byte[]> { ["../escaped.onnx"] = [1, 2, 3] };
        using var server = new ModelServer(files, Manifest(files));
        var modelsDirectory = Path.Combine(temp.Path, "models");
        var service = new ModelBootstrapService(Serilog.Core.Logger.None, modelsDirectory, server.BaseUrl);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadParakeetModelsAsync(null, CancellationToken.None));
        Assert.Contains("outside the models directory", refused.Message);
        Assert.False(File.Exists(temp.File("escaped.onnx")));
    }

    /// <summary>
    /// The manifest is a JSON array of name, uppercase hex SHA-256 and size for each file.
    /// </summary>
    private static string Manifest(Dictionary<string, byte[]> files) => JsonSerializer.Serialize(files.Select(file => new
    {
        fileName = file.Key,
        sha256 = Convert.ToHexString(SHA256.HashData(file.Value)),
        sizeBytes = file.Value.Length
    }));

    /// <summary>Serves the manifest and files on 127.0.0.1, honouring "bytes=N-" ranges.</summary>
    private sealed class ModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, byte[]> _files;
        private readonly Task _loop;

        public ModelServer(Dictionary<string, byte[]> files, string manifest)
        {
            // The manifest is served under the service's own file name, next to the model files.
            _files = new Dictionary<string, byte[]>(files) { [ModelBootstrapService.ManifestFileName] = System.Text.Encoding.UTF8.GetBytes(manifest) };
            // Binding to port 0 lets the OS choose a free port; the probe is then stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/models";
            // HttpListener prefixes must end with "/".
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _loop = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        /// <summary>Each request as "file range".</summary>
        public ConcurrentQueue<string> Requests { get; } = new();

        /// <summary>Files whose next request is answered with a 500.</summary>
        public ConcurrentDictionary<string, int> FailOnce { get; } = new();

        public void Dispose()
        {
            // Closing the listener makes GetContextAsync throw, which ends ServeAsync; Dispose
            // waits at most five seconds for that.
            _listener.Close();
            _loop.Wait(TimeSpan.FromSeconds(5));
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }

                // The name is taken relative to "/models/" and unescaped so it matches the
                // dictionary keys.
                var name = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath["/models/".Length..]);
                var range = context.Request.Headers["Range"];
                // Requests without a Range header are logged as the bare name, because TrimEnd
                // removes the trailing space.
                Requests.Enqueue($"{name} {range}".TrimEnd());
                var response = context.Response;
                // TryRemove uses up the FailOnce entry, so only the first request for that file
                // fails.
                if (FailOnce.TryRemove(name, out _) || !_files.TryGetValue(name, out var bytes))
                {
                    // A known file answers 500 when failed on purpose; an unknown name answers
                    // 404.
                    response.StatusCode = _files.ContainsKey(name) ? 500 : 404;
                }
                else
                {
                    // Only open-ended ranges are read: "bytes=60000-" gives offset 60000.
                    var offset = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
                    if (offset > 0)
                    {
                        response.StatusCode = 206;
                        // For a 150,000-byte file this gives "bytes 60000-149999/150000".
                        response.Headers["Content-Range"] = $"bytes {offset}-{bytes.Length - 1}/{bytes.Length}";
                    }

                    // The body is the rest of the file: 150,000 - 60,000 = 90,000 bytes.
                    response.ContentLength64 = bytes.Length - offset;
                    await response.OutputStream.WriteAsync(bytes.AsMemory(offset));
                }

                response.Close();
            }
        }
    }
}
