/*
 * Reads and writes objects as JSON files through Unity's JsonUtility, doing all file work
 * synchronously and handing back already completed tasks so callers can await them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Core
{
    public static class JsonFileUtil
    {
        /// <summary>
        /// Returns fallback when the file is missing, empty, fails to parse or parses to null; an
        /// error from reading the file itself is not caught and is thrown directly from this call.
        /// </summary>
        public static Task<T> ReadAsync<T>(string path, T fallback)
        {
            if (!File.Exists(path))
            {
                return Task.FromResult(fallback);
            }

            string json = File.ReadAllText(path);

            if (string.IsNullOrEmpty(json))
            {
                return Task.FromResult(fallback);
            }

            try
            {
                T value = JsonUtility.FromJson<T>(json);
                return Task.FromResult(value == null ? fallback : value);
            }
            catch (Exception)
            {
                return Task.FromResult(fallback);
            }
        }

        /// <summary>
        /// Creates the parent folder first, then writes pretty-printed JSON, replacing any existing
        /// file.
        /// </summary>
        public static Task WriteAsync<T>(string path, T value)
        {
            string directory = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json = JsonUtility.ToJson(value, true);
            File.WriteAllText(path, json);

            return Task.FromResult(0);
        }
    }
}
