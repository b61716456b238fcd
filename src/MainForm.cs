using ScottPlot.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Task = System.Threading.Tasks.Task;
using Button = System.Windows.Forms.Button;
using Timer = System.Windows.Forms.Timer;

namespace UpsMonitor;

public partial class MainForm : Form
{
    private const int SidebarWidth = 196, SidebarDividerWidth = 1, HeaderHeight = 144;
    private const int PageContentWidth = 927, PageX = 24;
    private const int DesignWidth = SidebarWidth + SidebarDividerWidth + PageContentWidth; // 1124
    /// <summary>
    /// 144 header plus 659 page area gives 803. With DesignWidth this makes a 1124 x 803 layout
    /// that the pixel constants above are measured against.
    /// </summary>
    private const int DesignHeight = HeaderHeight + 659;
    private readonly float _dpiScale;
    private float _postConstructionUiScale = 1f;

    private readonly Timer _pollTimer;
    private readonly Timer _autoReconnectTimer;
    private bool _suppressAutoReconnect = false;
    private IUpsTransport _transport;
    private bool _connected;
    private int _consecutivePollFailures = 0;
    private bool _pollInFlight = false;
    // Monotonically increases every time the user manually connects/disconnects. A poll tick
    // captured the epoch BEFORE its first await; if it finishes and the epoch has since advanced,
    // the results are dropped — the user has moved on and stale data would pollute UI / triggers.
    private int _connectionEpoch = 0;
    private int _consecutiveFullScanFailures = 0;
    // Temporarily disabled because a UPS reset can leave the old HID handle invalid even after
    // Windows powers the port back up. Keep the recovery code in place, but do not run it until we
    // have an application-level reconnect step.
    private const bool HardResetFeatureEnabled = false;
    private const int HardResetFailureThreshold = 2;       // fallback: every N full-scan failures, reset
    private const int ResetInitialWaitSeconds = 5;        // give Windows a moment after re-enumeration
    /// <summary>
    /// Together with the 5 s initial wait, a reset can hold recovery for about 25 s. At a 1 s gap
    /// that allows roughly 20 open attempts.
    /// </summary>
    private const int ResetVerifyBudgetSeconds = 20;       // total time to retry transport-open after reset
    private const int ResetVerifyRetryGapSeconds = 1;      // pause between transport-open retries
    private bool _hardResetInProgress = false;
    // Rolling record of recent full-scan durations (seconds) used to compute an adaptive reset
    // threshold — we want the penalty-box trigger to fire after a couple of *typical* full scans
    // have elapsed, not after a fixed wall-clock interval that's too short for slow USB enumeration.
    private readonly List<double> _fullScanAttemptDurationsSeconds = new()
    {
        // Seed with a realistic worst-case so the first reset trigger has a sensible threshold.
        30.0, 30.0,
    };
    /// <summary>
    /// Name under which the USB reset task is registered. Anything that creates or removes the task
    /// must use this exact string.
    /// </summary>
    private const string UsbResetTaskName = "ZenriVelResetUsb";
    /// <summary>
    /// Resolved under the per-user local application data folder on every access, so each Windows
    /// account gets its own location.
    /// </summary>
    private static string UsbResetDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenriVel");
    private static string UsbResetScriptPath => Path.Combine(UsbResetDirectory, "reset-usb.ps1");

