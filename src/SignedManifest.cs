/*
 * Defines the launcher configuration and the update and client manifests, and checks manifest
 * signatures. Each signed manifest exposes a Payload without its Signature. Verify serializes that
 * payload with the canonical JSON options and checks an RSA-PSS SHA-256 signature against an
 * embedded public key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdaVik.Launcher;

/// <summary>Embedded public key that verifies signed manifests.</summary>
internal static class ManifestSecurity
{
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA5rffJVgI1dV6hP1N5gHv
        /X1lSTK9QPte8kZTcI0FFIbEtf18o54/kdO5rP/9o0rMVs9tFcebaZaDdTV4tARg
        kNiTOXgLlKo4BVJ21IZtqwJa+xFzCVEhM8egpTLUnEm1zQBE7/qb+cbOPSwbbfpu
        83rSNtWivqzwfVcS70aXHA12hokAtSEnjrl+8apLy4a+SDwytREOKfXucVUVqzQ1
        /GEnhSkdKC8Q5Y8epKMkGmZdRQCqhFI4GTtrJ4MMQNEn3tIngAZZq9FnyLHckIa1
        8CWnDBtT7BojM0TcpB+OhWnjb+ihgkICrHeAxeXI3dAwLMeYt7QPX9hqcL/ory4N
        Xm4dV+z8oI3bbc/v6/+4cZt0V3XwuJYZZMmpw2ViPmGLYNOwJdpz+p1NoiHCmldo
        jyWENSM21540W7KK0Uy46XO8BYn+FESwYY/JveeUg4h5YIHuxwU/XoID7t5ezJP/
        nJ2uwyZk4ck0yimbQsQufKTFjPlfBlVSQlJuyjy+qA1pAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Returns normally on success. A malformed base64 signature raises InvalidDataException, and a
    /// signature that does not match raises CryptographicException.
    /// </summary>
    public static void Verify<T>(T payload, string encodedSignature)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(encodedSignature); }
        catch (FormatException ex) { throw new InvalidDataException("Firma de manifiesto invalida.", ex); }

        // Verify the typed payload's canonical serialization, not the raw JSON text.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions.Canonical);
        // A new RSA instance is created for each call and disposed when it returns.
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        if (!rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("La firma del manifiesto no es valida.");
    }
}

internal sealed class LauncherConfig
{
    public string ManifestUrl { get; set; } = "https://obdavik.example/launcher/manifest.json";
    // Optional mirror for the launcher configuration itself.
    public string FallbackManifestUrl { get; set; } = "";
    public string ClientManifestUrl { get; set; } = "https://drive.usercontent.google.com/download?id=FILE_ID_PLACEHOLDER&export=download&confirm=t";
    public string FallbackClientManifestUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "https://obdavik.example/";

    /// <summary>
    /// Lists the primary URL then the fallback, drops blank entries and removes case-insensitive
    /// duplicates, keeping the first. Returns an empty list if both are blank.
    /// </summary>
    public IReadOnlyList<string> ManifestUrls() =>
        new[] { ManifestUrl, FallbackManifestUrl }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public IReadOnlyList<string> ClientManifestUrls() =>
        new[] { ClientManifestUrl, FallbackClientManifestUrl }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static LauncherConfig Load(string path)
    {
        // A missing file or a JSON null falls back to the defaults. Properties absent from the
        // JSON keep their initializer values.
        if (!File.Exists(path)) return new LauncherConfig();
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions.Read) ?? new LauncherConfig();
    }
}

internal sealed class PatchManifest
{
    public int Schema { get; set; }
    public string Version { get; set; } = "";
    public string PublishedAtUtc { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public List<PatchFile> Files { get; set; } = [];
    public string Signature { get; set; } = "";

    /// <summary>
    /// Copies every field except Signature, so the signature is never part of the bytes it signs.
    /// Files is the same list instance, not a copy.
    /// </summary>
    public PatchPayload Payload() => new()
    {
        Schema = Schema,
        Version = Version,
        PublishedAtUtc = PublishedAtUtc,
        BaseUrl = BaseUrl,
        Files = Files
    };
}

internal sealed class PatchPayload
{
    public int Schema { get; set; }
    public string Version { get; set; } = "";
    public string PublishedAtUtc { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public List<PatchFile> Files { get; set; } = [];
}

internal sealed class PatchFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Null mirrors are left out when writing, so entries without mirrors serialize with no Mirrors
    /// key in the canonical bytes.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Mirrors { get; set; }
}

/// <summary>Immutable result of comparing one verified patch manifest with the
/// files currently required by an existing installation.</summary>
internal sealed record UpdatePlan(PatchManifest Manifest, IReadOnlyList<PatchFile> RequiredFiles, bool PreferMirrors = false);

/// <summary>Describes launcher self-update handoff (if any).</summary>
internal sealed record UpdateApplyResult(bool RestartRequired, string? StagedLauncherPath, string? LauncherTargetPath, string? LauncherSha256)
{
    /// <summary>
    /// Means no restart is needed and there is no staged launcher, target path or hash.
    /// </summary>
    public static readonly UpdateApplyResult Complete = new(false, null, null, null);
}

/// <summary>Serializable progress delivered from background work to WPF.</summary>
internal sealed record UpdateProgress(int Percent, string Status, string? Detail = null);

/// <summary>Client integrity manifest.</summary>
internal sealed class ClientManifest
{
    public int Schema { get; set; }
    public string Version { get; set; } = "";
    public string PublishedAtUtc { get; set; } = "";
    public List<ClientArchive> Archives { get; set; } = [];
    public List<ClientFile> Files { get; set; } = [];
    public string Signature { get; set; } = "";

    /// <summary>
    /// Copies every field except Signature, the same way as PatchManifest.Payload. Archives and
    /// Files share the manifest's list instances.
    /// </summary>
    public ClientPayload Payload() => new()
    {
        Schema = Schema,
        Version = Version,
        PublishedAtUtc = PublishedAtUtc,
        Archives = Archives,
        Files = Files
    };
}

internal sealed class ClientPayload
{
    public int Schema { get; set; }
    public string Version { get; set; } = "";
    public string PublishedAtUtc { get; set; } = "";
    public List<ClientArchive> Archives { get; set; } = [];
    public List<ClientFile> Files { get; set; } = [];
}
