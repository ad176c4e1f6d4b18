// Stand-in for the phone's UI thread: one thread that runs queued work, delayed work and timers,
// with a SynchronizationContext so that awaits in the pages come back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace PhoneHost;

public sealed class UiThread : IDispatcher, IDispatcherProvider, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "ui" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    // Every thread sees the one UI thread, as on a phone.
    public IDispatcher GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        try
        {
            _queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            // The phone was switched off: late timers and replies find no UI thread.
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? once = null;
        once = new Timer(_ => { once!.Dispose(); Dispatch(action); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>Runs work on the UI thread and waits for it, rethrowing what it throws.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired)
            return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action work) => Invoke(() => { work(); return 0; });

    public void Dispose() => _queue.CompleteAdding();

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // On a phone an exception here ends the app; the stand-in reports it and goes on.
                Console.Error.WriteLine($"[phone] unhandled: {e}");
            }
        }
    }

    private sealed class Context(UiThread ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => ui.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => ui.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            Timer? timer = null;
            timer = new Timer(_ => ui.Dispatch(() => OnTick(timer!)));
            _timer = timer;
            timer.Change(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        private void OnTick(Timer timer)
        {
            // A tick queued before Stop, or before a restart, is dropped.
            if (_timer != timer) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>Drives MAUI's animations from the UI thread, as the phone's display clock would.</summary>
public sealed class UiTicker(UiThread ui) : ITicker
{
    private IDispatcherTimer? _timer;

    public bool IsRunning => _timer?.IsRunning ?? false;
    public bool SystemEnabled => true;
    public Action? Fire { get; set; }
    public int MaxFps { get; set; } = 60;

    public void Start()
    {
        if (_timer is null)
        {
            _timer = ui.CreateTimer();
            _timer.Tick += (_, _) => Fire?.Invoke();
        }
        _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
        _timer.Start();
    }

    public void Stop() => _timer?.Stop();
}
