/*
 * Reads text and binary resources embedded in the running assembly, and copies three loader DLLs
 * from those resources to disk. Each loader first maps a plain file name to a manifest resource
 * name with FindResourceName. The editor bundle is read from an entry inside the embedded
 * bundles.zip, and its byte count and SHA-256 must both match a PinSpec before any bytes are
 * returned. Failures do not throw: the methods return null or false and give a fixed Korean
 * message through errorKo.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RennoVio {
  /// <summary>
  /// Pin for one zip entry. Verification rejects it unless EntryName and ExpectedSha256 are
  /// non-empty and ExpectedBytes is zero or more.
  /// </summary>
  public sealed class PinSpec {
    public string Slug { get; set; }
    public string EntryName { get; set; }
    public long ExpectedBytes { get; set; }
    public string ExpectedSha256 { get; set; }

    public PinSpec() {}

    public PinSpec(string slug, string entryName, long expectedBytes, string expectedSha256) {
      this.Slug = slug;
      this.EntryName = entryName;
      this.ExpectedBytes = expectedBytes;
      this.ExpectedSha256 = expectedSha256;
    }
  }

  public static class BundleStore {
    private const string IntegrityErrorKo = "내장 에디터 리소스 무결성 검증에 실패했습니다.";
    private const string HubUiErrorKo = "내장 허브 UI 리소스를 불러오지 못했습니다.";
    private const string EditorSkinErrorKo = "공통 에디터 스킨 리소스를 불러오지 못했습니다.";

    public static string LoadHubUiHtml(out string errorKo) {
      return LoadEmbeddedUtf8Text("hub-ui.html", HubUiErrorKo, out errorKo);
    }

    public static string LoadEditorSkinCss(out string errorKo) {
      return LoadEmbeddedUtf8Text("editor-skin.css", EditorSkinErrorKo, out errorKo);
    }

    /// <summary>
    /// Any failure returns null with fallbackErrorKo: no matching resource, a null stream, an
    /// exception, or bytes that are not valid UTF-8. On success errorKo stays null.
    /// </summary>
    private static string LoadEmbeddedUtf8Text(string fileName, string fallbackErrorKo, out string errorKo) {
      errorKo = null;
      try {
        Assembly asm = Assembly.GetExecutingAssembly();
        string resourceName = FindResourceName(asm, fileName);
        if (resourceName == null) {
          errorKo = fallbackErrorKo;
          return null;
        }

        using (Stream stream = asm.GetManifestResourceStream(resourceName)) {
          if (stream == null) {
            errorKo = fallbackErrorKo;
            return null;
          }
          // The encoding throws on invalid bytes, which the catch below turns into the fallback
          // message. Byte-order-mark detection strips a leading BOM, so it never shows up in the
          // returned text.
          using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) {
            return reader.ReadToEnd();
          }
        }
      } catch {
        errorKo = fallbackErrorKo;
        return null;
      }
    }

    /// <summary>
    /// Finds the resource ending in bundles.zip and passes its stream to
    /// LoadVerifiedEditorBytesFromStream. Any error reports the same integrity message.
    /// </summary>
    public static bool LoadVerifiedEditorBytes(PinSpec pin, out byte[] bytes, out string errorKo) {
      bytes = null;
      errorKo = null;
      try {
        Assembly asm = Assembly.GetExecutingAssembly();
        string resourceName = FindResourceName(asm, "bundles.zip");
        if (resourceName == null) {
          errorKo = IntegrityErrorKo;
          return false;
        }
        using (Stream stream = asm.GetManifestResourceStream(resourceName)) {
          if (stream == null) {
            errorKo = IntegrityErrorKo;
            return false;
          }
          // The zip is opened with leaveOpen, so this using block still disposes the resource
          // stream after the verified bytes come back.
          return LoadVerifiedEditorBytesFromStream(stream, pin, out bytes, out errorKo);
        }
      } catch {
        bytes = null;
        errorKo = IntegrityErrorKo;
        return false;
      }
    }

    public static bool LoadVerifiedEditorHtml(PinSpec pin, out string html, out string errorKo) {
      html = null;
      errorKo = null;
      byte[] bytes;
      if (!LoadVerifiedEditorBytes(pin, out bytes, out errorKo)) {
        return false;
      }

      try {
        // Strict decoding means bytes that pass the pin check but are not valid UTF-8 still fail
        // here, with the integrity message.
        html = new UTF8Encoding(false, true).GetString(bytes);
        return true;
      } catch {
        html = null;
        errorKo = IntegrityErrorKo;
        return false;
      }
    }

    public static bool LoadVerifiedEditorBytesFromStream(Stream zipStream, PinSpec pin, out byte[] bytes, out string errorKo) {
      bytes = null;
      errorKo = null;
      try {
        // Each malformed pin or a null stream fails before the archive is opened.
        if (zipStream == null || pin == null || string.IsNullOrEmpty(pin.EntryName) || pin.ExpectedBytes < 0 || string.IsNullOrEmpty(pin.ExpectedSha256)) {
          errorKo = IntegrityErrorKo;
          return false;
        }

        // leaveOpen is true, so disposing the archive leaves the caller's stream open; the caller
        // keeps ownership of it.
        using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read, true)) {
          // GetEntry matches the full entry path inside the archive, so EntryName must include any
          // folder prefix.
          ZipArchiveEntry entry = archive.GetEntry(pin.EntryName);
          if (entry == null) {
            errorKo = IntegrityErrorKo;
            return false;
          }

          byte[] bundleBytes;
          using (Stream entryStream = entry.Open())
          using (MemoryStream memory = new MemoryStream()) {
            entryStream.CopyTo(memory);
            bundleBytes = memory.ToArray();
          }

          string actualSha = ComputeSha256Lowercase(bundleBytes);
          // Both checks must pass. The hash text compares case-insensitively, so an uppercase
          // ExpectedSha256 also matches the lowercase hex computed here.
          if (bundleBytes.LongLength != pin.ExpectedBytes || !string.Equals(actualSha, pin.ExpectedSha256, StringComparison.OrdinalIgnoreCase)) {
            errorKo = IntegrityErrorKo;
            return false;
          }

          bytes = bundleBytes;
          return true;
        }
      } catch {
        bytes = null;
        errorKo = IntegrityErrorKo;
        return false;
      }
    }

    /// <summary>
    /// Returns true if at least one loader file was written or already matched on disk. Files with
    /// no embedded resource are skipped. Any exception from creating the folder, reading a resource
    /// or writing a file returns false, even if earlier files were copied.
    /// </summary>
    public static bool TryExtractEmbeddedLoader(string targetDir) {
      if (string.IsNullOrEmpty(targetDir)) {
        return false;
      }

      string[] loaderFiles = new string[] {
        "WebView2Loader.dll",
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll"
      };

      try {
        Assembly asm = Assembly.GetExecutingAssembly();
        bool copiedAny = false;
        if (!Directory.Exists(targetDir)) {
          Directory.CreateDirectory(targetDir);
        }

        for (int i = 0; i < loaderFiles.Length; i++) {
          string resourceName = FindResourceName(asm, loaderFiles[i]);
          if (resourceName == null) {
            continue;
          }

          byte[] bytes;
          using (Stream stream = asm.GetManifestResourceStream(resourceName))
          using (MemoryStream memory = new MemoryStream()) {
            if (stream == null) {
              continue;
            }
            stream.CopyTo(memory);
            bytes = memory.ToArray();
          }

          string target = Path.Combine(targetDir, loaderFiles[i]);
          bool shouldWrite = true;
          // An existing file is kept only if its length and SHA-256 both equal the embedded bytes.
          // The length check avoids hashing files that cannot match.
          if (File.Exists(target)) {
            try {
              FileInfo existing = new FileInfo(target);
              if (existing.Length == bytes.Length) {
                byte[] existingBytes = File.ReadAllBytes(target);
                string existingSha = ComputeSha256Lowercase(existingBytes);
                string embeddedSha = ComputeSha256Lowercase(bytes);
                if (string.Equals(existingSha, embeddedSha, StringComparison.OrdinalIgnoreCase)) {
                  shouldWrite = false;
                  copiedAny = true;
                }
              }
            } catch {}
          }

          if (shouldWrite) {
            // FileMode.Create truncates an existing file, so a longer stale copy leaves no
            // trailing bytes.
            using (FileStream fileStream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None)) {
              fileStream.Write(bytes, 0, bytes.Length);
            }
            copiedAny = true;
          }
        }
        return copiedAny;
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Returns the first resource name whose whole name equals fileName, ignoring case. Only if
    /// none does, it returns the first name that ends with a dot plus fileName. Otherwise it
    /// returns null.
    /// </summary>
    private static string FindResourceName(Assembly assembly, string fileName) {
      if (assembly == null || string.IsNullOrEmpty(fileName)) {
        return null;
      }

      string[] names = assembly.GetManifestResourceNames();
      int i;
      for (i = 0; i < names.Length; i++) {
        if (string.Equals(names[i], fileName, StringComparison.OrdinalIgnoreCase)) {
          return names[i];
        }
      }

      // For example, hub-ui.html matches RennoVio.Resources.hub-ui.html through the suffix
      // .hub-ui.html. The leading dot keeps my-hub-ui.html from matching.
      string suffix = "." + fileName;
      for (i = 0; i < names.Length; i++) {
        if (names[i].EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
          return names[i];
        }
      }

      return null;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters: two per byte of the 32-byte digest.
    /// </summary>
    internal static string ComputeSha256Lowercase(byte[] bytes) {
      using (SHA256 sha256 = SHA256.Create()) {
        byte[] digest = sha256.ComputeHash(bytes);
        StringBuilder sb = new StringBuilder(digest.Length * 2);
        for (int i = 0; i < digest.Length; i++) {
          sb.Append(digest[i].ToString("x2"));
        }
        return sb.ToString();
      }
    }
  }
}
