/*
 * Switches the game's system/Chargrp.dat among presets listed in a JSON catalogue embedded in the
 * assembly. Save stores the user's choice under the client root, and Key validates that choice and
 * maps it to a preset id. ApplySelected, holding an exclusive lock file, checks that Chargrp.dat
 * and every catalogue resource match known hashes, backs up the current file once, then writes the
 * preset. Paths resolve through Target and writes go through Atomic.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace ObdaVik.Launcher;
internal static class ProductionAppearance
{
    internal sealed record Choice(string Mode = "catalogue", int Hair = 0, int Color = 101, int Face = 3);
    internal sealed record Entry(string Path, long Size, string Hash);
    internal sealed record Catalogue(string Baseline, Dictionary<string, Entry> Presets, Entry[] Resources);
    /// <summary>
    /// Only these hair values may take a colour other than 101.
    /// </summary>
    private static readonly HashSet<int> Dynamic = [2, 3, 10, 11];
    /// <summary>
    /// Loaded on first use; Lazy caches a load failure and rethrows it on later access.
    /// </summary>
    private static readonly Lazy<Catalogue> Data = new(() => {
        using var s = typeof(ProductionAppearance).Assembly.GetManifestResourceStream("ObdaVik.Appearance.Catalogue") ?? throw new IOException("Falta el catálogo de apariencias.");
        return JsonSerializer.Deserialize<Catalogue>(s) ?? throw new IOException("Catálogo vacío.");
    });
    private static string Hash(string p) { using var s = File.OpenRead(p); return Convert.ToHexString(SHA256.HashData(s)); }
    private static string Target(string root, string relative) {
        // Trimming lets the check below add exactly one separator, so a sibling such as root-other
        // fails it.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ruta de apariencia inválida.");
        // Rejects a junction or symbolic link on any existing ancestor of the target, above the
        // root too.
        for (var p = target; p is not null; p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("La ruta de apariencia contiene un enlace.");
        return target;
    }
    /// <summary>
    /// Default Choice gives p0-c101-f3; Hair 2 with Color 105 gives p2-c105-f3; Hair 0 with Color
    /// 105 throws.
    /// </summary>
    internal static string Key(Choice c) { if (c.Mode is not("catalogue" or "pilot" or "original") || c.Hair is < 0 or > 16 || c.Face is < 0 or > 5 || c.Color is < 101 or > 110 || (!Dynamic.Contains(c.Hair) && c.Color != 101)) throw new IOException("Selección de apariencia inválida.");
        return c.Mode is "catalogue" ? $"p{c.Hair}-c{c.Color}-f{c.Face}" : c.Mode;
    }
    /// <summary>
    /// Any running process named l2 blocks changes.
    /// </summary>
    private static void Closed() { if (System.Diagnostics.Process.GetProcessesByName("l2").Length > 0) throw new IOException("Cierra el juego para cambiar las apariencias."); }
    /// <summary>
    /// FileShare.None makes a concurrent Save or ApplySelected fail to open the lock rather than
    /// interleave.
    /// </summary>
    private static FileStream Lock(string root) => new(Target(root, ".appearance-catalogue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    /// <summary>
    /// A missing file yields the default choice; files over 1024 bytes are refused before parsing.
    /// </summary>
    internal static Choice Load(string root) { var p = Target(root, ".appearance-catalogue-choice.json"); if (!File.Exists(p)) return new(); if (new FileInfo(p).Length > 1024) throw new IOException("Selección de apariencia demasiado grande."); var c = JsonSerializer.Deserialize<Choice>(File.ReadAllText(p)) ?? throw new IOException("Selección vacía."); Key(c); return c; }
    /// <summary>
    /// Flushes before moving, rechecks the game just before replacing, and deletes the temporary
    /// file if the move never happened.
    /// </summary>
    private static void Atomic(string root, string destination, byte[] bytes) { var temp = Target(root, ".appearance-write-" + Guid.NewGuid().ToString("N")); try { using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(bytes); s.Flush(flushToDisk: true); } Closed(); File.Move(temp, destination, overwrite: true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    internal static void Save(string root, Choice c) { Key(c); Closed(); using var l = Lock(root); Atomic(root, Target(root, ".appearance-catalogue-choice.json"), JsonSerializer.SerializeToUtf8Bytes(c)); }
    /// <summary>
    /// Size is compared first, so a wrong-sized file is rejected without hashing.
    /// </summary>
    private static bool Matches(string root, Entry e) { var p = Target(root, e.Path); return File.Exists(p) && new FileInfo(p).Length == e.Size && Hash(p) == e.Hash; }
    private static bool Known(string h) => h == Data.Value.Baseline || Data.Value.Presets.Values.Any(e => e.Hash == h);
    internal static void ApplySelected(string root) {
        // The indexer throws if the catalogue lacks the chosen id.
        Closed(); using var l = Lock(root); var id = Key(Load(root)); var selected = Data.Value.Presets[id];
        var active = Target(root, "system/Chargrp.dat"); if (!File.Exists(active)) throw new IOException("Falta Chargrp.dat. Repara el cliente."); var activeHash = Hash(active); if (!Known(activeHash)) throw new IOException("Chargrp.dat contiene cambios desconocidos. Se conserva.");
        foreach (var entry in Data.Value.Resources) if (!Matches(root, entry)) throw new IOException("Pulsa REVISAR y completa la actualización: " + entry.Path);
        if (!Matches(root, selected)) throw new IOException("Falta una apariencia o está alterada. Pulsa REVISAR.");
        // Already active: return before any backup is made.
        if (activeHash == selected.Hash) return;
        var backup = Target(root, "system/Chargrp.dat.before-production-appearance-v1");
        // The first backup is never replaced; an existing one is kept only if it is recognised. A new
        // one is written through Atomic, so a failed copy never takes the backup's name.
        if (File.Exists(backup)) { if (!Known(Hash(backup))) throw new IOException("Respaldo de apariencia desconocido. Se conserva."); }
        else { Atomic(root, backup, File.ReadAllBytes(active)); if (Hash(backup) != activeHash) throw new IOException("No se pudo verificar el respaldo."); }
        // Hashing the in-memory bytes ties the written data to the verified hash; rechecking
        // Chargrp.dat catches edits made since it was first hashed.
        var bytes = File.ReadAllBytes(Target(root, selected.Path)); if (Convert.ToHexString(SHA256.HashData(bytes)) != selected.Hash || Hash(active) != activeHash) throw new IOException("La apariencia cambió durante la preparación.");
        Closed(); Atomic(root, active, bytes); if (Hash(active) != selected.Hash) throw new IOException("Falló la verificación de apariencia.");
    }
}
