/*
 * Tests of command-line parsing: the diagnostic flag, the settings path, and whether the main
 * window shows.
 */
using Xunit;

namespace CapitalFutures.PriceProvider.Tests;

public class StartOptionsTests
{
    [Fact]
    public void Parse_reads_diagnostic_mode_and_makes_the_settings_path_absolute()
    {
        // Flags match case-insensitively, and --show is passed over by Parse. The path value is
        // trimmed and made absolute against the current directory.
        var options = CapitalFuturesRuntimeOptions.Parse(new[] { "--show", "--DIAGNOSTIC", "--settings-path", " conf/appsettings.json " });

        Assert.Equal((Path.GetFullPath("conf/appsettings.json"), true), (options.SettingsPath, options.DiagnosticMode));
        // An empty array and a null array both parse to defaults without throwing.
        Assert.Equal((null, false), (CapitalFuturesRuntimeOptions.Parse(Array.Empty<string>()).SettingsPath, CapitalFuturesRuntimeOptions.Parse(null!).DiagnosticMode));
        // --settings-path with no value, or with a blank value, throws.
        Assert.Throws<ArgumentException>(() => CapitalFuturesRuntimeOptions.Parse(new[] { "--settings-path" }));
        Assert.Throws<ArgumentException>(() => CapitalFuturesRuntimeOptions.Parse(new[] { "--settings-path", " " }));
    }

    [Fact]
    public void The_main_window_shows_for_show_in_any_case()
    {
        Assert.True(CapitalFuturesStartupMode.ShouldShowMainWindow(new[] { "--diagnostic", "--SHOW" }));
        Assert.False(CapitalFuturesStartupMode.ShouldShowMainWindow(new[] { "--diagnostic" }));
        // A null argument array does not throw; it just keeps the window hidden.
        Assert.False(CapitalFuturesStartupMode.ShouldShowMainWindow(null!));
    }
}
