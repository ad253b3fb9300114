/*
 * Stand-in for the WebView2 runtime, which needs Windows and Edge: the members the program calls,
 * done by Debian's headless chromium over the DevTools protocol. The control draws its screencast
 * and passes on mouse and keys. Headless chromium shows no context menu, developer tools or
 * second window.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow }

    /// <summary>
    /// Only Unknown exists here, and NavigationCompleted never sets WebErrorStatus, so it always
    /// reads Unknown; the real enum has many specific error values.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown }

    public sealed class CoreWebView2Environment
    {
        internal string Executable, Profile;

        /// <summary>
        /// A null folder means /usr/bin here, and "chromium" is always appended to the folder; the
        /// real environment looks up the installed Edge WebView2 runtime when the folder is null.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment { Executable = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"), Profile = userDataFolder });
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
        /// <summary>
        /// This setting and AreDevToolsEnabled are stored but never read in this stub, so context
        /// menus and developer tools stay as headless chromium has them, unlike the real control,
        /// which honors both.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() => Message;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        /// <summary>
        /// Handled is never read in this stub, so no window opens either way; the real control
        /// opens a popup window when a handler leaves it false.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2
    {
        // Gives the page chrome.webview.postMessage over a binding only this closure keeps, so the
        // sender's address cannot be forged.
        private const string Bridge = "(function(send){delete window.post;window.chrome=window.chrome||{};" +
            "chrome.webview={postMessage:function(m){send(JSON.stringify([location.href,String(m)]));}};})(window.post);";
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> replies = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private CoreWebView2HostResourceAccessKind access;
        private readonly Control view;
        private string target, session, host, folder;
        private int lastId, status;
        internal Process Browser;
        internal DateTime LastInput;

        internal CoreWebView2(Control view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal async Task StartAsync(CoreWebView2Environment environment, Size size)
        {
            var address = new TaskCompletionSource<string>();
            Browser = Process.Start(new ProcessStartInfo(environment.Executable, "--headless --no-sandbox --disable-gpu --disable-quic " +
                "--no-first-run --disable-background-networking --disable-component-update --disable-sync --hide-scrollbars " +
                "--remote-debugging-port=0 --user-data-dir=\"" + environment.Profile + "\"") { UseShellExecute = false, RedirectStandardError = true });
            Browser.ErrorDataReceived += (_, line) =>
            {
                if (line.Data?.StartsWith("DevTools listening on ") == true)
                {
                    address.TrySetResult(line.Data.Substring(22));
                }
            };
            Browser.BeginErrorReadLine();
            await socket.ConnectAsync(new Uri(await address.Task), CancellationToken.None);
            _ = Task.Run(Receive);
            target = (string)(await Send("Target.createTarget", new JObject { ["url"] = "about:blank" }, false))["targetId"];
            session = (string)(await Send("Target.attachToTarget", new JObject { ["targetId"] = target, ["flatten"] = true }, false))["sessionId"];
            await Send("Page.enable");
            await Send("Runtime.enable");
            await Send("Runtime.addBinding", new JObject { ["name"] = "post" });
            await AddScriptToExecuteOnDocumentCreatedAsync(Bridge);
            await Send("Fetch.enable");
            await Resize(size);
            await Send("Page.startScreencast", new JObject { ["format"] = "jpeg" });
        }

        internal Task Resize(Size size) => Send("Emulation.setDeviceMetricsOverride", new JObject
        {
            ["width"] = Math.Max(size.Width, 1), ["height"] = Math.Max(size.Height, 1), ["deviceScaleFactor"] = 1, ["mobile"] = false
        });

        internal async Task<JObject> Send(string method, JObject parameters = null, bool onPage = true)
        {
            int id = Interlocked.Increment(ref lastId);
            var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JObject() };
            if (onPage)
            {
                message["sessionId"] = session;
            }
            var reply = replies[id] = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString())), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
            JObject answer = await reply.Task;
            return answer["error"] == null ? (JObject)answer["result"] : throw new InvalidOperationException((string)answer["error"]["message"]);
        }

        // Replies complete their callers; events go to the UI thread, where the handlers run.
        private async Task Receive()
        {
            var buffer = new byte[1 << 16];
            while (socket.State == WebSocketState.Open)
            {
                var text = new MemoryStream();
                WebSocketReceiveResult part;
                do
                {
                    part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    text.Write(buffer, 0, part.Count);
                }
                while (!part.EndOfMessage);
                JObject message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                if (message["id"] == null)
                {
                    view.BeginInvoke((Action)(() => OnEvent((string)message["method"], (JObject)message["params"])));
                }
                else if (replies.TryRemove((int)message["id"], out TaskCompletionSource<JObject> reply))
                {
                    reply.SetResult(message);
                }
            }
        }

        private void OnEvent(string method, JObject value)
        {
            switch (method)
            {
                case "Page.screencastFrame":
                    _ = Send("Page.screencastFrameAck", new JObject { ["sessionId"] = value["sessionId"] });
                    ((WinForms.WebView2)view).ShowFrame(Convert.FromBase64String((string)value["data"]));
                    break;
                case "Fetch.requestPaused":
                    Serve(value);
                    break;
                case "Page.windowOpen":
                    NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)value["url"], IsUserInitiated = (bool)value["userGesture"] });
                    break;
                case "Runtime.bindingCalled":
                    JArray posted = JArray.Parse((string)value["payload"]);
                    if (Settings.IsWebMessageEnabled)
                    {
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = (string)posted[0], Message = (string)posted[1] });
                    }
                    break;
                // Status is set only when the mapped host serves the main document, so pages from
                // other hosts never raise NavigationCompleted here, unlike the real control, which
                // raises it for every navigation.
                case "Page.loadEventFired" when status > 0:
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = status < 400 });
                    break;
            }
        }

        // Every request stops here first: main-frame navigations go through NavigationStarting,
        // and the mapped host is answered from its folder.
        private void Serve(JObject paused)
        {
            string url = (string)paused["request"]["url"];
            var uri = new Uri(url);
            bool page = (string)paused["resourceType"] == "Document" && (string)paused["frameId"] == target;
            var response = new JObject { ["requestId"] = paused["requestId"] };
            if (page)
            {
                // A navigation counts as the user's when it follows their click or key at once.
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = url, IsUserInitiated = DateTime.Now - LastInput < TimeSpan.FromSeconds(1) };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    response["errorReason"] = "Aborted";
                    _ = Send("Fetch.failRequest", response);
                    return;
                }
            }
            if (!uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
            {
                _ = Send("Fetch.continueRequest", response);
                return;
            }
            // With Deny, only documents and requests from pages of the host itself get its files.
            string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            bool allowed = page || access == CoreWebView2HostResourceAccessKind.Allow ||
                ((string)paused["request"]["headers"]["Referer"] ?? "").StartsWith(uri.GetLeftPart(UriPartial.Authority) + "/");
            int code = !allowed ? 403 : File.Exists(file) ? 200 : 404;
            status = page ? code : status;
            response["responseCode"] = code;
            response["responseHeaders"] = new JArray(new JObject { ["name"] = "Content-Type", ["value"] = System.Web.MimeMapping.GetMimeMapping(file) });
            response["body"] = code == 200 ? Convert.ToBase64String(File.ReadAllBytes(file)) : "";
            _ = Send("Fetch.fulfillRequest", response);
        }

        /// <summary>
        /// Only one mapping is kept, so a later call replaces the earlier host; the real control
        /// keeps a separate mapping for each host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            (host, folder, access) = (hostName, folderPath, accessKind);

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            (string)(await Send("Page.addScriptToEvaluateOnNewDocument", new JObject { ["source"] = javaScript }))["identifier"];

        public async Task<string> ExecuteScriptAsync(string javaScript) =>
            (await Send("Runtime.evaluate", new JObject { ["expression"] = javaScript, ["returnByValue"] = true }))["result"]["value"]?.ToString(Newtonsoft.Json.Formatting.None) ?? "null";

        public void Navigate(string uri) => _ = Send("Page.navigate", new JObject { ["url"] = uri });
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Image frame;

        public WebView2() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                var core = new CoreWebView2(this);
                await core.StartAsync(environment ?? await CoreWebView2Environment.CreateAsync(), ClientSize);
                CoreWebView2 = core;
            }
        }

        internal void ShowFrame(byte[] image)
        {
            frame?.Dispose();
            frame = Image.FromStream(new MemoryStream(image));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null)
            {
                e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _ = CoreWebView2?.Resize(ClientSize);
        }

        protected override bool IsInputKey(Keys keyData) => true;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            Mouse("mousePressed", e);
        }

        protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e);
        protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved", e);
        protected override void OnMouseWheel(MouseEventArgs e) => Mouse("mouseWheel", e);
        protected override void OnKeyDown(KeyEventArgs e) => Input("Input.dispatchKeyEvent", "rawKeyDown", new JObject { ["windowsVirtualKeyCode"] = e.KeyValue });
        protected override void OnKeyUp(KeyEventArgs e) => Input("Input.dispatchKeyEvent", "keyUp", new JObject { ["windowsVirtualKeyCode"] = e.KeyValue });

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (e.KeyChar >= ' ' || e.KeyChar == '\r')
            {
                Input("Input.dispatchKeyEvent", "char", new JObject { ["text"] = e.KeyChar.ToString() });
            }
        }

        private void Mouse(string type, MouseEventArgs e) => Input("Input.dispatchMouseEvent", type, new JObject
        {
            ["x"] = e.X, ["y"] = e.Y, ["clickCount"] = Math.Max(e.Clicks, 1), ["deltaX"] = 0, ["deltaY"] = -e.Delta,
            ["button"] = e.Button.ToString().ToLower()
        });

        private void Input(string method, string type, JObject parameters)
        {
            if (CoreWebView2 != null)
            {
                CoreWebView2.LastInput = type == "mouseMoved" ? CoreWebView2.LastInput : DateTime.Now;
                parameters["type"] = type;
                parameters["modifiers"] = ((ModifierKeys & Keys.Alt) != 0 ? 1 : 0) | ((ModifierKeys & Keys.Control) != 0 ? 2 : 0) | ((ModifierKeys & Keys.Shift) != 0 ? 8 : 0);
                _ = CoreWebView2.Send(method, parameters);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2?.Browser.HasExited == false)
            {
                CoreWebView2.Browser.Kill();
            }
            base.Dispose(disposing);
        }
    }
}
