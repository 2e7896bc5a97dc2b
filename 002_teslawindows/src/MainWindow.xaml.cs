/*
 * Runs a hidden, tray-resident prompt that a background service drives over XDMessaging channels.
 * Messages on TeslaService_toWPF are passed to the UI thread, where "shutdown" or "restart" fills
 * the window from app settings, resets a 15-minute countdown and shows the window. The user's
 * answer goes back on TeslaService_toService: "accept" from the accept button, "cancel" from the
 * cancel button or from minimizing or closing, and "timeout" when the countdown runs out. Every
 * answer path stops the shared timer and hides the window, so the same instance stays alive for
 * the next prompt. Setup errors in the constructor are written to the Application event log
 * instead of being thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using XDMessaging;
using System.Diagnostics;
using System.Security.Principal;
using System.Configuration;
using System.Windows.Threading;


namespace tesla_windows
{
    public partial class MainWindow : Window
    {
        XDMessagingClient client;
        IXDBroadcaster broadcaster;
        IXDListener listener;
        /// <summary>
        /// Remaining countdown time; it is reset to 15 minutes for each prompt and lowered by one
        /// second on each timer tick.
        /// </summary>
        TimeSpan time;
        DispatcherTimer timer;
        /// <summary>
        /// Tray icon that stays visible while the window is hidden; double-clicking it opens the
        /// information window.
        /// </summary>
        System.Windows.Forms.NotifyIcon ni;
        string Env = "";

        public MainWindow()
        {
            InitializeComponent();

            Trace.WriteLine("[TESLA] WPF - Init window");

            textMessage.Text = "Lorem fistrum condemor te va a hasé pupitaa fistro no te digo trigo por no llamarte Rodrigor se calle ustée te voy a borrar el cerito.";
            this.Hide();

            ni = new System.Windows.Forms.NotifyIcon();
            ni.Icon = tesla_windows.Properties.Resources.treeicon;
            ni.Text = "Tesla";
            ni.Visible = true;
            ni.DoubleClick += new EventHandler(ni_ClickEvent);

            // Maps the teslaEnvironment setting to a label; a missing or unrecognised value gives
            // "Error".
            switch (ConfigurationManager.AppSettings["teslaEnvironment"])
            {
                case "production":
                    Env = "Tesla";
                    break;
                case "preproduction":
                    Env = "Pretesla";
                    break;
                default:
                    Env = "Error";
                    break;
            }

            try
            {
                client = new XDMessagingClient();
                listener = client.Listeners.GetListenerForMode(XDTransportMode.HighPerformanceUI);
                // Listener and broadcaster use the same HighPerformanceUI transport, so answers
                // travel the same way as prompts.
                broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.HighPerformanceUI);
                listener.RegisterChannel("TeslaService_toWPF");
                listener.MessageReceived += (object o, XDMessageEventArgs e) =>
                {
                    // Only TeslaService_toWPF is registered, and this check makes the handler
                    // ignore any other channel.
                    if (e.DataGram.Channel == "TeslaService_toWPF")
                    {
                        // Invoke runs the handler synchronously on the window's dispatcher thread,
                        // where WPF allows controls to be changed.
                        Dispatcher.Invoke(DispatcherPriority.Normal, new Action<string>(ReceivedMessageToWPF), e.DataGram.Message);
                    }
                };

                time = new TimeSpan(0, 15, 0);
                // Each one-second tick shows the time first, then checks for zero, then subtracts
                // a second. Starting from 15:00, tick 1 shows 15:00 and tick 901 shows 00:00 and
                // sends "timeout", about 901 seconds after the start.
                timer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal, delegate
                {
                    CountdownTimer.Content = time.ToString("mm\\:ss");
                    if (time == TimeSpan.Zero)
                    {
                        Trace.WriteLine("[TESLA] WPF - Timeout");
                        timer.Stop();
                        this.Hide();
                        Trace.WriteLine("[TESLA] WPF - Send message to Service");
                        broadcaster.SendToChannel("TeslaService_toService", "timeout");
                    }
                    // After the timeout this line still runs once, leaving time at minus one
                    // second until the next prompt resets it.
                    time = time.Add(TimeSpan.FromSeconds(-1));
                }, Application.Current.Dispatcher);
                // This constructor starts the timer: it runs only once a prompt arrives.
                timer.Stop();
            }
            catch (Exception e)
            {
                // A setup failure is logged as a warning with event id 101 under the TeslaService
                // source, and the constructor then finishes normally.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "TeslaService";
                    eventLog.WriteEntry(e.Message, EventLogEntryType.Warning, 101, 0);
                }
            }

        }

        private void Accept_Button_Click(object sender, RoutedEventArgs e)
        {        
            Trace.WriteLine("[TESLA] WPF - Accept button click");
            Trace.WriteLine("[TESLA] WPF - Send message to Service");
            broadcaster.SendToChannel("TeslaService_toService", "accept");

            timer.Stop();
            this.Hide();
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("[TESLA] WPF - Cancel button click");
            Trace.WriteLine("[TESLA] WPF - Send message to Service");
            broadcaster.SendToChannel("TeslaService_toService", "cancel");

            timer.Stop();
            this.Hide();
        }

        private void ReceivedMessageToWPF(string message)
        {
            switch (message)
            {
                case "shutdown":
                    Trace.WriteLine("[TESLA] WPF - Message received 'shutdown'");
                    textMessage.Text = ConfigurationManager.AppSettings["shutdownMessage"];
                    CountdownTimerLabel.Content = ConfigurationManager.AppSettings["shutdownCountdownMessage"];
                    AcceptButton.Content = ConfigurationManager.AppSettings["shutdownButtonText"];
                    break;
                case "restart":
                    Trace.WriteLine("[TESLA] WPF - Message received 'restart'");
                    textMessage.Text = ConfigurationManager.AppSettings["restartMessage"];
                    CountdownTimerLabel.Content = ConfigurationManager.AppSettings["restartCountdownMessage"];
                    AcceptButton.Content = ConfigurationManager.AppSettings["restartButtonText"]; 
                    break;
                default:
                    break;
            }

            // Every message, including unrecognised ones, restarts the countdown and shows the
            // window. For an unrecognised message the texts stay as the previous prompt left them.
            time = new TimeSpan(0, 15, 0);
            // The label is set here because the first tick only comes one second after Start.
            CountdownTimer.Content = time.ToString("mm\\:ss");
            timer.Start();

            Trace.WriteLine("[TESLA] WPF - Window show");
            Trace.WriteLine("[TESLA] WPF - User: " + WindowsIdentity.GetCurrent().Name);
            // A prompt minimised earlier would otherwise come back minimised.
            this.WindowState = WindowState.Normal;
            this.Show();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing counts as a refusal: it sends "cancel", stops the countdown and hides the
            // window before the base handler runs.
            if (WindowState == WindowState.Minimized)
            {
                Trace.WriteLine("[TESLA] WPF - Window minimized");
                Trace.WriteLine("[TESLA] WPF - Send message to Service");
                broadcaster.SendToChannel("TeslaService_toService", "cancel");

                timer.Stop();
                this.Hide();
            }
            base.OnStateChanged(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Trace.WriteLine("[TESLA] WPF - Window closed");
            // Cancelling the close keeps this window object alive for later prompts. Closing is
            // reported to the service as "cancel".
            e.Cancel = true;

            Trace.WriteLine("[TESLA] WPF - Send message to Service");
            broadcaster.SendToChannel("TeslaService_toService", "cancel");

            timer.Stop();
            this.Hide();
        }

        private void ni_ClickEvent(object Sender, EventArgs e)
        {
            // Each double-click creates a new Window1, which reads the machine details again in
            // its constructor.
            Window1 win = new Window1();
            win.Show();
        }
    }

}
