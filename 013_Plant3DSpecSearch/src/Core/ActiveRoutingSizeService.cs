/*
 * Watches the piping routing size chosen in Plant's UI settings and raises SizeChanged when the
 * parsed value differs from the last one published. Start subscribes to document activation and
 * destruction, hooks the active document's command events, starts a 500 ms poll and queues an
 * immediate refresh. Changes to the nominal-diameter or piping-spec setting, and every command
 * start, end, cancel or failure, also queue a refresh. All paths end in PublishIfChanged, which
 * reads CurrentSize and compares it with the last published value. A generation counter, bumped by
 * Start and Stop, lets refreshes queued in an earlier session drop out.
 */
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.P3dUI;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DSpecSearch.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DSpecSearch.Core;

// Observes the routing size selected in the piping UI settings. It only reads CurrentSize and
// never writes it.
internal sealed class ActiveRoutingSizeService : IDisposable
{
    /// <summary>
    /// Captured from the constructing thread; CurrentSize, Start and the timer all check or use
    /// this dispatcher, so construction and Start must happen on the same thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    // Polls the UI-settings value every 500 ms while the service is started.
    private readonly DispatcherTimer _timer;

    private UISettings? _settings;
    private Document? _document;
    /// <summary>
    /// Last value handed to subscribers; it is null both before the first publish and when no size
    /// resolves, so going from nothing to nothing raises no event.
    /// </summary>
    private QuickAccessNominalSize? _lastObserved;
    private bool _settingsSubscribed;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Collapses a burst of triggers into a single pending dispatcher callback.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Incremented by Start and Stop; a queued refresh whose captured generation no longer matches
    /// is discarded.
    /// </summary>
    private int _generation;

    public ActiveRoutingSizeService()
    {
        // Background priority keeps ticks behind input and rendering work on the dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _timer.Tick += TimerTick;
    }

    public event Action? SizeChanged;

    public QuickAccessNominalSize? CurrentSize
    {
        get
        {
            // Callers off the captured thread get null instead of touching AutoCAD or settings
            // objects.
            if (_disposed || !_dispatcher.CheckAccess())
            {
                return null;
            }

            try
            {
                // An active document and an open project with a Piping part are required.
                if (Application.DocumentManager.MdiActiveDocument is null
                    || PlantApplication.CurrentProject?.ProjectParts?["Piping"] is null)
                {
                    return null;
                }

                // Lazily creates the settings object; once started, this also subscribes to its
                // change event.
                EnsureSettings();
                var raw = _settings?.CurrentSize?.Trim() ?? "";
                if (raw.Length == 0)
                {
                    return null;
                }

                // The parsed unit goes through CanonicalUnit, so only millimetre or inch spellings
                // survive; any other unit, or a value that is zero, negative, NaN or infinite,
                // yields null.
                NominalDiameter parsed = NominalDiameter.FromDisplayString((NominalDiameterMap?)null, raw);
                var unit = CanonicalUnit(parsed.Units);
                var value = parsed.Value;
                return unit is null || value <= 0 || double.IsNaN(value) || double.IsInfinity(value)
                    ? null
                    : new QuickAccessNominalSize(value, unit);
            }
            catch
            {
                // Any failure means no size resolved yet.
                return null;
            }
        }
    }

    public void Start()
    {
        // Repeated Start calls are ignored, and a disposed service cannot restart.
        if (_disposed || _started)
        {
            return;
        }
        if (!_dispatcher.CheckAccess())
        {
            throw new InvalidOperationException(
                "Routing size observation must start on the AutoCAD UI thread.");
        }

        _started = true;
        _generation++;

        EnsureSettings();
        // Cleared so the first refresh of a new session publishes whenever a size resolves, even
        // if it equals the value seen before Stop.
        _lastObserved = null;

        Application.DocumentManager.DocumentActivated += DocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed += DocumentToBeDestroyed;
        // Hooks the document active at start; later switches arrive through DocumentActivated.
        ObserveDocument(Application.DocumentManager.MdiActiveDocument);

        _timer.Start();
        QueueRefresh();
    }

