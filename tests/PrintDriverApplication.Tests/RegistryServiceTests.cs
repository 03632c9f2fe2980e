/*
 * Checks that RegistryService writes its settings under one key in the current-user and
 * local-machine hives and that a new instance reads them back. The constructor snapshots that
 * key's values in both hives before each test, and Dispose deletes the key and rewrites the
 * snapshot. Each test therefore starts and ends with the machine's own values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocuSign.PrinterDriverApplication;
using DocuSign.PrinterDriverApplication.Service;
using Microsoft.Win32;
using Xunit;

namespace DocuSign.PrintDriverApplication.Tests
{
    /// <summary>
    /// Mono keeps the registry in files. Each test puts back the values the machine had.
    /// </summary>
    public class RegistryServiceTests : IDisposable
    {
        // Where RegistryService keeps its values, in both hives.
        private const string KeyPath = @"SOFTWARE\PrintDriverApplication";
        /// <summary>
        /// A null entry means the key was absent, so Dispose deletes it without recreating it.
        /// </summary>
        private readonly Dictionary<RegistryKey, Dictionary<string, object>> _saved = new Dictionary<RegistryKey, Dictionary<string, object>>();

        public RegistryServiceTests()
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var key = root.OpenSubKey(KeyPath))
                {
                    // Only the key's own values are saved, by name; key is null when the key
                    // doesn't exist.
                    _saved[root] = key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
                }
            }
        }

        public void Dispose()
        {
            foreach (var entry in _saved)
            {
                // false makes a missing key no error; deleting first drops values a test added
                // that the snapshot lacks.
                entry.Key.DeleteSubKeyTree(KeyPath, false);
                if (entry.Value != null)
                {
                    using (var key = entry.Key.CreateSubKey(KeyPath))
                    {
                        foreach (var value in entry.Value)
                        {
                            key.SetValue(value.Key, value.Value);
                        }
                    }
                }
            }
        }

        [Fact]
        public void SavedValuesAreReloaded()
        {
            var service = new RegistryService
            {
                LogPath = @"C:\Logs\Print\",
                ServerInstance = 1000,
                CustomServerInstance = "https://127.0.0.1:8443/",
                PersistLogin = false,
                Browser = "Firefox",
                DefaultPrintAction = PrintAction.SendToNewTemplate,
                AlwaysShowPrintingOptions = false,
                AutomaticallyGotoDocusign = false,
                ResetSessionOnFinish = true,
                LoggerLevel = Logger.Levels.DEBUG,
                LaunchOnStartup = false,
                UseIEForLoginWindow = true,
                UseOcr = true
            };
            // Both calls are needed since the settings are split across the two hives.
            service.SaveLocalMachineKeys();
            service.SaveCurrentUserKeys();

            // A fresh instance reads from the registry, so every compared value has made the round
            // trip.
            var loaded = new RegistryService();

            Assert.Equal(new object[] { @"C:\Logs\Print\", 1000, "https://127.0.0.1:8443/", false, "Firefox" },
                new object[] { loaded.LogPath, loaded.ServerInstance, loaded.CustomServerInstance, loaded.PersistLogin, loaded.Browser });
            Assert.Equal(new object[] { PrintAction.SendToNewTemplate, false, false, true, Logger.Levels.DEBUG, false, true, true },
                new object[] { loaded.DefaultPrintAction, loaded.AlwaysShowPrintingOptions, loaded.AutomaticallyGotoDocusign, loaded.ResetSessionOnFinish,
                    loaded.LoggerLevel, loaded.LaunchOnStartup, loaded.UseIEForLoginWindow, loaded.UseOcr });
            Assert.Equal(service.LogLevelDateModified, loaded.LogLevelDateModified);
            // The stamp read back matches the writer's and lies within the last minute.
            Assert.True((DateTime.Now - loaded.LogLevelDateModified).TotalMinutes < 1);
        }

        [Fact]
        public void ChunkSettingsAreSavedAndDeleted()
        {
            new RegistryService { ChunkSize = 512 * 1024, ChunkThreshold = 2048 * 1024, MaxParallelUpload = 7 }.SaveChunkSettingsToHKLM();

            var saved = new RegistryService();
            Assert.Equal(new[] { 512 * 1024, 2048 * 1024, 7 }, new[] { saved.ChunkSize, saved.ChunkThreshold, saved.MaxParallelUpload });

            // After deletion the three values are gone from the local-machine key, and a new
            // instance no longer reads the saved triple.
            saved.DeleteChunkSettingsToHKLM();

            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                Assert.All(new[] { "ChunkSize", "ChunkThreshold", "MaxParallelUpload" }, name => Assert.Null(key.GetValue(name)));
            }
            var defaults = new RegistryService();
            Assert.NotEqual(new[] { 512 * 1024, 2048 * 1024, 7 }, new[] { defaults.ChunkSize, defaults.ChunkThreshold, defaults.MaxParallelUpload });
        }
    }
}
