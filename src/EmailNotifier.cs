/*
 * Validates the SMTP and recipient settings, then sends one plain message through System.Net.Mail.
 * The outcome comes back as a (Success, Error) tuple instead of an exception. Validation stops at
 * the first problem and returns a Chinese message naming the bad field or address. Any exception
 * from building the client or sending is returned as its Message.
 */
using System.Net;
using System.Net.Mail;

namespace UpsMonitor;

/// <summary>
/// 郵件通知。郵件以非同步方式寄出,不在 UI 執行緒上同步等待網路請求;失敗時不丟例外,
/// 而是回傳錯誤訊息,由呼叫端決定要不要提示使用者。
/// </summary>
internal static class EmailNotifier
{
    /// <summary>回傳 (成功寄出, 若失敗的錯誤訊息)。</summary>
    public static async Task<(bool Success, string? Error)> SendAsync(AppSettings settings, string subject, string body)
    {
        if (string.IsNullOrWhiteSpace(settings.SmtpHost))
            return (false, "尚未填寫 SMTP 伺服器位址。");
        if (string.IsNullOrWhiteSpace(settings.EmailToAddress))
            return (false, "尚未填寫收件者 Email。");

        // 先把寄件者 Email 驗證清楚,錯誤訊息直接告訴使用者「是哪個值、為什麼不對、正確長相是什麼」。
        if (string.IsNullOrWhiteSpace(settings.SmtpUsername))
            return (false, "尚未填寫 SMTP 使用者 Email。");

        MailAddress from;
        try
        {
            // The trimmed username serves as the sender address, and the untrimmed one is the
            // credential user name below.
            from = new MailAddress(settings.SmtpUsername.Trim());
        }
        catch (FormatException)
        {
            return (false, $"SMTP 使用者 Email 格式不正確: \"{settings.SmtpUsername}\"——這一欄必須是完整的 email 地址(例如 you@example.com)。");
        }

        var toAddresses = new MailAddressCollection();
        foreach (var part in settings.EmailToAddress.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            try
            {
                toAddresses.Add(new MailAddress(part));
            }
            catch (FormatException)
            {
                return (false, $"收件者 Email 格式不正確: \"{part}\"——多個收件人請用半角逗號分隔,每一個都必須是完整的 email 地址。");
            }
        }
        // This catches input made only of commas and spaces, which passes the earlier blank check
        // but yields no address.
        if (toAddresses.Count == 0)
            return (false, "尚未填寫收件者 Email。");

        try
        {
            using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort)
            {
                EnableSsl = settings.SmtpUseSsl,
            };
            if (!string.IsNullOrEmpty(settings.SmtpUsername))
                client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);

            using var message = new MailMessage
            {
                From = from,
                Subject = subject,
                Body = body,
            };
            foreach (var addr in toAddresses) message.To.Add(addr);

            // Awaiting here makes connection or authentication failures land in the catch below.
            await client.SendMailAsync(message);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
