// Stand-in for the phone: no Xamarin.Forms platform runs here, so this console program does a platform's
// part and no more. It starts App as a platform's LoadApplication does, runs one UI thread, brings the page
// on top to appear, answers each alert with its button, prints the page on top as text and turns the
// commands on standard input (see README) into Xamarin.Forms' own calls, as a user's typing and taps.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AudioUploader;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Button = Xamarin.Forms.Button;

namespace FormsHost
{
    class Host : IPlatformServices, ISystemResourcesProvider, IClose
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly List<Timer> timers = new List<Timer>();
        static Thread uiThread;
        static Page shown;

        static Page Top => Application.Current.NavigationProxy.ModalStack.LastOrDefault() ?? Application.Current.MainPage;

        static void Main()
        {
            uiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            Device.PlatformServices = new Host();
            DependencyService.Register<ISystemResourcesProvider, Host>();
            DependencyService.Register<IClose, Host>();
            MessagingCenter.Subscribe<Page, AlertArguments>(queue, "Xamarin.SendAlert", (page, alert) =>
            {
                Console.WriteLine($"alert: {alert.Title} | {alert.Message} | [{alert.Cancel}]");
                // Every alert gets the result false at once, as if its cancel button were pressed,
                // where a platform waits for the user's choice.
                alert.SetResult(false);
            });
            var app = new App();
            app.ModalPushing += (sender, e) => Top.SendDisappearing();
            app.ModalPushed += (sender, e) => Appear(e.Modal);
            app.ModalPopping += (sender, e) => e.Modal.SendDisappearing();
            app.ModalPopped += (sender, e) => Appear(Top);
            Appear(app.MainPage);
            for (var line = ""; line != null; line = Console.ReadLine())
            {
                try
                {
                    if (line.Trim().Length > 0 && !Do(line.Trim())) return;
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine(e.Message);
                }
                RunQueued(0);
                if (Top != shown) Show();
            }
        }

        static void Appear(Page page)
        {
            page.IsPlatformEnabled = true;
            page.SendAppearing();
        }

        static void RunQueued(double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            for (var left = end - DateTime.UtcNow; queue.TryTake(out var work, left > TimeSpan.Zero ? left : TimeSpan.Zero); left = end - DateTime.UtcNow)
            {
                work();
            }
        }

