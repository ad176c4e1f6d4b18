// Stand-in for the phone: loads the app through MauiProgram as the OS would, shows its screen as
// text and feeds it the person's touches, keys, NFC taps and alert answers.
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using TaxiDriverApp;
using TaxiDriverApp.Services;

namespace PhoneHost;

public sealed class Phone : IDisposable
{
    private readonly TextWriter _out;
    private readonly object _printing = new();
    private readonly Thread _watcher;
    private readonly IMauiContext _context;
    private readonly Shell _shell;
    private string? _printedRoute;
    private bool _stopped;
    private (AlertArguments Args, TaskCompletionSource<bool> Answer)? _alert;

    public UiThread Ui { get; } = new();
    public PhoneNfc Nfc { get; }
    public PhoneCamera Camera { get; }

    /// <summary>What the phone itself said: installer, NFC settings, refused input.</summary>
    public List<string> Log { get; } = [];

    /// <param name="home">The phone's own storage: secure storage and the app's cache folder.</param>
    public Phone(string home, TextWriter output)
    {
        _out = output;
        Nfc = new PhoneNfc(Say);
        DispatcherProvider.SetCurrent(Ui);
        Camera = Device.Install(home, Say);
        // The app's memory starts empty, as in a new process.
        AppState.Current.Reset();
        TaxiDriverApp.Pages.DriverSession.Clear();

        (_context, _shell) = Ui.Invoke(() =>
        {
            var builder = MauiProgram.CreateBuilder();
            builder.Services.AddSingleton<INfcReader>(Nfc);
            builder.Services.AddSingleton<ITicker>(new UiTicker(Ui));
            builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>(
                "Microsoft.Maui.Controls.DisplayAlert", (_, _) => ShowAlert);
            var services = builder.Build().Services;
            var context = new MauiContext(services);

            var app = (Application)services.GetRequiredService<IApplication>();
            Application.Current = app;
            var window = (Window)((IApplication)app).CreateWindow(null);
            window.Handler = new PhoneHandler(context);
            var shell = (Shell)window.Page!;
            shell.Handler = new PhoneHandler(context);
            // The platform creates each shell item's page as it is shown; the shell's navigation
            // waits for that page to load before it completes.
            shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentState))
                    Ui.Dispatch(ShowCurrentPage);
            };
            return (context, shell);
        });
        Ui.Invoke(ShowCurrentPage);
        _watcher = new Thread(Watch) { IsBackground = true };
        _watcher.Start();
    }

    public string Route => Ui.Invoke(() =>
        _shell.Navigation.ModalStack.LastOrDefault() is { } modal
            ? "modal " + modal.GetType().Name
            : _shell.CurrentState?.Location.OriginalString ?? "");

    /// <summary>The app's services, as MauiProgram built them.</summary>
    public IServiceProvider Services => _context.Services;

    /// <summary>Runs one command, waits for the screen to settle and prints it.</summary>
    public string Run(string command)
    {
        Do(command);
        return Print();
    }

    /// <summary>Runs one command without waiting for what follows from it.</summary>
    public void Do(string command)
    {
        var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;
        var arg = parts.Length > 1 ? parts[1] : "";
        var rest = parts.Length > 2 ? parts[2] : "";
        switch (parts[0])
        {
            case "type":
                Ui.Invoke(() => { if (Find<Entry>(arg) is { } entry) entry.Text = rest; });
                break;
            case "done":
                Ui.Invoke(() => Find<Entry>(arg)?.SendCompleted());
                break;
            case "tap":
                Ui.Invoke(() => Tap(arg));
                break;
            case "back":
                Ui.Invoke(() => { if (!_shell.SendBackButtonPressed()) Say("back: the app leaves the screen"); });
                break;
            case "nfc":
                Ui.Invoke(() => NfcCommand(arg));
                break;
            case "photo":
                Camera.Show(command.Trim()["photo".Length..].Trim());
                break;
            case "alert":
                Ui.Invoke(() => Answer(arg == "yes"));
                break;
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)));
                break;
            case "screen":
                break;
            default:
                Say($"unknown command: {parts[0]} (type, done, tap, back, nfc, photo, alert, wait, screen, quit)");
                break;
        }
    }

    /// <summary>Waits until the screen shows the text; the screen, or an exception that holds it.</summary>
    public string WaitFor(string text, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var screen = Screen();
            if (screen.Contains(text))
                return screen;
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"'{text}' did not show in {seconds} s; the screen:\n{screen}");
            Thread.Sleep(50);
        }
    }

    /// <summary>The route, then the page's visible content in order, then any alert.</summary>
    public string Screen() => Ui.Invoke(() =>
    {
        var page = Current();
        var text = new StringBuilder($"== {Route}\n");
        if (page is not null)
        {
            var unnamed = 0;
            Draw(page, NamesOf(page), text, ref unnamed);
        }
        if (_alert is { } alert)
            text.Append($"[alert] {alert.Args.Title}: {alert.Args.Message} [yes: {alert.Args.Accept}] [no: {alert.Args.Cancel}]\n");
        return text.ToString();
    });

    public void Dispose()
    {
        _stopped = true;
        Ui.Dispose();
    }

    private void Say(string line)
    {
        lock (Log)
            Log.Add(line);
        _out.WriteLine($"[phone] {line}");
    }

    /// <summary>What the platform does on each navigation: creates the shell content's page,
    /// joins it to the screen and lets it appear.</summary>
    private void ShowCurrentPage()
    {
        if (_shell.CurrentItem?.CurrentItem?.CurrentItem is not IShellContentController content)
            return;
        var page = content.GetOrCreateContent();
        page.Handler ??= new PhoneHandler(_context);
    }

    /// <summary>The page on the screen: the top modal page, else the shell's, created if the
    /// navigation that shows it is still under way.</summary>
    private Page? Current()
    {
        ShowCurrentPage();
        return _shell.Navigation.ModalStack.LastOrDefault() ?? _shell.CurrentPage;
    }

    private Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var answer = new TaskCompletionSource<bool>();
        _alert = (args, answer);
        return answer.Task;
    }

    private void Answer(bool yes)
    {
        if (_alert is not { } alert)
        {
            Say("no alert is open");
            return;
        }
        _alert = null;
        alert.Answer.SetResult(yes);
    }

    private void NfcCommand(string arg)
    {
        switch (arg)
        {
            case "on": Nfc.Availability = NfcAvailability.Ready; break;
            case "off": Nfc.Availability = NfcAvailability.Disabled; break;
            case "missing": Nfc.Availability = NfcAvailability.NotSupported; break;
            default: Nfc.Tap(arg); break;
        }
    }

    private void Tap(string name)
    {
        if (Find<Button>(name) is not { } button)
            return;
        if (!button.IsEnabled)
            Say($"{name} is disabled");
        else
            button.SendClicked();
    }

    /// <summary>A named element of the current page (its x:Name), or an unnamed button by its number.</summary>
    private T? Find<T>(string name) where T : VisualElement
    {
        if (Current() is not { } page)
            return null;
        var names = NamesOf(page);
        var found = names.FirstOrDefault(n => n.Value == name).Key as T;
        if (found is null && int.TryParse(name, out var number))
            found = Visible(page).OfType<Button>().Where(b => !names.ContainsKey(b)).ElementAtOrDefault(number - 1) as T;
        if (found is null || !found.IsVisible)
        {
            Say($"no {typeof(T).Name.ToLowerInvariant()} {name} on this screen");
            return null;
        }
        return found;
    }

    private static Dictionary<object, string> NamesOf(Page page) =>
        page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType))
            .Select(f => (Value: f.GetValue(page), f.Name))
            .Where(f => f.Value is not null)
            .DistinctBy(f => f.Value)
            .ToDictionary(f => f.Value!, f => f.Name, ReferenceEqualityComparer.Instance);

    private static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var inner in Visible(child))
                yield return inner;
    }

    private static void Draw(Page page, Dictionary<object, string> names, StringBuilder text, ref int unnamed)
    {
        foreach (var element in Visible(page))
        {
            switch (element)
            {
                case Label { Text.Length: > 0 } label:
                    text.Append(label.Text).Append('\n');
                    break;
                case Entry entry:
                    text.Append($"[entry {names.GetValueOrDefault(entry, "?")}: {entry.Text}");
                    text.Append(string.IsNullOrEmpty(entry.Text) && !string.IsNullOrEmpty(entry.Placeholder) ? $"({entry.Placeholder})]\n" : "]\n");
                    break;
                case Button button:
                    var name = names.TryGetValue(button, out var n) ? n : (++unnamed).ToString();
                    text.Append($"[button {name}: {button.Text}{(button.IsEnabled ? "" : " (disabled)")}]\n");
                    break;
                case ProgressBar bar:
                    text.Append($"[progress {bar.Progress:P0}]\n");
                    break;
                case ActivityIndicator { IsRunning: true }:
                    text.Append("[busy]\n");
                    break;
            }
        }
    }

    /// <summary>Prints the screen once it has held still for a moment and shows no busy sign (or
    /// after 10 s), so that the next command meets what the person would see.</summary>
    private string Print()
    {
        lock (_printing)
        {
            var screen = Screen();
            var still = DateTime.UtcNow;
            var until = DateTime.UtcNow.AddSeconds(10);
            while ((DateTime.UtcNow - still < TimeSpan.FromMilliseconds(500)
                    || screen.Contains("[busy]") || screen.Contains(Strings.PleaseWait))
                   && DateTime.UtcNow < until)
            {
                Thread.Sleep(50);
                var now = Screen();
                if (now != screen)
                    (screen, still) = (now, DateTime.UtcNow);
            }
            _printedRoute = Route;
            _out.Write(screen);
            _out.Flush();
            return screen;
        }
    }

    /// <summary>Prints the new screen after a navigation that no command waited for.</summary>
    private void Watch()
    {
        while (!_stopped)
        {
            Thread.Sleep(200);
            try
            {
                lock (_printing)
                    if (!_stopped && Route != _printedRoute)
                        Print();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
        }
    }
}
