// Stand-in for the phone's screen, keyboard and platform navigation: draws the top page as text,
// holds the modal stack behind every page's NavigationProxy.Inner, shows alerts, prompts,
// loading texts and the notification shade, creates the registered renderers for the web view
// and progress bars, and carries out the person's commands.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Acr.UserDialogs;
using Android.App;
using Plugin.Connectivity;
using Plugin.Permissions;
using Refractored.XamForms.PullToRefresh;
using StandIns;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace PhoneDevice;

/// <summary>What one drawing of the screen holds: its lines and what can be acted on.</summary>
class Drawing
{
    public readonly List<string> Lines = new();
    public readonly List<(string text, Action act)> Taps = new();
    public readonly List<(string placeholder, Entry entry)> Entries = new();
    public readonly List<(string row, Switch toggle)> Switches = new();
    public readonly List<(string text, Action select)> Items = new();
    public readonly List<WebViewRenderer> WebViews = new();
    public PullToRefreshLayout Pull;
    public TabbedPage Tabs;
}

public class Screen : INavigation
{
    readonly List<Page> modalStack = new();
    readonly List<AlertArguments> alerts = new();
    readonly Dictionary<VisualElement, IRendererStandIn> renderers = new();
    readonly object output = new();
    string shownSignature;

    public Screen()
    {
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
        {
            alerts.Add(args);
            Phone.RaiseChanged();
        });
        FormsAppCompatActivity.ApplicationLoaded += app => Prepare(app.MainPage);
    }

    Application App => FormsAppCompatActivity.Loaded;

    Page Top => modalStack.Count > 0 ? modalStack[^1] : App?.MainPage;

    // ---- INavigation: the modal stack of the app, behind every root page ----

    public IReadOnlyList<Page> ModalStack => modalStack;
    public IReadOnlyList<Page> NavigationStack => Array.Empty<Page>();

    void Prepare(Page page)
    {
        page.NavigationProxy.Inner = this;
        EnablePlatform(page);
        page.SendAppearing();
    }

    static void EnablePlatform(Element element)
    {
        if (element is VisualElement visual && element is Page)
            visual.IsPlatformEnabled = true;
        foreach (var child in ((IElementController)element).LogicalChildren)
            EnablePlatform(child);
    }

    public Task PushModalAsync(Page page) => PushModalAsync(page, true);

    /// <summary>
    /// The animated flag is ignored and the page is on top as soon as this returns; no transition
    /// is shown, unlike Xamarin.Forms on Android when animated is true.
    /// </summary>
    public Task PushModalAsync(Page page, bool animated)
    {
        Top?.SendDisappearing();
        modalStack.Add(page);
        Prepare(page);
        return Task.CompletedTask;
    }

    public Task<Page> PopModalAsync() => PopModalAsync(true);

    public Task<Page> PopModalAsync(bool animated)
    {
        if (modalStack.Count == 0)
            return Task.FromResult<Page>(null);
        var page = modalStack[^1];
        modalStack.RemoveAt(modalStack.Count - 1);
        page.SendDisappearing();
        foreach (var gone in renderers.Keys.Where(e => IsUnder(e, page)).ToList())
        {
            renderers[gone].Dispose();
            renderers.Remove(gone);
        }
        Top?.SendAppearing();
        return Task.FromResult(page);
    }

    static bool IsUnder(Element element, Element root)
    {
        for (var e = element; e != null; e = e.Parent)
            if (e == root)
                return true;
        return false;
    }

    public Task PushAsync(Page page) => throw new InvalidOperationException("PushAsync needs a NavigationPage");
    public Task PushAsync(Page page, bool animated) => PushAsync(page);
    /// <summary>
    /// These return at once and do nothing, where Xamarin.Forms on Android throws
    /// InvalidOperationException for PopAsync and PopToRootAsync outside a NavigationPage.
    /// </summary>
    public Task<Page> PopAsync() => Task.FromResult<Page>(null);
    public Task<Page> PopAsync(bool animated) => PopAsync();
    public Task PopToRootAsync() => Task.CompletedTask;
    public Task PopToRootAsync(bool animated) => Task.CompletedTask;
    public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException();
    public void RemovePage(Page page) => throw new InvalidOperationException();

    // ---- drawing ----

    Drawing Draw()
    {
        var d = new Drawing();
        var top = Top;
        if (top == null)
        {
            d.Lines.Add("(starting)");
            return d;
        }
        DrawPage(top, d);
        foreach (var alert in alerts)
            d.Lines.Add($"[alert] {alert.Title}: {alert.Message} " + string.Concat(new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $" <{b}>")));
        var dialogs = UserDialogs.Current;
        if (dialogs.Prompt is OpenPrompt prompt)
            d.Lines.Add(prompt.IsDate
                ? $"[date prompt] pick a date (yyyy-MM-dd){(prompt.DateConfig.MinimumDate is DateTime min ? ", from " + min.ToString("yyyy-MM-dd") : "")}  <OK> <Cancel>"
                : $"[prompt] {prompt.Config.Title}: {prompt.Config.Message} [{(prompt.Config.InputType == InputType.Password ? new string('*', (prompt.Config.Text ?? "").Length) : prompt.Config.Text)}]  <{prompt.Config.OkText}> <{prompt.Config.CancelText}>");
        if (CrossPermissions.Current.Open is PermissionRequest request)
            d.Lines.Add($"[permission] allow {string.Join(", ", request.Permissions)}?  <Allow> <Deny>");
        if (Activity.Current?.OpenChooser != null)
            d.Lines.Add("[file chooser] choose a file (choose PATH)");
        if (dialogs.Loading != null)
            d.Lines.Add("[loading] " + dialogs.Loading);
        lock (Phone.Shade)
            foreach (var note in Phone.Shade.Values.Where(n => n.When <= DateTime.Now).OrderBy(n => n.Id))
                d.Lines.Add($"[notification {note.Id}] {note.Title}{(note.Title != null && note.Text != null ? ": " : "")}{note.Text}"
                    + string.Concat(note.Lines.Select(l => " | " + l)) + string.Concat(note.Buttons.Keys.Select(b => $" <{b}>")));
        return d;
    }

    void DrawPage(Page page, Drawing d)
    {
        switch (page)
        {
            case TabbedPage tabs:
                d.Tabs = tabs;
                d.Lines.Add("# " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? $"[{c.Title}]" : c.Title)));
                if (tabs.CurrentPage != null)
                    DrawPage(tabs.CurrentPage, d);
                break;
            case NavigationPage navigation:
                DrawPage(navigation.CurrentPage, d);
                break;
            default:
                d.Lines.Add("## " + (page.Title ?? page.GetType().Name));
                foreach (var item in page.ToolbarItems)
                {
                    var text = item.Text ?? item.StyleId;
                    d.Lines.Add($"<{text}>");
                    d.Taps.Add((text, () => ((IMenuItemController)item).Activate()));
                }
                if (page is ContentPage content && content.Content != null)
                    DrawView(content.Content, d);
                break;
        }
    }

    void DrawView(View view, Drawing d)
    {
        if (!view.IsVisible)
            return;
        // Only progress bars and web views get a renderer here, and only once drawn while visible;
        // Xamarin.Forms on Android creates a renderer for every element of a page as it is shown.
        if (view is ProgressBar || view is Xamarin.Forms.WebView)
            EnsureRenderer(view, d);
        switch (view)
        {
            case PullToRefreshLayout pull:
                d.Pull = pull;
                if (pull.IsRefreshing)
                    d.Lines.Add("(refreshing)");
                if (pull.Content != null)
                    DrawView(pull.Content, d);
                return;
            case ScrollView scroll:
                if (scroll.Content != null)
                    DrawView(scroll.Content, d);
                return;
            case ContentView contentView:
                if (contentView.Content != null)
                    DrawView(contentView.Content, d);
                return;
            case TableView table:
                foreach (var section in table.Root)
                {
                    if (!string.IsNullOrEmpty(section.Title))
                        d.Lines.Add("== " + section.Title + " ==");
                    foreach (var cell in section)
                        DrawCell(cell, d);
                }
                return;
            case ListView list:
                DrawList(list, d);
                return;
            case StackLayout row when row.Orientation == StackOrientation.Horizontal && row.Children.All(c => !(c is Layout)):
                DrawRow(row, d);
                return;
            case Layout<View> layout:
                var children = layout is Grid
                    ? layout.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn).ToList()
                    : layout.Children.ToList();
                foreach (var child in children)
                    DrawView(child, d);
                AddTap(layout, d, null);
                return;
        }
        var line = Describe(view, d);
        if (line != null)
            d.Lines.Add(line);
    }

    void DrawRow(StackLayout row, Drawing d)
    {
        var parts = row.Children.Where(c => c.IsVisible).Select(c => Describe(c, d)).Where(t => !string.IsNullOrEmpty(t)).ToList();
        var label = row.Children.OfType<Label>().FirstOrDefault(l => l.IsVisible)?.Text ?? "";
        foreach (var toggle in row.Children.OfType<Switch>().Where(s => s.IsVisible))
            d.Switches.Add((label, toggle));
        if (parts.Count > 0)
            d.Lines.Add(AddTap(row, d, string.Join("  ", parts)));
    }

    /// <summary>A view with a tap gesture is drawn as &lt;text&gt; and can be tapped.</summary>
    string AddTap(View view, Drawing d, string text)
    {
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        if (tap == null)
            return text;
        var name = text ?? string.Join(" ", Texts(view));
        d.Taps.Add((name, () => tap.SendTapped(view)));
        if (text == null)
        {
            var index = d.Lines.FindLastIndex(l => l == name || Texts(view).Contains(l));
            if (index >= 0)
                d.Lines[index] = $"<{d.Lines[index]}>";
            return null;
        }
        return $"<{text}>";
    }

    static IEnumerable<string> Texts(Element element) => element switch
    {
        Label label => new[] { label.Text }.Where(t => !string.IsNullOrEmpty(t)),
        _ => ((IElementController)element).LogicalChildren.SelectMany(Texts),
    };

    string Describe(View view, Drawing d)
    {
        switch (view)
        {
            case Label label:
                var text = label.Text ?? label.FormattedText?.ToString();
                if (string.IsNullOrEmpty(text))
                    return null;
                return AddTap(label, d, text);
            case Entry entry:
                d.Entries.Add((entry.Placeholder ?? "", entry));
                var shown = entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text;
                return $"[{entry.Placeholder}: {shown}]" + (entry.IsEnabled ? "" : " (locked)");
            case Button button:
                d.Taps.Add((button.Text, () => { if (button.IsEnabled) button.SendClicked(); }));
                return $"<{button.Text}>";
            case Switch toggle:
                return toggle.IsToggled ? "(on)" : "(off)";
            case Image image:
                return image.Source is FileImageSource file ? $"[image {file.File}]" : image.Source != null ? "[image]" : null;
            case ProgressBar bar:
                return $"[bar {Math.Ceiling(bar.Progress * 100)} %]";
            case ActivityIndicator busy:
                return busy.IsRunning ? "(busy)" : null;
            case Xamarin.Forms.WebView web:
                if (renderers.TryGetValue(web, out var r) && r is WebViewRenderer renderer)
                {
                    d.WebViews.Add(renderer);
                    return $"[web {renderer.Control.Url}]\n" + PageText(renderer.Control.Html);
                }
                return "[web]";
        }
        return null;
    }

    static string PageText(string html)
    {
        if (string.IsNullOrEmpty(html))
            return "(empty page)";
        var text = Regex.Replace(html, "<a [^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", m => $"[{m.Groups[2].Value} -> {WebUtility.HtmlDecode(m.Groups[1].Value)}]", RegexOptions.Singleline);
        text = Regex.Replace(text, "<(br|p|li|h[1-6]|div|tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", " ");
        var lines = WebUtility.HtmlDecode(text).Split('\n').Select(l => Regex.Replace(l, "\\s+", " ").Trim()).Where(l => l.Length > 0);
        return string.Join("\n", lines.Select(l => "  " + l));
    }

    void DrawCell(Cell cell, Drawing d)
    {
        switch (cell)
        {
            case CrewConnection.CustomCells.CollapsableViewCell collapsable when !collapsable.IsVisible:
                return;
            case ViewCell viewCell when viewCell.View != null:
                DrawView(viewCell.View, d);
                return;
            case TextCell textCell:
                d.Lines.Add(textCell.Text);
                return;
        }
    }

    void DrawList(ListView list, Drawing d)
    {
        if (list.ItemsSource == null)
            return;
        foreach (var item in list.ItemsSource)
        {
            string text;
            if (list.ItemTemplate?.CreateContent() is ViewCell cell)
            {
                cell.BindingContext = item;
                text = string.Join(" ", Texts(cell.View));
            }
            else
                text = item?.ToString();
            d.Lines.Add("- " + text);
            // Selecting only sets SelectedItem, so ItemSelected can follow but ItemTapped is never
            // raised, unlike a tap on a row in Xamarin.Forms on Android, which raises both.
            d.Items.Add((text, () => list.SelectedItem = item));
        }
    }

    void EnsureRenderer(View view, Drawing d)
    {
        if (renderers.ContainsKey(view))
            return;
        var type = Registrar.Registered.GetHandlerType(view.GetType());
        if (type == null)
            return;
        var renderer = (IRendererStandIn)Activator.CreateInstance(type, Activity.Current ?? (Android.Content.Context)Android.App.Application.Context);
        renderers[view] = renderer;
        renderer.SetElement(view);
    }

    // ---- the person's commands ----

    public void Run()
    {
        new Thread(WatchForChanges) { IsBackground = true }.Start();
        WaitForQuiet();
        Print();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            lock (output)
                Console.WriteLine("> " + line);
            if (line == "quit")
                break;
            var (command, rest) = Split(line);
            if (command == "wait")
            {
                Wait(rest);
                continue;
            }
            string error = null;
            MainLoop.Invoke(() => error = Execute(command, rest));
            if (error != null)
                lock (output)
                    Console.WriteLine("! " + error);
            WaitForQuiet();
            Print();
        }
        MainLoop.Invoke(Activity.DestroyAll);
        lock (output)
            Console.WriteLine("(the app was closed)");
        Console.Out.Flush();
    }

    static (string, string) Split(string line)
    {
        var space = line.IndexOf(' ');
        return space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim());
    }

    static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    string Execute(string command, string rest)
    {
        var d = Draw();
        switch (command)
        {
            case "screen":
                return null;
            case "tap":
            {
                var target = d.Taps.FirstOrDefault(t => Same(t.text, rest));
                if (target.act == null)
                    target = d.Taps.FirstOrDefault(t => t.text != null && t.text.Contains(rest, StringComparison.OrdinalIgnoreCase));
                if (target.act == null)
                    return $"nothing to tap called '{rest}'";
                target.act();
                return null;
            }
            case "type":
            case "done":
            {
                var match = d.Entries.FirstOrDefault(e => rest.StartsWith(e.placeholder + " ", StringComparison.OrdinalIgnoreCase) || Same(e.placeholder, rest));
                if (match.entry == null)
                    return $"no field for '{rest}'";
                if (command == "done")
                {
                    match.entry.SendCompleted();
                    return null;
                }
                if (!match.entry.IsEnabled)
                    return $"the field '{match.placeholder}' is locked";
                ((IElementController)match.entry).SetValueFromRenderer(Entry.TextProperty, rest.Length > match.placeholder.Length ? rest[(match.placeholder.Length + 1)..] : "");
                return null;
            }
            case "toggle":
            {
                var match = d.Switches.FirstOrDefault(s => Same(s.row, rest));
                if (match.toggle == null)
                    return $"no switch in a row '{rest}'";
                ((IElementController)match.toggle).SetValueFromRenderer(Switch.IsToggledProperty, !match.toggle.IsToggled);
                return null;
            }
            case "tab":
            {
                var page = d.Tabs?.Children.FirstOrDefault(c => Same(c.Title, rest));
                if (page == null)
                    return $"no tab '{rest}'";
                d.Tabs.CurrentPage = page;
                return null;
            }
            case "back":
            {
                var top = Top;
                if (top != null && !top.SendBackButtonPressed())
                {
                    if (modalStack.Count > 0)
                        PopModalAsync();
                    else
                        return "(back on the first page: the app goes to the background)";
                }
                return null;
            }
            case "refresh":
                if (d.Pull == null)
                    return "nothing to pull here";
                d.Pull.Pull();
                return null;
            case "select":
            {
                var item = d.Items.FirstOrDefault(i => Same(i.text, rest));
                if (item.select == null)
                    return $"no list item '{rest}'";
                item.select();
                return null;
            }
            case "answer":
                return Answer(rest);
            case "wifi":
                CrossConnectivity.Current.SetWifi(Same(rest, "on"));
                return null;
            case "notification":
            {
                ShadeEntry note;
                lock (Phone.Shade)
                    note = Phone.Shade.Values.FirstOrDefault(n => n.When <= DateTime.Now && n.Buttons.Keys.Any(b => b.Contains(rest, StringComparison.OrdinalIgnoreCase)));
                if (note == null)
                    return $"no notification with a button '{rest}'";
                note.Buttons.First(b => b.Key.Contains(rest, StringComparison.OrdinalIgnoreCase)).Value();
                return null;
            }
            case "web":
            case "download":
            {
                var web = d.WebViews.FirstOrDefault();
                if (web == null)
                    return "no web view on the screen";
                web.FollowLink(rest);
                return null;
            }
            case "choose":
            {
                var activity = Activity.Current;
                if (activity?.OpenChooser == null)
                {
                    var web = d.WebViews.FirstOrDefault();
                    if (web?.Control.ChromeClient == null)
                        return "no file chooser open";
                    web.Control.ChromeClient.OnShowFileChooser(web.Control, new ChosenFile(), new Android.Webkit.WebChromeClient.FileChooserParams());
                }
                activity?.AnswerChooser(Same(rest, "cancel") ? null : Path.GetFullPath(rest));
                return null;
            }
        }
        return $"unknown command '{command}'";
    }

    /// <summary>What the web page's file input receives.</summary>
    class ChosenFile : Android.Webkit.IValueCallback
    {
        public void OnReceiveValue(object value) =>
            Phone.Print("[web page receives file] " + (value is Android.Net.Uri[] files ? string.Join(", ", files.Select(f => f.ToString())) : "nothing"));
    }

    string Answer(string rest)
    {
        if (CrossPermissions.Current.Open is PermissionRequest request)
        {
            request.Answer(Same(rest, "Allow"));
            return null;
        }
        var alert = alerts.FirstOrDefault(a => Same(a.Accept, rest) || Same(a.Cancel, rest));
        if (alert != null)
        {
            alerts.Remove(alert);
            alert.SetResult(alert.Accept != null && Same(alert.Accept, rest));
            return null;
        }
        if (UserDialogs.Current.Prompt is OpenPrompt prompt)
        {
            var okText = prompt.IsDate ? "OK" : prompt.Config.OkText;
            var cancelText = prompt.IsDate ? "Cancel" : prompt.Config.CancelText;
            if (Same(rest, cancelText) || Same(rest, "cancel"))
                prompt.Answer(false, null);
            else if (Same(rest, okText))
                prompt.Answer(true, prompt.IsDate ? prompt.DateConfig.MinimumDate?.ToString("yyyy-MM-dd") : prompt.Config.Text);
            else
                prompt.Answer(true, rest);
            return UserDialogs.Current.Prompt == prompt ? $"'{rest}' is not a date this prompt takes" : null;
        }
        return alerts.Count == 0 ? "no alert or prompt open" : $"the alert has no button '{rest}'";
    }

    // ---- printing ----

    string Text()
    {
        string text = null;
        MainLoop.Invoke(() => text = string.Join("\n", Draw().Lines));
        return text;
    }

    void Print()
    {
        var text = Text();
        lock (output)
        {
            shownSignature = Signature();
            Console.WriteLine("---- screen ----");
            Console.WriteLine(text);
            Console.WriteLine("----------------");
            Console.Out.Flush();
        }
    }

    /// <summary>What makes the person look again: another page, alert, prompt, loading text or notification.</summary>
    string Signature()
    {
        string signature = null;
        MainLoop.Invoke(() =>
        {
            var d = Draw();
            signature = string.Join("|", d.Lines.Where(l => l.StartsWith("[") || l.StartsWith("#") || l.StartsWith("<")).Select(l => Regex.Replace(l, "\\d", "")));
        });
        return signature;
    }

    static void WaitForQuiet()
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until && (MainLoop.Busy || DateTime.UtcNow - MainLoop.LastWork < TimeSpan.FromMilliseconds(400)))
            Thread.Sleep(50);
    }

    void WatchForChanges()
    {
        while (true)
        {
            Thread.Sleep(300);
            if (MainLoop.Busy || DateTime.UtcNow - MainLoop.LastWork < TimeSpan.FromMilliseconds(400))
                continue;
            if (Signature() != shownSignature)
                Print();
        }
    }

    void Wait(string rest)
    {
        var match = Regex.Match(rest, "^(.*?)(?:\\s+(\\d+))?$");
        var text = match.Groups[1].Value;
        var seconds = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 15;
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Text().Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                WaitForQuiet();
                Print();
                return;
            }
            Thread.Sleep(200);
        }
        lock (output)
            Console.WriteLine($"! waited {seconds} s and '{text}' is not on the screen");
        Print();
    }
}
