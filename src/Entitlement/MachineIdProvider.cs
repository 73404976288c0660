/*
 * Supplies the device identifier sent with activation, refresh, deactivation and session requests,
 * reading it from machine_id.dat when present and otherwise creating and saving a new one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DraroVik.NoblesLauncher.Core;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public static class MachineIdProvider
    {
        private const string MachineIdFileName = "machine_id.dat";

        /// <summary>
        /// Returns a stable per-install device identifier. Generated once on
        /// first call, persisted in the launcher data root.
        /// </summary>
        public static string GetOrCreateMachineId()
        {
            string filePath = Path.Combine(
                LauncherPaths.LauncherDataRoot,
                MachineIdFileName);

            if (File.Exists(filePath))
            {
                string existing = File.ReadAllText(filePath);
                // An empty file counts as missing and is overwritten with a fresh id; stored text
                // is trimmed so a trailing newline does not change the value.
                if (!string.IsNullOrEmpty(existing))
                {
                    return existing.Trim();
                }
            }

            // Hashing a random GUID joined with Unity's device identifier yields 64 lowercase hex
            // characters; because the GUID is new each time, deleting the file produces a
            // different id.
            string generated = ComputeSha256(Guid.NewGuid().ToString("N") + "|" + SystemInfo.deviceUniqueIdentifier);
            Directory.CreateDirectory(LauncherPaths.LauncherDataRoot);
            File.WriteAllText(filePath, generated);
            return generated;
        }

        /// <summary>
        /// Each of the 32 hash bytes becomes two hex digits through the "x2" format.
        /// </summary>
        private static string ComputeSha256(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);

                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
