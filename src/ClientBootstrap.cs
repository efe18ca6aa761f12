/*
 * Data shapes for bootstrapping the client: an archive with size, SHA-256 and URLs, per-file
 * sizes, and a plan naming the files still missing.
 */
using System.Security.Cryptography;

namespace ObdaVik.Launcher;
internal sealed class ClientArchive
{
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public List<string> Urls { get; set; } = new();
}
internal sealed class ClientFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
}
internal sealed record ClientBootstrapPlan(ClientManifest Manifest, IReadOnlyList<ClientFile> MissingFiles)
{
    public bool Required => MissingFiles.Count > 0;
}
internal sealed class CallbackProgress<T> : IProgress<T>
{
    private readonly Action<T> callback;
    public CallbackProgress(Action<T> callback) { this.callback = callback; }
    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to a captured synchronization context.
    /// </summary>
    public void Report(T value) => callback(value);
}
