// Stand-in for Xamarin.Forms.Platform.Android: Forms runs headless on one loop thread (the UI thread) and
// the terminal Screen stands in for the renderer. Only the members the Android head calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>Each platform assembly defines it: registers a renderer for an element type.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            if (!IsInitialized)
            {
                UiLoop.Start();
                Device.PlatformServices = new PlatformServices();
                Device.Info = new PhoneInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                Device.SetFlowDirection(FlowDirection.LeftToRight);
                Device.SetFlags(new string[0]);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                IsInitialized = true;
            }
            Registrar.ExtraAssemblies = new[] { activity.GetType().Assembly };
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class PhoneInfo : DeviceInfo
        {
            /// <summary>
            /// These sizes are fixed in this stub. Xamarin.Forms on Android takes the screen size
            /// and scaling factor from the device's display metrics.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 2160);
            public override Size ScaledScreenSize => new Size(360, 720);
            public override double ScalingFactor => 3;
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application) => Screen.Current.Load(application);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>What the screen needs of a renderer: the element it shows.</summary>
    public interface IVisualElementRenderer : IRegisterable
    {
        void SetElement(VisualElement element);
    }

    public abstract class ViewRenderer<TView, TNativeView> : IVisualElementRenderer
        where TView : View where TNativeView : global::Android.Views.View, new()
    {
        protected ViewRenderer(global::Android.Content.Context context) { }
        public TView Element { get; private set; }
        protected TNativeView Control { get; private set; }

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TView)element;
            // The native control is built with its parameterless constructor as soon as an element
            // is set. In Xamarin.Forms a ViewRenderer's Control stays null until the subclass
            // calls SetNativeControl.
            if (Control == null) Control = new TNativeView();
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }
    }

    public class EditorRenderer : ViewRenderer<Editor, global::Android.Widget.EditText>
    {
        public EditorRenderer(global::Android.Content.Context context) : base(context) { }
    }

    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
    {
        public ListViewRenderer(global::Android.Content.Context context) : base(context) { }
    }

    /// <summary>The UI thread: one loop that runs what is posted to it, in order.</summary>
    public sealed class UiLoop : SynchronizationContext
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        public static UiLoop Context { get; } = new UiLoop();
        public static bool IsOnLoop => Thread.CurrentThread == thread;
        /// <summary>When the loop last ran something the user could see change.</summary>
        public static DateTime LastWork { get; private set; } = DateTime.Now;

        public static void Start()
        {
            if (thread != null) return;
            thread = new Thread(() =>
            {
                SetSynchronizationContext(Context);
                foreach (var work in queue.GetConsumingEnumerable())
                {
                    // Here an exception is logged and the loop goes on. On Android an unhandled
                    // exception on the UI thread ends the app's process.
                    try { work(); }
                    catch (Exception ex) { Screen.Current.Crash(ex); }
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
            // What ReactiveUI's Android registration does: its main thread scheduler runs on the UI thread.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(Context);
        }

        public static void Post(Action work, bool visible = true) => queue.Add(() =>
        {
            work();
            if (visible) LastWork = DateTime.Now;
        });

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        /// <summary>Runs the function on the loop and waits for its result.</summary>
        public static T Invoke<T>(Func<T> function)
        {
            if (IsOnLoop) return function();
            var result = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { result.SetResult(function()); }
                catch (Exception ex) { result.SetException(ex); }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    class PlatformServices : IPlatformServices
    {
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        public bool IsInvokeRequired => !UiLoop.IsOnLoop;
        /// <summary>
        /// The theme is always Light here, while on Android it follows the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => UiLoop.Post(action);
        public Ticker CreateTicker() => new LoopTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri);
        /// <summary>
        /// This stub throws, whereas Xamarin.Forms on Android returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// This only prints a line; on Android, Xamarin.Forms starts an activity to view the URI.
        /// </summary>
        public void OpenUriAction(Uri uri) => StandIn.Phone.Show($"[Android] opens {uri}");
        public void QuitApplication() => Environment.Exit(0);
        /// <summary>
        /// The size is always zero here, unlike Android, where the element's native view is
        /// measured.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => UiLoop.Post(() =>
            {
                if (timers.Contains(timer) && !callback())
                {
                    lock (timers) timers.Remove(timer);
                    timer.Dispose();
                }
            }), null, interval, interval);
            lock (timers) timers.Add(timer);
        }

        class LoopTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => UiLoop.Post(() => SendSignals(-1), false), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }
}
