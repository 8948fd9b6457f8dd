/*
 * Signs the computer in with a code. The form asks the API for a code and a page address, shows
 * the code, opens the page, then polls until the request is approved, denied or expired. RunAsync
 * drives the whole exchange. It starts when the form is first shown and again from Start over.
 * Each run gets its own cancellation token, which Start over or closing the form cancels. On
 * approval the poll result is kept in Result and the dialog closes with OK. Any other outcome goes
 * through Stop, which leaves the form open for another try.
 */
using System.Diagnostics;
using SolneNix.Core.Api;
using SolneNix.Core.Util;

namespace SolneNix.App;

/// <summary>
/// Signs the computer in through the browser. Shows the code, opens galrodex.com, and stops when
/// the person there has chosen Allow.
/// </summary>
sealed class SignInForm : Form
{
    private readonly DriveApiClient _api;
    private readonly ILog _log;
    /// <summary>
    /// This is set only after the address passes the host check in RunAsync. OpenBrowser does
    /// nothing while it is null.
    /// </summary>
    private string? _verifyUrl;

    /// <summary>
    /// This is filled only when a poll reports approved with a non-empty token, so callers should
    /// read it after the dialog returns OK.
    /// </summary>
    public SignInPoll? Result { get; private set; }

    readonly Label _code = new()
    {
        AutoSize = true,
        Font = new Font("Consolas", 26f, FontStyle.Bold),
        Text = "...",
        Margin = new Padding(0, 8, 0, 8)
    };
    readonly Label _status = new()
    {
        AutoSize = true,
        MaximumSize = new Size(420, 0),
        Text = "Getting a sign-in code...",
        Margin = new Padding(0, 4, 0, 12)
    };
    readonly Button _open = new() { Text = "Open the browser again", AutoSize = true, Enabled = false };
    readonly Button _again = new() { Text = "Start over", AutoSize = true, Visible = false };
    readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
    /// <summary>
    /// This is replaced on each Start over, so an older run's loop sees its own token cancelled and
    /// ends.
    /// </summary>
    CancellationTokenSource _cts = new();

    public SignInForm(DriveApiClient api, ILog log)
    {
        _api = api;
        _log = log;
        Text = "Sign in - SolneNix";
        Icon = Icons.App;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = SystemFonts.MessageBoxFont ?? Font;
        Padding = new Padding(20);
        CancelButton = _cancel;
        TopMost = true;

        var title = new Label
        {
            AutoSize = true,
            Text = "Sign in to SolneNix",
            Font = new Font(Font.FontFamily, 13f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        };
        var what = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Margin = new Padding(0, 0, 0, 4),
            Text = "Your browser opens GalroDex. Sign in there if asked, check that it shows this code, then choose Allow:"
        };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        buttons.Controls.AddRange(new Control[] { _open, _again, _cancel });

        var flow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Location = new Point(20, 20)
        };
        flow.Controls.AddRange(new Control[] { title, what, _code, _status, buttons });
        Controls.Add(flow);

        _open.Click += (_, _) => OpenBrowser();
        _again.Click += async (_, _) =>
        {
            // The previous run is cancelled first, so it stops polling before a new code is
            // requested.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            await RunAsync(_cts.Token);
        };
        Shown += async (_, _) => await RunAsync(_cts.Token);
        // Closing cancels the current run. The pending delay then throws
        // OperationCanceledException, which RunAsync catches and ignores.
        FormClosing += (_, _) => _cts.Cancel();
    }

    private void OpenBrowser()
    {
        if (_verifyUrl is null) return;
        try
        {
            // With UseShellExecute the address is handed to the system's default browser.
            Process.Start(new ProcessStartInfo(_verifyUrl) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            _log.Error("opening the browser", e);
            _status.Text = "Couldn't open the browser. Go to galrodex.com/app/desktop and type the code.";
        }
    }

    async Task RunAsync(CancellationToken ct)
    {
        _again.Visible = false;
        _open.Enabled = false;
        _code.Text = "...";
        _status.Text = "Getting a sign-in code...";
        try
        {
            var start = await _api.StartSignInAsync(Environment.MachineName, ct);
            if (!start.VerifyUrl.StartsWith("https://galrodex.com/", StringComparison.OrdinalIgnoreCase))
            {
                // The address should always be ours. If it is not, do not open it.
                throw new InvalidOperationException("unexpected sign-in page");
            }
            _verifyUrl = start.VerifyUrl;
            _code.Text = start.UserCode;
            _open.Enabled = true;
            _status.Text = "Waiting for you to choose Allow in the browser...";
            OpenBrowser();

            // When the server gives no lifetime, the run allows ten minutes. For example,
            // ExpiresIn 0 gives up 600 seconds from now.
            var giveUp = DateTime.UtcNow.AddSeconds(start.ExpiresIn > 0 ? start.ExpiresIn : 600);
            // Polls are at least two seconds apart, so an Interval of 0 or 1 still waits 2
            // seconds.
            var wait = TimeSpan.FromSeconds(Math.Max(2, start.Interval));
            while (!ct.IsCancellationRequested && DateTime.UtcNow < giveUp)
            {
                // The delay comes before the poll, so the first check happens one interval after
                // the browser opens.
                await Task.Delay(wait, ct);
                SignInPoll poll;
                try
                {
                    poll = await _api.PollSignInAsync(start.PollToken, ct);
                }
                catch (ApiException e) when (e.Transient)
                {
                    // Transient API failures keep the loop polling until the deadline instead of
                    // ending the run.
                    _status.Text = "Can't reach GalroDex. Still trying...";
                    continue;
                }
                switch (poll.Status)
                {
                    case "approved":
                        // An approval without a token cannot be used, so it is shown the same as
                        // an expired code.
                        if (string.IsNullOrEmpty(poll.Token)) { Stop("This code has expired."); return; }
                        Result = poll;
                        _log.Info("sign-in allowed");
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    case "denied":
                        Stop(poll.Reason == "desktop_off"
                            ? "Your company has turned off the SolneNix app."
                            : "Sign-in was denied in the browser.");
                        return;
                    case "pending":
                        continue;
                    // Any status other than approved, denied or pending is treated as expiry.
                    default:
                        Stop("This code has expired.");
                        return;
                }
            }
            // The deadline passed with no decision. A cancelled run writes nothing here, because
            // closing or a newer run now owns the labels.
            if (!ct.IsCancellationRequested) Stop("This code has expired.");
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _log.Error("sign-in", e);
            // Errors that are not transient, including the failed host check, end the run here.
            Stop("Couldn't start signing in. Check the internet connection.");
        }
    }

    /// <summary>
    /// Puts the form into its retry state: the code is cleared, reopening the page is disabled and
    /// Start over is shown.
    /// </summary>
    private void Stop(string why)
    {
        _status.Text = why + " Choose Start over to try again.";
        _code.Text = "-";
        _open.Enabled = false;
        _again.Visible = true;
    }
}
