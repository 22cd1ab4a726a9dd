// The stand-in for the phone and its Xamarin.Forms platform (stubs/Host): no renderer can run here, so it
// starts the real App on a main-loop thread, answers what a platform answers, and shows the page on top as
// text. A person drives it with one command a line (see README); the tests drive it the same way.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Plugin.Connectivity;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public class Phone
    {
        /// <summary>
        /// Lists show a fixed eight rows at a time, whereas a real ListView shows as many rows as
        /// fit its height. So which rows are sent as appearing, and how far each "down" moves,
        /// depend on this number rather than on any screen size.
        /// </summary>
        const int RowsShown = 8;

        static MainLoop loop;
        static PropertiesStore store;
        static ClipBoard clipBoard;
        static readonly StringBuilder log = new StringBuilder();
        static readonly List<object> dialogs = new List<object>();
        static readonly object subscriber = new object();
        static readonly ConditionalWeakTable<Cell, object> appeared = new ConditionalWeakTable<Cell, object>();
        static readonly ConditionalWeakTable<ListView, StrongBox<int>> firstRow = new ConditionalWeakTable<ListView, StrongBox<int>>();
        static readonly ConditionalWeakTable<ListView, StrongBox<object>> topItem = new ConditionalWeakTable<ListView, StrongBox<object>>();

        /// <summary>Whatever the phone printed besides the screens: alerts, addresses opened, clipboard, exceptions.</summary>
        public static Action<string> Output = Console.WriteLine;

        /// <summary>Requests the school's API stand-in still has to answer; the phone is settled only when none is left.</summary>
        public static Func<int> PendingRequests = () => 0;

        static int requests;

        /// <summary>Counts the app's HTTP requests still waiting for their answer.</summary>
        class Requests : IObserver<System.Diagnostics.DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            public void OnNext(System.Diagnostics.DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                    listener.Subscribe(this, (name, a, b) => true);
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                    Interlocked.Increment(ref requests);
                else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                    Interlocked.Decrement(ref requests);
            }

            public void OnCompleted() { }

            public void OnError(Exception error) { }
        }

        public App1.App App { get; private set; }

        public ClipBoard ClipBoard => clipBoard;

        /// <summary>Starts the platform (once a process) and the app, with the properties store in the given file.</summary>
        public Phone(string propertiesFile)
        {
            if (loop == null)
            {
                ThreadPool.SetMinThreads(16, 16);
                System.Diagnostics.DiagnosticListener.AllListeners.Subscribe(new Requests());
                loop = new MainLoop();
                store = new PropertiesStore(propertiesFile);
                clipBoard = new ClipBoard(Print);
                Device.PlatformServices = new Platform(loop, Print);
                Device.Info = new PhoneScreen();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                DependencyService.RegisterSingleton<IDeserializer>(store);
                DependencyService.RegisterSingleton<App1.IClipBoard>(clipBoard);
                MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, "Xamarin.SendAlert", (page, alert) => Open(alert));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, "Xamarin.ShowActionSheet", (page, sheet) => Open(sheet));
            }
            store = new PropertiesStore(propertiesFile);
            DependencyService.RegisterSingleton<IDeserializer>(store);
            dialogs.Clear();
            Platform.Restart();
            CrossConnectivity.Current.IsConnected = true;
            CrossGeolocator.Current.StopListeningAsync();
            loop.Invoke(() => App = new App1.App(), true);
            Settle();
        }

        public static void Print(string text)
        {
            lock (log)
                log.AppendLine(text);
            Output(text);
        }

        /// <summary>Everything printed since the last call.</summary>
        public static string TakeLog()
        {
            lock (log)
            {
                var text = log.ToString();
                log.Clear();
                return text;
            }
        }

        static void Open(object dialog)
        {
            dialogs.Add(dialog);
            Print(Describe(dialog));
        }

        static string Describe(object dialog)
        {
            if (dialog is AlertArguments alert)
                return "ALERT " + alert.Title + ": " + alert.Message + (alert.Accept != null ? " [" + alert.Accept + "]" : "") + " [" + alert.Cancel + "]";
            var sheet = (ActionSheetArguments)dialog;
            return "SHEET " + sheet.Title + ": " + string.Concat((sheet.Buttons ?? Enumerable.Empty<string>()).Select(b => "[" + b + "] ")) + "[" + sheet.Cancel + "]";
        }

        /// <summary>Lets timers and replies run until the app has been quiet for a while.</summary>
        public void Settle(int maxMs = 20000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < maxMs)
            {
                Thread.Sleep(50);
                if (loop.Idle(500) && PendingRequests() == 0 && Volatile.Read(ref requests) == 0)
                    return;
            }
        }

        /// <summary>Runs one command and returns the screen it leaves.</summary>
        public string Run(string line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return Screen();
            var rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "type":
                        // The whole text is set in one step, so the app sees a single TextChanged.
                        // Typing on a real keyboard raises one per keystroke, and no Focused,
                        // Unfocused or Completed event is raised here.
                        loop.Invoke(() => Find<InputView>(words[1]).Text = words.Length > 2 ? words[2] : "", true);
                        break;
                    case "tap":
                        loop.Invoke(() => Tap(rest), true);
                        break;
                    case "select":
                        loop.Invoke(() => Select(int.Parse(rest)), true);
                        break;
                    case "down":
                        loop.Invoke(Down, true);
                        break;
                    case "menu":
                        loop.Invoke(() => ((MasterDetailPage)Top()).IsPresented = true, true);
                        break;
                    case "back":
                        loop.Invoke(Back, true);
                        break;
                    case "answer":
                        loop.Invoke(() => Answer(rest), true);
                        break;
                    case "gps":
                        loop.Invoke(() => CrossGeolocator.Current.Report(new Position(double.Parse(words[1], CultureInfo.InvariantCulture), double.Parse(words[2], CultureInfo.InvariantCulture))), true);
                        break;
                    case "offline":
                        CrossConnectivity.Current.IsConnected = false;
                        break;
                    case "online":
                        CrossConnectivity.Current.IsConnected = true;
                        break;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture)));
                        break;
                    default:
                        Print("unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                Print("cannot " + line.Trim() + ": " + (e.InnerException ?? e).Message);
            }
            Settle();
            return Screen();
        }

        /// <summary>The page on top as text; the rows it shows are sent to their lists as appearing first.</summary>
        public string Screen()
        {
            for (int i = 0; i < 10; i++)
            {
                bool sent = false;
                loop.Invoke(() => sent = Render(null), true);
                if (!sent)
                    break;
                Settle();
            }
            var text = new StringBuilder();
            loop.Invoke(() => Render(text));
            return text.ToString();
        }

        static IEnumerable<Page> Pages()
        {
            var main = Application.Current.MainPage;
            var pages = new List<Page> { main };
            pages.AddRange(main.Navigation.NavigationStack);
            pages.AddRange(main.Navigation.ModalStack);
            foreach (var page in pages.ToList())
                if (page is MasterDetailPage md)
                    pages.AddRange(new[] { md.Master, md.Detail });
            return pages.Where(p => p != null);
        }

        static Page Top()
        {
            var main = Application.Current.MainPage;
            if (main.Navigation.ModalStack.Count > 0)
                return main.Navigation.ModalStack.Last();
            return main is NavigationPage nav ? nav.CurrentPage : main;
        }

        /// <summary>What is shown of the top page: a MasterDetailPage shows its Detail, and its Master while the menu is open.</summary>
        static Page Shown()
        {
            var top = Top();
            if (top is MasterDetailPage md)
                return md.IsPresented ? md.Master : md.Detail;
            return top;
        }

        bool Render(StringBuilder text)
        {
            foreach (var page in Pages())
                page.IsPlatformEnabled = true;
            ReadNames();
            var top = Top();
            var shown = Shown();
            text?.AppendLine("== " + top.GetType().Name + (string.IsNullOrEmpty(top.Title) ? "" : ": " + top.Title) + (shown != top ? (shown == ((MasterDetailPage)top).Master ? " (menu)" : "") : ""));
            bool sent = false;
            Walk(shown, text, ref sent);
            foreach (var dialog in dialogs)
                text?.AppendLine(Describe(dialog));
            return sent;
        }

        static Dictionary<Element, string> names = new Dictionary<Element, string>();

        /// <summary>The x:Names of the top page: the fields its XAML generated.</summary>
        static void ReadNames()
        {
            var top = Top();
            names = top.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(f => f.IsDefined(typeof(System.CodeDom.Compiler.GeneratedCodeAttribute), false) && f.GetValue(top) is Element)
                .GroupBy(f => (Element)f.GetValue(top))
                .ToDictionary(g => g.Key, g => g.First().Name);
        }

        static string Name(Element element) => names.TryGetValue(element, out var name) ? name : null;

        void Walk(Element element, StringBuilder text, ref bool sent)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            var name = Name(element);
            var label = element.GetType().Name + (name != null ? " " + name : "");
            switch (element)
            {
                // Only a ContentPage has its content drawn. A TabbedPage or CarouselPage shown
                // here prints just its heading line, unlike on a phone, where its current child
                // would be visible.
                case Page page when page is ContentPage content:
                    if (content.Content != null)
                        Walk(content.Content, text, ref sent);
                    return;
                case Label l:
                    if (!string.IsNullOrEmpty(l.Text) || name != null)
                        text?.AppendLine(label + ": " + l.Text);
                    return;
                case Button b:
                    text?.AppendLine(label + " [" + b.Text + "]");
                    return;
                case InputView input:
                    text?.AppendLine(label + "=" + input.Text);
                    return;
                case Image image:
                    if (image.Source != null || name != null)
                        text?.AppendLine(label + ": " + Source(image.Source));
                    return;
                case Switch toggle:
                    text?.AppendLine(label + " " + (toggle.IsToggled ? "on" : "off"));
                    return;
                case WebView web:
                    text?.AppendLine(label + ": " + (web.Source as UrlWebViewSource)?.Url);
                    return;
                case ListView list:
                    text?.AppendLine(label + ":");
                    var rows = list.TemplatedItems;
                    var first = firstRow.GetOrCreateValue(list);
                    var top = topItem.GetOrCreateValue(list);
                    // Rows replaced from the top are a new list, shown from its first row; rows added at the end keep the place.
                    var item = rows.Count > 0 ? rows[0].BindingContext : null;
                    if (first.Value >= rows.Count || top.Value != item)
                        first.Value = 0;
                    top.Value = item;
                    for (int i = first.Value; i < Math.Min(rows.Count, first.Value + RowsShown); i++)
                    {
                        var cell = rows[i];
                        // Each cell is sent as appearing at most once in its lifetime, while a
                        // real ListView raises ItemAppearing again whenever a row comes back into
                        // view.
                        if (!appeared.TryGetValue(cell, out _))
                        {
                            appeared.Add(cell, null);
                            list.SendCellAppearing(cell);
                            sent = true;
                        }
                        text?.AppendLine("  " + (i + 1) + ". " + Row(cell));
                    }
                    if (rows.Count > first.Value + RowsShown)
                        text?.AppendLine("  (" + rows.Count + " rows: down shows more)");
                    return;
            }
            if (name != null && element is Layout)
                text?.AppendLine(label);
            foreach (var child in Children(element))
                Walk(child, text, ref sent);
        }

        /// <summary>The views of the rows the list shows.</summary>
        static IEnumerable<Element> ShownRows(ListView list)
        {
            var first = firstRow.GetOrCreateValue(list).Value;
            return list.TemplatedItems.Skip(first).Take(RowsShown).OfType<ViewCell>().Select(c => c.View);
        }

        static IEnumerable<Element> Children(Element element)
        {
            switch (element)
            {
                case ScrollView scroll: return scroll.Content != null ? new Element[] { scroll.Content } : new Element[0];
                case ContentView view: return view.Content != null ? new Element[] { view.Content } : new Element[0];
                case Layout<View> layout: return layout.Children.ToList();
                default: return new Element[0];
            }
        }

        static string Source(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                default: return source?.ToString();
            }
        }

        static string Row(Cell cell)
        {
            if (cell is TextCell textCell)
                return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail);
            var texts = new List<string>();
            if (cell is ViewCell viewCell && viewCell.View != null)
                Texts(viewCell.View, texts);
            return string.Join(" | ", texts);
        }

        static void Texts(Element element, List<string> texts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case Label l when !string.IsNullOrEmpty(l.Text): texts.Add(l.Text); break;
                case Button b: texts.Add("[" + b.Text + "]"); break;
                case Image i when i.Source != null: texts.Add(Source(i.Source)); break;
                case Switch s: texts.Add("Switch " + (s.IsToggled ? "on" : "off")); break;
            }
            foreach (var child in Children(element))
                Texts(child, texts);
        }

        /// <summary>Every visible element of the shown page, in tree order.</summary>
        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            var children = element is ContentPage page ? new[] { page.Content } : element is ListView list ? ShownRows(list) : Children(element);
            foreach (var child in children.Where(c => c != null))
                foreach (var descendant in Visible(child))
                    yield return descendant;
        }

        static T Find<T>(string what) where T : Element
        {
            var top = Top();
            ReadNames();
            if (top.FindByName(what) is T named && Visible(Shown()).Contains(named))
                return named;
            var found = Visible(Shown()).OfType<T>().FirstOrDefault(e => Name(e) == what || Shows(e, what));
            return found ?? throw new InvalidOperationException("nothing shown is " + what);
        }

        static string Text(Element element)
        {
            switch (element)
            {
                case Label l: return l.Text;
                case Button b: return b.Text;
                case Image i: return Source(i.Source);
                default: return null;
            }
        }

        /// <summary>An image is found by its file name, with or without the extension.</summary>
        static bool Shows(Element element, string what)
        {
            var text = Text(element);
            return text == what || (element is Image && text != null && System.IO.Path.GetFileNameWithoutExtension(text) == what);
        }

        static void Tap(string what)
        {
            var element = Find<Element>(what);
            // Only Clicked is raised here, whereas a real touch on a button also raises Pressed
            // and Released around it.
            if (element is Button button)
            {
                ((IButtonController)button).SendClicked();
                return;
            }
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is View view)
                {
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                    if (taps.Count > 0)
                    {
                        // Every tap recognizer of the view fires on one tap, whatever its
                        // NumberOfTapsRequired. On a phone, a recognizer that asks for two taps
                        // needs a double tap.
                        foreach (var tap in taps)
                            tap.SendTapped(view);
                        return;
                    }
                }
            }
            // a row with a switch: tapping the row toggles it, as a finger on the switch would
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                var toggle = Visible(e).OfType<Switch>().FirstOrDefault();
                if (toggle != null)
                {
                    toggle.IsToggled = !toggle.IsToggled;
                    return;
                }
            }
            throw new InvalidOperationException(what + " does not answer a tap");
        }

        static ListView ShownList() =>
            Visible(Shown()).OfType<ListView>().FirstOrDefault(l => l.TemplatedItems.Count > 0) ?? throw new InvalidOperationException("no list is shown");

        static void Select(int row)
        {
            var list = ShownList();
            var cell = list.TemplatedItems[row - 1];
            ((IListViewController)list).NotifyRowTapped(row - 1, cell);
        }

        static void Down()
        {
            var list = Visible(Shown()).OfType<ListView>().FirstOrDefault(l => l.TemplatedItems.Count > 0);
            if (list != null)
            {
                var first = firstRow.GetOrCreateValue(list);
                if (first.Value + RowsShown < list.TemplatedItems.Count)
                    first.Value += RowsShown;
            }
            var scroll = Visible(Shown()).OfType<ScrollView>().FirstOrDefault();
            if (scroll != null)
                ((IScrollViewController)scroll).SetScrolledPosition(0, Math.Max(1, scroll.ContentSize.Height - scroll.Height));
        }

        static void Back()
        {
            // The page's OnBackButtonPressed is never consulted. A real back button lets the shown
            // page handle the press first and pops only when that returns false, so a page that
            // overrides it acts differently here.
            var top = Top();
            if (dialogs.Count > 0)
            {
                var dialog = dialogs.Last();
                dialogs.Remove(dialog);
                if (dialog is AlertArguments alert)
                    alert.SetResult(false);
                else
                    ((ActionSheetArguments)dialog).SetResult(null);
            }
            else if (top is MasterDetailPage md && md.IsPresented)
                md.IsPresented = false;
            else if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                Application.Current.MainPage.Navigation.PopModalAsync();
            else
                Application.Current.MainPage.Navigation.PopAsync();
        }

        static void Answer(string button)
        {
            for (int i = dialogs.Count - 1; i >= 0; i--)
            {
                var dialog = dialogs[i];
                if (dialog is AlertArguments alert && (alert.Accept == button || alert.Cancel == button))
                {
                    dialogs.RemoveAt(i);
                    alert.SetResult(alert.Accept == button);
                    return;
                }
                if (dialog is ActionSheetArguments sheet && (sheet.Cancel == button || (sheet.Buttons ?? Enumerable.Empty<string>()).Contains(button)))
                {
                    dialogs.RemoveAt(i);
                    sheet.SetResult(button);
                    return;
                }
            }
            throw new InvalidOperationException("no open alert has " + button);
        }
    }
}
