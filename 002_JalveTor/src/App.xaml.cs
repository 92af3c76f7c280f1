/*
 * Limits the app to one instance per session. The first launch owns a named mutex and an
 * auto-reset named event, and a background thread waits on the event to bring the main window
 * forward. A later launch sets the event and shuts down. On exit the thread is cancelled and the
 * handles are released.
 */
using System.Threading;
using System.Windows;

namespace JalveTor;

public partial class App : Application
{
    private Mutex? _mutex;
    private EventWaitHandle? _show;
    private CancellationTokenSource? _cts;
    private const string MutexName = @"Local\JalveTor.SingleInstance";
    private const string ShowEventName = @"Local\JalveTor.Show";

    protected override void OnStartup(StartupEventArgs e)
    {
        // The mutex is created already owned. createdNew is false when another process in this
        // session already holds the name.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            // Already running: ask it to come forward, then exit.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
            Shutdown();
            return;
        }

        // With AutoReset, each Set releases one wait and resets itself, so each later launch
        // triggers one bring-to-front.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var waitThread = new Thread(() =>
        {
            while (!token.IsCancellationRequested)
            {
                bool signalled;
                // The 500 ms timeout makes the loop recheck cancellation twice a second. If the
                // handle has been disposed, the wait throws and the loop ends.
                try { signalled = _show.WaitOne(500); }
                catch { break; }
                if (signalled)
                {
                    // Invoke runs BringToFront on the UI thread, where window members must be
                    // touched.
                    try { Dispatcher.Invoke(BringToFront); } catch { }
                }
            }
        })
        { IsBackground = true, Name = "PritaTia single instance" };
        waitThread.Start();

        base.OnStartup(e);
    }

    /// <summary>
    /// Restores and focuses the already-running main window for a second
    /// launch instead of exiting silently.
    /// </summary>
    private void BringToFront()
    {
        var window = MainWindow;
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        // Setting Topmost on and then off raises the window above others without leaving it
        // pinned.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _cts?.Cancel();
        _show?.Dispose();
        // ReleaseMutex throws when the calling thread doesn't own the mutex, so the call is
        // wrapped before the handle is disposed.
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
