/*
 * Asks the Wix session endpoint for a play session using the saved activation token and returns
 * the server's reply as a SessionCreateResponse. Every local problem, transport error or
 * unreadable reply becomes a response with success false and empty session fields, so callers
 * check one object instead of catching exceptions.
 */
using System.Text;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public sealed class WixSessionService
    {
        private readonly LauncherConfig _config;
        private readonly ActivationTokenStore _tokenStore;

        public WixSessionService(LauncherConfig config)
        {
            _config = config;
            _tokenStore = new ActivationTokenStore();
        }

        public async Task<SessionCreateResponse> CreateSessionAsync()
        {
            // The endpoint is checked before the token file is read, so a missing URL is reported
            // even when no activation exists.
            if (string.IsNullOrEmpty(_config.wixSessionCreateUrl))
            {
                return Failed("Launcher configuration is missing the session creation endpoint.");
            }

            ActivationState savedState = await _tokenStore.LoadAsync();

            // The saved expiry is not checked here; any non-empty token is sent and the server
            // decides.
            if (savedState == null || string.IsNullOrEmpty(savedState.activationToken))
            {
                return Failed("Activation token is missing. Please activate Nobles.");
            }

            SessionCreateRequest request = new SessionCreateRequest
            {
                activationToken = savedState.activationToken,
                machineId = MachineIdProvider.GetOrCreateMachineId(),
                platform = PlatformUtil.CurrentManifestKey,
                gameId = _config.gameId,
                launcherVersion = _config.launcherVersion
            };

            string json = JsonUtility.ToJson(request);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(json);

            using (UnityWebRequest webRequest = new UnityWebRequest(_config.wixSessionCreateUrl, UnityWebRequest.kHttpVerbPOST))
            {
                webRequest.uploadHandler = new UploadHandlerRaw(bodyBytes);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");

                UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

                // Polls with Task.Yield until Unity reports the request finished.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                if (webRequest.isNetworkError || webRequest.isHttpError)
                {
                    return Failed("Session request failed: " + webRequest.error);
                }

                string responseText = webRequest.downloadHandler.text;

                if (string.IsNullOrEmpty(responseText))
                {
                    return Failed("Session server returned an empty response.");
                }

                try
                {
                    // A parsed reply is returned as is, including one whose success is false, so
                    // the server's own message reaches the caller.
                    SessionCreateResponse response = JsonUtility.FromJson<SessionCreateResponse>(responseText);

                    if (response == null)
                    {
                        return Failed("Session response was invalid.");
                    }

                    return response;
                }
                catch (System.Exception exception)
                {
                    return Failed("Could not parse session response: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Fills the token, id and expiry with empty strings rather than null, so callers can read
        /// them without null checks.
        /// </summary>
        private SessionCreateResponse Failed(string message)
        {
            return new SessionCreateResponse
            {
                success = false,
                message = message,
                sessionToken = "",
                sessionId = "",
                expiresUtc = ""
            };
        }
    }
}