        static bool Do(string line)
        {
            var words = line.Split(' ', 2);
            var rest = words.Length > 1 ? words[1] : "";
            var args = rest.Split(' ', 2);
            var value = args.Length > 1 ? args[1] : "";
            switch (words[0])
            {
                case "show": Show(); break;
                case "type": Find<Entry>(args[0]).Text = value; break;
                case "choose":
                    var picker = Find<Picker>(args[0]);
                    var index = picker.Items.IndexOf(value);
                    picker.SelectedIndex = index >= 0 ? index : throw new ArgumentException("no such item: " + value);
                    break;
                case "click": ((IButtonController)Find<Button>(rest)).SendClicked(); break;
                case "tap":
                    var row = rest.LastIndexOf(' ') > 0 && int.TryParse(rest.Substring(rest.LastIndexOf(' ') + 1), out var n) ? n : 0;
                    var text = row > 0 ? rest.Substring(0, rest.LastIndexOf(' ')) : rest;
                    var label = (row > 0 ? Visible(Top).OfType<ListView>().SelectMany(list => Visible(Cell(list, row))) : Visible(Top))
                        .OfType<Label>().FirstOrDefault(l => l.Text == text && l.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                        ?? throw new ArgumentException("no such label: " + rest);
                    label.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(label);
                    break;
                case "select":
                    var listView = Find<ListView>(args[0]);
                    var selected = Number(value);
                    listView.NotifyRowTapped(selected - 1, Cell(listView, selected));
                    break;
                case "slide":
                    var slider = Find<Slider>(args[0]);
                    ((ISliderController)slider).SendDragStarted();
                    slider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                    ((ISliderController)slider).SendDragCompleted();
                    break;
                case "call":
                    (Top.GetType().GetMethod(rest, Type.EmptyTypes) ?? throw new ArgumentException("no such method: " + rest)).Invoke(Top, null);
                    break;
                case "wait": RunQueued(double.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "back":
                    if (!Top.SendBackButtonPressed())
                    {
                        if (Top == Application.Current.MainPage) return false;
                        Top.Navigation.PopModalAsync();
                    }
                    break;
                case "quit": return false;
                default: throw new ArgumentException("unknown command: " + words[0]);
            }
            return true;
        }

        static int Number(string text) => int.TryParse(text, out var n) && n > 0 ? n : throw new ArgumentException("not a row: " + text);

        static Cell Cell(ListView list, int row) =>
            row <= list.TemplatedItems.Count ? list.TemplatedItems[row - 1] : throw new ArgumentException("no such row: " + row);

        static Dictionary<Element, string> Names() => Top.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(field => typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(Top) != null)
            .ToDictionary(field => (Element)field.GetValue(Top), field => field.Name);

        static T Find<T>(string key) where T : Element
        {
            var names = Names();
            return Visible(Top).OfType<T>().FirstOrDefault(e => names.TryGetValue(e, out var name) && name == key)
                ?? Visible(Top).OfType<T>().FirstOrDefault(e => Text(e) == key)
                ?? throw new ArgumentException($"no such {typeof(T).Name.ToLowerInvariant()}: {key}");
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible) yield break;
            yield return element;
            if (element is ListView) yield break;
            foreach (var child in ((IElementController)element).LogicalChildren.SelectMany(Visible))
            {
                yield return child;
            }
        }

        static string Text(Element element) => element switch
        {
            Label label => label.Text,
            Entry entry => entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text,
            Picker picker => picker.SelectedItem as string,
            Button button => button.Text ?? (button.ImageSource as FileImageSource)?.File,
            Slider slider => FormattableString.Invariant($"{slider.Value} ({slider.Minimum}-{slider.Maximum})"),
            Image image => (image.Source as FileImageSource)?.File,
            _ => null
        };

        static void Show()
        {
            shown = Top;
            Console.WriteLine("== " + shown.GetType().Name);
            var names = Names();
            foreach (var element in Visible(shown))
            {
                var kind = element.GetType().Name.ToLowerInvariant();
                var name = names.TryGetValue(element, out var n) ? " " + n : "";
                if (element is ListView list)
                {
                    Console.WriteLine($"list{name}:");
                    for (var row = 1; row <= list.TemplatedItems.Count; row++)
                    {
                        Console.WriteLine($"  {row}: " + string.Join(" | ", Visible(Cell(list, row)).OfType<Label>().Select(Text)));
                    }
                }
                else if (element is ActivityIndicator indicator)
                {
                    if (indicator.IsRunning) Console.WriteLine("busy");
                }
                else if (element is Entry entry)
                {
                    Console.WriteLine($"entry{name} ({entry.Placeholder}): {Text(entry)}");
                }
                else if (Text(element) != null || element is Label || element is Button)
                {
                    Console.WriteLine($"{kind}{name}: {Text(element)}");
                }
            }
        }

        class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));
        }

        public bool IsInvokeRequired => Thread.CurrentThread != uiThread;

        /// <summary>
        /// Queued work runs only when Main calls RunQueued, between commands and during wait, and
        /// not as soon as the thread is free, as it would on a platform's main thread.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action) => queue.Add(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => queue.Add(() =>
            {
                if (callback()) return;
                timer.Dispose();
                lock (timers) timers.Remove(timer);
            }), null, interval, interval);
            lock (timers) timers.Add(timer);
        }

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// Every NamedSize gives 14 here, where a platform gives a size that depends on the
        /// NamedSize.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        /// <summary>
        /// Every named color is Color.Default here, where a platform looks the name up among its
        /// own colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        /// <summary>
        /// Matches none of Device's platform names such as Device.Android, so no platform-specific
        /// branch on Device.RuntimePlatform is taken.
        /// </summary>
        public string RuntimePlatform => "FormsHost";

        /// <summary>
        /// Every view measures as zero by zero here, since no native control exists to measure as
        /// on a platform.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        public void QuitApplication() => Environment.Exit(0);

        public void killApp() => Environment.Exit(0);

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>
        /// Throws where a platform returns its ticker, so Forms animations, which run on that
        /// ticker, cannot run here.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Task<System.IO.Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
    }
}
