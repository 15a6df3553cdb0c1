/*
 * Builds the main window in code and keeps it in step with the recording engine by asking for its
 * status every three seconds, starting the engine process when nothing answers. Button handlers
 * send shift commands, sign in and out, transfer the previous program's queue, install an offered
 * update and export a report, each wrapped by Run so a failure lands in the error line. Show
 * rewrites every status field and rebuilds the device and recording lists, and the showing flag
 * keeps those rebuilds from being saved as the user's microphone choice. In preview mode only the
 * layout and a sample status are built, and store, engine and updates stay null.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using LantaRia.Update;
using Microsoft.Win32;

namespace LantaRia.Desktop;

/// <summary>
/// The window the user works in. It joins only what a window starts: the engine's status and
/// shift commands, sign-in, the microphone and theme settings, updates, the previous window's
/// queue and report export. In preview mode it shows the same layout with sample data and makes
/// no calls.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Null in preview mode; the handlers that use these are attached only after the preview branch
    /// has returned.
    /// </summary>
    private readonly PrivateStore? store;
    private readonly EngineClient? engine;
    private readonly UpdateService? updates;
    /// <summary>
    /// Cancelled when the window closes, which ends pending engine calls, API requests, activation
    /// listening and background update checks.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly DockPanel root = new() { Margin = new Thickness(0) };
    private readonly Border logo = new() { Margin = new Thickness(0, 0, 16, 0) };
    private readonly TextBlock state = new() { FontSize = 18, VerticalAlignment = VerticalAlignment.Center }, microphone = new(), details = new(), message = new() { TextWrapping = TextWrapping.Wrap },
        account = new(), error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar level = new() { Maximum = 1, Height = 8, Margin = new Thickness(0, 4, 0, 0) };
    private readonly ComboBox devices = new() { DisplayMemberPath = nameof(AudioEndpoint.Name) };
    private readonly TextBox email = new();
    private readonly PasswordBox password = new();
    /// <summary>
    /// legacy and install start without text; ShowLegacy and Offer set their captions when there is
    /// something to offer.
    /// </summary>
    private readonly Button signIn = Action("Войти"), signOut = Action("Выйти"), shift = Action("Начать смену"), export = Action("Сохранить отчёт…"), legacy = Action(""), install = Action("");
    private readonly ListBox recordings = new() { Height = 150 };
    private readonly StackPanel signedOut = new(), signedIn = new();
    /// <summary>
    /// The engine process started by Poll, kept so another is not started while this one is still
    /// running.
    /// </summary>
    private Process? service;
    private VerifiedRelease? release;
    /// <summary>
    /// polling stops overlapping polls; showing is true only while Show rebuilds the lists.
    /// </summary>
    private bool shiftOpen, polling, showing;

    public MainWindow(bool preview)
    {
        Title = "LANTARIA"; Width = 720; Height = 760;
        signedOut.Children.Add(new TextBlock { Text = "Электронная почта" }); signedOut.Children.Add(email);
        signedOut.Children.Add(new TextBlock { Text = "Пароль", Margin = new Thickness(0, 6, 0, 0) }); signedOut.Children.Add(password); signedOut.Children.Add(signIn);
        signedIn.Children.Add(account); signedIn.Children.Add(signOut);
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(logo); header.Children.Add(state);
        DockPanel.SetDock(header, Dock.Top);
        var body = new StackPanel();
        body.Children.Add(Section("Учётная запись", signedOut, signedIn));
        body.Children.Add(Section("Микрофон", devices, microphone, level));
        body.Children.Add(Section("Смена", shift, details, message));
        body.Children.Add(Section("Разговоры", recordings, export));
        body.Children.Add(legacy); body.Children.Add(install); body.Children.Add(error);
        var page = new DockPanel { Margin = new Thickness(16) };
        page.Children.Add(header); page.Children.Add(body);
        root.Children.Add(page);
        Content = root;
        // Both stay hidden until ShowLegacy finds pending records or Offer receives a release.
        legacy.Visibility = install.Visibility = Visibility.Collapsed;
        // Returning here skips the store, engine client, update service and all handlers, so the
        // sample window makes no calls.
        if (preview) { ShowSample(); SetPreviewTheme(false); return; }

        store = new PrivateStore();
        engine = new EngineClient(store);
        SetPreviewTheme(Settings.Theme == "dark");
        // The install root holds current.json and versions/<v>/, where this program runs.
        updates = new UpdateService(BuildVersion.Current, Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..")), store.Root);
        var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        poll.Tick += async (_, _) => await Poll();
        devices.SelectionChanged += (_, _) =>
        {
            // The showing check drops selection changes made by Show itself, so only a user's pick
            // writes EndpointId, which EngineService.Endpoint prefers over the default device when
            // it connects a microphone.
            if (!showing && devices.SelectedItem is AudioEndpoint device) Run(() => { store.Write("settings", Settings with { EndpointId = device.Id }); return Task.CompletedTask; });
        };
        // The command follows the last status seen, finishing the shift when shiftOpen is true and
        // starting one otherwise; the engine's reply is shown at once instead of waiting for the
        // next poll.
        shift.Click += (_, _) => Run(async () => Show((await engine.Send<EngineStatus>(shiftOpen ? "finish-shift" : "start-shift", null, closing.Token))!));
        signIn.Click += (_, _) => Run(async () =>
        {
            using var api = new DesktopApi(store);
            // The login response goes straight into SaveAccountAsync, and the password box is
            // cleared only after both calls succeed.
            await api.SaveAccountAsync(await api.PublicPost("/api/desktop/auth/login", new { email = email.Text.Trim(), password = password.Password, installationId = store.InstallationId }, closing.Token), closing.Token);
            password.Clear(); ShowAccount();
        });
        // The finally refreshes the account panel even when signing out fails.
        signOut.Click += (_, _) => Run(async () => { using var api = new DesktopApi(store); try { await api.SignOutAsync(closing.Token); } finally { ShowAccount(); } });
        legacy.Click += (_, _) => Run(async () => { message.Text = "Передано записей прежней программы: " + await LegacyTransfer.Send(store, closing.Token); ShowLegacy(); });
        install.Click += (_, _) => Run(async () =>
        {
            // release is set by Offer before this button is made visible, so it holds the offered
            // update here.
            var downloaded = await updates.DownloadAsync(release!, null, closing.Token);
            updates.StartInstaller(updates.PrepareInstall(downloaded));
            Application.Current.Shutdown();
        });
        export.Click += (_, _) => Run(async () =>
        {
            // Only a recording that already has a ConversationId can be exported; any other
            // selection fails with a message that Run shows.
            if ((recordings.SelectedItem as ListBoxItem)?.Tag is not RecordingInfo { ConversationId: { } conversation } record) throw new InvalidOperationException("Выберите отправленный разговор");
            var dialog = new SaveFileDialog { Filter = "Текст (*.txt)|*.txt|JSON (*.json)|*.json", FileName = $"Отчёт {record.StartedAt.ToLocalTime():yyyy-MM-dd HH-mm}" };
            if (dialog.ShowDialog(this) != true) return;
            using var api = new DesktopApi(store);
            // The format sent is the chosen extension, lowercased and without its dot, so
            // "Отчёт.TXT" asks for "txt".
            File.WriteAllBytes(dialog.FileName, await api.Export(conversation, Path.GetExtension(dialog.FileName).TrimStart('.').ToLowerInvariant(), closing.Token));
            message.Text = "Отчёт сохранён";
        });
        Loaded += async (_, _) =>
        {
            ShowAccount();
            Run(() => { ShowLegacy(); return Task.CompletedTask; });
            // The activation listener and the update checker run in the background, and their
            // callbacks reach the window only through the Dispatcher.
            _ = WindowActivation.Listen(() => Dispatcher.Invoke(BringForward), closing.Token);
            _ = updates.RunBackgroundAsync(() => false, found => Dispatcher.InvokeAsync(() => Offer(found)).Task, text => Dispatcher.Invoke(() => message.Text = text), closing.Token);
            poll.Start();
            // The first poll runs at once instead of three seconds after loading.
            await Poll();
        };
        // Closing the window stops polling, cancels all pending work and shuts the application
        // down.
        Closed += (_, _) => { poll.Stop(); closing.Cancel(); updates.Dispose(); Application.Current.Shutdown(); };
    }

    /// <summary>
    /// Read from the store on every access, so a choice saved by the device handler is seen at
    /// once; preview or a missing file gives the defaults.
    /// </summary>
    private DesktopSettings Settings => store?.Read<DesktopSettings>("settings") ?? new DesktopSettings();

    private static Button Action(string text) => new() { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };

    private static GroupBox Section(string header, params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        foreach (var child in children) panel.Children.Add(child);
        return new GroupBox { Header = header, Content = panel, Margin = new Thickness(0, 0, 0, 10) };
    }

    /// <summary>The theme of the window; the preview and the saved setting use the same code.</summary>
    public void SetPreviewTheme(bool dark)
    {
        root.Background = dark ? new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x22)) : Brushes.White;
        TextElement.SetForeground(root, dark ? Brushes.WhiteSmoke : Brand.Ink);
        logo.Child = Brand.Logo(dark);
    }

    /// <summary>The window rendered to a PNG.</summary>
    public void SavePreview(string path) => Brand.Png(root, (int)Width, (int)Height, path);

    /// <summary>Asks the engine for its status, and starts LANTARIA.Engine.exe beside this program when nothing answers.</summary>
    private async Task Poll()
    {
        // A tick can arrive while the previous engine call is still waiting; it returns here
        // instead of sending a second request.
        if (polling) return;
        polling = true;
        // A null status counts as no answer, like a failed call, by throwing into the handler
        // below.
        try { Show(await engine!.Send<EngineStatus>("status", null, closing.Token) ?? throw new IOException()); }
        catch (Exception) when (!closing.IsCancellationRequested)
        {
            state.Text = "Служба записи запускается…";
            // A process started earlier and still running is left to finish starting;
            // EngineService.Run also exits at once when another instance already holds its mutex.
            if (service is null || service.HasExited)
                Run(() => { service = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LANTARIA.Engine.exe")) { UseShellExecute = false, CreateNoWindow = true }); return Task.CompletedTask; });
        }
        catch (OperationCanceledException) { }
        finally { polling = false; }
    }

    private void Show(EngineStatus status)
    {
        shiftOpen = status.ShiftOpen;
        // Any state other than recording or a missing microphone falls back to the open-shift
        // flag.
        state.Text = status.State switch { "recording" => "Идёт запись смены", "microphone_missing" => "Микрофон не подключён", _ => status.ShiftOpen ? "Смена открыта" : "Смена не начата" };
        shift.Content = status.ShiftOpen ? "Завершить смену" : "Начать смену";
        microphone.Text = status.MicrophoneName.Length > 0 ? "Микрофон: " + status.MicrophoneName : "Микрофон не выбран";
        level.Value = status.Level;
        // Free space is divided by 2^30, so the sample's 120 × 1_073_741_824 bytes shows as 120.0
        // GB.
        details.Text = $"Разговоров за смену: {status.DialogCount}\nВ очереди на отправку: {status.QueueLength}\nСвободно на диске: {status.FreeDiskBytes / 1_073_741_824.0:F1} ГБ\nВерсия: {status.Version}";
        message.Text = status.Message;
        // showing stays true until both lists are rebuilt, so the SelectionChanged handler ignores
        // these changes.
        showing = true;
        // The list is replaced only when the engine's devices differ item by item from those
        // shown, so an unchanged list keeps its selection.
        if (!status.Devices.SequenceEqual(devices.ItemsSource as IEnumerable<AudioEndpoint> ?? []))
        {
            // The same order as the engine's choice: the saved endpoint, otherwise the system
            // default.
            var selected = Settings.EndpointId ?? status.Devices.FirstOrDefault(device => device.IsDefault)?.Id;
            devices.ItemsSource = status.Devices;
            devices.SelectedItem = status.Devices.FirstOrDefault(device => device.Id == selected);
        }
        // The list is rebuilt on every status, so the selected recording is remembered by Id and
        // selected again.
        var kept = ((recordings.SelectedItem as ListBoxItem)?.Tag as RecordingInfo)?.Id;
        recordings.Items.Clear();
        foreach (var record in status.Recordings)
            recordings.Items.Add(new ListBoxItem { Content = Describe(record), Tag = record, IsSelected = record.Id == kept });
        showing = false;
    }

    /// <summary>
    /// The sample count divided by EncryptedSpool.SampleRate gives the length in seconds; an
    /// unknown state is shown as not sent, with its error text.
    /// </summary>
    private static string Describe(RecordingInfo record) =>
        $"{record.StartedAt.ToLocalTime():dd.MM HH:mm} · {(record.EndSample - record.StartSample) / EncryptedSpool.SampleRate} с · " + record.State switch
        {
            "accepted" => "отправлен", "capturing" => "идёт запись", "pending" => "ждёт отправки", "uploading" => "отправляется",
            "waiting_minutes" => "ждёт пополнения минут", "waiting_processing" => "ждёт обработки", "damaged" => "повреждён",
            _ => "не отправлен: " + record.Error,
        };

    private void ShowAccount()
    {
        var current = store!.Read<Account>("account");
        signedOut.Visibility = current is null ? Visibility.Visible : Visibility.Collapsed;
        signedIn.Visibility = current is null ? Visibility.Collapsed : Visibility.Visible;
        account.Text = current is null ? "" : $"Вы вошли как {current.User.Name}";
    }

    private void ShowLegacy()
    {
        // The button appears only while the previous program's queue still holds records.
        var count = LegacyQueueReader.PendingCount;
        legacy.Content = $"Передать записи прежней программы ({count})";
        legacy.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Offer(VerifiedRelease found)
    {
        // Kept for the install button, which downloads exactly this release.
        release = found;
        install.Content = $"Установить обновление {found.Manifest.Version}";
        install.Visibility = Visibility.Visible;
    }

    private void BringForward()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Setting Topmost on and off again lifts the window above others without leaving it pinned
        // there.
        Show(); Activate(); Topmost = true; Topmost = false;
    }

    /// <summary>Runs a user's action; its error shows its message when it is one of the program's own.</summary>
    private async void Run(Func<Task> action)
    {
        // Cleared first so a message from an earlier failure does not stay beside a new success.
        error.Text = "";
        try { await action(); }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception failure) when (failure is DesktopApiException or InvalidOperationException or InvalidDataException or HttpRequestException { StatusCode: null }) { error.Text = failure.Message; }
        catch (Exception) { error.Text = "Не удалось выполнить действие. Записи сохранены. Попробуйте ещё раз."; }
    }

    private void ShowSample()
    {
        // Sample data: recording at level 0.4, two queued, 120 GB free, three conversations, and
        // one sent and one waiting recording in the list.
        Show(new EngineStatus("recording", true, "preview", "Микрофон гарнитуры", 0.4, 2, 120L * 1_073_741_824, "Разговор передан. Отчёт появится после анализа.", 3,
            [new AudioEndpoint("preview", "Микрофон гарнитуры", true)],
            [new RecordingInfo(Guid.Empty.ToString("N"), "preview", 0, 0, 960_000, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(-1).AddMinutes(1), "accepted", "preview", "preview"),
             new RecordingInfo(Guid.Empty.ToString("N"), "preview", 1, 960_000, 1_440_000, DateTimeOffset.Now.AddMinutes(-20), DateTimeOffset.Now.AddMinutes(-19), "pending")]));
        // Hides the sign-in fields directly, since ShowAccount would need the store.
        signedOut.Visibility = Visibility.Collapsed;
        account.Text = "Вы вошли как Анна";
    }
}