    // Serializes command I/O on the shared transport so a poll tick never runs concurrently
    // with another command sequence.
    private readonly SemaphoreSlim _transportLock = new(1, 1);
    /// <summary>
    /// DateTime.MinValue stands for "no command yet". The gap measured from it is far above the 500
    /// ms minimum, so the first command is not held back.
    /// </summary>
    private DateTime _lastCommandCompletedAt = DateTime.MinValue;
    private const int MinInterCommandGapMs = 500;  // minimum pause between consecutive commands
    private DateTime? _selfTestGraceUntil = null;
    private DateTime? _connectGraceUntil = null;
    private bool _firstPollSucceeded = false;
    private bool _batteryLowTestActive = false;
    private DateTime? _batteryLowTestStartedAt = null;
    /// <summary>
    /// Upper bound on the battery-low test grace, counted from _batteryLowTestStartedAt.
    /// </summary>
    private const int BatteryLowTestMaxGraceMinutes = 60;
    /// <summary>
    /// This counts failed polls rather than seconds, so the time it covers depends on how often
    /// polls run.
    /// </summary>
    private const int MaxConsecutivePollFailuresBeforeAutoDisconnect = 15;
    // A continuous streak of poll failures this long (~20 s) just changes the UI status to
    // "Communication error" — the device is still present, the cable is just unstable.
    private const int SoftFailureMessageThresholdSeconds = 20;
    // When the device becomes unresponsive, perform a single transport reset at this point
    // (and once more every SubsequentResetIntervalSeconds afterwards) to clear a stuck
    // transport-side read pump without disconnecting the session. User still sees "Communication
    // error" until a successful QS / QGS comes back.
    private const int TransportResetThresholdSeconds = 6;
    /// <summary>
    /// Taken with the 6 s threshold above, a failing streak gets transport resets at about 6, 9,
    /// 12, 15 and 18 s, all before the 20 s point at which the status text changes.
    /// </summary>
    private const int SubsequentResetIntervalSeconds = 3;
    private bool _hasResetSinceLastSuccess = false;
    // The soft-failure window: TransportResetThresholdSeconds until the first reopen, then
    // SubsequentResetIntervalSeconds until a poll succeeds.
    private int ResetThresholdSeconds => _hasResetSinceLastSuccess ? SubsequentResetIntervalSeconds : TransportResetThresholdSeconds;
    // Continuous *unresponsive* streak that signals a cable/adapter actually got pulled — no poll
    // has been getting a response for this long, so there is almost certainly nothing left to
    // talk to.  Hard-disconnect early rather than waiting for the 15-failure threshold.
    private const int NoResponseDisconnectThresholdSeconds = 3;
    /// <summary>
    /// Null means no soft-failure streak is being timed.
    /// </summary>
    private DateTime? _softFailureStreakStartedAt = null;
    /// <summary>
    /// Null means no no-response streak is being timed.
    /// </summary>
    private DateTime? _noResponseStreakStartedAt = null;
    private string _connectedDeviceLabel;
    private double? _ratedBatteryVoltage;
    private double? _ratedVoltage;
    private double? _ratedCurrent;
    private double? _ratedFrequency;
    private string _upsVersionText;

    // Grace window at the start of a session during which a brand error is not yet
    // treated as definitive.
    private DateTime? _brandLockGraceUntil = null;
    private bool _brandLockTriggered = false;
    private readonly Panel _headerPanel;
    private readonly Panel _headerBottomBorder;
    private readonly PictureBox _picLogo;
    private readonly Label _lblLogoFallback;
    private Image _logoImage;
    private readonly Label _lblDeviceSub;
    private readonly Panel _headerRightPanel;
    private readonly Button _btnConnect;
    private readonly Button _btnLanguage;
    private readonly ContextMenuStrip _languageMenu;
    private readonly DotIndicator _dotConnection;
    private readonly Label _lblConnectionStatus;
    private readonly TextBox _txtEventLog;
    private readonly SidebarNav _sidebarNav;
    private readonly Panel _sidebarDivider;
    private readonly Panel _pageHost;
    private readonly Panel _pageCurrentStatus;
    private readonly SegmentedTabControl _subTabBar;
    private readonly Panel _subPageHost;
    private readonly Panel _pageDiagram, _pageGauges, _pageTrend;
    private readonly Panel _pageBasicInfo, _pageDeviceControl, _pageHistory, _pageSchedule;
    private readonly Panel _pageShutdownSettings, _pageAlertThresholds, _pageEmailSettings;
    private Dictionary<string, Panel> _topLevelPages;
    private Panel[] _subPages;
    private readonly Panel _heroPanel;
    private readonly Label _lblHeroIcon;
    private readonly Label _lblHeroTitle;
    private readonly Label _lblHeroSubtitle;
    private Color _heroCardColor;
    private Color _heroBadgeColor;

    // Current Status controls
    private readonly PowerFlowPanel _powerFlowPanel;

    // Collection of value labels
    private Label _valInputVoltage, _valOutputVoltage, _valFrequency, _valTemperature, _valLoad;
    private Label _valBatteryVoltage;
    private readonly FlowLayoutPanel _flagsFlow;
    private DotIndicator _dotUtilityFail, _dotBatteryLow, _dotBypass, _dotFailed, _dotTest, _dotBeeper;
    private Button _btnToggleBeeper;
    private Label _lblBeeperStatus;
    private bool _beeperToggleInFlight;
    // The beeper state BEFORE the user clicked the toggle, captured so we can
    // detect silent write failures: if the UPS still reports this value after
    // the confirmation window expires, the firmware refused our write.
    private bool? _beeperExpectedPriorState;
    // Completed once the post-toggle beeper state has been observed.
    private TaskCompletionSource<bool> _beeperConfirmTcs;
    private Button _btnTogglePower;
    private bool _powerToggleInFlight;
    // What the user last requested via the power toggle, captured so the shutdown-edge detector
    // can avoid mis-classifying their own deliberate off as an unexpected event.
    private bool _powerToggleTurningOff;
    private TaskCompletionSource<bool> _powerConfirmTcs;
    private bool _shutdownWasSoftwareInitiated;
    private DotIndicator _dotLoadHigh, _dotTempHigh;

