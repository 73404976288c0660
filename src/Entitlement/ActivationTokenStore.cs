/*
 * Persists the activation state in activation_state.json under the launcher data root and judges
 * it only from local data. A token counts as valid while it is non-empty and its stored expiry
 * lies in the future. It is flagged for refresh once that expiry is within seven days or cannot be
 * read.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Core;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public sealed class ActivationTokenStore
    {
        private string ActivationStatePath
        {
            get
            {
                return Path.Combine(LauncherPaths.LauncherDataRoot, "activation_state.json");
            }
        }

        public Task<ActivationState> LoadAsync()
        {
            return JsonFileUtil.ReadAsync(ActivationStatePath, new ActivationState());
        }

        public Task SaveAsync(ActivationState state)
        {
            return JsonFileUtil.WriteAsync(ActivationStatePath, state);
        }

        /// <summary>
        /// Deletion is skipped when the file is absent, so clearing twice does no harm.
        /// </summary>
        public Task ClearAsync()
        {
            if (File.Exists(ActivationStatePath))
            {
                File.Delete(ActivationStatePath);
            }

            return Task.FromResult(0);
        }

        public bool IsLocallyValid(ActivationState state)
        {
            if (state == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(state.activationToken))
            {
                return false;
            }

            DateTime expires;
            if (!TryGetExpiresUtc(state, out expires))
            {
                return false;
            }

            // Compares in UTC; an expiry string with a Z or an offset is read as an absolute time,
            // while one without is treated as local time before conversion.
            return DateTime.UtcNow < expires.ToUniversalTime();
        }

        public bool ShouldRefreshSoon(ActivationState state)
        {
            DateTime expires;
            if (!TryGetExpiresUtc(state, out expires))
            {
                return true;
            }

            // Example: an expiry 3.5 days away gives 3.5 ≤ 7 and returns true; an already expired
            // token gives a negative span and also returns true, as does a missing or unparseable
            // expiry.
            return (expires.ToUniversalTime() - DateTime.UtcNow).TotalDays <= 7.0;
        }

        private bool TryGetExpiresUtc(ActivationState state, out DateTime expires)
        {
            expires = DateTime.MinValue;

            if (state == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(state.expiresUtc))
            {
                return false;
            }

            return DateTime.TryParse(
                state.expiresUtc,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out expires);
        }
    }
}
