/*
 * Implements Wix license checks by posting JSON to configured endpoints and keeping the returned
 * token in ActivationTokenStore. Activation and refresh share one request routine that overwrites
 * the saved state after a well-formed success reply. Validation works from the saved state and
 * contacts the server only when expiry is near, while deactivation removes the local state once
 * past its early checks. Network and HTTP errors produce plain failures, whereas a reply with
 * success false produces ActivationRequired, which refresh treats as grounds for deleting the
 * saved token.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public sealed class WixEntitlementProvider : IEntitlementProvider
    {
        private readonly LauncherConfig _config;
        /// <summary>
        /// The store holds no cached state, so every call rereads the file.
        /// </summary>
        private readonly ActivationTokenStore _tokenStore;

        public WixEntitlementProvider(LauncherConfig config)
        {
            _config = config;
            _tokenStore = new ActivationTokenStore();
        }

        /// <summary>
        /// Trace: no token or a past expiry gives ActivationRequired without a network call; 10
        /// days left returns Success directly; 3 days left triggers RefreshAsync, and a failed
        /// refresh result is returned even though the current token has not expired, so a network
        /// error then yields a failure.
        /// </summary>
        public async Task<EntitlementResult> ValidateAsync()
        {
            ActivationState savedState = await _tokenStore.LoadAsync();

            if (!_tokenStore.IsLocallyValid(savedState))
            {
                return EntitlementResult.ActivationRequired(
                    "Activation required. Please enter your Nobles license key.");
            }

            if (_tokenStore.ShouldRefreshSoon(savedState))
            {
                EntitlementResult refreshResult = await RefreshAsync();
                if (!refreshResult.success)
                {
                    return refreshResult;
                }
            }

            return EntitlementResult.Success("Activation valid.");
        }

        public async Task<EntitlementResult> ActivateAsync(string licenseKey)
        {
            // An empty key returns ActivationRequired so the player is asked again; a key of only
            // spaces passes this check and is sent as an empty string after trimming.
            if (string.IsNullOrEmpty(licenseKey))
            {
                return EntitlementResult.ActivationRequired("Please enter a license key.");
            }

            // Checked before the request is built, so a missing endpoint returns without creating
            // the machine id file.
            if (string.IsNullOrEmpty(_config.wixActivationUrl))
            {
                return EntitlementResult.Failed(
                    "Launcher configuration is missing the activation endpoint.");
            }

            ActivationRequest request = new ActivationRequest
            {
                licenseKey = licenseKey.Trim(),
                machineId = MachineIdProvider.GetOrCreateMachineId(),
                platform = PlatformUtil.CurrentManifestKey,
                gameId = _config.gameId,
                launcherVersion = _config.launcherVersion
            };

            return await SendActivationLikeRequestAsync(
                _config.wixActivationUrl,
                request,
                "Activation");
        }

        public async Task<EntitlementResult> RefreshAsync()
        {
            ActivationState savedState = await _tokenStore.LoadAsync();

            // LoadAsync falls back to an empty ActivationState, so savedState is non-null whenever
            // it returns and only the token needs checking.
            if (string.IsNullOrEmpty(savedState.activationToken))
            {
                return EntitlementResult.ActivationRequired(
                    "Activation required.");
            }

            if (string.IsNullOrEmpty(_config.wixRefreshUrl))
            {
                return EntitlementResult.Failed(
                    "Launcher configuration is missing the refresh endpoint.");
            }

            RefreshActivationRequest request = new RefreshActivationRequest
            {
                activationToken = savedState.activationToken,
                machineId = MachineIdProvider.GetOrCreateMachineId(),
                platform = PlatformUtil.CurrentManifestKey,
                gameId = _config.gameId,
                launcherVersion = _config.launcherVersion
            };

            EntitlementResult result = await SendActivationLikeRequestAsync(
                _config.wixRefreshUrl,
                request,
                "Refresh");

            // Only a server reply with success false sets requiresActivation here, so a rejected
            // token is deleted, while network errors, HTTP errors and malformed replies leave it
            // in place.
            if (!result.success && result.requiresActivation)
            {
                await _tokenStore.ClearAsync();
            }

            return result;
        }

        /// <summary>
        /// Clears the local state on every path past loading: with no token, with no deactivate
        /// endpoint, and after the server call whatever its outcome.
        /// </summary>
        public async Task<EntitlementResult> DeactivateAsync()
        {
            ActivationState savedState = await _tokenStore.LoadAsync();

            if (string.IsNullOrEmpty(savedState.activationToken))
            {
                await _tokenStore.ClearAsync();
                return EntitlementResult.ActivationRequired(
                    "Activation cleared.");
            }

            string deactivateUrl = GetDeactivateUrl();

            if (string.IsNullOrEmpty(deactivateUrl))
            {
                await _tokenStore.ClearAsync();
                return EntitlementResult.Success("Local activation cleared.");
            }

            DeactivateRequest request = new DeactivateRequest
            {
                activationToken = savedState.activationToken,
                machineId = MachineIdProvider.GetOrCreateMachineId(),
                platform = PlatformUtil.CurrentManifestKey,
                gameId = _config.gameId,
                launcherVersion = _config.launcherVersion
            };

            // Sent inline: unlike SendActivationLikeRequestAsync, the reply body is not read and
            // nothing new is saved.
            string json = JsonUtility.ToJson(request);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(json);

            using (UnityWebRequest webRequest = new UnityWebRequest(deactivateUrl, UnityWebRequest.kHttpVerbPOST))
            {
                webRequest.uploadHandler = new UploadHandlerRaw(bodyBytes);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");

                UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

                // Polls the Unity operation, yielding between checks instead of blocking the
                // caller.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                // Cleared before the outcome is examined, so the token file is gone whether or not
                // the server accepted the call.
                await _tokenStore.ClearAsync();

                if (webRequest.isNetworkError || webRequest.isHttpError)
                {
                    // Local token is cleared regardless so the player can
                    // re-activate, but we report the server failure.
                    return EntitlementResult.Success(
                        "Local activation cleared. Server deactivation may not have completed.");
                }

                // With the server call successful the result asks for activation, since no token
                // remains locally.
                return EntitlementResult.ActivationRequired("Device deactivated.");
            }
        }

        /// <summary>
        /// Shared by ActivateAsync and RefreshAsync: posts the body as JSON, then checks in order
        /// for transport errors, an empty body, a parse failure, a null result, the server's
        /// success flag, a missing token and a missing expiry. Only a reply passing all checks is
        /// saved, replacing the whole stored state.
        /// </summary>
        private async Task<EntitlementResult> SendActivationLikeRequestAsync(
            string url,
            object requestBody,
            string operationName)
        {
            // JsonUtility serializes the runtime type of requestBody, so the object-typed
            // parameter still produces the ActivationRequest or RefreshActivationRequest fields.
            string json = JsonUtility.ToJson(requestBody);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(json);

            using (UnityWebRequest webRequest = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                webRequest.uploadHandler = new UploadHandlerRaw(bodyBytes);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");

                UnityWebRequestAsyncOperation operation = webRequest.SendWebRequest();

                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                if (webRequest.isNetworkError || webRequest.isHttpError)
                {
                    return EntitlementResult.Failed(
                        operationName + " request failed: " + webRequest.error);
                }

                string responseText = webRequest.downloadHandler.text;

                if (string.IsNullOrEmpty(responseText))
                {
                    return EntitlementResult.Failed(
                        operationName + " server returned an empty response.");
                }

                ActivationResponse response;

                try
                {
                    response = JsonUtility.FromJson<ActivationResponse>(responseText);
                }
                catch (Exception exception)
                {
                    return EntitlementResult.Failed(
                        "Could not parse " + operationName.ToLower() + " response: " + exception.Message);
                }

                if (response == null)
                {
                    return EntitlementResult.Failed(operationName + " response was invalid.");
                }

                // A reply that parses but has success false becomes ActivationRequired carrying
                // the server's message.
                if (!response.success)
                {
                    return EntitlementResult.ActivationRequired(response.message);
                }

                if (string.IsNullOrEmpty(response.activationToken))
                {
                    return EntitlementResult.Failed(
                        operationName + " succeeded but no activation token was returned.");
                }

                if (string.IsNullOrEmpty(response.expiresUtc))
                {
                    return EntitlementResult.Failed(
                        operationName + " succeeded but no expiration date was returned.");
                }

                // activatedUtc is stamped with the current time on refresh too, so it records the
                // latest successful call; expiresUtc is stored as sent and parsed later by
                // ActivationTokenStore.
                ActivationState state = new ActivationState
                {
                    activationToken = response.activationToken,
                    expiresUtc = response.expiresUtc,
                    entitlements = response.entitlements,
                    activatedUtc = DateTime.UtcNow.ToString("O"),
                    lastValidatedUtc = DateTime.UtcNow.ToString("O")
                };

                await _tokenStore.SaveAsync(state);

                return EntitlementResult.Success(response.message);
            }
        }

        /// <summary>
        /// Derives the endpoint by replacing "licenseRefresh" with "licenseDeactivate" in the
        /// refresh URL; an empty refresh URL yields an empty string, which makes DeactivateAsync
        /// clear only locally. If that text is absent, Replace returns the refresh URL unchanged.
        /// </summary>
        private string GetDeactivateUrl()
        {
            if (string.IsNullOrEmpty(_config.wixRefreshUrl))
            {
                return "";
            }

            return _config.wixRefreshUrl.Replace(
                "licenseRefresh",
                "licenseDeactivate");
        }
    }
}
