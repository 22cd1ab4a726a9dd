// Part of the stand-in for the phone (stubs/Host): what the Forms platform of an Android phone would give
// Xamarin.Forms (no renderer runs here), and the platform services the app asks DependencyService for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public class Platform : IPlatformServices
    {
        readonly MainLoop loop;
        readonly Action<string> print;

        public Platform(MainLoop loop, Action<string> print)
        {
            this.loop = loop;
            this.print = print;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != loop.Thread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// The theme is always Light here, whereas Forms on Android reports the phone's own dark or
        /// light setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);

        /// <summary>
        /// The ticker reports system animations as off, so Forms animations jump to their end
        /// instead of running frame by frame as on a phone.
        /// </summary>
        public Ticker CreateTicker() => new StillTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Subtitle: return 16;
                case NamedSize.Large: case NamedSize.Header: return 20;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        /// <summary>
        /// No named color is looked up: every name gives Color.Default, unlike Android, where Forms
        /// resolves the platform's named colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage(Path.Combine(Path.GetTempPath(), "app1-storage"));

        public void OpenUriAction(Uri uri) => print("open " + uri);

        static int run;

        /// <summary>The app starts again, as after the process ended: the timers of the run before stop.</summary>
        public static void Restart() => Interlocked.Increment(ref run);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            var started = run;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (started != run || !callback())
                    timer.Dispose();
                else
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() { }

        /// <summary>
        /// Every view measures as 100 by 20 whatever the constraints, unlike Android, where the
        /// native control is measured.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    /// <summary>A phone's screen, 360 by 640, in portrait.</summary>
    public class PhoneScreen : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(720, 1280);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 2;
    }

    /// <summary>The system has animations off: every animation ends at once.</summary>
    public class StillTicker : Ticker
    {
        public override bool SystemEnabled => false;

        protected override void EnableTimer() { }

        protected override void DisableTimer() { }
    }

    /// <summary>The app's own files on the device (Forms keeps its image cache there).</summary>
    public class AppStorage : IIsolatedStorageFile
    {
        readonly string root;

        public AppStorage(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        string Full(string path) => Path.Combine(root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    public class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// The system resources are empty, so the device styles that Android gives are absent.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties kept in a file: the device's app storage, which survives a restart.</summary>
    public class PropertiesStore : IDeserializer
    {
        readonly string file;

        public PropertiesStore(string file)
        {
            this.file = file;
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file))
                : new Dictionary<string, object>();
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (this)
                File.WriteAllText(file, JsonConvert.SerializeObject(properties));
            return Task.CompletedTask;
        }
    }

    /// <summary>The platform side of App1.IClipBoard that the Android head would give.</summary>
    public class ClipBoard : App1.IClipBoard
    {
        readonly Action<string> print;

        public ClipBoard(Action<string> print)
        {
            this.print = print;
        }

        public string Text { get; private set; }

        public string Dados { get; private set; }

        public void Cut(string selectedtext)
        {
            Text = selectedtext;
            print("clipboard: " + selectedtext);
        }

        public string dados(string escola, string nomeAluno, string codigo, string foto, string curso, string token, string etapa, string turma)
        {
            Dados = string.Join(";", escola, nomeAluno, codigo, foto, curso, token, etapa, turma);
            print("dados: " + Dados);
            return Dados;
        }

        public string dispositivoSize()
        {
            print("dispositivoSize: 640");
            return "640";
        }
    }
}
