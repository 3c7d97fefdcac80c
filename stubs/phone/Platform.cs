// Phone stand-in: the Xamarin.Forms platform a phone would provide (one UI thread with its
// SynchronizationContext, timers, text sizes for layout, a fixed screen, Device.OpenUri) and the
// app's iMiscInfo service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace NorvoRo.Phone
{
    /// <summary>
    /// The one UI thread: runs posted work in order; async continuations of app code come back here.
    /// </summary>
    public class UiThread : SynchronizationContext
    {
        BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        Thread m_thread;
        int m_pending;          // posted, not yet finished
        int m_asyncOps;         // running async void methods of the app
        DateTime m_lastDone = DateTime.Now;

        public UiThread()
        {
            m_thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            m_thread.Start();
        }

        public bool IsCurrent { get { return Thread.CurrentThread == m_thread; } }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action a in m_queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    PhoneHost.Print("EXCEPTION " + e.GetType().Name + ": " + e.Message);
                    Console.Error.WriteLine(e);
                }
                m_lastDone = DateTime.Now;
                Interlocked.Decrement(ref m_pending);
            }
        }

        public void Post(Action a)
        {
            Interlocked.Increment(ref m_pending);
            m_queue.Add(a);
        }

        /// <summary>
        /// Runs a on the UI thread and waits for it.
        /// </summary>
        public void Invoke(Action a)
        {
            if (IsCurrent)
            {
                a();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { a(); } finally { done.Set(); } });
                done.Wait();
            }
        }

        /// <summary>
        /// Waits until no app async method is running and the queue has been idle for 200 ms
        /// (at most maxSeconds).
        /// </summary>
        public void Settle(double maxSeconds = 60)
        {
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalSeconds < maxSeconds)
            {
                Thread.Sleep(20);
                if (m_pending == 0 && m_asyncOps <= 0 && (DateTime.Now - m_lastDone).TotalMilliseconds >= 200)
                    return;
            }
        }

        public override void Post(SendOrPostCallback d, object state) { Post(() => d(state)); }
        public override void Send(SendOrPostCallback d, object state) { Invoke(() => d(state)); }
        /// <summary>
        /// Returns this same instance, where the base SynchronizationContext creates a new one, so
        /// every copy still posts to the one UI queue.
        /// </summary>
        public override SynchronizationContext CreateCopy() { return this; }
        /// <summary>
        /// The base SynchronizationContext does nothing on these two calls; here they count the
        /// app's running async void methods so that Settle can wait for them.
        /// </summary>
        public override void OperationStarted() { Interlocked.Increment(ref m_asyncOps); }
        public override void OperationCompleted() { Interlocked.Decrement(ref m_asyncOps); }
    }

    public class PlatformServices : IPlatformServices
    {
        UiThread m_ui;

        public PlatformServices(UiThread ui)
        {
            m_ui = ui;
            RuntimePlatform = Environment.GetEnvironmentVariable("NORVORO_PLATFORM") == "iOS" ? Device.iOS : Device.Android;
        }

        public bool IsInvokeRequired { get { return !m_ui.IsCurrent; } }
        public string RuntimePlatform { get; private set; }
        /// <summary>
        /// Light every time here, whereas on a device this follows the system's light or dark
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme { get { return OSAppTheme.Light; } }

        public void BeginInvokeOnMainThread(Action action) { m_ui.Post(action); }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => m_ui.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() { return new PhoneTicker(m_ui); }

        /// <summary>
        /// Only prints the address; on a device Device.OpenUri hands it to the system to open in a
        /// browser or another app.
        /// </summary>
        public void OpenUriAction(Uri uri) { PhoneHost.Print("OPEN URI " + uri); }

        public Assembly[] GetAssemblies() { return AppDomain.CurrentDomain.GetAssemblies(); }

        public string GetHash(string input) { return GetMD5Hash(input); }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        /// <summary>
        /// Color.Default for every name, whereas a device returns its platform colour for the names
        /// it knows.
        /// </summary>
        public Color GetNamedColor(string name) { return Color.Default; }

        /// <summary>
        /// Sizes come from this fixed table, whereas a device derives them from its own fonts and
        /// text settings.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 20;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 18;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        /// <summary>
        /// Estimated size: chars*FontSize*0.55 wide, word-wrapped within the width, lines*FontSize*1.3 high.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // An image reports its requested size, or 40 by 40, rather than the size of its
            // picture, and text views get only an estimate; a device measures the native control.
            if (view is Image)
            {
                double w = view.WidthRequest >= 0 ? view.WidthRequest : 40;
                double h = view.HeightRequest >= 0 ? view.HeightRequest : 40;
                return new SizeRequest(new Size(w, h));
            }
            string text = null;
            double fontSize = 14;
            bool wrap = true;
            Thickness pad = new Thickness(0);
            if (view is Label label)
            {
                text = label.Text ?? label.FormattedText?.ToString();
                fontSize = label.FontSize;
                wrap = label.LineBreakMode == LineBreakMode.WordWrap || label.LineBreakMode == LineBreakMode.CharacterWrap;
            }
            else if (view is Button button)
            {
                text = button.Text;
                fontSize = button.FontSize;
                pad = button.Padding;
                pad = new Thickness(pad.Left + 8, pad.Top + 8, pad.Right + 8, pad.Bottom + 8);
            }
            else if (view is Entry entry)
            {
                text = String.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text;
                fontSize = entry.FontSize;
                wrap = false;
                pad = new Thickness(4);
            }
            else if (view is Editor editor)
            {
                text = String.IsNullOrEmpty(editor.Text) ? editor.Placeholder : editor.Text;
                fontSize = editor.FontSize;
                pad = new Thickness(4);
            }
            else if (view is Picker picker)
            {
                text = picker.SelectedItem?.ToString() ?? picker.Title;
                fontSize = picker.FontSize;
                wrap = false;
                pad = new Thickness(4);
            }
            if (fontSize <= 0)
                fontSize = 14;
            double charW = fontSize * 0.55;
            double maxW = double.IsInfinity(widthConstraint) || !wrap ? double.PositiveInfinity : widthConstraint - pad.HorizontalThickness;
            int maxChars = Math.Max(1, double.IsInfinity(maxW) ? int.MaxValue : (int)(maxW / charW));
            int lines = 0, widest = 0;
            foreach (string para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                int len = 0;
                lines++;
                foreach (string word in para.Split(' '))
                {
                    if (len > 0 && len + 1 + word.Length > maxChars)
                    {
                        widest = Math.Max(widest, len);
                        lines++;
                        len = 0;
                    }
                    len = len == 0 ? word.Length : len + 1 + word.Length;
                    while (len > maxChars)
                    {
                        lines++;
                        len -= maxChars;
                        widest = maxChars;
                    }
                }
                widest = Math.Max(widest, len);
            }
            Size size = new Size(widest * charW + pad.HorizontalThickness, lines * fontSize * 1.3 + pad.VerticalThickness);
            return new SizeRequest(size);
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return new System.Net.Http.HttpClient().GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() { return new IsolatedStore(); }

        public void QuitApplication() { }
    }

    /// <summary>
    /// Animation ticks (60 a second) on the UI thread while enabled.
    /// </summary>
    public class PhoneTicker : Ticker
    {
        UiThread m_ui;
        Timer m_timer;

        public PhoneTicker(UiThread ui) { m_ui = ui; }

        protected override void EnableTimer()
        {
            m_timer = new Timer(_ => m_ui.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            m_timer?.Dispose();
            m_timer = null;
        }
    }

    /// <summary>
    /// The app's private store (Xamarin.Forms keeps its image cache there): a folder in the temp folder.
    /// </summary>
    public class IsolatedStore : IIsolatedStorageFile
    {
        string m_root = Path.Combine(Path.GetTempPath(), "norvoro-store");

        string Full(string path) { return Path.Combine(m_root, path); }

        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) { return Task.FromResult(Directory.Exists(Full(path))); }
        public Task<bool> GetFileExistsAsync(string path) { return Task.FromResult(File.Exists(Full(path))); }
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) { return Task.FromResult(new DateTimeOffset(File.GetLastWriteTime(Full(path)))); }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }

    public class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize { get { return new Size(PhoneHost.Width, PhoneHost.Height); } }
        public override Size ScaledScreenSize { get { return new Size(PhoneHost.Width, PhoneHost.Height); } }
        /// <summary>
        /// A scale of 1 makes pixel and scaled sizes equal, whereas a real device reports its
        /// display density here.
        /// </summary>
        public override double ScalingFactor { get { return 1; } }
    }

    public class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary, so the Device.Styles keys such as the body or title style find
        /// nothing here, whereas a device fills those styles in.
        /// </summary>
        public IResourceDictionary GetSystemResources() { return new ResourceDictionary(); }
    }

    public class MiscInfo : iMiscInfo
    {
        Version m_version = typeof(iMiscInfo).Assembly.GetName().Version;

        public string GetVersionNumber() { return m_version.ToString(3); }
        public string GetBuildNumber() { return m_version.Revision.ToString(); }

        public bool OpenLocalDoc(string fileName)
        {
            PhoneHost.Print("OPEN FILE " + fileName);
            return File.Exists(fileName);
        }

        public DriveSpace GetInternalSpace()
        {
            var drive = new DriveInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create));
            return new DriveSpace { total = drive.TotalSize, available = drive.AvailableFreeSpace, used = drive.TotalSize - drive.AvailableFreeSpace };
        }

        public Task<DriveSpace> GetExternalSpace() { return Task.FromResult(GetInternalSpace()); }
    }
}
