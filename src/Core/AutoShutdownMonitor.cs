namespace UpsMonitor.Core;

public enum ShutdownTrigger
{
    NotTriggered,
    PowerOutage,
    LowBattery,
    BatteryPercent
}

/// <summary>
/// 依每次輪詢的 UPS 狀態判斷是否該自動關機。每種觸發在同一段事件中只觸發一次,
/// 條件解除後才重新待命,所以使用者取消斷電關機後,之後的電量過低仍會再觸發。
/// </summary>
public class AutoShutdownMonitor
{
    public TimeSpan UtilityFailDelay { get; set; } = TimeSpan.FromMinutes(3);
    public bool BatteryPercentTriggerEnabled { get; set; }
    public int BatteryPercentThreshold { get; set; } = 20;

    private DateTime? _utilityFailSince;
    private bool _powerOutageFired;
    private bool _lowBatteryFired;
    private bool _batteryPercentFired;

    /// <summary>Returns at most one trigger per call; the most urgent one first.</summary>
    public ShutdownTrigger Evaluate(UpsStatus status, DateTime now, double? batteryPercent)
    {
        if (status.UtilityFailImmediate)
            _utilityFailSince ??= now;
        else
            _utilityFailSince = null;

        if (!status.BatteryLow) _lowBatteryFired = false;
        var percentLow = BatteryPercentTriggerEnabled && batteryPercent <= BatteryPercentThreshold;
        if (!percentLow) _batteryPercentFired = false;
        // The delay is read on every call, so a changed setting applies to an outage in progress.
        var outageDue = _utilityFailSince is { } since && now - since >= UtilityFailDelay;
        if (_utilityFailSince == null) _powerOutageFired = false;

        if (status.BatteryLow && !_lowBatteryFired)
        {
            _lowBatteryFired = true;
            return ShutdownTrigger.LowBattery;
        }
        if (percentLow && !_batteryPercentFired)
        {
            _batteryPercentFired = true;
            return ShutdownTrigger.BatteryPercent;
        }
        if (outageDue && !_powerOutageFired)
        {
            _powerOutageFired = true;
            return ShutdownTrigger.PowerOutage;
        }
        return ShutdownTrigger.NotTriggered;
    }
}