    // Edge detection — remembers the last-observed state of the load / temperature
    // warning flags so the warnings fire ONCE per upward transition instead of on
    // every poll while the breach persists.
    //
    // Init is `false`: if the monitor starts while a breach is already ongoing, this
    // fires ONE warning right away rather than silently absorbing the rest of the breach.
    private bool _previousLoadHigh;
    private bool _previousTempHigh;
    private readonly GaugeControl _gaugeInputVoltage, _gaugeOutputVoltage, _gaugeLoad;
    private readonly GaugeControl _gaugeFrequency, _gaugeTemperature, _gaugeBatteryCapacity;

    // Trend & Statistics controls
    private readonly Panel _trendListPanel, _trendStatsPanel;
    private readonly FormsPlot _trendPlot;
    private Label _trendCurrentVal, _trendMaxVal, _trendMinVal, _trendTimeVal;
    /// <summary>
    /// Key is the value stored in _selectedTrendKey. Card and ValueLabel are that metric's card
    /// in the list and its live reading.
    /// </summary>
    private readonly List<(string Key, string Label, string Unit, Color Color, Panel Card, Label ValueLabel)> _trendMetrics;
    // Hover-tooltip overlay for the selected trend chart.
    private readonly Panel _trendHoverBox;
    private ScottPlot.Plottables.VerticalLine _trendHoverLine;
    private List<MetricRecord> _trendCurrentRecords;
    private double[] _trendCurrentXs;
    private string _selectedTrendKey;
    private ScottPlot.Plottables.Marker _trendPulseMarker;
    private ScottPlot.Color _trendPulseBaseColor;
    // Pulse animation is time-driven by a stopwatch (not a per-tick step counter) so that the
    // motion speed does not depend on the timer interval or the display refresh rate.
    private readonly System.Diagnostics.Stopwatch _trendPulseClock;
    private readonly Timer _trendPulseTimer;

    // History sub-tabs (Chart | Events) and supporting controls
    private readonly SegmentedTabControl _historySubTabBar;
    private readonly Panel _historySubPageHost;
    private readonly Panel _pageHistoryChart, _pageHistoryEvents, _pageHistorySelfTest;
    private Panel[] _historySubPages;
    private readonly Label _historyLblRange;
    private readonly ComboBox _historyCmbRange;
    private readonly Button _historyBtnRefresh;
    private readonly FormsPlot _historyFormsPlot;
    private readonly Panel _historyLegendPanel;
    // Per-series visibility state for the multi-curve chart, keyed by series label.
    private readonly Dictionary<string, bool> _historySeriesVisible;
    private ScottPlot.IYAxis _historyRightAxis;
    // Hover-tooltip overlay for the History chart.
    private readonly Panel _historyHoverBox;
    private ScottPlot.Plottables.VerticalLine _historyHoverLine;
    private List<MetricRecord> _historyCurrentRecords;
    private double[] _historyCurrentXs;
    private readonly HistoryCalendarControl _historyCalendar;
    private readonly Label _historyEventsDayLabel;
    private List<EventRecord> _historyMonthEvents;
    private readonly ListView _historyLvEvents;
    private readonly ContextMenuStrip _historyEventsContextMenu;
    private readonly ListView _historyLvSelfTest;
    private readonly ContextMenuStrip _historySelfTestContextMenu;
    private readonly Panel _selfTestChartPanel;
    private readonly Label _selfTestChartLabel;
    private readonly FormsPlot _selfTestFormsPlot;

    // Basic Info controls
    private Label _infoManufacturerVal, _infoVersionVal, _infoRatedVoltageVal, _infoRatedCurrentVal, _infoRatedBatteryVal, _infoRatedFrequencyVal, _infoAppVersionVal;

    // Device Control controls
    private RadioButton _radioTest10s, _radioTestMinutes;
    private NumericUpDown _numTestMinutes;
    private RadioButton _radioTestUntilLow, _radioCancelTest;

