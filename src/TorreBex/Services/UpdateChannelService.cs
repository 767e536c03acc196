/*
 * Stores this machine's update channel, stable or beta, as a string value in the 64-bit HKLM view,
 * and builds the manifest, payload and installer download addresses for a channel. Every address
 * passes through LicenseValidatorService.ServerUrl before it is returned. Each method that takes a
 * version first requires a canonical version string and throws InvalidDataException otherwise.
 * Stable addresses ignore the version, while beta and staged ones embed it in a per-version
 * folder.
 */
using System;
using Microsoft.Win32;

namespace TorreBex.Services
{
    /// <summary>Per-machine update channel: stable (latest/) or beta (staging/).</summary>
    internal static class UpdateChannelService
    {
        private const string RegistryPath = @"SOFTWARE\GARVORO\RevitAddin";
        private const string RegistryValueName = "UpdateChannel";
        private const string StableManifestUrl = "https://storage.googleapis.com/garvoro-releases/latest/version.json";
        private const string BetaManifestUrl = "https://storage.googleapis.com/garvoro-releases/staging/version.json";

        /// <summary>
        /// Only the exact text "beta" in any case selects Beta; a missing key, a missing or
        /// non-string value, or a registry error all give Stable.
        /// </summary>
        internal static UpdateChannel Current
        {
            get
            {
                try
                {
                    // The explicit 64-bit view stops a 32-bit process from being redirected to the
                    // WOW6432Node copy of the key.
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = root.OpenSubKey(RegistryPath, writable: false))
                    {
                        var value = key?.GetValue(RegistryValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        return string.Equals(value, "beta", StringComparison.OrdinalIgnoreCase)
                            ? UpdateChannel.Beta
                            : UpdateChannel.Stable;
                    }
                }
                catch
                {
                    // Fail closed to the normal public stable channel.
                    return UpdateChannel.Stable;
                }
            }
        }

        internal static bool TrySet(UpdateChannel channel)
        {
            // Rejects enum values outside the two defined channels, such as a cast integer.
            if (channel != UpdateChannel.Stable && channel != UpdateChannel.Beta) return false;
            var value = ToRegistryValue(channel);
            // Read before writing so the log line records only a real change of channel.
            var previous = Current;
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.CreateSubKey(RegistryPath, writable: true))
                {
                    if (key == null) return false;
                    // Written as a string value, the kind that Current reads back.
                    key.SetValue(RegistryValueName, value, RegistryValueKind.String);
                }
                if (previous != channel) UpdateAgentLog.Write("CHANNEL | " + ToRegistryValue(previous) + " -> " + value);
                return true;
            }
            catch (Exception ex)
            {
                // A write failure is logged with the exception type and reported as false instead
                // of thrown.
                UpdateAgentLog.Write("CHANNEL | FAILED | " + value + " | " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        internal static string ManifestUrlFor(UpdateChannel channel)
        {
            return LicenseValidatorService.ServerUrl(channel == UpdateChannel.Beta ? BetaManifestUrl : StableManifestUrl);
        }

        // latest == stable; a beta version's files lie under staging/v{version}/.
        internal static string PayloadUrlFor(UpdateChannel channel, string version)
        {
            // Validated before concatenation so only a canonical version reaches the address path;
            // the stable branch checks too, even though it does not use the version.
            RequireCanonicalVersion(version);
            return LicenseValidatorService.ServerUrl(channel == UpdateChannel.Beta
                ? "https://storage.googleapis.com/garvoro-releases/staging/v" + version + "/GarvoRo_Payload.zip"
                : "https://storage.googleapis.com/garvoro-releases/latest/GarvoRo_Payload.zip");
        }

        internal static string InstallerUrlFor(UpdateChannel channel, string version)
        {
            RequireCanonicalVersion(version);
            return LicenseValidatorService.ServerUrl(channel == UpdateChannel.Beta
                ? "https://storage.googleapis.com/garvoro-releases/staging/v" + version + "/TorreBex.exe"
                : "https://storage.googleapis.com/garvoro-releases/latest/TorreBex.exe");
        }

        // An older approved version chosen in the wizard is read from its own staging folder.
        internal static string StagedManifestUrlFor(string version)
        {
            RequireCanonicalVersion(version);
            return LicenseValidatorService.ServerUrl(
                "https://storage.googleapis.com/garvoro-releases/staging/v" + version + "/version.json");
        }

        private static void RequireCanonicalVersion(string version)
        {
            if (!InstallerPayloadArchive.IsCanonicalVersion(version))
                throw new System.IO.InvalidDataException("The update channel received a non-canonical release version.");
        }

        private static string ToRegistryValue(UpdateChannel channel)
        {
            return channel == UpdateChannel.Beta ? "beta" : "stable";
        }
    }
}
