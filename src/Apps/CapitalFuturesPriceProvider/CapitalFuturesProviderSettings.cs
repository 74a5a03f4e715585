/*
 * Loads and saves the provider's login settings as indented UTF-8 JSON through
 * DataContractJsonSerializer, with appsettings.json beside the executable as the default file.
 * Every load goes through the private LoadFromPath. It sets FilePath and IsReadOnly on the result
 * and normalizes it, and Save later reuses that FilePath. A file that cannot be read yields a
 * read-only default instance carrying the error text, so a later Save throws instead of replacing
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CapitalFutures.PriceProvider
{
    [DataContract]
    public sealed class CapitalFuturesProviderSettings
    {
        private const string FileName = "appsettings.json";

        [DataMember(Order = 1)]
        public CapitalFuturesLoginSettings CapitalFutures { get; set; } = new CapitalFuturesLoginSettings();

        [IgnoreDataMember]
        public string FilePath { get; private set; } = "";

        [IgnoreDataMember]
        public bool IsReadOnly { get; private set; }

        [IgnoreDataMember]
        public string LoadError { get; private set; } = "";

        public static CapitalFuturesProviderSettings Load()
        {
            return LoadFromPath(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName),
                readOnly: false,
                createIfMissing: true);
        }

        /// <summary>
        /// Opens a given file without creating it when it is missing, and the returned instance
        /// refuses Save.
        /// </summary>
        public static CapitalFuturesProviderSettings LoadReadOnly(string filePath)
        {
            return LoadFromPath(Path.GetFullPath(filePath), readOnly: true, createIfMissing: false);
        }

        /// <summary>
        /// The relative path is resolved against the current directory, and a missing file is
        /// created with default values.
        /// </summary>
        public static CapitalFuturesProviderSettings LoadFromPath(string filePath)
        {
            return LoadFromPath(Path.GetFullPath(filePath), readOnly: false, createIfMissing: true);
        }

        private static CapitalFuturesProviderSettings LoadFromPath(string filePath, bool readOnly, bool createIfMissing)
        {
            if (!File.Exists(filePath))
            {
                var settings = new CapitalFuturesProviderSettings
                {
                    FilePath = filePath,
                    IsReadOnly = readOnly
                };
                // Writes the defaults so a file exists to fill in; the read-only route leaves the
                // disk untouched.
                if (createIfMissing)
                {
                    settings.Save();
                }

                return settings;
            }

            try
            {
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                // Strips a leading byte-order-mark character if one survived decoding.
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json.TrimStart('\uFEFF')));
                var serializer = new DataContractJsonSerializer(typeof(CapitalFuturesProviderSettings));
                // The serializer runs no constructors or property initializers, so members absent
                // from the JSON come back null. The fallback covers a null result, and Normalize
                // repairs null members.
                var settings = serializer.ReadObject(stream) as CapitalFuturesProviderSettings
                    ?? new CapitalFuturesProviderSettings();
                settings.FilePath = filePath;
                settings.IsReadOnly = readOnly;
                settings.Normalize();
                return settings;
            }
            catch (Exception ex)
            {
                // Read and parse failures are swallowed here, so callers must check LoadError.
                // IsReadOnly is forced on so the unreadable file is never overwritten.
                return new CapitalFuturesProviderSettings { FilePath = filePath, IsReadOnly = true, LoadError = ex.Message };
            }
        }

        public void Save()
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException(LoadError.Length > 0
                    ? "Settings file could not be read, so it is not overwritten: " + LoadError
                    : "Diagnostic settings are read-only.");
            }

            // An instance built with new has an empty FilePath and falls back to the default file.
            // The resolved path is stored only after the write succeeds.
            var path = string.IsNullOrWhiteSpace(FilePath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName)
                : FilePath;
            Normalize();
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppDomain.CurrentDomain.BaseDirectory);
            // File.Create truncates an existing file. The writer does not own the stream and is
            // disposed first because it is declared later, so its flushed output reaches the
            // stream before the stream closes.
            using var stream = File.Create(path);
            using var writer = JsonReaderWriterFactory.CreateJsonWriter(
                stream,
                Encoding.UTF8,
                ownsStream: false,
                indent: true,
                indentChars: "  ");
            var serializer = new DataContractJsonSerializer(typeof(CapitalFuturesProviderSettings));
            serializer.WriteObject(writer, this);
            writer.Flush();
            FilePath = path;
        }

        private void Normalize()
        {
            CapitalFutures ??= new CapitalFuturesLoginSettings();
            CapitalFutures.Normalize();
        }
    }

    [DataContract]
    public sealed class CapitalFuturesLoginSettings
    {
        [DataMember(Order = 1)]
        public string UserId { get; set; } = "";

        [DataMember(Order = 2)]
        public string Password { get; set; } = "";

        /// <summary>
        /// With EmitDefaultValue off, a false value is left out of the written JSON.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public bool UseApAphGroupLogin { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string CertificateUserId { get; set; } = "";

        public void Normalize()
        {
            // Identifiers are trimmed, but the password is only made non-null, so any spaces in it
            // are kept.
            UserId = (UserId ?? "").Trim();
            Password ??= "";
            CertificateUserId = (CertificateUserId ?? "").Trim();
        }

        public bool HasCompleteLoginSettings()
        {
            // The certificate user id is required only when group login is on. The password must
            // be non-empty but may be whitespace.
            return !string.IsNullOrWhiteSpace(UserId) &&
                   !string.IsNullOrEmpty(Password) &&
                   (!UseApAphGroupLogin || !string.IsNullOrWhiteSpace(CertificateUserId));
        }

        public CapitalFuturesLoginSettings Clone()
        {
            return new CapitalFuturesLoginSettings
            {
                UserId = UserId,
                Password = Password,
                UseApAphGroupLogin = UseApAphGroupLogin,
                CertificateUserId = CertificateUserId
            };
        }

        /// <summary>
        /// Splits each entry on ASCII or full-width commas, semicolons and whitespace, then
        /// upper-cases the pieces. It drops duplicates in first-seen order and keeps at most 100.
        /// For example, ["tx00, mtx00", "TX00"] gives ["TX00", "MTX00"]. A null sequence gives an
        /// empty list, and null entries are skipped.
        /// </summary>
        public static List<string> NormalizeSymbols(IEnumerable<string> symbols)
        {
            return (symbols ?? Array.Empty<string>())
                .SelectMany(symbol => (symbol ?? "").Split(
                    new[] { ",", "，", ";", " ", "\r", "\n", "\t" },
                    StringSplitOptions.RemoveEmptyEntries))
                .Select(symbol => symbol.Trim().ToUpperInvariant())
                .Where(symbol => symbol.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .ToList();
        }
    }
}
