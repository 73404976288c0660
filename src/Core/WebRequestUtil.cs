using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace DraroVik.NoblesLauncher.Core
{
    public static class WebRequestUtil
    {
        /// <summary>
        /// GETs a URL, polling once a frame so the caller resumes on the main thread. Progress,
        /// when asked for, goes from 0 to 1 as the download advances. A failed request throws.
        /// </summary>
        public static async Task<byte[]> GetAsync(string url, string what, Action<float> progress = null)
        {
            using (UnityWebRequest webRequest = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
            {
                webRequest.downloadHandler = new DownloadHandlerBuffer();

                UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

                while (!operation.isDone)
                {
                    progress?.Invoke(webRequest.downloadProgress);
                    await Task.Yield();
                }

                if (webRequest.isNetworkError || webRequest.isHttpError)
                {
                    throw new InvalidOperationException(what + " download failed: " + webRequest.error);
                }

                progress?.Invoke(1f);
                return webRequest.downloadHandler.data;
            }
        }

        /// <summary>
        /// GETs a URL and reads its body with JsonUtility. An empty or unparsable body throws.
        /// </summary>
        public static async Task<T> GetJsonAsync<T>(string url, string what) where T : class
        {
            string json = Encoding.UTF8.GetString(await GetAsync(url, what));

            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException(what + " server returned an empty response.");
            }

            T value;

            try
            {
                value = JsonUtility.FromJson<T>(json);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Could not parse " + what.ToLower() + ": " + exception.Message);
            }

            if (value == null)
            {
                throw new InvalidOperationException(what + " was invalid.");
            }

            return value;
        }
    }
}
