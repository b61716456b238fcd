using System.Globalization;

namespace UpsMonitor.PowerLink.Protocol;

/// <summary>
/// One Megatec Q1 reply: "(MMM.M NNN.N PPP.P QQQ RR.R S.SS TT.T b7b6b5b4b3b2b1b0".
/// A field the UPS leaves unreadable (e.g. "---.-") becomes null.
/// </summary>
public sealed class UpsStatus
{
    public double? InputVoltage { get; private set; }
    public double? OutputVoltage { get; private set; }
    public int? OutputCurrentPercent { get; private set; }
    public double? InputFrequency { get; private set; }
    // 每顆電池電壓 (S.SS) 或整組電壓 (27.0) 都有機型在用,照數字讀進來。
    public double? BatteryVoltage { get; private set; }
    public double? Temperature { get; private set; }

    public bool UtilityFailImmediate { get; private set; }  // b7
    public bool BatteryLow { get; private set; }            // b6
    public bool BypassActive { get; private set; }          // b5 bypass/boost
    public bool UpsFailed { get; private set; }             // b4
    public bool TestInProgress { get; private set; }        // b2
    public bool BeeperOn { get; private set; }              // b0

    /// <summary>Parses a Q1 reply; throws FormatException when it is not one.</summary>
    public static UpsStatus Parse(string reply)
    {
        var text = (reply ?? string.Empty).Trim();
        var fields = text.TrimStart('(').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!text.StartsWith("(") || fields.Length < 8 || fields[7].Length != 8 || fields[7].Any(c => c != '0' && c != '1'))
            throw new FormatException($"不是有效的 UPS 狀態回覆: \"{text}\"");

        var bits = fields[7];
        return new UpsStatus
        {
            InputVoltage = Number(fields[0]),
            OutputVoltage = Number(fields[2]),
            OutputCurrentPercent = Number(fields[3]) is double load ? (int)Math.Round(load) : null,
            InputFrequency = Number(fields[4]),
            BatteryVoltage = Number(fields[5]),
            Temperature = Number(fields[6]),
            UtilityFailImmediate = bits[0] == '1',
            BatteryLow = bits[1] == '1',
            BypassActive = bits[2] == '1',
            UpsFailed = bits[3] == '1',
            TestInProgress = bits[5] == '1',
            BeeperOn = bits[7] == '1',
        };
    }

    private static double? Number(string field) =>
        double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}
