/*
 * Publishes this provider's identity so other processes can find it. A JSON manifest describing
 * the executable, named pipe, protocol and capabilities is written under the user's local
 * application data folder. A per-user registry key then records the manifest path, pipe name and
 * the SHA-256 hash of the manifest bytes. The manifest is written before the registry so the
 * stored hash matches the file on disk. TryRegister is the entry point and swallows every
 * exception, so a failure part way may leave only some of this updated but never stops the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CapitalFutures.PriceProvider;

internal static class ProviderIdentityRegistration
{
    private const string ProviderId = "CapitalFutures";
    private const string DisplayName = "群益期貨";
    private const string Broker = "CapitalFutures";
    private const string ApiName = "Capital SKCOM API";
    private const string Architecture = "x64";
    private const string ProtocolName = "Ralrevel.PriceProvider";
    private const int ProtocolMajor = 1;
    private const string RegistryRoot = @"Software\Ralrevel\PriceProviders";

    public static void TryRegister()
    {
        try
        {
            Register();
        }
        catch
        {
            // Provider identity registration must never prevent quotes from
            // starting.
        }
    }

    private static void Register()
    {
        // One timestamp feeds both the manifest's generatedAt and the registry's LastRegisteredAt.
        var updatedAt = DateTimeOffset.Now;
        var exePath = GetExecutablePath();
        // Trailing separators are trimmed, so a base directory of C:\App\ is recorded as C:\App.
        var workingDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var providerDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ralrevel",
            "PriceProviders",
            "CapitalFutures");
        // Does nothing if the folder exists; the temp file below needs it in place.
        Directory.CreateDirectory(providerDirectory);
        var manifestPath = Path.Combine(providerDirectory, "provider.json");

        var manifest = BuildManifest(updatedAt, exePath, workingDirectory);
        var json = JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented);
        var sha256 = WriteManifest(manifestPath, json);
        // Runs last, so a failed manifest write leaves the earlier registry values unchanged.
        WriteRegistry(manifestPath, exePath, CapitalFuturesPipeServer.PipeName, updatedAt, sha256);
    }

    /// <summary>
    /// Property names of the anonymous object become the JSON keys as written; product, version and
    /// assemblyVersion all take ProviderVersion, and pipePath prefixes the pipe name with the local
    /// pipe namespace.
    /// </summary>
    private static object BuildManifest(DateTimeOffset generatedAt, string exePath, string workingDirectory)
    {
        return new
        {
            schema = "ralrevel.priceProvider.identity",
            schemaVersion = 1,
            generatedAt,
            provider = new
            {
                id = ProviderId,
                displayName = DisplayName,
                product = $"Ralrevel Price Provider ({DisplayName}) V{CapitalFuturesPipeServer.ProviderVersion}",
                version = CapitalFuturesPipeServer.ProviderVersion,
                assemblyVersion = CapitalFuturesPipeServer.ProviderVersion,
                broker = Broker,
                apiName = ApiName,
                architecture = Architecture
            },
            process = new
            {
                exePath,
                workingDirectory
            },
            protocol = new
            {
                name = ProtocolName,
                major = ProtocolMajor,
                pipeName = CapitalFuturesPipeServer.PipeName,
                pipePath = @"\\.\pipe\" + CapitalFuturesPipeServer.PipeName
            },
            capabilities = CapitalFuturesProviderCapabilityContract.BuildQuoteCapabilities(),
            controlActions = new
            {
                supportsHello = true,
                supportsStatus = true,
                activate = "show_settings",
                restart = false
            }
        };
    }

    private static string WriteManifest(string manifestPath, string json)
    {
        // UTF-8 without a byte order mark; the same bytes are written and hashed, so the hash
        // matches the file content exactly.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(json);
        // Writing a sibling temp file and then swapping it in keeps readers from seeing a
        // half-written manifest; File.Replace needs an existing destination, so the first run uses
        // Move instead.
        var tempPath = manifestPath + ".tmp";
        File.WriteAllBytes(tempPath, bytes);
        if (File.Exists(manifestPath))
        {
            File.Replace(tempPath, manifestPath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tempPath, manifestPath);
        }

        using var sha256 = SHA256.Create();
        // A 32-byte SHA-256 hash becomes 64 hex characters.
        return ToHex(sha256.ComputeHash(bytes));
    }

    private static void WriteRegistry(
        string manifestPath,
        string exePath,
        string pipeName,
        DateTimeOffset registeredAt,
        string sha256)
    {
        // Under HKCU, so registration is per user; CreateSubKey also opens an existing key, and
        // each run overwrites the values.
        using var root = Registry.CurrentUser.CreateSubKey(RegistryRoot);
        // CreateSubKey can return null; the resulting exception is swallowed by TryRegister.
        using var providerKey = root?.CreateSubKey(ProviderId)
            ?? throw new InvalidOperationException("無法建立 Provider registry key。");

        providerKey.SetValue("ProviderId", ProviderId, RegistryValueKind.String);
        providerKey.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
        providerKey.SetValue("ManifestPath", manifestPath, RegistryValueKind.String);
        providerKey.SetValue("ExePath", exePath, RegistryValueKind.String);
        providerKey.SetValue("PipeName", pipeName, RegistryValueKind.String);
        providerKey.SetValue("ProtocolMajor", ProtocolMajor, RegistryValueKind.DWord);
        providerKey.SetValue("Enabled", 1, RegistryValueKind.DWord);
        // The "O" round-trip format keeps full precision and the offset.
        providerKey.SetValue("LastRegisteredAt", registeredAt.ToString("O"), RegistryValueKind.String);
        providerKey.SetValue("ManifestSha256", sha256, RegistryValueKind.String);
    }

    private static string GetExecutablePath()
    {
        // MainModule can be null; the fallback builds the path from the base directory and a fixed
        // file name.
        return Process.GetCurrentProcess().MainModule?.FileName
               ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CapitalFuturesPriceProvider.exe");
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase, so it is lowered to match the manifest hash format.
    /// </summary>
    private static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
