/*
 * Holds the log sinks as replaceable delegates, a check for dedicated-server platforms, and a
 * SHA-256 file hash cached per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace DiagLayer
{
    internal static class DiagLog
    {
        static readonly object hashGate = new object();
        /// <summary>
        /// The cache is keyed by the exact path string, and an entry stays valid while the file's
        /// length and last-write time are unchanged.
        /// </summary>
        static readonly Dictionary<string, (long Length, DateTime Modified, string Hash)> hashes =
            new Dictionary<string, (long Length, DateTime Modified, string Hash)>(StringComparer.Ordinal);

        internal static bool IsServer() => Application.platform is
            RuntimePlatform.WindowsServer or
            RuntimePlatform.LinuxServer or
            RuntimePlatform.OSXServer;

        internal static string Sha256(string path)
        {
            var file = new FileInfo(path);
            var length = file.Length;
            var modified = file.LastWriteTimeUtc;
            lock (hashGate)
            {
                // The lock covers only cache access, so two calls for the same file may both hash
                // it, and the last write wins.
                if (hashes.TryGetValue(path, out var cached) && cached.Length == length && cached.Modified == modified)
                    return cached.Hash;
            }

            string hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");

            lock (hashGate) hashes[path] = (length, modified, hash);
            return hash;
        }
        /// <summary>
        /// No-op defaults, so messages sent before the sinks are assigned are silently dropped.
        /// </summary>
        internal static Action<string> Info = _ => { };
        internal static Action<string> Warning = _ => { };
        internal static Action<string> Error = _ => { };
    }
}
