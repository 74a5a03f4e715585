/*
 * Tests of the settings file and login settings: round-tripping through disk, refusing to save
 * over an unreadable file, the completeness rule, and symbol normalization. Each test gets its own
 * temporary folder, deleted on dispose.
 */
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test has its
    /// own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cfpp-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void LoadFromPath_creates_the_missing_file_and_Save_round_trips_the_login()
    {
        var path = Path.Combine(_folder, "appsettings.json");
        // A missing file is created on load, not just reported.
        var settings = CapitalFuturesProviderSettings.LoadFromPath(path);
        Assert.True(File.Exists(path));

        settings.CapitalFutures = new CapitalFuturesLoginSettings
        {
            UserId = " A123456789 ",
            Password = "secret",
            UseApAphGroupLogin = true,
            CertificateUserId = "B987654321"
        };
        settings.Save();
        // The saved values are read back through a fresh load, so the trimmed user ID below comes
        // from the file.
        var loaded = CapitalFuturesProviderSettings.LoadFromPath(path).CapitalFutures;

        Assert.Equal(("A123456789", "secret", true, "B987654321"),
            (loaded.UserId, loaded.Password, loaded.UseApAphGroupLogin, loaded.CertificateUserId));
    }

    [Fact]
    public void Read_only_settings_refuse_Save_and_an_unreadable_file_gives_empty_settings_that_do_not_overwrite_it()
    {
        var path = Path.Combine(_folder, "broken.json");
        File.WriteAllText(path, "{ not json");

        // A file that does not parse loads as empty settings: the user ID is the empty string, not
        // null.
        var settings = CapitalFuturesProviderSettings.LoadReadOnly(path);

        Assert.Equal("", settings.CapitalFutures.UserId);
        Assert.Throws<InvalidOperationException>(settings.Save);
        Assert.Equal("{ not json", File.ReadAllText(path));

        // Loading the same unreadable file through LoadFromPath also refuses to save, and the
        // broken text stays as it was.
        Assert.Throws<InvalidOperationException>(CapitalFuturesProviderSettings.LoadFromPath(path).Save);
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public void Complete_login_settings_need_the_certificate_ID_only_for_AP_APH()
    {
        // A user ID and password are enough; the certificate ID is needed only once AP/APH group
        // login is on.
        var login = new CapitalFuturesLoginSettings { UserId = "A123456789", Password = "secret" };
        Assert.True(login.HasCompleteLoginSettings());

        login.UseApAphGroupLogin = true;
        Assert.False(login.HasCompleteLoginSettings());
        login.CertificateUserId = "B987654321";
        Assert.True(login.HasCompleteLoginSettings());

        login.Password = "";
        Assert.False(login.HasCompleteLoginSettings());
    }

    [Fact]
    public void NormalizeSymbols_splits_uppercases_and_drops_duplicates()
    {
        // Commas, semicolons, full-width commas, newlines and tabs all split symbols. Each symbol
        // is upper-cased, and only its first occurrence is kept, in input order.
        Assert.Equal(new[] { "TX11", "MTX11", "TM2611", "TSE001" },
            CapitalFuturesLoginSettings.NormalizeSymbols(new[] { "tx11, MTX11;", "TM2611，tx11;TSE001\n\tmtx11" }));
    }
}
