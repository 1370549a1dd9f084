/*
 * Runs a tray-resident admin panel. It signs in through the shared Api client, using a one- or
 * two-step second factor when the server asks for one, and keeps the session token in a per-user
 * file. It then polls the site every few seconds and rebuilds the server status, the online player
 * list and the actionable notification cards from each result. Card buttons, server action buttons
 * and privilege buttons all call back into the same Api client, and their results go into a capped
 * log list. _loggedIn and _pollRun together decide whether a poll loop keeps going. Minimizing
 * hides the window to the tray, and the tray menu or a notification brings it back.
 */
using System.Windows;
using System.Windows.Controls;

namespace FendeNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The single client for every request; its Token property is the session that polling, actions
    /// and logout all depend on.
    /// </summary>
    private readonly Api _api = new();
    private System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>
    /// Read by PollLoop on every pass; setting it false ends the running loop at its next check.
    /// </summary>
    private bool _loggedIn;
    /// <summary>
    /// Both come from a login response that asked for a second factor, and TwofaNext uses them to
    /// finish the login.
    /// </summary>
    private string? _twofaToken;
    private PollData? _last;
    private string _loginMode = "";
    /// <summary>
    /// Generation counter: each PollLoop takes the next value, and a loop that no longer holds the
    /// latest value stops, so only one loop polls at a time.
    /// </summary>
    private int _pollRun;

    public MainWindow()
    {
        InitializeComponent();

        // The tray icon exists only between Loaded and Closed.
        Loaded += (s, e) => { SetupTray(); };
        Closed += (s, e) => { CleanupTray(); };

        ListPrivs.ItemsSource = PrivList;
        // Fire-and-forget: the window shows the login panel until a saved token is confirmed by a
        // poll.
        TryAutoLogin();
    }

    private void SetupTray()
    {
        // Uses the executable's own icon and falls back to the generic application icon when none
        // can be extracted.
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath)
                   ?? System.Drawing.SystemIcons.Application,
            Text = "ZaldeRo Panel",
            Visible = true
        };
        _tray.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add("Открыть панель", null, (s, e) => ShowWindow());
        _tray.ContextMenuStrip.Items.Add("Выход", null, (s, e) =>
        {
            // Hides the icon before shutting down the application.
            _tray!.Visible = false;
            Application.Current.Shutdown();
        });
        _tray.DoubleClick += (s, e) => ShowWindow();
    }

    /// <summary>
    /// Also restores a minimized window, because OnStateChanged hid it when it was minimized.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void CleanupTray()
    {
        // The null check and reset make repeated calls harmless.
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    private void Log(string s)
    {
        // Marshals to the UI thread so any caller can log. The newest entry goes on top, and the
        // list is cut back to 200 entries by dropping the oldest.
        Dispatcher.Invoke(() =>
        {
            ListLog.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            while (ListLog.Items.Count > 200) ListLog.Items.RemoveAt(ListLog.Items.Count - 1);
        });
    }

    private void Notify(string title, string text)
    {
        if (_tray == null) return;
        // Balloon failures are ignored. The window is then surfaced if it is minimized or hidden
        // in the tray.
        try { _tray.ShowBalloonTip(5000, title, text, System.Windows.Forms.ToolTipIcon.Info); } catch { }
        if (WindowState == WindowState.Minimized || !IsVisible) ShowWindow();
    }

    private async void TryAutoLogin()
    {
        string saved;
        try { saved = File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : ""; } catch { saved = ""; }
        // Anything under 10 characters counts as no saved session, including the empty string used
        // for a missing or unreadable file.
        if (saved.Length < 10) return;
        _api.Token = saved;
        var p = await _api.Poll();
        // A rejected token is cleared from the client but stays in the file until logout or the
        // next successful save.
        if (p != null && p.ok) { EnterMain(p); Log("Автовход: " + p.username); }
        else _api.Token = "";
    }

    /// <summary>
    /// This is stored per user under ApplicationData\FendeNia.
    /// </summary>
    private string TokenPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FendeNia", "token.txt");

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        BtnLogin.IsEnabled = false;
        LblLogin.Text = "";
        try
        {
            var r = await _api.Login(TbUser.Text.Trim(), TbPass.Password);
            // There are three outcomes: a second factor is required, a session token arrives
            // directly, or neither happens and the server error, or a fallback text, is shown.
            if (r.two_factor)
            {
                _twofaToken = r.twofa_token;
                _loginMode = r.mode;
                // Clearing Tag makes TwofaNext begin at the PIN step instead of the SMS step.
                TbCode.Tag = null;
                TbCode.Visibility = Visibility.Visible;
                TbCode.Focus();
                LblLogin.Text = r.mode == "tech" ? "Код 2FA пришёл в Telegram тех-админа — введи его." : "Шаг 1: секретный код (PIN)";
                BtnLogin.IsEnabled = true;
            }
            else if (!string.IsNullOrEmpty(r.token))
            {
                _api.Token = r.token;
                SaveToken();
                var p = await _api.Poll();
                if (p != null) EnterMain(p);
            }
            else LblLogin.Text = string.IsNullOrEmpty(r.error) ? "Неверный ник или пароль" : r.error;
        }
        catch (Exception ex) { LblLogin.Text = "Ошибка сети: " + ex.Message; }
        // Reached on every path, including network exceptions, because the catch does not rethrow.
        BtnLogin.IsEnabled = true;
    }

    private void SaveToken()
    {
        // Persists whatever token the client currently holds, creating the folder first. Write
        // failures are ignored, so auto-login simply won't work next time.
        try { Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!); File.WriteAllText(TokenPath, _api.Token ?? ""); } catch { }
    }

    private async void TwofaNext(string code)
    {
        LblLogin.Text = "Проверяю...";
        try
        {
            // In "tech" mode a single code finishes the login. In any other mode Tag tracks the
            // step: it is empty while the PIN is expected and "sms" once the PIN has been
            // accepted.
            if (_loginMode == "tech")
            {
                var e = await _api.TwofaSms(_twofaToken!, code);
                if (e != null) { LblLogin.Text = e; return; }
            }
            else
            {
                // After an accepted PIN the box is cleared and marked "sms", so the next Enter
                // sends the SMS code. If the response carries a debug_code, that code is shown
                // instead of the SMS prompt.
                if (string.IsNullOrEmpty(TbCode.Tag?.ToString()))
                {
                    var p = await _api.TwofaPin(_twofaToken!, code);
                    if (p.error != null) { LblLogin.Text = p.error; return; }
                    TbCode.Tag = "sms"; TbCode.Clear();
                    LblLogin.Text = string.IsNullOrEmpty(p.debug_code)
                        ? "Шаг 2: SMS-код с телефона"
                        : "Код: " + p.debug_code + " — введи его (не удалось отправить)";
                    TbCode.Focus();
                    return;
                }
                var e2 = await _api.TwofaSms(_twofaToken!, code);
                if (e2 != null) { LblLogin.Text = e2; return; }
            }
            // Reached only after a successful final step; the token now on the client is saved and
            // the main panel opens on the first poll.
            SaveToken();
            var pp = await _api.Poll();
            if (pp != null) EnterMain(pp);
        }
        catch (Exception ex) { LblLogin.Text = "Ошибка: " + ex.Message; }
    }

    private void TbCode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter with non-empty text submits, so key-repeat on an empty box does nothing.
        if (e.Key == System.Windows.Input.Key.Enter && !string.IsNullOrEmpty(TbCode.Text))
            TwofaNext(TbCode.Text.Trim());
    }

    private void EnterMain(PollData p)
    {
        _loggedIn = true;
        _last = p;
        LoginPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        TxtFooter.Text = "Аккаунт: " + p.username + (p.is_owner ? " (OWNER)" : " (тех-админ)") + " · donate.zaldero.example";
        BtnLock.Visibility = p.is_owner ? Visibility.Visible : Visibility.Collapsed;
        BtnStop.Visibility = p.is_owner ? Visibility.Visible : Visibility.Collapsed;
        Log("Вход выполнен");
        // This is not awaited. The loop keeps running until _loggedIn turns false on logout or an
        // expired session, or until a later sign-in starts a new loop.
        PollLoop();
    }

    private async Task PollLoop()
    {
        // Starting a new loop increments _pollRun, so an older loop exits after its current await
        // completes.
        var run = ++_pollRun;
        while (_loggedIn && run == _pollRun)
        {
            try
            {
                var p = await _api.Poll();
                // An unreachable site keeps the session and retries after 8 s instead of the usual
                // 5 s.
                if (p == null) { TxtStatusText.Text = "Сайт недоступен"; await Task.Delay(8000); continue; }
                if (!p.ok)
                {
                    _loggedIn = false;
                    MainPanel.Visibility = Visibility.Collapsed;
                    LoginPanel.Visibility = Visibility.Visible;
                    Log("Сессия истекла — войди заново");
                    // With _loggedIn now false, the continue skips the delay and the while
                    // condition ends the loop at once.
                    continue;
                }
                Render(p);
            }
            catch { }
            // Runs after successful renders and after swallowed exceptions alike, so errors only
            // cost one interval.
            await Task.Delay(5000);
        }
    }

    private void Render(PollData p)
    {
        _last = p;
        // Each poll rebuilds every list from scratch, so the UI mirrors only the latest PollData
        // and answered items disappear once the server stops returning them.
        Dispatcher.Invoke(() =>
        {
            DotStatus.Foreground = p.status.online ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.Gray;
            TxtStatusText.Text = p.status.online ? $"Онлайн {p.status.players} / {p.status.max}" : "Сервер офлайн";

            ListOnline.Items.Clear();
            foreach (var op in p.online)
            {
                var t = TimeSpan.FromSeconds(op.sec);
                // Seconds are dropped. For example, sec=5400 gives TotalHours 1.5 and shows "1ч
                // 30м", while sec=1500 shows "25м".
                var up = t.TotalHours >= 1 ? $"{(int)t.TotalHours}ч {t.Minutes}м" : $"{t.Minutes}м";
                ListOnline.Items.Add($"{op.nick}  ·  {GroupName(op.group)}  ·  {op.world}  ·  {up}  ·  ❤{op.hp}  ·  {op.ping}мс");
            }
            if (p.online.Count == 0) ListOnline.Items.Add("— никого нет —");

            StackNotify.Children.Clear();
            // 2FA requests, owner login alerts and deposits get accept and reject buttons. Orders
            // and tickets get only one button, whose kind makes Resolve open the site.
            foreach (var f in p.fa2) StackNotify.Children.Add(MakeNotify("🔐 Вход на сервер: " + f.mc_nick, "Разрешить", "fa2", f.id, true, "Отклонить", false));
            foreach (var a in p.login_alerts) StackNotify.Children.Add(MakeNotify($"🔔 Вход в OWNER: {a.device} · IP {a.ip} ({a.geo})", "✅ Да, это я", "login", a.id, true, "❌ Не я", false));
            foreach (var d in p.deposits) StackNotify.Children.Add(MakeNotify($"💳 Пополнение: {d.username} — {d.amount}₽", "✅ Подтвердить", "dep", d.id, true, "❌ Отклонить", false));
            foreach (var o in p.orders) StackNotify.Children.Add(MakeNotify($"🛒 Покупка: {o.minecraft_nick} — {o.total}₽ ({o.status})", "Открыть сайт", "order", o.id, true, null, false));
            foreach (var tk in p.tickets) StackNotify.Children.Add(MakeNotify($"🎫 Тикет #{tk.id}: {tk.username} — {tk.subject}", "Открыть сайт", "ticket", tk.id, true, null, false));
            if (StackNotify.Children.Count == 0)
                StackNotify.Children.Add(new TextBlock { Text = "Уведомлений нет", Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(6) });
        });
    }

    private StackPanel MakeNotify(string text, string okText, string kind, int id, bool okAction, string? noText, bool noAction)
    {
        var wrap = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
        var border = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x20, 0x38)), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 10, 8) };
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // Both buttons capture kind and id, so each card resolves exactly its own item.
        if (okText != null)
        {
            var b = new Button { Content = okText, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x6C, 0xF0)), Tag = (kind, id) };
            b.Click += async (s, ev) => await Resolve(kind, id, okAction);
            actions.Children.Add(b);
        }
        if (noText != null)
        {
            var b = new Button { Content = noText, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x3A)), Tag = (kind, id) };
            // The reject button always passes false, whatever the caller supplied.
            b.Click += async (s, ev) => await Resolve(kind, id, false);
            actions.Children.Add(b);
        }
        inner.Children.Add(actions);
        border.Child = inner;
        wrap.Children.Add(border);
        return wrap;
    }

    private async Task Resolve(string kind, int id, bool ok)
    {
        bool done = false;
        try
        {
            if (kind == "fa2") done = await _api.Fa2Resolve(id, ok);
            else if (kind == "login") done = await _api.LoginResolve(id, ok);
            else if (kind == "dep") done = await _api.DepositResolve(id, ok);
            else
            {
                // Any kind other than fa2, login or dep opens the site in the default browser and
                // returns without logging.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://donate.zaldero.example", UseShellExecute = true });
                return;
            }
        }
        catch { }
        // An exception leaves done false, so network errors are logged as FAIL.
        Log((done ? "OK: " : "FAIL: ") + kind + " #" + id + " → " + (ok ? "да" : "нет"));
        // A rejection of an owner login alert that the site confirms raises a tray balloon and
        // brings the window forward.
        if (kind == "login" && !ok && done) Notify("🚨 ЭТО НЕ Я!", "Все сессии OWNER сброшены!");
    }

    /// <summary>
    /// Maps group keys to display labels; the keys overlap the ids in PrivList. Unknown keys are
    /// shown as they are, and null becomes an empty string.
    /// </summary>
    private static string GroupName(string? g) => g switch
    {
        "owner" => "👑 OWNER",
        "admin" => "🛡 Админ",
        "mod" => "🛠 Модер",
        "titan" => "💎 Титан",
        "lord" => "👑 Лорд",
        "diamond" => "💎 Алмазный",
        "fire" => "🔥 Огненный",
        "energy" => "⚡ Энергичный",
        "star" => "⭐ Звёздный",
        "rw_anarchy_miner" => "⛏ Шахтёр",
        "rw_anarchy_bandit" => "⚔ Разбойник",
        "rw_anarchy_baron" => "🏰 Барон",
        "rw_anarchy_king" => "👑 Король",
        _ => g ?? ""
    };

    private async void BtnRestart_Click(object sender, RoutedEventArgs e)
    {
        // Restart and stop ask for confirmation, while lock and unlock run at once. In every case
        // the log line appears only when Act reports success, and failures are silent.
        if (MessageBox.Show("Плановая перезагрузка сервера? Сервер сохранится и включится обратно.", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (await _api.Act("restart")) Log("Перезагрузка запущена");
    }
    private async void BtnLock_Click(object sender, RoutedEventArgs e) { if (await _api.Act("lock")) Log("Сервер заблокирован"); }
    private async void BtnUnlock_Click(object sender, RoutedEventArgs e) { if (await _api.Act("unlock")) Log("Сервер разблокирован"); }
    private async void BtnStop_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Остановить сервер полностью?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (await _api.Act("stop")) Log("Остановка отправлена");
    }

    private async void BtnPrivGive_Click(object sender, RoutedEventArgs e)
    {
        var nick = TbPrivNick.Text.Trim();
        if (nick == "") { Log("Введи ник игрока"); return; }
        // The privilege id comes from the clicked button's Tag; a button without one does nothing.
        var id = ((Button)sender).Tag?.ToString();
        if (id == null) return;
        Log(await _api.Priv(nick, id, true));
    }

    private async void BtnPrivTake_Click(object sender, RoutedEventArgs e)
    {
        var nick = TbPrivNick.Text.Trim();
        if (nick == "") { Log("Введи ник игрока"); return; }
        var id = ((Button)sender).Tag?.ToString();
        if (id == null) return;
        Log(await _api.Priv(nick, id, false));
    }

    private void BtnPrivGo_Click(object sender, RoutedEventArgs e) { TbPrivNick.Focus(); }

    private async void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // The token file is deleted before the server call, so a failing logout still prevents
        // auto-login. Clearing _loggedIn stops the poll loop on its next check.
        try { File.Delete(TokenPath); } catch { }
        await _api.Logout();
        _loggedIn = false;
        _api.Token = "";
        MainPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        Log("Выход");
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Minimizing sends the window to the tray; ShowWindow reverses this.
        if (WindowState == WindowState.Minimized) Hide();
    }

    /// <summary>
    /// Static catalogue bound to ListPrivs in the constructor. Each Id is the key sent to Api.Priv
    /// and understood by GroupName.
    /// </summary>
    private static readonly List<Priv> PrivList = new()
    {
        new Priv("star", "⭐ Звёздный", "SMP"),
        new Priv("energy", "⚡ Энергичный", "SMP"),
        new Priv("fire", "🔥 Огненный", "SMP · вход в PvE без 20+"),
        new Priv("diamond", "💎 Алмазный", "SMP"),
        new Priv("lord", "👑 Лорд", "SMP"),
        new Priv("titan", "💎 Титан", "SMP"),
        new Priv("rw_anarchy_miner", "⛏ Шахтёр", "Анархия · /afeed"),
        new Priv("rw_anarchy_bandit", "⚔ Разбойник", "Анархия · /afeed /aheal"),
        new Priv("rw_anarchy_baron", "🏰 Барон", "Анархия · +/aec"),
        new Priv("rw_anarchy_king", "👑 Король", "Анархия · +/awb"),
    };

    /// <summary>
    /// Immutable row for the privilege list: Id is the server key, while Name and Desc are for
    /// display only.
    /// </summary>
    public class Priv
    {
        public string Id { get; }
        public string Name { get; }
        public string Desc { get; }
        public Priv(string id, string n, string d) { Id = id; Name = n; Desc = d; }
    }
}
