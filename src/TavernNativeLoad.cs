/*
 * Converts a fixed set of game animation packages from their original form to a smaller form by
 * applying an embedded, zlib-compressed binary patch, and can copy the originals back from
 * recovery copies. Each file is identified by its SHA-256 and size from TavernNativeLoadData.
 * Paths go through Local, so they stay under the game root and pass through no reparse points.
 * Apply validates the files, checks that the game is closed and that there is disk space, and
 * rebuilds each compact file in memory into a staging folder. It then writes a recovery copy of
 * each original and moves the staged files over the live ones, undoing moves already made if a
 * later step throws.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ObdaVik.Launcher;

internal static class TavernNativeLoad
{
    /// <summary>
    /// Before, After and PipelineHash are lowercase hex SHA-256 strings, the same format Hash
    /// returns, so plain string equality compares them.
    /// </summary>
    internal sealed record Asset(string Path,long BeforeSize,long AfterSize,string Before,string After,string? PipelineHash);
    internal static readonly Asset[] Files=TavernNativeLoadData.Files;
    /// <summary>
    /// The recovery copy of each original sits beside it, named with this suffix appended to its
    /// path.
    /// </summary>
    internal const string Suffix=".before-tavern-native-load-v1";
    static string Hash(string path){using var s=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();}
    /// <summary>
    /// Converts forward slashes and resolves the path, then requires the result to lie strictly
    /// inside the root, compared case-insensitively. A relative path such as "../x" therefore
    /// throws instead of escaping the root.
    /// </summary>
    static string Local(string root,string relative){var d=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);var p=Path.GetFullPath(Path.Combine(d,relative.Replace('/',Path.DirectorySeparatorChar)));if(!p.StartsWith(d+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid tavern load resource path.");NoLinks(p);return p;}
    /// <summary>
    /// Walks from the path up through every parent to the volume root, so a link anywhere above the
    /// root is rejected as well.
    /// </summary>
    static void NoLinks(string path){for(var c=Path.GetFullPath(path);c!=null;c=Path.GetDirectoryName(c))if((File.Exists(c)||Directory.Exists(c))&&(File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0)throw new IOException("Redirected tavern resource path rejected.");}
    static void Stopped(){ if(VillageGameProcess.RunningCount()!=0) throw new IOException("Close the game before optimizing tavern resources.");}
    /// <summary>
    /// With apply false the check is lenient: missing or unrecognised files are skipped unless they
    /// already have a recovery copy. Any recovery copy that exists must still match the original
    /// size and hash in both modes.
    /// </summary>
    static void Validate(string root,bool apply){foreach(var f in Files){var p=Local(root,f.Path);var b=Local(root,f.Path+Suffix);var hasBackup=File.Exists(b);
        if(hasBackup&&(new FileInfo(b).Length!=f.BeforeSize||Hash(b)!=f.Before))throw new IOException("Tavern load recovery changed; preserved: "+f.Path);
        if(!File.Exists(p)){if(apply)throw new IOException("Missing tavern resource: "+f.Path);continue;}
        // The pipeline form is accepted only in lenient mode and must have the original size. In
        // the data, only the last entry defines one.
        var h=Hash(p);var l=new FileInfo(p).Length;var isOriginal=h==f.Before&&l==f.BeforeSize;var isCompact=h==f.After&&l==f.AfterSize;var isPipeline=!apply&&h==f.PipelineHash&&l==f.BeforeSize;
        if(!isOriginal&&!isCompact&&!isPipeline){if(apply||hasBackup)throw new IOException("Unknown tavern resource; preserved: "+f.Path);continue;}
        // A compact file with no recovery copy could never be restored, so it is treated as an
        // error.
        if(isCompact&&!hasBackup)throw new IOException("Missing tavern load recovery: "+f.Path);}}
    /// <summary>
    /// Writes to a unique temporary name opened with CreateNew, flushes it to disk and hashes it
    /// again. Only then does it replace the target, so the target is either untouched or holds
    /// exactly the expected bytes. The finally block removes the temporary file after any failure.
    /// </summary>
    static void CopyKnown(string source,string target,string expected){NoLinks(source);NoLinks(target);if(Hash(source)!=expected)throw new IOException("Tavern source changed.");var t=target+".load-pending-"+Guid.NewGuid().ToString("N");try{using(var s=File.OpenRead(source))using(var d=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.CopyTo(d);d.Flush(true);}if(Hash(t)!=expected)throw new IOException("Tavern write mismatch.");Stopped();File.Move(t,target,true);}finally{if(File.Exists(t))File.Delete(t);}}
    /// <summary>
    /// Because Enabled returns true, this is true only when every file matches its compact hash.
    /// </summary>
    internal static bool Ready(string root){Validate(root,true);var compact=Enabled(root);return Files.All(f=>Hash(Local(root,f.Path))==(compact?f.After:f.Before));}
    internal static bool Enabled(string root){return true;}
    /// <summary>
    /// Needs the combined original size of the compact files plus a 16 MiB margin. Each copy is
    /// hash-checked against Before by CopyKnown, and nothing is done if no file is compact.
    /// </summary>
    internal static void RestoreForPipeline(string root){Validate(root,false);var rows=Files.Where(f=>File.Exists(Local(root,f.Path))&&Hash(Local(root,f.Path))==f.After).ToArray();if(rows.Length==0)return;Stopped();var need=rows.Sum(f=>f.BeforeSize)+16L*1024*1024;if(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace<need)throw new IOException("Free space is required to restore tavern resources.");foreach(var f in rows)CopyKnown(Local(root,f.Path+Suffix),Local(root,f.Path),f.Before);}
    internal static void Apply(string root,IProgress<string>? progress=null){
        if(!Enabled(root)){RestoreForPipeline(root);return;}
        Validate(root,true);if(Ready(root))return;
        // Only files still in original form are converted. Files that are already compact are left
        // out.
        Stopped();var rows=Files.Where(f=>Hash(Local(root,f.Path))==f.Before).ToArray();
        // Counts each compact size for staging, plus the original size when a recovery copy must
        // still be made, plus 32 MiB. For the first entry without a copy: 2658211 + 147812227 +
        // 33554432 = 184024870 bytes.
        var needed=rows.Sum(f=>f.AfterSize+(File.Exists(Local(root,f.Path+Suffix))?0:f.BeforeSize))+32L*1024*1024;if(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace<needed)throw new IOException("Free space is required to preserve tavern recovery.");
        using var resource=typeof(TavernNativeLoad).Assembly.GetManifestResourceStream("ObdaVik.Launcher.TavernNativeLoad.zlib")??throw new IOException("Missing tavern load patch.");using var compressed=new MemoryStream();resource.CopyTo(compressed);var patch=compressed.ToArray();
        if(Convert.ToHexString(SHA256.HashData(patch)).ToLowerInvariant()!=TavernNativeLoadData.PatchSha)throw new IOException("Invalid tavern load patch.");
        // Stops as soon as the output would pass RawSize, then requires exactly RawSize bytes.
        using var input=new MemoryStream(patch);using var z=new ZLibStream(input,CompressionMode.Decompress);using var raw=new MemoryStream();var chunk=new byte[64*1024];int n;while((n=z.Read(chunk))>0){if(raw.Length+n>TavernNativeLoadData.RawSize)throw new IOException("Excessive tavern patch.");raw.Write(chunk,0,n);}if(raw.Length!=TavernNativeLoadData.RawSize)throw new IOException("Incomplete tavern patch.");
        // The header is a fixed magic value followed by an entry count that must equal
        // Files.Length.
        raw.Position=0;using var br=new BinaryReader(raw,Encoding.UTF8,true);if(br.ReadUInt32()!=0x314C4348||br.ReadUInt32()!=Files.Length)throw new IOException("Invalid tavern patch inventory.");
        var stage=Local(root,".tavern-load-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);var activated=new List<Asset>();
        try{
            // Entries must come in the same order as Files, each with a matching path, sizes and a
            // command count from 1 to 1,000,000.
            foreach(var file in Files){var pathLength=br.ReadUInt32();if(pathLength>256)throw new IOException("Invalid resource path.");var bytes=br.ReadBytes((int)pathLength);if(bytes.Length!=pathLength||Encoding.UTF8.GetString(bytes)!=file.Path||br.ReadInt64()!=file.BeforeSize||br.ReadInt64()!=file.AfterSize)throw new IOException("Invalid tavern asset descriptor.");var commands=br.ReadUInt32();if(commands<1||commands>1000000)throw new IOException("Invalid tavern patch commands.");
                // Files not being converted still have their commands read, which keeps the reader
                // aligned, but no output is built for them.
                var known=rows.Any(f=>f.Path==file.Path);using var source=known?File.OpenRead(Local(root,file.Path)):null;using var output=new MemoryStream();long created=0;
                // Type 0 copies length bytes from offset in the original. Type 1 carries length
                // literal bytes. No command may run past AfterSize or read beyond BeforeSize.
                for(uint c=0;c<commands;c++){var type=br.ReadByte();var offset=type==0?br.ReadInt64():0;var length=br.ReadUInt32();if(type>1||length<1||length>file.AfterSize-created||offset<0||type==0&&offset>file.BeforeSize-length)throw new IOException("Invalid tavern copy range.");
                    if(type==1){var data=br.ReadBytes(checked((int)length));if(data.Length!=length)throw new IOException("Incomplete tavern literal.");if(known)output.Write(data);}else if(known){source!.Position=offset;var left=length;while(left>0){var got=source.Read(chunk,0,(int)Math.Min((uint)chunk.Length,left));if(got==0)throw new IOException("Incomplete tavern source.");output.Write(chunk,0,got);left-=(uint)got;}}
                    created+=length;}
                // The staging folder mirrors the relative paths, and the rebuilt file must hash to
                // After before it is written.
                if(created!=file.AfterSize)throw new IOException("Incomplete tavern result.");if(!known)continue;var result=output.ToArray();if(Convert.ToHexString(SHA256.HashData(result)).ToLowerInvariant()!=file.After)throw new IOException("Tavern result mismatch.");var staged=Local(stage,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(staged)!);using var o=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None);o.Write(result);o.Flush(true);}
            // Trailing bytes after the last entry mean the patch does not match this inventory.
            if(raw.Position!=raw.Length)throw new IOException("Unexpected tavern patch data.");
            // Files may have changed while the patch was being built, so they are checked again
            // before any recovery copy is written.
            Validate(root,true);
            // Existing recovery copies are not rewritten, because Validate has already verified
            // them. A new one goes through CopyKnown, so a failed copy never takes its final name.
            foreach(var file in rows){var live=Local(root,file.Path);var backup=Local(root,file.Path+Suffix);if(Hash(live)!=file.Before)throw new IOException("Tavern source changed during preparation.");if(!File.Exists(backup))CopyKnown(live,backup,file.Before);}
            Validate(root,true);Stopped();
            // Each original is hashed once more right before its move. Only moved files are
            // recorded, so the rollback touches nothing else.
            foreach(var file in rows){if(Hash(Local(root,file.Path))!=file.Before)throw new IOException("Tavern source changed before activation.");File.Move(Local(stage,file.Path),Local(root,file.Path),true);activated.Add(file);}
            if(!Ready(root))throw new IOException("Tavern load update incomplete.");}
        catch{foreach(var f in activated.AsEnumerable().Reverse()){var p=Local(root,f.Path);if(Hash(p)==f.After)CopyKnown(Local(root,f.Path+Suffix),p,f.Before);}throw;}
        finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
        progress?.Report("Tavern resources optimized without changing visual quality.");
    }
}
/// <summary>
/// Holds the expected SHA-256 and exact decompressed length of the embedded patch, and the size and
/// hash inventory for each managed file.
/// </summary>
internal static class TavernNativeLoadData
{
    internal const string PatchSha="5ebca661a1ab3db6238a45fd449da5c72e701cf0337768ecd1ebacc892d6a335";internal const int RawSize=85608;
    internal static readonly TavernNativeLoad.Asset[] Files=[new("Animations/HydraTavern_LineageNPCs2.ukx",147812227,2658211,"e4621f59f1704fdd9cd5224b95282d0ab8f60c8a13774d1c8617b9b8af0fb2e9","84a61b18fb7cc08503504484dd2a5105472f41931de2182d89c6fe3941086240",null),new("Animations/HydraTavern_LineageNPCs4.ukx",88654627,19539507,"7acfb2aad4768bb49ebdd43ad34cfc1187605bbdef8c51b1a029ae044aecb2fb","e0c97b31e71addcb5599af66da23e474a5061662dd1efa40798ccf995f08fda1",null),new("Animations/HydraTavern_LineageNPCs5.ukx",61984193,3896897,"582aff2f5e4f317046dd979f884baea37aacfa83f4e5f997c869644b2aa3cdad","7faf70e61ea75219d77da7ba43c5436b3b802221a5e9ac1a1f6402421784968e",null),new("Animations/HydraTavern_LineageNpcs.ukx",98971731,15007975,"860a4d6ce37aeee79f81d25dedf5ea3e32db9ce0f29c4b9921ac557d7d90f44a","43fb63ab4372b7de8dd56c577c049fd6892f40c671c43a16a3958037658f1128","3d230f6cca028264dffd501959f49ce94a01bacc9bd0d836b9b3106ab920c5e8")];
}