    public void Stop()
    {
        if (!_started)
        {
            return;
        }

        _started = false;
        _generation++;
        // Cleared so the first QueueRefresh after a restart is not blocked by a callback that the
        // generation check will discard.
        _refreshQueued = false;
        _timer.Stop();
        Application.DocumentManager.DocumentActivated -= DocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed -= DocumentToBeDestroyed;
        ObserveDocument(null);

        // The settings object is kept for reuse; only the subscription is removed, and
        // EnsureSettings adds it again on the next Start.
        if (_settingsSubscribed && _settings is not null)
        {
            _settings.OnSettingChanged -= SettingsChanged;
            _settingsSubscribed = false;
        }
    }

    private void EnsureSettings()
    {
        try
        {
            _settings ??= new UISettings();
            // Subscription waits until the service is started, so reads of CurrentSize before
            // Start create the object without hooking its event.
            if (_started && !_settingsSubscribed)
            {
                _settings.OnSettingChanged += SettingsChanged;
                _settingsSubscribed = true;
            }
        }
        catch
        {
            // Settings-change observation is best-effort; the timer still polls the value.
        }
    }

    private void SettingsChanged(object sender, UISettings.SettingType type)
    {
        // Only these two setting types trigger a refresh; all others are ignored.
        if ((int)type == (int)UISettings.SettingType.stNomDiameter
            || (int)type == (int)UISettings.SettingType.stPipingSpec)
        {
            QueueRefresh();
        }
    }

    private void TimerTick(object? sender, EventArgs e) => PublishIfChanged();

    private void QueueRefresh()
    {
        if (!_started || _disposed || _refreshQueued)
        {
            return;
        }

        _refreshQueued = true;
        var generation = _generation;
        // Runs later at background priority instead of inside the triggering event handler.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (generation != _generation)
            {
                return;
            }

            // Cleared before publishing so a trigger raised from a SizeChanged handler can queue
            // another refresh.
            _refreshQueued = false;
            PublishIfChanged();
        });
    }

    private void PublishIfChanged()
    {
        if (!_started || _disposed)
        {
            return;
        }

        var value = CurrentSize;
        // Records compare by Value and Unit, so 150 mm followed by 150 mm is not republished,
        // while 150 mm followed by 6 in is.
        if (Equals(_lastObserved, value))
        {
            return;
        }

        _lastObserved = value;
        SizeChanged?.Invoke();
    }

    private void DocumentActivated(object? sender, DocumentCollectionEventArgs e)
    {
        ObserveDocument(e.Document);
        QueueRefresh();
    }

    private void DocumentToBeDestroyed(object? sender, DocumentCollectionEventArgs e)
    {
        // Only the observed document matters; destroying any other document leaves the hooks in
        // place.
        if (ReferenceEquals(e.Document, _document))
        {
            ObserveDocument(null);
            QueueRefresh();
        }
    }

    private void ObserveDocument(Document? document)
    {
        // Activating the already observed document is a no-op, which prevents duplicate command
        // subscriptions.
        if (ReferenceEquals(document, _document))
        {
            return;
        }

        if (_document is not null)
        {
            _document.CommandWillStart -= CommandChanged;
            _document.CommandEnded -= CommandChanged;
            _document.CommandCancelled -= CommandChanged;
            _document.CommandFailed -= CommandChanged;
        }

        _document = document;
        if (_document is not null)
        {
            _document.CommandWillStart += CommandChanged;
            _document.CommandEnded += CommandChanged;
            _document.CommandCancelled += CommandChanged;
            _document.CommandFailed += CommandChanged;
        }
    }

    private void CommandChanged(object? sender, CommandEventArgs e) => QueueRefresh();

    /// <summary>
    /// Trims and lowercases before matching, so " MM " and "Millimetres" become "mm", "Inch" and a
    /// double-quote mark become "in", and anything else, including null, gives null.
    /// </summary>
    private static string? CanonicalUnit(string? unit) =>
        unit?.Trim().ToLowerInvariant() switch
        {
            "mm" or "millimeter" or "millimetre" or "millimeters" or "millimetres" => "mm",
            "in" or "inch" or "inches" or "\"" => "in",
            _ => null
        };

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop runs while the disposed flag is still false so its unsubscription proceeds; the
        // flag then blocks CurrentSize, Start and any pending refresh.
        Stop();
        _disposed = true;
        _timer.Tick -= TimerTick;
        _settings?.Dispose();
        _settings = null;
    }
}
