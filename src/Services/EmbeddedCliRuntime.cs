/*
 * Extracts a fixed set of embedded resources into a per-user folder named after a content hash,
 * and returns paths into that folder. LoadBundle runs once, through the Lazy field. It reads every
 * resource into memory, hashes each with SHA-256, and derives a bundle identity from all the names
 * and hashes. Each public getter calls EnsureExtracted, which takes a session-wide named mutex for
 * that identity. It then rewrites only the files whose on-disk hash differs, so every call
 * re-verifies the files on disk before a path is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TallaNor.Services
{
    public static class EmbeddedCliRuntime
    {
        /// <summary>
        /// Lazy with the default thread-safety mode caches an exception too, so a missing resource
        /// makes every later getter call throw the same error.
        /// </summary>
        private static readonly Lazy<Bundle> Runtime = new Lazy<Bundle>(LoadBundle);

        public static string GetExecutable()
        {
            return Path.Combine(EnsureExtracted(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TXDownloader", "Runtime")), "IAPTool_CLI.exe");
        }

        public static string GetIapLibrary()
        {
            // IntPtr.Size is 8 only in a 64-bit process, so the library returned matches the
            // bitness of the current process.
            return Path.Combine(EnsureExtracted(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TXDownloader", "Runtime")), IntPtr.Size == 8 ? "iap/x64.dll" : "iap/x86.dll");
        }

        public static string GetIapLibraryX64()
        {
            return Path.Combine(EnsureExtracted(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TXDownloader", "Runtime")), "iap/x64.dll");
        }

        public static bool HasDirectPrfBackend { get { return false; } }
        public static string GetDirectPrfExecutable()
        {
            // HasDirectPrfBackend returns false, so this throws NotSupportedException before
            // anything is extracted.
            if (!HasDirectPrfBackend) throw new NotSupportedException("PRF 后端待接入");
            return Path.Combine(EnsureExtracted(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TXDownloader", "Runtime")), "direct-prf/IAPTool_CLI.exe");
        }

        public static bool HasHostOnlineBackend { get { return true; } }
        /// <summary>
        /// The online backend uses the same executable that GetExecutable returns.
        /// </summary>
        public static string GetHostOnlineExecutable() { return GetExecutable(); }

        private static Bundle LoadBundle()
        {
            var b = new Bundle(); var sb = new StringBuilder(); var asm = typeof(EmbeddedCliRuntime).Assembly;
            // Every name listed here must exist as a resource, or loading fails and no file is
            // extracted.
            var names = new List<string> { "IAPTool_CLI.exe", "manifest.json", "iap_lib.dll", "chips.ini", "flash.ini", "isp/tx200_isp.bin", "iap/x64.dll", "iap/x86.dll" };
            foreach (string name in names)
            {
                // Resource names replace / with ., e.g. iap/x64.dll is
                // TallaNor.Runtime.iap.x64.dll.
                using (Stream s = asm.GetManifestResourceStream("TallaNor.Runtime." + name.Replace('/', '.'))) {
                    if (s == null) throw new InvalidDataException("主程序缺少内置烧录组件：" + name);
                    using (MemoryStream ms = new MemoryStream()) {
                        s.CopyTo(ms);
                        byte[] data = ms.ToArray();
                        // Each file adds a line of name, NUL and uppercase hex hash, so a change
                        // to any name or any file content changes the identity.
                        using (SHA256 sha = SHA256.Create()) { string h = Hex(sha.ComputeHash(data)); b.Files.Add(new Payload { Name = name, Data = data, Hash = h }); sb.Append(name).Append('\0').Append(h).Append('\n'); }
                    }
                }
            }
            // The identity becomes both the folder name and part of the mutex name, so bundles
            // with different contents extract side by side and never share a lock.
            using (SHA256 identity = SHA256.Create()) b.Identity = Hex(identity.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
            return b;
        }

        private static string EnsureExtracted(string root)
        {
            Bundle b = Runtime.Value; string target = Path.Combine(root, b.Identity);
            // The "Local\" prefix scopes the mutex to the current session, so processes in the
            // same session serialise extraction of one bundle.
            using (Mutex m = new Mutex(false, @"Local\TXDownloader.Runtime." + b.Identity)) {
                // An abandoned mutex means its previous owner died while holding it; it is treated
                // as acquired, and the hash checks repair any half-written file.
                bool locked = false; try { locked = m.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new IOException("内置烧录组件正在准备，请稍后重试。");
                try {
                    foreach (Payload f in b.Files) {
                        string path = Path.Combine(target, f.Name.Replace('/', Path.DirectorySeparatorChar));
                        // A missing or unreadable file fails the hash check, so it is rewritten
                        // rather than reported as an error.
                        if (Matches(path, f.Hash)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // A unique temporary name plus a replace or move keeps readers from ever
                        // seeing a partly written file at the final path.
                        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try { File.WriteAllBytes(tmp, f.Data); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
                        finally { if (File.Exists(tmp)) File.Delete(tmp); }
                    }
                } finally { if (locked) m.ReleaseMutex(); }
            }
            return target;
        }

        private static bool Matches(string path, string expected)
        {
            try {
                // Both sides come from Hex, so the comparison of uppercase strings is exact, with
                // no case folding needed.
                using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(stream)) == expected;
            } catch (IOException) { return false; }
        }

        /// <summary>
        /// Produces uppercase hex with no separators; for example, bytes 0x0A and 0xFF give "0AFF".
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", string.Empty); }
        private sealed class Payload { public string Name; public byte[] Data; public string Hash; }
        private sealed class Bundle { public string Identity; public readonly List<Payload> Files = new List<Payload>(); }
    }
}
