/*
 * Hosts a WebView2 control in a maximized Windows Forms window and loads index.html from the
 * content folder under a fixed virtual HTTPS host. After the window is shown, one async handler
 * creates the browser environment, maps the folder and attaches every event handler before
 * navigating. Messages from that page carrying a base64 PDF are checked and offered in a save
 * dialog. Navigations off the host are cancelled, and user-initiated ones go to OpenLink for the
 * system browser. When the report variable is set, the first completed load fills the form, writes
 * the result or error to that file and closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class CalculatorApp
{
    /// <summary>
    /// Virtual host mapped to the content folder; the navigation and message checks both compare
    /// against it, so changing it changes which origin they accept.
    /// </summary>
    private const string Host = "eva101.oblalor.local";

    /// <summary>
    /// WinForms and the modal save dialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string appFolder = AppDomain.CurrentDomain.BaseDirectory;
        // A non-empty value switches on test mode and names the file the result or error is
        // written to.
        string testReport = Environment.GetEnvironmentVariable("KV100_TEST_REPORT");
        Form window = new Form();

        using (window)
        {
            window.Text = "OblaLor EVA101 Calculator";
            window.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            window.StartPosition = FormStartPosition.CenterScreen;
            window.WindowState = FormWindowState.Maximized;

            WebView2 browser = new WebView2();
            // Set before the core exists, so the area shows this color until the page draws.
            browser.DefaultBackgroundColor = System.Drawing.Color.FromArgb(52, 56, 65);
            using (browser)
            {
                // The window is already set to maximize, so 1150 by 820 is the size it takes when
                // restored.
                window.Width = 1150;
                window.Height = 820;
                window.MinimumSize = new System.Drawing.Size(460, 420);
                browser.Dock = DockStyle.Fill;
                window.Controls.Add(browser);

                // Browser setup waits until the window is shown; any failure in it goes to the
                // catch at the end, which closes the window.
                window.Shown += async (shownSender, shownArgs) =>
                {
                    try
                    {
                        // Test runs use a profile folder beside the report file, so they never
                        // touch the normal per-user profile.
                        string profile = string.IsNullOrEmpty(testReport)
                            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaLor", "eva101")
                            : Path.Combine(Path.GetDirectoryName(testReport), "kv100-test-profile");
                        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
                        await browser.EnsureCoreWebView2Async(environment);
                        CoreWebView2 web = browser.CoreWebView2;
                        // Deny keeps pages from other origins from loading files in this folder,
                        // while pages on the mapped host can.
                        web.SetVirtualHostNameToFolderMapping(Host, Path.Combine(appFolder, "content"),
                            CoreWebView2HostResourceAccessKind.Deny);
                        web.Settings.IsWebMessageEnabled = true;
                        // Runs in every new document before its own scripts, giving the page a
                        // flag it can read.
                        await web.AddScriptToExecuteOnDocumentCreatedAsync("window.__oblerioPdfSave = true;");
                        web.WebMessageReceived += (sender, args) =>
                        {
                            // Only messages posted by index.html on the mapped HTTPS host are
                            // handled; any other sender is dropped without notice.
                            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out Uri source) ||
                                source.Host != Host ||
                                source.Scheme != Uri.UriSchemeHttps ||
                                source.AbsolutePath != "/index.html")
                            {
                                return;
                            }
                            try
                            {
                                string message = args.TryGetWebMessageAsString();
                                // The limit is in characters; base64 packs 3 bytes into 4
                                // characters, so about 15 million bytes of PDF at most.
                                if (message.Length > 20000000 ||
                                    !message.StartsWith("oblerio-pdf-v1|", StringComparison.Ordinal))
                                {
                                    return;
                                }
                                // A limit of 3 keeps any later '|' inside the payload; for example
                                // "prefix|report.pdf|JVBERi0..." gives the prefix, "report.pdf"
                                // and the base64 text.
                                string[] parts = message.Split(new[] { '|' }, 3);
                                // The name must be a plain file name with no path characters and
                                // must end in .pdf.
                                if (parts.Length != 3 || parts[1].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                                    !parts[1].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                                {
                                    return;
                                }
                                // Text that is not valid base64 throws here and ends in the error
                                // box below.
                                byte[] bytes = Convert.FromBase64String(parts[2]);
                                // At least 8 bytes, such as "%PDF-1.7", are required before the
                                // first five are compared with the PDF header.
                                if (bytes.Length < 8 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
                                {
                                    return;
                                }
                                using (SaveFileDialog dialog = new SaveFileDialog())
                                {
                                    dialog.Title = "Save PDF Report";
                                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                    dialog.FileName = parts[1];
                                    dialog.Filter = "PDF files (*.pdf)|*.pdf";
                                    dialog.DefaultExt = "pdf";
                                    dialog.AddExtension = true;
                                    // Cancelling the dialog writes nothing; a failed write is
                                    // reported by the catch below.
                                    if (dialog.ShowDialog(window) == DialogResult.OK)
                                    {
                                        File.WriteAllBytes(dialog.FileName, bytes);
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                MessageBox.Show(window, exception.Message, window.Text,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        };
                        web.Settings.AreDefaultContextMenusEnabled = false;
                        web.Settings.AreDevToolsEnabled = false;
                        // Only HTTPS addresses on the mapped host load inside the control; every
                        // other navigation is cancelled.
                        web.NavigationStarting += (_, args) =>
                        {
                            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri destination) &&
                                destination.Host == Host &&
                                destination.Scheme == Uri.UriSchemeHttps)
                            {
                                return;
                            }
                            args.Cancel = true;
                            // Script-driven navigations off the host are dropped, and only those
                            // the user started reach OpenLink.
                            if (args.IsUserInitiated)
                            {
                                OpenLink(args.Uri);
                            }
                        };
                        web.NewWindowRequested += (_, args) =>
                        {
                            // No second browser window is ever created; user-initiated requests go
                            // to OpenLink instead.
                            args.Handled = true;
                            if (args.IsUserInitiated)
                            {
                                OpenLink(args.Uri);
                            }
                        };
                        if (!string.IsNullOrEmpty(testReport))
                        {
                            // Attached before Navigate so the first load is caught; the handler
                            // closes the window, so one result is written.
                            web.NavigationCompleted += async (sender, args) =>
                            {
                                try
                                {
                                    if (!args.IsSuccess)
                                    {
                                        throw new InvalidOperationException(args.WebErrorStatus.ToString());
                                    }
                                    // Sets kv40 to 40 and kv100 to 8, submits the form and returns
                                    // page, layout and output values; ExecuteScriptAsync hands
                                    // back the object as JSON text.
                                    string value = await web.ExecuteScriptAsync(
                                        "(function(){var f=document.querySelector('input[name=kv40]').form;" +
                                        "f.elements.kv40.value=40;f.elements.kv100.value=8;" +
                                        "f.requestSubmit();return {title:document.title, forms:document.forms.length, dark:getComputedStyle(document.documentElement).colorScheme, frame:getComputedStyle(document.querySelector('main')).borderTopLeftRadius, width:Math.round(document.querySelector('main').getBoundingClientRect().width), available:document.documentElement.clientWidth, languageColor:getComputedStyle(document.getElementById('language')).color, result:f.querySelector('output').value};})()");
                                    File.WriteAllText(testReport, value);
                                }
                                catch (Exception exception)
                                {
                                    File.WriteAllText(testReport, exception.ToString());
                                }
                                // Runs after both success and failure, so a test run always ends
                                // once the report is written.
                                window.Close();
                            };
                        }
                        web.Navigate("https://" + Host + "/index.html");
                    }
                    catch (Exception exception)
                    {
                        // In test mode the error goes to the report file instead of a dialog, so
                        // no box waits for a user.
                        if (!string.IsNullOrEmpty(testReport))
                        {
                            File.WriteAllText(testReport, exception.ToString());
                        }
                        else
                        {
                            MessageBox.Show(window, exception.Message, window.Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        window.Close();
                    }
                };

                // Runs the message loop until the window closes; the using blocks then dispose the
                // browser and the window.
                Application.Run(window);
            }
        }
    }

    private static void OpenLink(string value)
    {
        // Only absolute http and https addresses are started; other schemes such as file or mailto
        // are ignored.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return;
        }
        try
        {
            // Shell execution opens the address in the system's default browser; Mono's fails on
            // addresses, so Unix starts xdg-open.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", uri.AbsoluteUri)
                : new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "OblaLor EVA101 Calculator");
        }
    }
}
