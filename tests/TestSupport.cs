/*
 * Shared test helpers: a non-parallel collection for tests that touch the tavern tables, a
 * self-deleting temp folder with write and hash helpers, and a loopback HTTP server. The server
 * exposes its files, recorded ranges and request count for tests to inspect.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ObdaVik.Launcher.Tests;

/// <summary>Tests that touch the shared tavern tables, or run the launcher that reads them.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class TavernTable
{
    /// <summary>
    /// Must match the name given in each [Collection] attribute.
    /// </summary>
    public const string Name = "Tavern table";
}

/// <summary>A folder that is removed with everything below it.</summary>
internal sealed class TempRoot : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dalvirel-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public string Write(string relative, byte[] bytes)
    {
        // Parent folders are created first, and the full path is returned for use in assertions.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[relative])!);
        File.WriteAllBytes(this[relative], bytes);
        return this[relative];
    }

    /// <summary>A copy of the stand-in client in stubs/client.</summary>
    public static TempRoot StandInClient()
    {
        var source = AppContext.BaseDirectory;
        // Walks up from the test output folder until it reaches the one holding the solution file.
        while (!File.Exists(System.IO.Path.Combine(source, "DalviRel.slnx")))
            source = System.IO.Path.GetDirectoryName(source)!;
        source = System.IO.Path.Combine(source, "stubs", "client");
        var root = new TempRoot();
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            root.Write(System.IO.Path.GetRelativePath(source, file), File.ReadAllBytes(file));
        return root;
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 hash of the bytes, not of the bytes themselves.
    /// </summary>
    public static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Serves Files on 127.0.0.1, honouring "bytes=N-" ranges, and records what was asked.</summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public TestServer()
    {
        // Port 0 lets the system pick a free port, which HttpListener then binds once the probe
        // has stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Ranges { get; } = new();
    /// <summary>
    /// Read with Volatile because the serving task increments the count on another thread.
    /// </summary>
    public int Requests => Volatile.Read(ref _requests);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync fails once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Every request counts, including those answered with 404.
            Interlocked.Increment(ref _requests);
            var response = context.Response;
            // The URL path less its leading slash is the key: "/mirror/x.bin" looks up
            // "mirror/x.bin".
            if (!Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var bytes))
            {
                response.StatusCode = 404;
                response.Close();
                continue;
            }
            var from = 0;
            if (context.Request.Headers["Range"] is { } range)
            {
                lock (Ranges) Ranges.Add(range);
                // Only the "bytes=N-" form is parsed: "bytes=1000-" on 200,000 bytes gives from =
                // 1000 and Content-Range "bytes 1000-199999/200000".
                from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
            }
            response.ContentLength64 = bytes.Length - from;
            // A write failure, such as the client going away, is ignored and the response is still
            // closed.
            try { await response.OutputStream.WriteAsync(bytes.AsMemory(from)); }
            catch (Exception) { }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
