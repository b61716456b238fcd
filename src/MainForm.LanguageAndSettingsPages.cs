/*
 * Builds the main form's shutdown settings page, the alert threshold page, the message panel and
 * the restart prompt for a language change. Each settings control is seeded from _settings,
 * clamped into its allowed range. Its change handler writes the value back and calls Save right
 * away, and some handlers also push the value into _autoShutdownMonitor. The shutdown page is laid
 * out top to bottom with a running Y position, using measured text widths and wrapped heights. The
 * example sentence is rebuilt from the live control values whenever the delay, countdown or action
 * changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScottPlot;
using UpsMonitor.Core;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Label = System.Windows.Forms.Label;

namespace UpsMonitor;

/// <summary>
/// UPS 監控主程式表單。
/// </summary>
public partial class MainForm : Form
{
    // ===== 語言切換 =====

    private void SwitchLanguage(string newLanguage)
    {
        // Choosing the current language again returns here, so nothing is saved and no restart
        // prompt appears.
        if (newLanguage == _settings.Language) return;
        // The new language is saved before the prompt, so it stays stored even if the user picks
        // No and is used from the next start.
        _settings.Language = newLanguage;
        _settings.Save();
        if (ConfirmRestartForLanguage(newLanguage))
        {
            // Both flags are set before Close() so they are already in place while the form's
            // closing runs.
            Program.RestartRequested = true;
            _isExiting = true;
            Close();
        }
    }

    /// <summary>
    /// Returns true only when the dialog ends with DialogResult.Yes. Esc maps to No through
    /// CancelButton, and the title-bar close box gives Cancel, so both return false. Any language
    /// code other than "en" or "es" falls back to the Chinese text.
    /// </summary>
    private bool ConfirmRestartForLanguage(string targetLanguage)
    {
        // 視窗標題和訊息只用目標語系單語,避免中/英同時顯示造成畫面擁擠
        string message = targetLanguage switch
        {
            "en" => "The language setting has changed and requires a restart to take effect. Restart now?",
            "es" => "La configuración de idioma ha cambiado y requiere reiniciar para aplicarse. ¿Reiniciar ahora?",
            _ => "語言設定已變更,需要重新啟動程式才會生效。是否立即重新啟動?",
        };
        // Uses the same fallback as the message: an unknown code gets the Chinese title.
        string title = targetLanguage switch
        {
            "en" => "Language Setting",
            "es" => "Configuración de Idioma",
            _ => "語言設定",
        };
        // The using declaration disposes the dialog, and with it the child controls added below,
        // once this method returns.
        using var dialog = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(420, 140),
            Font = new Font("Segoe UI", 10.5f),
        };
        // AutoSize is off so the message wraps inside the fixed 380x70 area instead of stretching
        // to one long line.
        var lbl = new Label
        {
            Text = message,
            AutoSize = false,
            Size = new Size(380, 70),
            Location = new Point(20, 16),
        };
        // The button captions are fixed and trilingual, so they do not depend on the target
        // language.
        var btnYes = new Button
        {
            Text = "是/Yes/Sí",
            DialogResult = DialogResult.Yes,
            Size = new Size(150, 34),
            Location = new Point(70, 92),
            FlatStyle = FlatStyle.Flat,
        };
        var btnNo = new Button
        {
            Text = "否/No/No",
            DialogResult = DialogResult.No,
            Size = new Size(150, 34),
            Location = new Point(230, 92),
            FlatStyle = FlatStyle.Flat,
        };
        dialog.Controls.Add(lbl);
        dialog.Controls.Add(btnYes);
        dialog.Controls.Add(btnNo);
        // Enter picks Yes and Esc picks No.
        dialog.AcceptButton = btnYes;
        dialog.CancelButton = btnNo;
        // Passing this as owner lets CenterParent center the dialog over the main form.
        return dialog.ShowDialog(this) == DialogResult.Yes;
    }

    /// <summary>
    /// 「關機設定」分頁：原本全域設定區塊，現在搬到這邊（關機延遲 + 觸發動作 + UPS 輸出關閉 + 最後倒數視窗 +
    /// 電池容量關機前的強制警告）。
    /// </summary>
    private void BuildShutdownSettings(Panel page, int x, int y)
    {
        // 備用供電(市電中斷)關機防呆:市電真的中斷,電腦其實也用 UPS 電池在跑。所以「幾分鐘後關機/休眠」
        // 和「最後倒數視窗給你幾秒反悔」兩個選項,放在一起看才說得通。
        int pageContentWidth = 879;
        // labelFont and bodyFont have the same face and size but are separate Font objects, so
        // either can be changed alone.
        var labelFont = new Font("Segoe UI", 10.5f);
        var bodyFont = new Font("Segoe UI", 10.5f);
        // currentY is the top of the next row. Each block below adds its own height plus a gap.
        int currentY = y;
        var lblDelayPrefix = new Label
        {
            Text = Loc.T("市電中斷超過"),
            Font = labelFont,
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(x, currentY + 4),
        };
        // The delay box starts 12 px after the measured width of the prefix text, so it follows
        // the label in any language.
        int delayPrefixWidth = TextRenderer.MeasureText(lblDelayPrefix.Text, labelFont).Width;
        int delayControlX = x + delayPrefixWidth + 12;
        // Minimum and Maximum are set before Value because NumericUpDown throws when Value is
        // outside its current range.
        _numShutdownDelay.Minimum = 1; // 最小 1 分鐘防止誤按瞬間關機
        _numShutdownDelay.Maximum = 60;
        _numShutdownDelay.DecimalPlaces = 0;
        // Clamps the stored minutes into 1..60. For example, 0.5 becomes 1 and 90 becomes 60.
        _numShutdownDelay.Value = (decimal)Math.Min(Math.Max(_settings.ShutdownDelayMinutes, 1), 60);
        _numShutdownDelay.Size = new Size(56, 24);
        _numShutdownDelay.Location = new Point(delayControlX, currentY);
        // Subscribed only after Value is seeded, so building the page does not trigger a save. On
        // change it stores the minutes, pushes them to the monitor as a TimeSpan, saves, and
        // refreshes the example sentence.
        _numShutdownDelay.ValueChanged += (_, _) => { _settings.ShutdownDelayMinutes = (double)_numShutdownDelay.Value; _autoShutdownMonitor.UtilityFailDelay = TimeSpan.FromMinutes(_settings.ShutdownDelayMinutes); _settings.Save(); UpdateShutdownExampleText(); };
        int delayControlEnd = delayControlX + _numShutdownDelay.Width + 12;
        string delaySuffixText = Loc.T("分鐘,自動觸發關機(電池低電量時不受此限制,立即觸發)");
        // The suffix gets whatever width is left on the row. With a 100 px prefix: control end is
        // x+180, so the width is 879-180 = 699.
        int delaySuffixMaxWidth = pageContentWidth - (delayControlEnd - x);
        int delaySuffixHeight = MeasureWrappedHeight(delaySuffixText, bodyFont, delaySuffixMaxWidth);
        var lblDelaySuffix = new Label
        {
            Text = delaySuffixText,
            Font = bodyFont,
            ForeColor = ColorTextMuted,
            AutoSize = false,
            Size = new Size(delaySuffixMaxWidth, delaySuffixHeight),
            Location = new Point(delayControlEnd, currentY + 2)
        };
        // The row is at least 30 px tall and grows if the suffix wraps. A 40 px suffix gives
        // Max(30, 42) + 2 = 44.
        currentY += Math.Max(30, delaySuffixHeight + 2) + 2;
        string delayHintText = Loc.T("若 UPS 回報電量過低,不受此延遲限制,會立即開始倒數。");
        int delayHintHeight = MeasureWrappedHeight(delayHintText, bodyFont, pageContentWidth);
        var lblDelayHint = new Label
        {
            Text = delayHintText,
            Font = bodyFont,
            ForeColor = ColorTextMuted,
            AutoSize = false,
            Size = new Size(pageContentWidth, delayHintHeight),
            Location = new Point(x, currentY)
        };
        currentY += delayHintHeight + 10;
        var lblAction = new Label
        {
            Text = Loc.T("觸發時執行:"),
            Font = labelFont,
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(x, currentY + 4)
        };
        // The radio buttons start 12 px after the measured "action" label.
        int actionX = x + TextRenderer.MeasureText(lblAction.Text, labelFont).Width + 12;

        _radioShutdownActionShutdown.Text = Loc.T("關機");
        _radioShutdownActionShutdown.Font = new Font("Segoe UI", 10.5f);
        _radioShutdownActionShutdown.ForeColor = ColorTextPrimary;
        _radioShutdownActionShutdown.AutoSize = true;
        // Both radios sit in the same parent panel, so checking one unchecks the other. Exactly
        // one starts checked, from ShutdownActionIsHibernate.
        _radioShutdownActionShutdown.Checked = !_settings.ShutdownActionIsHibernate;
        _radioShutdownActionShutdown.Location = new Point(actionX, currentY);
        // CheckedChanged fires on both the radio being unchecked and the one being checked. The
        // guard lets only the newly checked radio write the setting.
        _radioShutdownActionShutdown.CheckedChanged += (_, _) => { if (!_radioShutdownActionShutdown.Checked) return; _settings.ShutdownActionIsHibernate = false; _settings.Save(); UpdateShutdownExampleText(); };
        // The hibernate radio is placed 20 px past the preferred width of the shutdown radio.
        int radioShutdownEnd = actionX + _radioShutdownActionShutdown.PreferredSize.Width + 20;

        _radioShutdownActionHibernate.Text = Loc.T("休眠");
        _radioShutdownActionHibernate.Font = new Font("Segoe UI", 10.5f);
        _radioShutdownActionHibernate.ForeColor = ColorTextPrimary;
        _radioShutdownActionHibernate.AutoSize = true;
        _radioShutdownActionHibernate.Checked = _settings.ShutdownActionIsHibernate;
        _radioShutdownActionHibernate.Location = new Point(radioShutdownEnd, currentY);
        _radioShutdownActionHibernate.CheckedChanged += (_, _) => { if (!_radioShutdownActionHibernate.Checked) return; _settings.ShutdownActionIsHibernate = true; _settings.Save(); UpdateShutdownExampleText(); };
        currentY += 28;
        var hintFont = new Font("Segoe UI", 9.5f);
        string hintText = Loc.T("休眠需系統本身已在電源選項啟用,未啟用時休眠會直接失敗(會跳出提示,不會改用關機頂替)");
        // The hint uses the smaller 9.5 pt font, and its wrapped height decides how far the next
        // row moves down.
        int hintHeight = MeasureWrappedHeight(hintText, hintFont, pageContentWidth);
        var lblHint = new Label
        {
            Text = hintText,
            Font = hintFont,
            ForeColor = ColorTextMuted,
            AutoSize = false,
            Size = new Size(pageContentWidth, hintHeight),
            Location = new Point(x, currentY)
        };
        currentY += hintHeight + 20;

        _chkTurnOffUpsOutput.Text = Loc.T("關閉 UPS 輸出");
        _chkTurnOffUpsOutput.Font = new Font("Segoe UI", 10.5f);
        _chkTurnOffUpsOutput.ForeColor = ColorTextPrimary;
        _chkTurnOffUpsOutput.AutoSize = true;
        _chkTurnOffUpsOutput.Checked = _settings.TurnOffUpsOutputOnShutdown;
        _chkTurnOffUpsOutput.Location = new Point(x, currentY);
        // Ticking or unticking also enables or disables the off-delay combo, keeping it usable
        // only while UPS output shutdown is on.
        _chkTurnOffUpsOutput.CheckedChanged += (_, _) =>
        {
            _settings.TurnOffUpsOutputOnShutdown = _chkTurnOffUpsOutput.Checked;
            _cmbUpsOutputOffDelay.Enabled = _chkTurnOffUpsOutput.Checked;
            _settings.Save();
        };
        currentY += 30;
        // The off-delay row is indented by PageX to show it belongs under the checkbox above.
        int delayRowX = x + PageX;
        var lblDelay = new Label
        {
            Text = Loc.T("UPS 停機前預留給作業系統關機的時間:"),
            Font = bodyFont,
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(delayRowX, currentY + 4)
        };
        // The measured label width is divided by _dpiScale and rounded before the 8 px gap is
        // added. A 300 px width at scale 1.5 gives 200 + 8.
        int comboX = delayRowX + (int)Math.Round(TextRenderer.MeasureText(lblDelay.Text, bodyFont).Width / _dpiScale) + 8;
        _cmbUpsOutputOffDelay.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbUpsOutputOffDelay.Size = new Size(64, 24);
        _cmbUpsOutputOffDelay.Location = new Point(comboX, currentY);
        // The list is cleared first so rebuilding the page does not duplicate the entries.
        _cmbUpsOutputOffDelay.Items.Clear();
        // "0.#" with InvariantCulture shows 2.0 as "2" and 0.5 as "0.5", always with a dot
        // whatever the UI culture is.
        foreach (double choice in UpsOutputOffDelayChoices)
            _cmbUpsOutputOffDelay.Items.Add(choice.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        // Array.IndexOf compares the doubles exactly, so only a stored value that equals an entry
        // in the list is selected directly.
        int matchIndex = Array.IndexOf(UpsOutputOffDelayChoices, _settings.UpsOutputOffDelayMinutes);
        _cmbUpsOutputOffDelay.SelectedIndex = matchIndex >= 0 ? matchIndex : Array.IndexOf(UpsOutputOffDelayChoices, 2.0); // 設定值不在選項裡就退回預設 2 分鐘
        // The combo's starting enabled state matches the checkbox; the checkbox handler keeps them
        // in step afterwards.
        _cmbUpsOutputOffDelay.Enabled = _settings.TurnOffUpsOutputOnShutdown;
        // The selected index maps straight back into UpsOutputOffDelayChoices, so the item order
        // must stay the same as that array.
        _cmbUpsOutputOffDelay.SelectedIndexChanged += (_, _) => { _settings.UpsOutputOffDelayMinutes = UpsOutputOffDelayChoices[_cmbUpsOutputOffDelay.SelectedIndex]; _settings.Save(); };
        var lblOffDelayUnit = new Label
        {
            Text = Loc.T("分鐘"),
            Font = bodyFont,
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(comboX + _cmbUpsOutputOffDelay.Width + 8, currentY + 4)
        };
        currentY += 32;

        int unitY = currentY;
        string unitInfoText = Loc.T("自動關機/休眠時,UPS 會在設定時間後切斷輸出以保留電池電力;市電恢復後約 3 分鐘自動恢復供電。部分機型不支援此功能,會自動略過。");
        // The info text is indented by PageX and narrowed by the same amount, so its right edge
        // lines up with the other rows.
        int unitInfoMaxWidth = pageContentWidth - PageX;
        int unitInfoHeight = MeasureWrappedHeight(unitInfoText, hintFont, unitInfoMaxWidth);
        var lblUnitInfo = new Label
        {
            Text = unitInfoText,
            Font = hintFont,
            ForeColor = ColorTextMuted,
            AutoSize = false,
            Size = new Size(unitInfoMaxWidth, unitInfoHeight),
            Location = new Point(x + PageX, unitY)
        };
        currentY += unitInfoHeight + 20;

        var lblGracePrefix = new Label
        {
            Text = Loc.T("最後倒數視窗給"),
            Font = labelFont,
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(x, currentY + 4)
        };
        int graceControlX = x + TextRenderer.MeasureText(lblGracePrefix.Text, labelFont).Width + 12;
        // Range is set before Value for the same reason as the delay box. Stored seconds are
        // clamped into 5..600, so 3 becomes 5 and 900 becomes 600.
        _numShutdownGraceSeconds.Minimum = 5;
        _numShutdownGraceSeconds.Maximum = 600;
        _numShutdownGraceSeconds.DecimalPlaces = 0;
        _numShutdownGraceSeconds.Value = Math.Min(Math.Max(_settings.ShutdownGraceSeconds, 5), 600);
        _numShutdownGraceSeconds.Size = new Size(56, 24);
        _numShutdownGraceSeconds.Location = new Point(graceControlX, currentY);
        // Stores the whole seconds, saves, and refreshes the example sentence.
        _numShutdownGraceSeconds.ValueChanged += (_, _) => { _settings.ShutdownGraceSeconds = (int)_numShutdownGraceSeconds.Value; _settings.Save(); UpdateShutdownExampleText(); };
        int graceControlEnd = graceControlX + _numShutdownGraceSeconds.Width + 12;
        string graceSuffixText = Loc.T("秒讓使用者按「取消」中止,逾時未取消才會真的執行");
        int graceSuffixMaxWidth = pageContentWidth - (graceControlEnd - x);
        int graceSuffixHeight = MeasureWrappedHeight(graceSuffixText, bodyFont, graceSuffixMaxWidth);
        var lblGraceSuffix = new Label
        {
            Text = graceSuffixText,
            Font = bodyFont,
            ForeColor = ColorTextMuted,
            AutoSize = false,
            Size = new Size(graceSuffixMaxWidth, graceSuffixHeight),
            Location = new Point(graceControlEnd, currentY + 2)
        };
        // The extra 20 px leaves space before the battery-capacity block.
        currentY += Math.Max(30, graceSuffixHeight + 2) + 20;

        // 電池容量關機前強制警告(原在「警示門檻」分頁,關機相關的一起搬過來)
        AddThresholdRow(page, _numShutdownBatteryPercentThreshold, _chkShutdownBatteryPercentEnabled, x, currentY,
            Loc.T("電池容量降到"), Loc.T("% 時跳出警告詢問是否關機"),
            1, 99, 0,
            _settings.BatteryPercentShutdownThreshold,
            v => { _settings.BatteryPercentShutdownThreshold = (int)v; _autoShutdownMonitor.BatteryPercentThreshold = (int)v; },
            _settings.BatteryPercentShutdownEnabled,
            v => { _settings.BatteryPercentShutdownEnabled = v; _autoShutdownMonitor.BatteryPercentTriggerEnabled = v; },
            Loc.T("啟用這項設定"));
        // AddThresholdRow puts its label at y, the input at y+22 and the checkbox at y+48; 90 px
        // clears all of them plus a gap. That row's callbacks also update _autoShutdownMonitor,
        // unlike the plain alert rows.
        currentY += 90;

        _chkAutoStartOnBoot.Text = Loc.T("開機時自動啟動軟體");
        _chkAutoStartOnBoot.Font = new Font("Segoe UI", 10.5f);
        _chkAutoStartOnBoot.ForeColor = ColorTextPrimary;
        _chkAutoStartOnBoot.AutoSize = true;
        _chkAutoStartOnBoot.Checked = _settings.AutoStartOnBoot;
        _chkAutoStartOnBoot.Location = new Point(x, currentY);
        // Besides saving, the new state goes to AppUpdater.SetAutoStartEnabled.
        _chkAutoStartOnBoot.CheckedChanged += (_, _) =>
        {
            _settings.AutoStartOnBoot = _chkAutoStartOnBoot.Checked;
            _settings.Save();
            AppUpdater.SetAutoStartEnabled(_chkAutoStartOnBoot.Checked);
        };
        currentY += 30;

        _lblShutdownExample.Font = new Font("Segoe UI", 10f, FontStyle.Italic);
        _lblShutdownExample.ForeColor = ColorTextMuted;
        _lblShutdownExample.AutoSize = false;
        _lblShutdownExample.Location = new Point(x, currentY);
        // The text must be set before its wrapped height can be measured, so Size is assigned on
        // the next line.
        UpdateShutdownExampleText();
        // The label's height is the wrapped text height at the full page width, plus 4 px of
        // padding.
        _lblShutdownExample.Size = new Size(pageContentWidth, MeasureWrappedHeight(_lblShutdownExample.Text, _lblShutdownExample.Font, pageContentWidth) + 4);

        // The threshold row has already added its own controls inside AddThresholdRow, so it is
        // not listed here.
        page.Controls.Add(lblDelayPrefix);
        page.Controls.Add(_numShutdownDelay);
        page.Controls.Add(lblDelaySuffix);
        page.Controls.Add(lblDelayHint);
        page.Controls.Add(lblAction);
        page.Controls.Add(_radioShutdownActionShutdown);
        page.Controls.Add(_radioShutdownActionHibernate);
        page.Controls.Add(lblHint);
        page.Controls.Add(_chkTurnOffUpsOutput);
        page.Controls.Add(lblDelay);
        page.Controls.Add(_cmbUpsOutputOffDelay);
        page.Controls.Add(lblOffDelayUnit);
        page.Controls.Add(lblUnitInfo);
        page.Controls.Add(lblGracePrefix);
        page.Controls.Add(_numShutdownGraceSeconds);
        page.Controls.Add(lblGraceSuffix);
        page.Controls.Add(_chkAutoStartOnBoot);
        page.Controls.Add(_lblShutdownExample);
    }

    /// <summary>
    /// 依目前延遲、倒數秒數與觸發動作即時重算「逐步範例」說明文字(依目前語系產生),
    /// 並在標籤已有寬度時依折行重新計算高度。
    /// </summary>
    private void UpdateShutdownExampleText()
    {
        // Reads the controls rather than _settings, and casts to int for display. With a 5-minute
        // delay, 30 seconds and hibernate, the English text ends with "about 5 min + 30s in
        // total".
        int delayMinutes = (int)_numShutdownDelay.Value;
        int graceSeconds = (int)_numShutdownGraceSeconds.Value;
        bool hibernate = _radioShutdownActionHibernate.Checked;
        // Follows Loc.CurrentLanguage, not the saved setting. Any code other than "en" or "es"
        // gets the Chinese sentence.
        string exampleText = Loc.CurrentLanguage switch
        {
            "en" => $"Example: utility power is out for {delayMinutes} min → a warning pops up → {graceSeconds}s to click Cancel → if not canceled, the device will {(hibernate ? "hibernate" : "shut down")} automatically (about {delayMinutes} min + {graceSeconds}s in total)",
            "es" => $"Ejemplo: la energía eléctrica falla durante {delayMinutes} min → aparece una advertencia → {graceSeconds}s para hacer clic en Cancelar → si no se cancela, el equipo {(hibernate ? "hibernará" : "se apagará")} automáticamente (en total, unos {delayMinutes} min + {graceSeconds}s)",
            _ => $"範例:市電中斷超過 {delayMinutes} 分鐘 → 跳出警告視窗 → {graceSeconds} 秒內可按「取消」中止 → 逾時未取消就自動{(hibernate ? "休眠" : "關機")}(總計約 {delayMinutes} 分鐘 + {graceSeconds} 秒)",
        };
        _lblShutdownExample.Text = exampleText;
        // The height is recomputed only when the label already has a width, because measuring
        // wrapped text against zero width means nothing.
        if (_lblShutdownExample.Width > 0)
            _lblShutdownExample.Height = MeasureWrappedHeight(_lblShutdownExample.Text, _lblShutdownExample.Font, _lblShutdownExample.Width) + 4;
    }

    /// <summary>
    /// 告警門檻設定區;電池容量關機前強制警告已搬到「關機設定」,
    /// 這邊只保留純警示門檻。
    /// </summary>
    private void BuildAlertThresholdSettings(Panel page, int x, int y)
    {
        // The rows are 86 px apart (y, y+86 … y+430), enough for each row's label, input and
        // checkbox. Voltage and frequency allow one decimal, so they step by 0.1.
        AddThresholdRow(page, _numInputVoltageThreshold, _chkInputVoltageWarningEnabled, x, y,
            Loc.T("輸入電壓超過"), Loc.T("V 時標示警告"), 0, 300, 1,
            (decimal)_settings.InputVoltageWarningVolt,
            v => _settings.InputVoltageWarningVolt = (double)v,
            _settings.InputVoltageWarningEnabled,
            v => _settings.InputVoltageWarningEnabled = v);

        // The callbacks only update _settings in memory; AddThresholdRow's handlers call Save
        // after them.
        AddThresholdRow(page, _numOutputVoltageThreshold, _chkOutputVoltageWarningEnabled, x, y + 86,
            Loc.T("輸出電壓超過"), Loc.T("V 時標示警告"), 0, 300, 1,
            (decimal)_settings.OutputVoltageWarningVolt,
            v => _settings.OutputVoltageWarningVolt = (double)v,
            _settings.OutputVoltageWarningEnabled,
            v => _settings.OutputVoltageWarningEnabled = v);

        AddThresholdRow(page, _numFrequencyThreshold, _chkFrequencyWarningEnabled, x, y + 172,
            Loc.T("輸入頻率超過"), Loc.T("Hz 時標示警告"), 0, 120, 1,
            (decimal)_settings.FrequencyWarningHz,
            v => _settings.FrequencyWarningHz = (double)v,
            _settings.FrequencyWarningEnabled,
            v => _settings.FrequencyWarningEnabled = v);

        AddThresholdRow(page, _numTempThreshold, _chkTempWarningEnabled, x, y + 258,
            Loc.T("溫度超過"), Loc.T("°C 時標示警告"), 0, 100, 0,
            (decimal)_settings.TemperatureWarningCelsius,
            v => _settings.TemperatureWarningCelsius = (double)v,
            _settings.TemperatureWarningEnabled,
            v => _settings.TemperatureWarningEnabled = v);

        // Load is the only plain alert with a minimum of 1 instead of 0.
        AddThresholdRow(page, _numLoadThreshold, _chkLoadWarningEnabled, x, y + 344,
            Loc.T("負載超過"), Loc.T("% 時標示警告"), 1, 100, 0,
            _settings.LoadWarningPercent,
            v => _settings.LoadWarningPercent = (int)v,
            _settings.LoadWarningEnabled,
            v => _settings.LoadWarningEnabled = v);

        AddThresholdRow(page, _numBatteryCapacityThreshold, _chkBatteryCapacityWarningEnabled, x, y + 430,
            Loc.T("電池容量低於"), Loc.T("% 時標示警告"), 0, 100, 0,
            _settings.BatteryCapacityWarningPercent,
            v => _settings.BatteryCapacityWarningPercent = (int)v,
            _settings.BatteryCapacityWarningEnabled,
            v => _settings.BatteryCapacityWarningEnabled = v);
    }

    /// <summary>enabledCheckbox 用來單獨關閉這個項目;
    /// checkboxLabel 未指定時顯示「啟用這項告警」,電池容量關機前強制警告則傳入「啟用這項設定」。</summary>
    private void AddThresholdRow(Panel page, NumericUpDown control, CheckBox enabledCheckbox, int x, int y,
        string prefix, string suffix, decimal min, decimal max, int decimals, decimal initialValue,
        Action<decimal> onChanged, bool initialEnabled, Action<bool> onEnabledChanged,
        string? checkboxLabel = null)
    {
        var labelPrefix = new Label
        {
            Text = prefix,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(x, y)
        };
        // Minimum and Maximum are set before Value so the clamped starting value is always inside
        // the range.
        control.Minimum = min;
        control.Maximum = max;
        control.DecimalPlaces = decimals;
        // Rows with any decimal places step by 0.1; all others step by 1.
        control.Increment = decimals > 0 ? 0.1m : 1;
        // An out-of-range stored value is clamped: 350 V with a maximum of 300 starts at 300.
        control.Value = Math.Min(Math.Max(initialValue, min), max);
        control.Size = new Size(80, 24);
        control.Location = new Point(x, y + 22);
        // A row that starts disabled shows its input and unit label greyed out right away.
        control.Enabled = initialEnabled;
        // Subscribed after Value is set, so the initial value does not trigger a save.
        control.ValueChanged += (_, _) => { onChanged(control.Value); _settings.Save(); };
        var lblSuffix = new Label
        {
            Text = suffix,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = ColorTextMuted,
            AutoSize = true,
            Location = new Point(x + control.Width + 8, y + 22 + 4),
            Enabled = initialEnabled
        };
        // 取消勾選後數值輸入框與單位文字一併停用
        enabledCheckbox.Text = checkboxLabel ?? Loc.T("啟用這項告警");
        enabledCheckbox.Font = new Font("Segoe UI", 10.0f);
        enabledCheckbox.ForeColor = ColorTextMuted;
        enabledCheckbox.AutoSize = true;
        enabledCheckbox.Checked = initialEnabled;
        // The checkbox sits 26 px below the input row, at y+48 from the row top.
        enabledCheckbox.Location = new Point(x, y + 22 + 26);
        // The callback runs first and the save comes next, so the stored value already includes
        // the change; then the input and unit label are enabled or disabled.
        enabledCheckbox.CheckedChanged += (_, _) =>
        {
            onEnabledChanged(enabledCheckbox.Checked);
            _settings.Save();
            control.Enabled = enabledCheckbox.Checked;
            lblSuffix.Enabled = enabledCheckbox.Checked;
        };
        // The row adds its four controls to the page itself, so callers only reserve vertical
        // space for it.
        page.Controls.Add(labelPrefix);
        page.Controls.Add(control);
        page.Controls.Add(lblSuffix);
        page.Controls.Add(enabledCheckbox);
    }

    /// <summary>
    /// 訊息面板:訊息標籤自動調整大小,並以 MaximumSize 限制寬度讓長訊息自動折行成多行顯示。
    /// </summary>
    private void BuildMessage()
    {
        // The panel starts hidden with zero height and is docked to the top of the form.
        _messagePanel.Dock = DockStyle.Top;
        _messagePanel.BackColor = ColorMessageBg;
        _messagePanel.Visible = false;
        _messagePanel.Height = 0;
        // A 4 px red strip on the left edge marks the message.
        _messageAccent.Dock = DockStyle.Left;
        _messageAccent.Width = 4;
        _messageAccent.BackColor = ColorDangerRed;
        _lblMessage.AutoSize = true;
        // A maximum height of 0 means no height limit, so AutoSize wraps at the width and grows
        // downward. The width comes from the form's client width at the moment this method runs,
        // minus 40.
        _lblMessage.MaximumSize = new Size(ClientSize.Width - 40, 0);
        _lblMessage.Font = new Font("Consolas", 8.5f);
        _lblMessage.ForeColor = ColorMessageText;
        _lblMessage.Location = new Point(16, 10);
        _lblMessage.BackColor = Color.Transparent;
        // The accent is added before the label.
        _messagePanel.Controls.Add(_messageAccent);
        _messagePanel.Controls.Add(_lblMessage);
    }
}
