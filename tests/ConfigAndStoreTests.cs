/*
 * Checks three pieces of startup logic on their own, with no scene or server: how LauncherConfig
 * turns its channel and update-mode strings into enums, how ActivationTokenStore judges a stored
 * activation, and how JsonFileUtil falls back on unreadable files. The parsing tests show that
 * blank, null and unknown strings fall back to a default rather than fail. The file test uses a
 * TestEnvironment only for its temporary folder, which it deletes on dispose.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using DraroVik.NoblesLauncher.Entitlement;
using Xunit;

namespace DraroVik.NoblesLauncher.Tests
{
    public sealed class ConfigAndStoreTests
    {
        /// <summary>
        /// The " ITCH " case shows the channel is trimmed and matched without regard to case; "",
        /// null and an unknown word such as "paid" all give Wix.
        /// </summary>
        [Theory]
        [InlineData("steam", LauncherChannel.Steam)]
        [InlineData(" ITCH ", LauncherChannel.Itch)]
        [InlineData("wix", LauncherChannel.Wix)]
        [InlineData("", LauncherChannel.Wix)]
        [InlineData(null, LauncherChannel.Wix)]
        [InlineData("paid", LauncherChannel.Wix)]
        public void ChannelParsingFallsBackToWix(string channel, LauncherChannel expected)
        {
            Assert.Equal(expected, new LauncherConfig { channel = channel }.GetChannel());
        }

        /// <summary>
        /// Three spellings ("customZip", "custom_zip", "zip") map to CustomZip, and so do "" and an
        /// unknown mode, so only a recognised "External" selects the other mode.
        /// </summary>
        [Theory]
        [InlineData("External", LauncherUpdateMode.External)]
        [InlineData("customZip", LauncherUpdateMode.CustomZip)]
        [InlineData("custom_zip", LauncherUpdateMode.CustomZip)]
        [InlineData("zip", LauncherUpdateMode.CustomZip)]
        [InlineData("", LauncherUpdateMode.CustomZip)]
        [InlineData("torrent", LauncherUpdateMode.CustomZip)]
        public void UpdateModeParsingFallsBackToCustomZip(string updateMode, LauncherUpdateMode expected)
        {
            Assert.Equal(expected, new LauncherConfig { updateMode = updateMode }.GetUpdateMode());
        }

        [Fact]
        public void TokenStoreRulesOnStates()
        {
            // IsLocallyValid needs both a token and an expiry that parses as a time still in the
            // future. Any missing part, an unparseable "soon" or a time one minute past gives
            // false.
            ActivationTokenStore store = new ActivationTokenStore();
            string inThreeDays = DateTime.UtcNow.AddDays(3).ToString("O");
            string inThirtyDays = DateTime.UtcNow.AddDays(30).ToString("O");

            Assert.False(store.IsLocallyValid(null));
            Assert.False(store.IsLocallyValid(new ActivationState { expiresUtc = inThirtyDays }));
            Assert.False(store.IsLocallyValid(new ActivationState { activationToken = "t" }));
            Assert.False(store.IsLocallyValid(new ActivationState { activationToken = "t", expiresUtc = "soon" }));
            Assert.False(store.IsLocallyValid(new ActivationState { activationToken = "t", expiresUtc = DateTime.UtcNow.AddMinutes(-1).ToString("O") }));
            Assert.True(store.IsLocallyValid(new ActivationState { activationToken = "t", expiresUtc = inThirtyDays }));

            // ShouldRefreshSoon is true when the expiry is missing or unparseable, and true three
            // days out but false thirty days out, so its refresh window ends somewhere between 3
            // and 30 days.
            Assert.True(store.ShouldRefreshSoon(new ActivationState { activationToken = "t" }));
            Assert.True(store.ShouldRefreshSoon(new ActivationState { activationToken = "t", expiresUtc = "soon" }));
            Assert.True(store.ShouldRefreshSoon(new ActivationState { activationToken = "t", expiresUtc = inThreeDays }));
            Assert.False(store.ShouldRefreshSoon(new ActivationState { activationToken = "t", expiresUtc = inThirtyDays }));
        }

        [Fact]
        public async Task JsonFileFallsBackForMissingEmptyOrBrokenFiles()
        {
            using (TestEnvironment environment = new TestEnvironment())
            {
                string path = Path.Combine(environment.Root, "settings.json");
                LauncherSettings fallback = new LauncherSettings { installPath = "fallback" };

                // Assert.Same proves the fallback object itself is returned, not a copy, for a
                // missing file, an empty file and truncated JSON alike.
                Assert.Same(fallback, await JsonFileUtil.ReadAsync(path, fallback));

                File.WriteAllText(path, "");
                Assert.Same(fallback, await JsonFileUtil.ReadAsync(path, fallback));

                File.WriteAllText(path, "{ \"installPath\": ");
                Assert.Same(fallback, await JsonFileUtil.ReadAsync(path, fallback));

                // A write followed by a read gives the stored value back instead of the fallback.
                await JsonFileUtil.WriteAsync(path, new LauncherSettings { installPath = "/games/Nobles" });
                Assert.Equal("/games/Nobles", (await JsonFileUtil.ReadAsync(path, fallback)).installPath);
            }
        }
    }
}
