/*
 * Runs the main window of a VPN client. It restores stored settings, logs in with either
 * credentials or a short access code, asks the backend for a session and passes the returned
 * profile to the local VPN engine. Two dispatcher timers share the connection state: a one-second
 * timer refreshes the elapsed time, and a ten-second timer sends heartbeats whose error text can
 * trigger a reconnect or a local shutdown. Every connect, reconnect and disconnect path writes
 * SessionId into settings and saves it, with zero meaning no session. Button work runs through
 * RunBusyAsync, which turns exceptions into an error status.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PrireTo.Windows;

public partial class MainWindow : Window
{
    private readonly PrireToApiClient api = new();
    private readonly VpnEngine vpn = new();
    /// <summary>
    /// Loaded once in the constructor and shared by every handler; each change is persisted by an
    /// explicit Save call.
    /// </summary>
    private readonly AppSettings settings;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The tick handler is async, so a slow heartbeat does not hold the timer back; heartbeatBusy
    /// keeps ticks from overlapping.
    /// </summary>
    private readonly DispatcherTimer heartbeatTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Set only when a tunnel comes up and cleared on every disconnect path; UpdateConnectedTime
    /// does nothing while it is null.
    /// </summary>
    private DateTimeOffset? connectedAt;
    private bool isConnected;
    private bool heartbeatBusy;
    /// <summary>
    /// Writing AccessCodeBox.Text inside its own TextChanged handler raises the event again, and
    /// this flag stops that recursion.
    /// </summary>
    private bool isNormalizingAccessCode;
    /// <summary>
    /// Lets automatic checks show the update dialog at most once per window lifetime, while manual
    /// checks ignore it.
    /// </summary>
    private bool updateDialogShown;
    private AppVersionResponse? latestUpdate;
    /// <summary>
    /// Accepts exactly eight characters: two uppercase letters without I, L and O, a hyphen, four
    /// digits from 2 to 9, then one of five symbols. For example, "SN-4827#" matches, but
    /// "SN-4027#" fails on the 0.
    /// </summary>
    private static readonly Regex AccessCodePattern = new("^[ABCDEFGHJKMNPQRSTUVWXYZ]{2}-[23456789]{4}[#@!$%]$", RegexOptions.Compiled);

    public MainWindow()
    {
        InitializeComponent();
        settings = AppSettings.Load();
        // The stored token is given to the API client before the regions are loaded, so an earlier
        // login is reused without a new sign-in.
        api.SetToken(settings.Token);
        LoadSettingsIntoUi();
        timer.Tick += (_, _) => UpdateConnectedTime();
        heartbeatTimer.Tick += async (_, _) => await HeartbeatAsync();
        // Both tasks are started without awaiting, and each one catches its own exceptions.
        _ = LoadRegionsAsync();
        _ = CheckForUpdateAsync(showOnlyIfAvailable: true);
    }

    private void LoadSettingsIntoUi()
    {
        ResellerCodeBox.Text = settings.ResellerCode;
        UsernameBox.Text = settings.Username;
        PasswordBox.Password = settings.RememberLogin ? settings.Password : "";
        RememberBox.IsChecked = settings.RememberLogin;
        AutoConnectBox.IsChecked = settings.AutoConnectOnOpen;
        // The box is ticked when either the saved setting or the current startup registration says
        // it is on.
        StartWithWindowsBox.IsChecked = settings.StartWithWindows || StartupManager.IsEnabled();
        SelectSplitMode(settings.SplitTunnelMode);
        ReloadSplitAppsList();

        // Having a stored token is enough to show the VPN panel; the token is not checked at this
        // point.
        if (!string.IsNullOrWhiteSpace(settings.Token))
        {
            ShowVpnPanel();
        }
    }

    private async Task LoadRegionsAsync()
    {
        try
        {
            var response = await api.GetRegionsAsync();
            // Regions with a blank code are dropped, so the null-forgiving accesses below only
            // ever see codes that are present.
            var regions = response.Regions
                .Where(region => !string.IsNullOrWhiteSpace(region.Code))
                .Select(region => new RegionItem(region.Code!, LabelWithFlag(region.Code!, region.Label, region.Name)))
                .ToList();

            // If the backend sends no "auto" entry, one is added at the top so the fallback value
            // below always has an item.
            if (!regions.Any(region => region.Code == "auto"))
            {
                regions.Insert(0, new RegionItem("auto", "⚡ Mais rapido"));
            }

            RegionBox.ItemsSource = regions;
            RegionBox.SelectedValue = string.IsNullOrWhiteSpace(settings.LastRegion) ? "auto" : settings.LastRegion;

            // Auto-connect waits until the regions are bound, so the toggle handler reads a real
            // selection instead of an empty combo box.
            if (!string.IsNullOrWhiteSpace(settings.Token) && settings.AutoConnectOnOpen && !isConnected)
            {
                ToggleVpnButton_Click(this, new RoutedEventArgs());
            }
        }
        catch (Exception ex)
        {
            // If loading fails, the list stays empty; a later connect then falls back to "auto"
            // because SelectedValue is null.
            SetStatus(false, "Servidor indisponivel", ex.Message);
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(LoginButton, async () =>
        {
            var response = await api.LoginAsync(ResellerCodeBox.Text.Trim(), UsernameBox.Text.Trim(), PasswordBox.Password, settings.DeviceUid);
            // A reply without a token counts as a failure; the exception reaches RunBusyAsync,
            // which shows the message.
            if (string.IsNullOrWhiteSpace(response.Token))
            {
                throw new InvalidOperationException("Login invalido.");
            }

            settings.ResellerCode = ResellerCodeBox.Text.Trim();
            settings.Username = UsernameBox.Text.Trim();
            settings.RememberLogin = RememberBox.IsChecked == true;
            // The password is written only when "remember" is ticked; otherwise any stored
            // password is erased.
            settings.Password = settings.RememberLogin ? PasswordBox.Password : "";
            settings.Token = response.Token;
            settings.Save();
            ShowVpnPanel();
            SetStatus(false, "Login efetuado", "Escolhe o pais e liga a VPN.");
        });
    }

    private async void CodeLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // The text is normalized again here, and the normalized form is written back so the user
        // sees exactly what is validated.
        var accessCode = NormalizeAccessCode(AccessCodeBox.Text);
        AccessCodeBox.Text = accessCode;

        if (!AccessCodePattern.IsMatch(accessCode))
        {
            SetStatus(false, "Codigo invalido", "Usa o formato SN-4827# sem O, I, L, 0 ou 1.");
            return;
        }

        await RunBusyAsync(CodeLoginButton, async () =>
        {
            var response = await api.LoginWithCodeAsync(accessCode, settings.DeviceUid);
            if (string.IsNullOrWhiteSpace(response.Token))
            {
                throw new InvalidOperationException("Login invalido.");
            }

            settings.Username = response.Customer?.Username ?? accessCode;
            settings.RememberLogin = RememberBox.IsChecked == true;
            // Code login never keeps a password, even if one was remembered from an earlier
            // credential login.
            settings.Password = "";
            settings.Token = response.Token;
            settings.Save();
            ShowVpnPanel();
            SetStatus(false, "Login efetuado", "Escolhe o pais e liga a VPN.");
        });
    }

    private void UsePasswordLoginButton_Click(object sender, RoutedEventArgs e)
    {
        SetLoginMode(false);
    }

    private void UseCodeLoginButton_Click(object sender, RoutedEventArgs e)
    {
        SetLoginMode(true);
    }

    private void SetLoginMode(bool useCode)
    {
        PasswordLoginPanel.Visibility = useCode ? Visibility.Collapsed : Visibility.Visible;
        CodeLoginPanel.Visibility = useCode ? Visibility.Visible : Visibility.Collapsed;
        LoginButton.Visibility = useCode ? Visibility.Collapsed : Visibility.Visible;
        CodeLoginButton.Visibility = useCode ? Visibility.Visible : Visibility.Collapsed;
        UsePasswordLoginButton.Style = (Style)FindResource(useCode ? "OutlineButton" : "MainButton");
        UseCodeLoginButton.Style = (Style)FindResource(useCode ? "MainButton" : "OutlineButton");
        SetStatus(false,
            useCode ? "Entrar com codigo" : "Entrar com user/pass",
            useCode ? "Exemplo: SN-4827#" : "Usa codigo, user e password.");
    }

    private void AccessCodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (isNormalizingAccessCode)
        {
            return;
        }

        isNormalizingAccessCode = true;
        // Normalization can shorten the text, so the old caret position is clamped to the new
        // length.
        var caretIndex = AccessCodeBox.CaretIndex;
        AccessCodeBox.Text = NormalizeAccessCode(AccessCodeBox.Text);
        AccessCodeBox.CaretIndex = Math.Min(caretIndex, AccessCodeBox.Text.Length);
        isNormalizingAccessCode = false;
    }

    private static string NormalizeAccessCode(string value)
    {
        // Trims, uppercases and keeps only letters, digits, the hyphen and the five allowed
        // symbols; a hyphen is never inserted. For example, " sn 4827# " becomes "SN4827#", which
        // then fails the pattern.
        var normalized = new string(value.Trim().ToUpperInvariant().Where(character =>
            char.IsLetterOrDigit(character) ||
            character is '-' or '#' or '@' or '!' or '$' or '%').ToArray());

        // Eight is the length of a valid code, so anything past it is cut off while typing.
        return normalized.Length <= 8 ? normalized : normalized[..8];
    }

    private async void ToggleVpnButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button both connects and disconnects, depending on isConnected.
        if (isConnected)
        {
            await DisconnectAsync();
            return;
        }

        await RunBusyAsync(ToggleVpnButton, async () =>
        {
            var region = RegionBox.SelectedValue?.ToString() ?? "auto";
            // The first request passes false as the third argument; the WireGuard retry below
            // passes true.
            var response = await api.ConnectAsync(settings.DeviceUid, region, false);
            // A session ID of zero or less means the backend refused the connection.
            if (response.SessionId <= 0)
            {
                throw new InvalidOperationException("VPN nao autorizada.");
            }

            // If a WireGuard profile fails with a "no internet" error, that backend session is
            // closed, a fresh profile is requested and one retry is made. Any other failure closes
            // the session and rethrows. An exception thrown inside the first catch block is not
            // caught by the second one, so the retry closes its own session.
            try
            {
                await vpn.ConnectAsync(response);
            }
            catch (InvalidOperationException ex) when (IsWireGuardNoInternet(ex, response))
            {
                AppLog.Write("WireGuard sem internet; a pedir perfil renovado ao backend.", ex);
                await SafeDisconnectSessionAsync(response.SessionId);
                response = await api.ConnectAsync(settings.DeviceUid, region, true);
                if (response.SessionId <= 0)
                {
                    throw new InvalidOperationException("VPN nao autorizada.");
                }
                try { await vpn.ConnectAsync(response); }
                catch { await SafeDisconnectSessionAsync(response.SessionId); throw; }
            }
            catch
            {
                await SafeDisconnectSessionAsync(response.SessionId);
                throw;
            }
            // Session state is saved only after the local tunnel is up, so a failed connect leaves
            // the previous values in place.
            settings.SessionId = response.SessionId;
            settings.LastRegion = region;
            settings.Save();
            connectedAt = DateTimeOffset.Now;
            isConnected = true;
            timer.Start();
            heartbeatTimer.Start();
            ToggleVpnButton.Content = "DESLIGAR";
            await SendConfirmedHeartbeatAsync();
            // The protocol label uses the engine's active protocol first, then the one in the
            // profile, then the word "vpn".
            var protocol = vpn.ActiveProtocol ?? response.Vpn?.Protocol ?? "vpn";
            SetStatus(true, "VPN ligada", $"{RegionBox.Text} - {protocol.ToUpperInvariant()}");
        });
    }

    private async Task DisconnectAsync()
    {
        await RunBusyAsync(ToggleVpnButton, async () =>
        {
            // The local tunnel is stopped first; a backend failure is only logged, so the UI still
            // reaches the disconnected state.
            await vpn.DisconnectAsync();
            if (settings.SessionId > 0)
            {
                try { await api.DisconnectAsync(settings.SessionId); }
                catch (Exception ex) { AppLog.Write("Backend disconnect failed after local VPN stop", ex); }
            }
            settings.SessionId = 0;
            settings.Save();
            isConnected = false;
            connectedAt = null;
            timer.Stop();
            heartbeatTimer.Stop();
            ToggleVpnButton.Content = "LIGAR";
            SetStatus(false, "VPN desligada", "Sem ligacao ativa.");
        });
    }

    /// <summary>
    /// Heartbeat errors are sorted by message text: RECONNECT_REQUIRED rebuilds the tunnel and
    /// shuts it down locally if that fails; SESSION_REPLACED shuts it down locally; anything else
    /// is logged and retried on the next tick.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        // Skips the tick when there is no tunnel, a heartbeat is already running, or there is no
        // session to report.
        if (!isConnected || heartbeatBusy || settings.SessionId <= 0)
        {
            return;
        }

        heartbeatBusy = true;
        try
        {
            await SendConfirmedHeartbeatAsync();
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("RECONNECT_REQUIRED", StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Write("Painel pediu reconexao da VPN.", ex);
            try
            {
                await ReconnectFromPanelAsync();
            }
            catch (Exception reconnectEx)
            {
                AppLog.Write("Reconexao pedida pelo painel falhou.", reconnectEx);
                await StopLocalVpnAfterRemoteDisconnectAsync("VPN mudou no painel. Liga novamente.");
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("SESSION_REPLACED", StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Write("Sessao substituida/desligada pelo painel.", ex);
            try
            {
                await StopLocalVpnAfterRemoteDisconnectAsync("Sessao alterada no painel.");
            }
            catch (Exception stopEx)
            {
                AppLog.Write("Falha ao desligar sessao remota localmente.", stopEx);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Heartbeat falhou; vou tentar novamente.", ex);
        }
        finally
        {
            heartbeatBusy = false;
        }
    }

    /// <summary>
    /// Reconnects without going through RunBusyAsync, so any failure reaches HeartbeatAsync, which
    /// then shuts the VPN down locally. The region comes from the combo box, then LastRegion, then
    /// "auto". No WireGuard retry is made on this path.
    /// </summary>
    private async Task ReconnectFromPanelAsync()
    {
        var region = RegionBox.SelectedValue?.ToString() ?? settings.LastRegion;
        if (string.IsNullOrWhiteSpace(region))
        {
            region = "auto";
        }

        // Only the local tunnel is stopped here; the old session ID is dropped without calling the
        // backend's disconnect.
        await vpn.DisconnectAsync();
        settings.SessionId = 0;
        settings.Save();

        var response = await api.ConnectAsync(settings.DeviceUid, region, false);
        if (response.SessionId <= 0)
        {
            throw new InvalidOperationException("VPN nao autorizada.");
        }

        // If the tunnel fails, the new backend session is closed before the error is passed up.
        try { await vpn.ConnectAsync(response); }
        catch { await SafeDisconnectSessionAsync(response.SessionId); throw; }
        settings.SessionId = response.SessionId;
        settings.LastRegion = region;
        settings.Save();
        connectedAt = DateTimeOffset.Now;
        isConnected = true;
        timer.Start();
        heartbeatTimer.Start();
        ToggleVpnButton.Content = "DESLIGAR";
        await SendConfirmedHeartbeatAsync();
        SetStatus(true, "VPN religada", $"{RegionBox.Text} - {(vpn.ActiveProtocol ?? "vpn").ToUpperInvariant()}");
    }

    /// <summary>
    /// Reports the current session, device and active protocol; failures reach the caller as
    /// exceptions.
    /// </summary>
    private Task SendConfirmedHeartbeatAsync()
    {
        return api.HeartbeatAsync(settings.SessionId, settings.DeviceUid, vpn.ActiveProtocol);
    }

    /// <summary>
    /// Does the same local teardown as DisconnectAsync, but makes no backend call and has no
    /// busy-button handling, because the backend has already ended or changed the session.
    /// </summary>
    private async Task StopLocalVpnAfterRemoteDisconnectAsync(string reason)
    {
        await vpn.DisconnectAsync();
        settings.SessionId = 0;
        settings.Save();
        isConnected = false;
        connectedAt = null;
        timer.Stop();
        heartbeatTimer.Stop();
        ToggleVpnButton.Content = "LIGAR";
        SetStatus(false, "VPN desligada", reason);
    }

    /// <summary>
    /// Closes a session on a best-effort basis and never throws, so it can run inside catch blocks
    /// just before a rethrow.
    /// </summary>
    private async Task SafeDisconnectSessionAsync(long sessionId)
    {
        try
        {
            await api.DisconnectAsync(sessionId);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Nao foi possivel fechar sessao falhada {sessionId}", ex);
        }
    }

    /// <summary>
    /// Both conditions must hold. For example, protocol "WireGuard" with a message containing "sem
    /// internet" returns true, while a response with no VPN details returns false.
    /// </summary>
    private static bool IsWireGuardNoInternet(Exception error, ConnectResponse response)
    {
        return (response.Vpn?.Protocol?.Equals("wireguard", StringComparison.OrdinalIgnoreCase) ?? false)
            && error.Message.Contains("sem internet", StringComparison.OrdinalIgnoreCase);
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (isConnected)
        {
            await DisconnectAsync();
        }
        // The heartbeat timer is stopped again because DisconnectAsync runs only when isConnected
        // is true.
        heartbeatTimer.Stop();
        settings.Token = "";
        settings.SessionId = 0;
        settings.Save();
        // Clearing the client token means later API calls are made without the old credentials.
        api.SetToken(null);
        VpnCard.Visibility = Visibility.Collapsed;
        LoginCard.Visibility = Visibility.Visible;
        SetStatus(false, "Sessao terminada", "Podes entrar com outro cliente.");
    }

    private void ShowVpnPanel()
    {
        LoginCard.Visibility = Visibility.Collapsed;
        VpnCard.Visibility = Visibility.Visible;
        LoggedUserText.Text = $"User: {settings.Username}";
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsCard.Visibility = SettingsCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AddAppButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolher aplicacao",
            Filter = "Aplicacoes (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Duplicates are checked without regard to case. The list changes only in memory until a
        // later Save call, such as the one in SaveSettingsButton_Click.
        if (!settings.SplitTunnelApps.Contains(dialog.FileName, StringComparer.OrdinalIgnoreCase))
        {
            settings.SplitTunnelApps.Add(dialog.FileName);
            ReloadSplitAppsList();
        }
    }

    private void RemoveAppButton_Click(object sender, RoutedEventArgs e)
    {
        if (SplitAppsList.SelectedItem is not string selected)
        {
            return;
        }

        // Removes every entry that matches the selection without regard to case, not just the
        // first one.
        settings.SplitTunnelApps.RemoveAll(path => path.Equals(selected, StringComparison.OrdinalIgnoreCase));
        ReloadSplitAppsList();
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(SaveSettingsButton, async () =>
        {
            settings.AutoConnectOnOpen = AutoConnectBox.IsChecked == true;
            settings.StartWithWindows = StartWithWindowsBox.IsChecked == true;
            settings.SplitTunnelMode = SelectedSplitMode();
            settings.Save();
            // The startup registration is changed after the settings are saved, so the file
            // already matches the new choice.
            StartupManager.SetEnabled(settings.StartWithWindows);
            await Task.CompletedTask;
            SetStatus(isConnected, "Definicoes guardadas", settings.StartWithWindows
                ? "A app vai iniciar com o Windows."
                : "Arranque automatico desativado.");
        });
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(UpdateButton, async () =>
        {
            await CheckForUpdateAsync(showOnlyIfAvailable: false);
        });
    }

    /// <summary>
    /// With showOnlyIfAvailable set to true, the "no update" statuses and errors are kept silent
    /// and the dialog is shown at most once; a manual check reports every outcome.
    /// </summary>
    private async Task CheckForUpdateAsync(bool showOnlyIfAvailable)
    {
        try
        {
            var update = await api.GetVersionAsync();
            latestUpdate = update;
            var downloadUrl = update.DownloadUrl ?? update.ApkUrl ?? "";
            // The response counts as a Windows update if the platform says "windows" or the URL
            // ends in .zip or names the setup zip. For example, a null platform with an .apk URL
            // is skipped.
            var looksLikeWindowsUpdate = update.Platform?.Equals("windows", StringComparison.OrdinalIgnoreCase) == true
                || downloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                || downloadUrl.Contains("prireto-windows-setup.zip", StringComparison.OrdinalIgnoreCase);
            if (!looksLikeWindowsUpdate)
            {
                if (!showOnlyIfAvailable)
                {
                    SetStatus(isConnected, "Update indisponivel", "Servidor ainda nao devolveu update Windows.");
                }
                return;
            }
            var remoteVersionCode = update.LatestVersionCode ?? 0;
            // Codes at or below 19 count as current; a missing code becomes 0 and so also counts
            // as current.
            if (remoteVersionCode <= 19)
            {
                if (!showOnlyIfAvailable)
                {
                    SetStatus(isConnected, "App atualizada", "Versao 1.0.19-windows-vpn-state-fix");
                }
                return;
            }

            if (showOnlyIfAvailable && updateDialogShown)
            {
                return;
            }
            // The flag is set before the dialog opens, so an automatic check that finishes while
            // the dialog is open returns early.
            updateDialogShown = true;

            // Falls back to the numeric code when the server sends no version string.
            var latestVersion = string.IsNullOrWhiteSpace(update.LatestVersion) ? remoteVersionCode.ToString() : update.LatestVersion;

            var notes = string.IsNullOrWhiteSpace(update.Notes) ? "" : $"{Environment.NewLine}{Environment.NewLine}{update.Notes}";
            var message = $"Existe uma nova versao da PrireTo VPN para Windows.{Environment.NewLine}{Environment.NewLine}Atual: 1.0.19-windows-vpn-state-fix{Environment.NewLine}Nova: {latestVersion}{notes}{Environment.NewLine}{Environment.NewLine}Queres descarregar e instalar agora?";
            var result = MessageBox.Show(this, message, "Atualizacao disponivel", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                await DownloadLatestUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Verificacao de update falhou.", ex);
            if (!showOnlyIfAvailable)
            {
                SetStatus(isConnected, "Update indisponivel", ex.Message);
            }
        }
    }

    private async Task DownloadLatestUpdateAsync()
    {
        SetStatus(isConnected, "A descarregar update", "Aguarda...");
        // Uses the response stored in latestUpdate, with the same preference of DownloadUrl over
        // ApkUrl.
        await UpdateManager.DownloadAndRunAsync(latestUpdate?.DownloadUrl ?? latestUpdate?.ApkUrl);
    }

    private void ReloadSplitAppsList()
    {
        // Setting the source to null and then to a fresh copy forces the list to redraw, because
        // the settings list sends no change notifications.
        SplitAppsList.ItemsSource = null;
        SplitAppsList.ItemsSource = settings.SplitTunnelApps.ToList();
    }

    private void SelectSplitMode(string mode)
    {
        foreach (var item in SplitModeBox.Items.OfType<ComboBoxItem>())
        {
            // An item without a Tag counts as "all"; if no item matches, the first item is
            // selected.
            if ((item.Tag?.ToString() ?? "all").Equals(mode, StringComparison.OrdinalIgnoreCase))
            {
                SplitModeBox.SelectedItem = item;
                return;
            }
        }
        SplitModeBox.SelectedIndex = 0;
    }

    private string SelectedSplitMode()
    {
        // Reads the mode from the selected item's Tag, giving "all" when there is no selection or
        // Tag.
        return (SplitModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
    }

    private async Task RunBusyAsync(Button button, Func<Task> action)
    {
        try
        {
            button.IsEnabled = false;
            // While connected, the title stays "VPN ligada" so the status does not look as if the
            // tunnel dropped.
            SetStatus(isConnected, isConnected ? "VPN ligada" : "A processar", "Aguarda...");
            await action();
        }
        catch (Exception ex)
        {
            AppLog.Write("UI action failed", ex);
            // Errors always show the disconnected icon, even when isConnected is still true.
            SetStatus(false, "Erro VPN", ex.Message);
        }
        finally
        {
            // Re-enabled in finally, so a failed action never leaves its button disabled.
            button.IsEnabled = true;
        }
    }

    private void UpdateConnectedTime()
    {
        if (!isConnected || connectedAt is null)
        {
            return;
        }

        // The hh format shows the hours part of the TimeSpan, so 25 hours and 3 minutes appears as
        // "01:03:00".
        var elapsed = DateTimeOffset.Now - connectedAt.Value;
        // Overwrites the detail text every second while connected, replacing whatever SetStatus
        // last wrote there.
        StatusDetailText.Text = $"{RegionBox.Text} - {elapsed:hh\\:mm\\:ss}";
    }

    private void SetStatus(bool connected, string title, string detail)
    {
        StatusIcon.Text = connected ? "●" : "○";
        // The icon and title colours depend only on the connected flag, and a new brush is made on
        // each call.
        StatusIcon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(connected ? "#35E58B" : "#FF5A66"));
        StatusText.Text = title;
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(connected ? "#35E58B" : "#F4F8FF"));
        StatusDetailText.Text = detail;
    }

    private static string LabelWithFlag(string code, string? label, string? name)
    {
        var displayName = string.IsNullOrWhiteSpace(label) ? name : label;
        // Known codes get a fixed flag label whatever the backend sends. Other codes use the
        // label, then the name, then the uppercased code; for example, "pt" with no label or name
        // becomes "PT".
        return code.ToLowerInvariant() switch
        {
            "auto" => "⚡ Mais rapido",
            "es" => "🇪🇸 Espanha",
            "fr" => "🇫🇷 Franca",
            "uk" or "gb" => "🇬🇧 Reino Unido",
            "de" => "🇩🇪 Alemanha",
            "nl" => "🇳🇱 Paises Baixos",
            _ => displayName ?? code.ToUpperInvariant()
        };
    }
}