    // Inline Message Display Control
    private readonly Panel _messagePanel;
    private readonly Panel _messageAccent;
    private readonly Label _lblMessage;

    // Track rounded buttons so we can update their border radius on DPI change
    private readonly List<(Control Button, float CornerRadius)> _roundedButtons = new();

    // Config & Settings controls
    private readonly AppSettings _settings;
    private readonly AutoShutdownMonitor _autoShutdownMonitor;
    private readonly NumericUpDown _numShutdownDelay;
    private readonly RadioButton _radioShutdownActionShutdown, _radioShutdownActionHibernate;
    // When set, after the OS shutdown completes we also switch the UPS's output off
    // after the delay selected in the combo box.
    private readonly CheckBox _chkTurnOffUpsOutput;
    private readonly ComboBox _cmbUpsOutputOffDelay;
    // Minutes after the PC shutdown at which the UPS output is switched back on.
    private const int UpsOutputRestoreMinutes = 3;
    private readonly NumericUpDown _numShutdownGraceSeconds;
    private readonly CheckBox _chkAutoStartOnBoot;

    private readonly Label _lblShutdownExample;
    private readonly NumericUpDown _numShutdownBatteryPercentThreshold;
    private readonly CheckBox _chkShutdownBatteryPercentEnabled;
    private bool _shutdownPromptOpen;
    private readonly NumericUpDown _numLoadThreshold, _numTempThreshold, _numInputVoltageThreshold, _numOutputVoltageThreshold, _numFrequencyThreshold, _numBatteryCapacityThreshold;
    private readonly CheckBox _chkLoadWarningEnabled, _chkTempWarningEnabled, _chkInputVoltageWarningEnabled, _chkOutputVoltageWarningEnabled, _chkFrequencyWarningEnabled, _chkBatteryCapacityWarningEnabled;

    // Edge-detection flags for new warnings — Load / Temperature already track
    // _previousLoadHigh / _previousTempHigh at the top of this class. Continue
    // the same pattern: false at launch so an ongoing breach fires once right
    // away rather than being silently absorbed into the running session.
    private bool _previousInputVoltageHigh;
    private bool _previousOutputVoltageHigh;
    private bool _previousFrequencyHigh;
    /// <summary>
    /// Unlike the other flags here, this one tracks a fall below its threshold, so its warning
    /// fires on the downward crossing.
    /// </summary>
    private bool _previousBatteryCapacityLow;

    // Edge-detection for the battery-voltage emergency shutdown, so it fires when the
    // voltage crosses into the critical range rather than on every poll while it stays low.
    private bool _previousBatteryVoltageCritical;

    // ---------------------------------------------------------------------
    // Email alerts. SMTP send-only path.
    // ---------------------------------------------------------------------
    private readonly CheckBox _chkEmailEnabled;
    private readonly TextBox _txtSmtpHost;
    private readonly NumericUpDown _numSmtpPort;
    private readonly CheckBox _chkSmtpSsl;
    private readonly TextBox _txtSmtpUsername;
    private readonly TextBox _txtSmtpPassword;
    private readonly TextBox _txtEmailTo;
    private readonly Button _btnTestEmail;
    private readonly Label _lblTestEmailResult;

    // Tray support. Long-running monitor keeps running even when the main window
    // is hidden, so we can avoid losing UPS events while the user is away.
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    private bool _isExiting;
    private bool _hasShownTrayHint;
    private readonly DataLogger _dataLogger;
    private DateTime? _lastMetricLogTime;
    private UpsStatus _previousStatus;
    private DateTime? _selfTestRunStart;

    private readonly ScheduleStore _scheduleStore;
    private readonly ListView _lvScheduleTasks;
    private readonly CheckBox[] _scheduleDayChecks;
    private readonly DateTimePicker _dtpScheduleShutdown, _dtpScheduleRestore;
    private bool _suppressScheduleCheckEvents = false;

    private readonly DateTimePicker _dtpSelfTestTime;
    private readonly RadioButton _radioSelfTest10s;
    private readonly RadioButton _radioSelfTestMinutes;
    private readonly NumericUpDown _numSelfTestMinutes;

    // Output voltage above this threshold means the UPS output is actually live.
    private const double PowerOffVoltageThreshold = 5.0;
    private bool _queryUpsInfoInFlight;
    private const double TemperatureDisplayFloorCelsius = 25.0;

}
