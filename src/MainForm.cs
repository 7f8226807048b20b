/*
 * Runs the client's main loop on Windows Forms timers. Each blacklist download replaces the lists
 * that the scan uses, and each scan stores its result in last. Each heartbeat sends that stored
 * result to the panel, first renewing the session through a challenge when one is due. All three
 * jobs run on the UI thread, so these fields are shared without locking. Status lines and one-time
 * tray balloons show the outcome, and closing the window by hand hides it to the tray instead of
 * closing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiriTec
{
    /// <summary>
    /// The program's window and tray icon. Timers run the scan, the heartbeat with the panel
    /// and the blacklist download; closing the window only hides it to the tray.
    /// </summary>
    sealed class MainForm : Form
    {
        readonly SessionManager session = new SessionManager();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Label scanLabel = new Label();
        readonly Label panelLabel = new Label();
        Blacklist blacklist = new Blacklist();
        ScanResult last = new ScanResult();
        bool adminTold, outdatedTold;

        public MainForm()
        {
            Text = Config.BrandName + " AntiCheat " + Config.Version;
            Icon = Program.AppIcon;
            ClientSize = new Size(480, 240);
            Label brand = new Label();
            brand.Text = Text;
            brand.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
            // The last label added is docked first, so brand sits at the top with the panel line
            // under it; scanLabel was added first, so it is docked last and can fill the rest.
            foreach (Label l in new[] { scanLabel, panelLabel, brand })
            {
                l.Dock = DockStyle.Top;
                l.Height = 44;
                l.Padding = new Padding(8, 8, 8, 0);
                Controls.Add(l);
            }
            scanLabel.Dock = DockStyle.Fill;   // the last scan, with all its evidence, below

            tray.Icon = Program.AppIcon;
            tray.Text = Config.BrandName + " AntiCheat";
            tray.ContextMenu = new ContextMenu(new[]
            {
                new MenuItem(Lang.T("Deschide", "Open"), delegate { ShowWindow(); }),
                new MenuItem(Lang.T("Iesire", "Exit"), delegate { tray.Visible = false; Application.Exit(); })
            });
            tray.DoubleClick += delegate { ShowWindow(); };
            tray.Visible = true;

            // first run on start, in this order, then each on its own timer
            Every(Config.BlacklistMinutes * 60000, LoadBlacklist);
            Every(Config.ScanSeconds * 1000, RunScan);
            Every(Config.HeartbeatSeconds * 1000, Beat);
        }

        void Every(int ms, Action tick)
        {
            Timer t = new Timer();
            t.Interval = ms;
            t.Tick += delegate { tick(); };
            t.Start();
            // A Windows Forms timer ticks only after its first interval, so each job also runs
            // once on Load, and Load handlers run in the order they were added.
            Load += delegate { tick(); };
        }

        void LoadBlacklist()
        {
            Blacklist b = Api.DownloadBlacklist();
            if (b != null) blacklist = b;   // a failed download keeps the one we have
        }

        void RunScan()
        {
            last = Scanner.Scan(blacklist);
            scanLabel.Text = Lang.T("Stare: ", "Status: ") + last.StatusText + (last.Reason.Length > 0 ? " - " + last.Reason : string.Empty)
                          + Environment.NewLine + Environment.NewLine + last.Evidence;
            // The balloon shows only when the admin need newly appears; the flag then follows the
            // scanner, so once the need clears the warning can show again.
            if (Scanner.GameNeedsAdmin && !adminTold)
                Tell(Lang.T("Porneste anticheat-ul ca Administrator", "Run the anticheat as Administrator"));
            adminTold = Scanner.GameNeedsAdmin;
        }

        void Beat()
        {
            // Apply ignores the null answer from a failed challenge.
            if (session.RenewSoon) session.Apply(Api.Challenge());
            // No heartbeat is sent without a valid session. Only Challenge sets Api.Outdated, so
            // on ticks without a renewal its last value stands.
            bool connected = session.IsValid && Api.Heartbeat(session, last);
            if (Api.Outdated)
            {
                panelLabel.Text = Lang.T("Versiune depasita, descarca noua versiune: ", "Outdated version, download the new one: ") + Config.DownloadPage;
                if (!outdatedTold) Tell(panelLabel.Text);
            }
            else
                panelLabel.Text = Lang.T("Panou: ", "Panel: ") + (connected ? Lang.T("conectat", "connected") : Lang.T("neconectat", "not connected"));
            outdatedTold = Api.Outdated;
        }

        void Tell(string text)
        {
            tray.ShowBalloonTip(10000, Config.BrandName + " AntiCheat", text, ToolTipIcon.Warning);
        }

        void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into a hide; Application.Exit from the tray menu and
            // other close reasons close the form normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
