// Stand-in for the phone's display and touch screen: prints the current page as text and acts on
// typed commands (tap, tap2, type, pick, back, home, resume, quit). Alerts, action sheets and the
// questions of the other stand-ins are printed with numbered choices and answered by the next line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class Screen
    {
        public static Screen Current { get; } = new Screen();

        class Dialog
        {
            public string Title, Message, Cancel;
            public string[] Choices;
            public Action<string> Answer;
        }

        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly List<object> targets = new List<object>();
        readonly List<string> messages = new List<string>();
        Application application;
        volatile bool dirty = true;

        Screen()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                var choices = alert.Accept == null ? new[] { alert.Cancel } : new[] { alert.Accept, alert.Cancel };
                Open(new Dialog { Title = alert.Title, Message = alert.Message, Choices = choices, Cancel = alert.Cancel,
                    Answer = answer => alert.SetResult(alert.Accept != null && answer == alert.Accept) });
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, sheet) =>
            {
                var choices = new[] { sheet.Destruction }.Concat(sheet.Buttons).Concat(new[] { sheet.Cancel }).Where(c => c != null).ToArray();
                Open(new Dialog { Title = sheet.Title, Choices = choices, Cancel = sheet.Cancel, Answer = sheet.SetResult });
            });
            StandIn.Phone.Ask = (question, choices) =>
            {
                var answer = new TaskCompletionSource<string>();
                UiLoop.Post(() => Open(new Dialog { Title = question, Choices = choices, Answer = a => answer.TrySetResult(a) }));
                return answer.Task;
            };
            StandIn.Phone.Show = line => { lock (messages) messages.Add(line); dirty = true; };
            global::Android.App.NotificationManager.Instance.Changed += () => dirty = true;
        }

        void Open(Dialog dialog)
        {
            dialogs.Add(dialog);
            dirty = true;
        }

        /// <summary>The terminal, once the app's console output goes to logcat.log as on Android.</summary>
        public static TextWriter Terminal { get; private set; } = Console.Out;

        /// <summary>What Android does to start the app: creates its MainLauncher activity.</summary>
        public static Screen Launch(Assembly app)
        {
            if (Console.Out == Terminal)
                Console.SetOut(TextWriter.Synchronized(new StreamWriter(Path.Combine(StandIn.Phone.Root, "logcat.log"), true) { AutoFlush = true }));
            var type = app.GetTypes().Single(t => t.GetCustomAttribute<global::Android.App.ActivityAttribute>()?.MainLauncher == true);
            UiLoop.Start();
            UiLoop.Invoke(() =>
            {
                ((global::Android.App.Activity)Activator.CreateInstance(type)).PerformCreate(null);
                return 0;
            });
            return Current;
        }

        internal void Load(Application app)
        {
            if (application != null)
            {
                Top.SendDisappearing();
                application.ModalPushed -= OnModalPushed;
                application.ModalPopped -= OnModalPopped;
                application.PropertyChanging -= OnMainPageChanging;
                application.PropertyChanged -= OnMainPageChanged;
            }
            dialogs.Clear();
            application = app;
            app.ModalPushed += OnModalPushed;
            app.ModalPopped += OnModalPopped;
            app.PropertyChanging += OnMainPageChanging;
            app.PropertyChanged += OnMainPageChanged;
            app.SendStart();
            Hook(app.MainPage);
            Appear(app.MainPage);
        }

        void OnModalPushed(object sender, ModalPushedEventArgs e)
        {
            var stack = application.MainPage.Navigation.ModalStack;
            (stack.Count > 1 ? stack[stack.Count - 2] : application.MainPage).SendDisappearing();
            Appear(e.Modal);
        }

        void OnModalPopped(object sender, ModalPoppedEventArgs e)
        {
            e.Modal.SendDisappearing();
            var stack = application.MainPage.Navigation.ModalStack;
            Appear(stack.Count > 0 ? stack[stack.Count - 1] : application.MainPage);
        }

        void OnMainPageChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage)) application.MainPage?.SendDisappearing();
        }

        void OnMainPageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Application.MainPage)) return;
            Hook(application.MainPage);
            Appear(application.MainPage);
        }

        void Hook(Page page)
        {
            if (!(page is NavigationPage navigation)) return;
            navigation.Pushed += (s, e) =>
            {
                var stack = navigation.Navigation.NavigationStack;
                if (stack.Count > 1) stack[stack.Count - 2].SendDisappearing();
                Appear(e.Page);
            };
            navigation.Popped += (s, e) => { e.Page.SendDisappearing(); Appear(navigation.CurrentPage); };
            navigation.PoppedToRoot += (s, e) => Appear(navigation.CurrentPage);
        }

        void Appear(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage navigation) navigation.CurrentPage.IsPlatformEnabled = true;
            page.SendAppearing();
            dirty = true;
        }

        /// <summary>The page on top: the last modal page, else the main page (its current page).</summary>
        public Page Top
        {
            get
            {
                var stack = application.MainPage.Navigation.ModalStack;
                var page = stack.Count > 0 ? stack[stack.Count - 1] : application.MainPage;
                return page is NavigationPage navigation ? navigation.CurrentPage : page;
            }
        }

        internal void Crash(Exception ex)
        {
            StandIn.Phone.Log("crash.log", ex.ToString());
            StandIn.Phone.Show($"[Android] error on the main thread: {ex.GetType().Name}: {ex.Message}");
        }

        // ---- the picture ----

        /// <summary>The screen as text, with a number for each element a user can act on.</summary>
        public string Text => UiLoop.Invoke(Render);

        string Render()
        {
            targets.Clear();
            var lines = new List<string>();
            lock (global::Android.App.NotificationManager.Instance.Posted)
                foreach (var n in global::Android.App.NotificationManager.Instance.Posted.Values)
                    lines.Add($"(notification) {n.Title}: {n.Text}");
            var page = Top;
            var toolbar = string.Join("  ", page.ToolbarItems.Select(item => Number(item, $"[{item.Text}]")));
            lines.Add($"== {page.Title} ==" + (toolbar.Length > 0 ? "  " + toolbar : ""));
            if (page is ContentPage content) lines.AddRange(Lines(content.Content));
            lock (messages)
            {
                lines.AddRange(messages);
                messages.Clear();
            }
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[0];
                lines.Add("+-- " + dialog.Title);
                if (!string.IsNullOrEmpty(dialog.Message)) lines.Add("| " + Flat(dialog.Message));
                if (dialog.Choices == null) lines.Add("| (type the answer; an empty line cancels)");
                else for (var i = 0; i < dialog.Choices.Length; i++) lines.Add($"| {i + 1}) {dialog.Choices[i]}");
                lines.Add("+--");
            }
            return string.Join(Environment.NewLine, lines);
        }

        string Number(object target, string text)
        {
            targets.Add(target);
            return $"{targets.Count}:{text}";
        }

        static string Flat(string text) => Regex.Replace(text.Trim(), @"\s*[\r\n]+\s*", " | ");

        static string Name(ImageSource source) => source is FileImageSource file ? Path.GetFileName(file.File) : null;

        List<string> Lines(Element element)
        {
            var lines = new List<string>();
            if (element == null || element is VisualElement v && (!v.IsVisible || v.HeightRequest == 0)) return lines;
            string token = null;
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrWhiteSpace(text)) token = Flat(text);
                    break;
                case Button button:
                    token = Number(button, $"[{button.Text ?? Name(button.ImageSource)}]");
                    break;
                case ImageButton imageButton:
                    token = Number(imageButton, $"[{Name(imageButton.Source)}]");
                    break;
                case Image image:
                    if (image.Source != null) token = $"<{Name(image.Source) ?? "image"}>";
                    break;
                case InputView input:
                    var placeholder = (input as Entry)?.Placeholder ?? (input as Editor)?.Placeholder;
                    token = Number(input, string.IsNullOrEmpty(input.Text) ? $"[____ {placeholder}]" : $"[{Flat(input.Text)}]");
                    break;
                case Picker picker:
                    var items = picker.Items.Select((item, i) => $"{i + 1} {item}");
                    token = Number(picker, $"[{picker.SelectedItem?.ToString() ?? picker.Title} v] ({string.Join(" | ", items)})");
                    break;
                case CheckBox checkBox:
                    token = Number(checkBox, checkBox.IsChecked ? "[x]" : "[ ]");
                    break;
                case Slider slider:
                    token = $"{slider.Value:0}/{slider.Maximum:0}";
                    break;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning) token = "(loading...)";
                    break;
                case ListView list:
                    Renderer(list);
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    targets.Add(list);
                    var number = targets.Count;
                    for (var i = 0; i < cells.Count; i++)
                        lines.Add($"{number}.{i + 1}: " + string.Join("  ", Lines((cells[i] as ViewCell)?.View)));
                    return lines;
                case Grid grid:
                    foreach (var row in grid.Children.GroupBy(Grid.GetRow).OrderBy(r => r.Key))
                    {
                        var parts = row.OrderBy(Grid.GetColumn).Select(Lines).ToList();
                        if (parts.Any(c => c.Count > 1)) lines.AddRange(parts.SelectMany(c => c));
                        else Join(lines, parts.SelectMany(c => c));
                    }
                    break;
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    Join(lines, stack.Children.SelectMany(Lines));
                    break;
                case Layout layout:
                    foreach (var child in ((IElementController)layout).LogicalChildren) lines.AddRange(Lines(child));
                    break;
            }
            if (element is Editor) Renderer(element);
            if (token != null) lines.Add(token);
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && !(element is Button))
            {
                var tapped = Number(view, "");
                if (lines.Count == 0) lines.Add(tapped + "(tap)");
                else lines[0] = tapped + lines[0];
            }
            return lines;
        }

        static void Join(List<string> lines, IEnumerable<string> parts)
        {
            var line = string.Join("  ", parts.Where(p => p.Length > 0));
            if (line.Length > 0) lines.Add(line);
        }

        readonly HashSet<Element> rendered = new HashSet<Element>();

        /// <summary>Creates the renderer registered for the element the first time it is shown.</summary>
        void Renderer(Element element)
        {
            // Renderers are created here only for list views and editors, the first time each one
            // is drawn. Xamarin.Forms on Android creates a renderer for every visual element of a
            // page it shows.
            if (!rendered.Add(element)) return;
            var type = Registrar.Registered.GetHandlerType(element.GetType());
            if (type != null && typeof(IVisualElementRenderer).IsAssignableFrom(type))
                ((IVisualElementRenderer)Activator.CreateInstance(type, global::Android.App.Application.Context)).SetElement((VisualElement)element);
        }

        // ---- the touch screen ----

        /// <summary>Runs one command; returns what went wrong, or null.</summary>
        public string Send(string command) => UiLoop.Invoke(() =>
        {
            dirty = true;
            if (targets.Count == 0) Render();
            var words = command.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (dialogs.Count > 0) return AnswerDialog(command.Trim());
            if (words.Length == 0) return null;
            switch (words[0])
            {
                case "back": return Back();
                case "home": application.SendSleep(); return null;
                case "resume": application.SendResume(); return null;
                case "tap":
                case "tap2":
                    return words.Length < 2 ? "tap what?" : Tap(words[1], words[0] == "tap" ? 1 : 2);
                case "type":
                    if (words.Length < 2 || !(Target(words[1]) is InputView input)) return "no text field " + (words.Length > 1 ? words[1] : "");
                    // The whole text is set in one step, so TextChanged fires once. Typing on
                    // Android changes the text, and raises the event, once per keystroke.
                    input.SetValueFromRenderer(InputView.TextProperty, words.Length > 2 ? words[2] : "");
                    return null;
                case "pick":
                    if (words.Length < 3 || !(Target(words[1]) is Picker picker) || !int.TryParse(words[2], out var k) || k < 0 || k > picker.Items.Count)
                        return "pick N k: k from 1 to the number of items, 0 for none";
                    picker.SetValueFromRenderer(Picker.SelectedIndexProperty, k - 1);
                    return null;
                default:
                    return "commands: tap N, tap N.k, tap2 N, type N text, pick N k, back, home, resume, quit";
            }
        });

        object Target(string number) => int.TryParse(number, out var n) && n >= 1 && n <= targets.Count ? targets[n - 1] : null;

        string AnswerDialog(string answer)
        {
            var dialog = dialogs[0];
            string result;
            if (answer == "back") result = dialog.Cancel;
            else if (dialog.Choices == null) result = answer.Length == 0 ? null : answer;
            else if (int.TryParse(answer, out var n) && n >= 1 && n <= dialog.Choices.Length) result = dialog.Choices[n - 1];
            else return $"answer with a number from 1 to {dialog.Choices.Length}";
            dialogs.RemoveAt(0);
            dialog.Answer(result);
            return null;
        }

        string Back()
        {
            var stack = application.MainPage.Navigation.ModalStack;
            if (stack.Count > 0)
            {
                if (!stack[stack.Count - 1].SendBackButtonPressed()) application.MainPage.Navigation.PopModalAsync();
                return null;
            }
            if (!application.MainPage.SendBackButtonPressed())
            {
                application.SendSleep();
                return "(Scout goes to the background; 'resume' brings it back)";
            }
            return null;
        }

        string Tap(string number, int taps)
        {
            var parts = number.Split('.');
            var target = Target(parts[0]);
            if (target == null) return "no element " + number;
            if (target is VisualElement element && !Reachable(element)) return null;
            if (parts.Length == 2)
            {
                if (!(target is ListView list) || !int.TryParse(parts[1], out var row)) return "no list row " + number;
                var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                if (row < 1 || row > cells.Count) return "no list row " + number;
                ((IListViewController)list).NotifyRowTapped(row - 1, cells[row - 1]);
                return null;
            }
            switch (target)
            {
                case Button button when taps == 1: ((IButtonController)button).SendClicked(); return null;
                case ImageButton imageButton when taps == 1: ((IButtonController)imageButton).SendClicked(); return null;
                case ToolbarItem item when taps == 1: ((IMenuItemController)item).Activate(); return null;
                case CheckBox checkBox when taps == 1: checkBox.SetValueFromRenderer(CheckBox.IsCheckedProperty, !checkBox.IsChecked); return null;
                case View view:
                    var gestures = view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(g => g.NumberOfTapsRequired == taps).ToList();
                    if (gestures.Count == 0) return $"element {number} takes no {(taps == 1 ? "tap" : "double tap")}";
                    foreach (var gesture in gestures) gesture.SendTapped(view);
                    return null;
                default: return $"element {number} takes no double tap";
            }
        }

        /// <summary>A touch reaches the element unless it or a parent is disabled or lets touches through.</summary>
        static bool Reachable(VisualElement element)
        {
            for (var e = element; e != null; e = e.Parent as VisualElement)
                if (!e.IsEnabled || e.InputTransparent) return false;
            return true;
        }

        // ---- the terminal ----

        /// <summary>Reads commands until the input ends or 'quit'; prints the screen when it has settled after each change.</summary>
        public void Run(TextReader input, TextWriter output)
        {
            var printer = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(100);
                    if (!dirty || DateTime.Now - UiLoop.LastWork < TimeSpan.FromMilliseconds(400)) continue;
                    dirty = false;
                    output.WriteLine();
                    output.WriteLine(Text);
                    output.Write("> ");
                    output.Flush();
                }
            }) { IsBackground = true };
            printer.Start();
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                var problem = Send(line);
                if (problem != null) output.WriteLine(problem);
            }
        }
    }
}
