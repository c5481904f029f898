/*
 * Shows an available update and carries out the user's choice. It is built from an update check
 * result and the service that acts on it. After it closes, DialogResult and SkipRequested are the
 * only results it exposes. Update now asks the service for a plan, then does one of three things:
 * sends the user to a download page, downloads and swaps in a portable build, or downloads and
 * launches the installer. In the last two cases the service receives a callback that shuts the
 * application down. Skip and Later only close the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using PdfCentral.Core;

namespace PdfCentral.Dialogs;

/// <summary>
/// "A new version is available" dialog: a headline, the new and current versions, the
/// release notes, and Skip this version / Remind me later / Update now.
/// Update now downloads the update and applies it according to the update plan: an
/// in-place portable swap, the installer, or the download page.
/// </summary>
public partial class UpdateDialog : Window
{
    /// <summary>True when the user asked never to be reminded about this particular version.</summary>
    public bool SkipRequested { get; private set; }

    private readonly UpdateCheckResult _result;
    private readonly UpdateService _service;

    public UpdateDialog(UpdateCheckResult result, UpdateService service)
    {
        _result = result;
        _service = service;
        InitializeComponent();

        VersionText.Text = $"PDF Central {result.NewVersion.ToString(3)} " +
                           $"(you have {result.CurrentVersion.ToString(3)})";
        // Blank or whitespace-only notes fall back to a generic line, so the notes text is never
        // empty.
        NotesText.Text = string.IsNullOrWhiteSpace(result.Notes) ? "Bug fixes and improvements." : result.Notes;

        // Migration-test drill: drive Update now → download → relaunch without a person.
        if (App.TestAutoAcceptUpdate) ContentRendered += (_, _) => Update_Click(this, new RoutedEventArgs());
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Disabling both buttons stops a second click from starting another download while the
        // awaited one runs, and stops Later from closing the dialog mid-download.
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        SkipButton.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;

        // Progress<double> is created on the UI thread, so its callback runs there and can touch
        // the controls; p runs from 0 to 1, so 0.42 shows as 42%.
        var progress = new Progress<double>(p =>
        {
            ProgressBar.Value = p;
            ProgressText.Text = $"Downloading… {p * 100:0}%";
        });

        try
        {
            // How this install must update itself: an in-place portable swap, the
            // installer, or a manual download from the download page.
            var plan = _service.PlanUpdate(_result.Release);

            // This path never calls the service's download methods; the dialog closes with a false
            // result once the browser has been asked to open.
            if (plan == UpdatePlan.ManualDownload)
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show(this,
                    "This is a portable copy of PDF Central, and it can't update itself here — its " +
                    "folder isn't writable, or no portable download is listed.\n\n" +
                    "Opening the download page so you can get the latest portable version.",
                    "PDF Central", MessageBoxButton.OK, MessageBoxImage.Information);
                OpenDownloadPage();
                DialogResult = false;
                return;
            }

            // After the swap is handed to the service, the handler returns without setting
            // DialogResult, leaving shutdown to the callback passed in.
            if (plan == UpdatePlan.PortableInPlace)
            {
                // Download the new portable exe, then swap it in over this one and relaunch.
                var downloaded = await _service.DownloadPortableAsync(_result.Release, progress,
                    CancellationToken.None);
                ProgressText.Text = "Download complete. Updating…";
                ProgressBar.Value = 1;
                _service.ApplyPortableUpdateAndExit(downloaded,
                    () => Application.Current.Shutdown());
                return;
            }

            // Any plan other than the two above falls through to the installer path.
            var installer = await _service.DownloadInstallerAsync(_result.Release, progress,
                CancellationToken.None);
            ProgressText.Text = "Download complete. Starting the installer…";
            ProgressBar.Value = 1;
            _service.LaunchInstallerAndExit(installer, _result.Release.InstallerArguments,
                () => Application.Current.Shutdown());
        }
        catch (UpdateNotApprovedException ex)
        {
            // Not a failure: the machine admin hasn't approved this version yet. No browser.
            ProgressPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show(this,
                ex.Message + "\n\nPDF Central will offer the update again next time. " +
                "An administrator can also install it from the download page.",
                "PDF Central", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = false;
        }
        catch (Exception ex)
        {
            // Any other failure, including a download error, is logged, then the user chooses
            // whether to open the download page; either way the dialog closes with false.
            App.LogCrash(ex);
            ProgressPanel.Visibility = Visibility.Collapsed;
            if (MessageBox.Show(this,
                    "The update could not be downloaded automatically.\n\n" + ex.Message +
                    "\n\nOpen the download page in your browser instead?",
                    "PDF Central", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                OpenDownloadPage();
            }
            DialogResult = false;
        }
    }

    /// <summary>
    /// Also triggered by Escape, since this button is IsCancel; it closes without setting
    /// SkipRequested.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult, because assigning DialogResult closes the window and the flag
        // must already hold when it does.
        SkipRequested = true;
        DialogResult = false;
    }

    private void OpenDownloadPage()
    {
        try
        {
            // Uses the notes link when the check result has one, otherwise a fixed download page.
            var url = string.IsNullOrWhiteSpace(_result.NotesUrl)
                ? "https://valsavan.com/pdfcentral.html"
                : _result.NotesUrl;
            // UseShellExecute hands the URL to the shell so it opens in the default browser
            // instead of being run as an executable; failures are only logged, so the user sees no
            // message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) { App.LogCrash(ex); }
    }
}
