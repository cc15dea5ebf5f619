/*
 * Checks downloaded index bytes against their manifest and swaps them into place. Apply validates
 * first, then writes a uniquely named temp file next to the target. If the target exists it is
 * replaced and a backup is kept; otherwise the temp file is moved into place. A leftover temp file
 * is always removed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public sealed class UpdateManifest
{
    public string version { get; set; }
    public string sha256 { get; set; }
    public int size { get; set; }
}

public static class UpdateFiles
{
    /// <summary>
    /// Produces 64 lowercase hex characters without dashes, the form that Launcher and Validate
    /// compare against.
    /// </summary>
    public static string Hash(byte[] bytes)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    public static void Validate(byte[] bytes, UpdateManifest manifest)
    {
        // The byte count must equal the manifest size exactly, and the hash comparison is
        // case-sensitive.
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.version) || manifest.size < 100 ||
            manifest.size > 20 * 1024 * 1024 || bytes.Length != manifest.size || Hash(bytes) != manifest.sha256)
            throw new InvalidDataException("Stiahnutý súbor neprešiel kontrolou. Skús aktualizáciu znova.");
        var html = Encoding.UTF8.GetString(bytes);
        // As a content check, the text must contain this exact title element and a closing html
        // tag.
        if (!html.Contains("<title>STAVEBNÍK</title>") || !html.Contains("</html>"))
            throw new InvalidDataException("Server neposlal platný index Stavebníka.");
    }
    public static void Apply(string target, byte[] bytes, UpdateManifest manifest)
    {
        Validate(bytes, manifest);
        // The temp file sits beside the target, so File.Replace and File.Move work within one
        // volume.
        var temp = target + ".update-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(target))
            {
                // Local time plus a GUID make each backup name unique, so repeated updates never
                // overwrite an earlier backup.
                var backup = target + ".pred-aktualizaciou-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bak";
                File.Replace(temp, target, backup);
            }
            else File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
