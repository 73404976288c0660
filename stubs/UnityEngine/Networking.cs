// Stand-in for the Unity engine: UnityWebRequest and its handlers, doing real HTTP through
// System.Net.Http.HttpClient on a worker thread while the caller polls isDone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Client = new HttpClient();

        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }

        public string method { get; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isNetworkError { get; private set; }

        public bool isHttpError { get; private set; }

        public string error { get; private set; }

        public float downloadProgress { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        /// <summary>
        /// Sending the same request twice starts a second transfer in this stub, unlike Unity,
        /// which throws InvalidOperationException once a request has been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation(Task.Run(SendAsync));
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike Unity, which releases the request's native
        /// resources and by default disposes its upload and download handlers.
        /// </summary>
        public void Dispose()
        {
            // The body is read whole before isDone, so nothing is left open.
        }

        private async Task SendAsync()
        {
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);

                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                }

                foreach (KeyValuePair<string, string> header in _headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                using HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                long? length = response.Content.Headers.ContentLength;
                using Stream stream = await response.Content.ReadAsStreamAsync();
                MemoryStream body = new MemoryStream();
                byte[] buffer = new byte[81920];
                int read;

                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    body.Write(buffer, 0, read);

                    if (length > 0)
                    {
                        downloadProgress = (float)body.Length / length.Value;
                    }
                }

                if (downloadHandler != null)
                {
                    downloadHandler.data = body.ToArray();
                }

                if ((int)response.StatusCode >= 400)
                {
                    isHttpError = true;
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }

                downloadProgress = 1f;
            }
            catch (Exception exception)
            {
                isNetworkError = true;
                error = exception.Message;
            }
        }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        private readonly Task _sending;

        internal UnityWebRequestAsyncOperation(Task sending)
        {
            _sending = sending;
        }

        public bool isDone
        {
            get
            {
                return _sending.IsCompleted;
            }
        }
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public abstract class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get
            {
                return data == null ? "" : Encoding.UTF8.GetString(data);
            }
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>A texture of the image's real size, read from its PNG or JPEG header; null for other bytes.</summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            byte[] bytes = www.downloadHandler.data;

            if (bytes == null)
            {
                return null;
            }

            // Only the width and height are read from the PNG or JPEG header, and no pixels are
            // decoded, unlike Unity, which decodes the whole image into the texture.
            if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G')
            {
                return new Texture2D(ReadBigEndian32(bytes, 16), ReadBigEndian32(bytes, 20));
            }

            if (bytes.Length >= 4 && bytes[0] == 0xFF && bytes[1] == 0xD8)
            {
                // Walk the JPEG segments to the first start-of-frame, which holds height then width.
                int index = 2;

                while (index + 8 < bytes.Length && bytes[index] == 0xFF)
                {
                    byte marker = bytes[index + 1];

                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        return new Texture2D(
                            (bytes[index + 7] << 8) | bytes[index + 8],
                            (bytes[index + 5] << 8) | bytes[index + 6]);
                    }

                    index += 2 + ((bytes[index + 2] << 8) | bytes[index + 3]);
                }
            }

            return null;
        }

        private static int ReadBigEndian32(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET)
            {
                downloadHandler = new DownloadHandlerTexture()
            };
        }
    }
}
