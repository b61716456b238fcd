namespace UpsMonitor.PowerLink.Protocol;

/// <summary>
/// The Megatec I reply: "#Company_Name UPS_Model Version", fixed widths 15, 10 and 10.
/// Replies that do not keep the widths are split on spaces instead.
/// </summary>
public sealed class UpsInfo
{
    public string Company { get; private set; } = string.Empty;
    public string Model { get; private set; } = string.Empty;
    public string Version { get; private set; } = string.Empty;
    public bool LooksValid { get; private set; }

    public string DisplayName => $"{Company} {Model}".Trim();

    public static UpsInfo Parse(string reply)
    {
        // Carriage return, line feed and NUL are stripped first, so a reply still holding its
        // terminator is parsed the same as one without it.
        var text = (reply ?? string.Empty).Trim('\r', '\n', '\0');
        var info = new UpsInfo();
        if (!text.StartsWith("#")) return info;
        var body = text.Substring(1);

        // Fixed layout: company in body[0..15), a space at 15, model in [16..26), a space at 26,
        // version from 27. Both separator checks must hold, or a reply split only on spaces would
        // be cut mid-word.
        if (body.Length >= 27 && body[15] == ' ' && body[26] == ' ')
        {
            info.Company = body.Substring(0, 15).Trim();
            info.Model = body.Substring(16, 10).Trim();
            info.Version = body.Substring(27).Trim();
        }
        else
        {
            // 欄寬不對時:最後一段是版本,倒數第二段是型號,其餘是公司名。
            var parts = body.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1) info.Version = parts[parts.Length - 1];
            if (parts.Length >= 2) info.Model = parts[parts.Length - 2];
            // Company is set only with three or more parts. "#X 1.0" gives model "X", version
            // "1.0" and an empty company.
            if (parts.Length >= 3) info.Company = string.Join(" ", parts.Take(parts.Length - 2));
        }
        // Valid needs a version plus either a company or a model.
        info.LooksValid = info.Version.Length > 0 && info.DisplayName.Length > 0;
        return info;
    }
}
