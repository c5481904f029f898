/*
 * Checks how AppSettings is loaded, saved and kept in bounds. Loading takes over a settings file
 * from an older folder under XDG_DATA_HOME, and falls back to defaults when the current file is
 * not valid JSON. Per-document view states are keyed by full path without regard to case, ordered
 * most recent first and capped. Recent files move to the front when touched again. A JSON round
 * trip keeps unset window positions as NaN and keeps the view states.
 */
using PdfCentral.Core;
using Xunit;

namespace PdfCentral.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another, which matters here because the tests
/// change the process-wide XDG_DATA_HOME variable.
/// </summary>
[Collection("AppData")]
public class SettingsTests
{
    [Fact]
    public void LoadTakesTheLegacySettingsAndFallsBackToDefaultsOnACorruptFile()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // The test expects AppSettings to place its folder under XDG_DATA_HOME, so a fresh temp
        // directory keeps this run away from real user data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "PdfViewer"));
        // A file in the older "PdfViewer" folder; Load is expected to read it and also write a
        // copy into AppSettings.Dir, which the next assertion checks.
        File.WriteAllText(Path.Combine(home, "PdfViewer", "settings.json"), "{ \"WindowWidth\": 777 }");

        Assert.Equal(777, AppSettings.Load().WindowWidth);
        Assert.True(File.Exists(Path.Combine(AppSettings.Dir, "settings.json")));
        File.WriteAllText(Path.Combine(AppSettings.Dir, "settings.json"), "{ not json");
        // Once the copied file is broken JSON, Load is expected to give defaults, where the window
        // width is 1280.
        Assert.Equal(1280, AppSettings.Load().WindowWidth);
    }

    [Fact]
    public void ViewStatesAreKeyedByFullPathMostRecentFirstAndCapped()
    {
        var settings = new AppSettings();
        // With 105 entries and a cap of 100, the five oldest (doc0 to doc4) are dropped.
        for (int i = 0; i < 105; i++)
            settings.RememberViewState(new DocumentViewState { FilePath = $"doc{i}.pdf", Page = i });
        // The same file as doc104, given as an upper-case absolute path, is expected to replace
        // that entry and move it to the front rather than add a 101st.
        settings.RememberViewState(new DocumentViewState { FilePath = Path.GetFullPath("doc104.pdf").ToUpperInvariant(), Page = 7 });

        Assert.Equal(100, settings.DocumentStates.Count);
        Assert.Equal(7, settings.GetViewState("doc104.pdf")!.Page);
        Assert.Single(settings.DocumentStates, s => s.FilePath.Equals(Path.GetFullPath("doc104.pdf"), StringComparison.OrdinalIgnoreCase));
        // After doc104 moves to the front, index 1 holds the next most recent state, doc103 with
        // page 103.
        Assert.Equal(103, settings.DocumentStates[1].Page);
        Assert.Null(settings.GetViewState("doc0.pdf"));
        // A whitespace-only path is expected to give null rather than throw.
        Assert.Null(settings.GetViewState(" "));
    }

    [Fact]
    public void RecentFilesMoveToFrontIgnoringCaseAndKeepTwelve()
    {
        var settings = new AppSettings();
        // Fourteen paths with a cap of twelve leave f2 to f13. Touching f5 again in another case
        // moves it to the front under the new spelling, and f1 stays dropped.
        for (int i = 0; i < 14; i++) settings.TouchRecent($@"C:\f{i}.pdf");
        settings.TouchRecent(@"c:\F5.PDF");

        Assert.Equal(12, settings.RecentFiles.Count);
        Assert.Equal(@"c:\F5.PDF", settings.RecentFiles[0]);
        Assert.DoesNotContain(@"C:\f5.pdf", settings.RecentFiles);
        Assert.DoesNotContain(@"C:\f1.pdf", settings.RecentFiles);
    }

    [Fact]
    public void JsonRoundTripKeepsUnsavedWindowPositionAndStates()
    {
        var settings = new AppSettings { WindowWidth = 900 };
        settings.RememberViewState(new DocumentViewState { FilePath = "a.pdf", Page = 3, Zoom = 1.5 });

        var back = AppSettings.FromJson(settings.ToJson());

        // Positions that were never set are NaN, and the round trip must not turn them into
        // numbers.
        Assert.True(double.IsNaN(back.WindowLeft));
        Assert.True(double.IsNaN(back.WindowTop));
        Assert.Equal(900, back.WindowWidth);
        Assert.Equal(3, back.GetViewState("a.pdf")!.Page);
        Assert.Equal(1.5, back.GetViewState("a.pdf")!.Zoom);
        // The JSON literal null still yields an object with default values, and usage reporting is
        // on by default.
        Assert.True(AppSettings.FromJson("null").UsageReporting);
    }
}
