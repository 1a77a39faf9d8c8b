/*
 * Runs a firmware-update window for a USB converter. The constructor wires device events, copies
 * the tools folder into a temp folder, and then either shows the window or, in check mode, prints
 * the connected converter's version to the console and closes. Setting programState or calling
 * SetProgramState switches which state grid is visible; for checking and updating it also starts a
 * background thread that calls FWUpdateHelper with the COM port held in the view model.
 * UpdateProgressBarStatus is public and marshals onto the UI thread, so those threads can call it.
 * Device events feed the view model, and CloseApp tears down the view model, USB monitor and temp
 * folder before shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfAnimatedGif;

namespace ConverterFWTool
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Supplies the state-to-grid map, the COM port, the connection flags and the version
        /// strings read throughout. It is also the DataContext, so bindings see the same values.
        /// </summary>
        private MainWindowViewModel mainWindowViewModel;

        /// <summary>
        /// Created after the static event handlers are attached, and disposed in CloseApp.
        /// </summary>
        private USBMonitor usbMonitor;
        private FWUpdateHelper fWUpdateHelper;
        /// <summary>
        /// ResetUpdatingGrid writes this back to FAKE_PROGRESS_INIT and shows it on the bar each
        /// time an update starts.
        /// </summary>
        private int fakeProgress = FAKE_PROGRESS_INIT;
        /// <summary>
        /// Percentage the progress bar shows when an update begins, so it starts at 10 rather than
        /// 0.
        /// </summary>
        private const int FAKE_PROGRESS_INIT = 10;

        /// <summary>
        /// Process IDs collected here are handed to DeleteDirectory when the temp folder is removed on
        /// close; the list is static and shared by every caller.
        /// </summary>
        static List<int> _lsToolsProccess = new List<int>();
        /// <summary>
        /// The setter swaps out the list that AddToolsProccess, RemoveToolsProccess and CloseApp
        /// all reach through this property.
        /// </summary>
        public static List<int> lsToolsProcess { get { return _lsToolsProccess; } set { _lsToolsProccess = value; } }
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                //Set UI Style 
                this.FontFamily = Startup.LoadFont();

                // The view model receives the window itself and must exist before SetProgramState
                // runs, because that method iterates its GridState.
                mainWindowViewModel = new MainWindowViewModel(this);
                this.DataContext = mainWindowViewModel;
                // programState already holds start, so its setter would not apply the start screen.
                SetProgramState(ProgramState.start);

                //替代MahApps loading icon
                BitmapImage bitmapImage = this.FindResource("Gif_Processing") as BitmapImage;
                // Animates the checking grid's processing icon from the Gif_Processing resource
                // through WpfAnimatedGif.
                ImageBehavior.SetAnimatedSource(Checking_ProcessingIcon, bitmapImage);

                ////Monitor System Event
                USBMonitor.USBDeviceComEvent += USBMonitor_USBDeviceComEvent;
                // Both handlers attach to events on the USBMonitor type rather than on the
                // instance, and they are in place before the monitor is created and the devices
                // registered.
                USBMonitor.USBDeviceChangeEvent += USBMonitor_USBDeviceChangeEvent;

                usbMonitor = new USBMonitor();
                // The names passed here are the strings the two event handlers compare against, so
                // renaming one side stops that handler from reacting. GetVersionWriteLine passes
                // the same identifier pair to FindDeviceCom.
                usbMonitor.RegisterDevice("SUEConverter", "1A86", "55D3");
                usbMonitor.RegisterDevice("Focus3_1.5", "0BB4", "0352");

                // A failure while preparing the temp copy or the update helper is logged and moves
                // the window to checkFailed instead of ending the app.
                try
                {
                    //備份舊的Tools資料夾
                    CommonFunction.DeleteDirectory(Startup.m_strTempDirectory);
                    CommonFunction.CopyDirectory(Startup.m_strToolsDirectory, Startup.m_strTempDirectory, null, true);

                    //準備FW更新檔
                    fWUpdateHelper = new FWUpdateHelper();
                    // The target version shown in the UI comes from a static member of
                    // FWUpdateHelper and is read after the helper is constructed.
                    mainWindowViewModel.strTargetVersion = FWUpdateHelper.TargetVersion;
                }
                catch (Exception e)
                {
                    WriteLogSimple($"Tools file error: {e}");
                    // This goes through the setter: checkFailed differs from the current start, so
                    // SetProgramState runs and shows the check-failed grid.
                    programState = ProgramState.checkFailed;
                }

                // In check mode the window is never shown. A background thread prints the version
                // and then closes the app.
                if (!Startup.bCheck)
                {
                    this.Show();
                }
                else
                {
                    Thread thread = new Thread(GetVersionWriteLine);
                    // A background thread cannot keep the process alive if the app shuts down
                    // first.
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception e)
            {
                // Any other failure during construction is fatal: it is logged and the application
                // shuts down.
                WriteLogSimple($"Object initialized error: {e}");
                WriteLogSimple("Application Shutdown");
                System.Windows.Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// Runs as the ThreadStart of a dedicated thread. Because it is async void, the thread's
        /// method returns at the first await that does not complete immediately, and the rest
        /// continues on a thread-pool thread, since a new thread has no synchronization context.
        /// Every path, including the early returns and caught exceptions, reaches the finally block
        /// and closes the app.
        /// </summary>
        async void GetVersionWriteLine()
        {
            try
            {
                // A null or empty result means no converter port was found.
                string strComPort = USBMonitor.FindDeviceCom("1A86", "55D3");
                Console.WriteLine("Start: ConverterFWTool -check");
                WriteLogSimple("Console WriteLine => Start: ConverterFWTool -check");
                if (!string.IsNullOrEmpty(strComPort))
                {
                    string strVersion = await FWUpdateHelper.GetVersion(strComPort);
                    // An empty version prints the label alone, as "Current Firmware Version: ". A
                    // found version prints the label followed by "0x" and the string.
                    if (string.IsNullOrEmpty(strVersion))
                    {
                        Console.WriteLine("Current Firmware Version: ");
                        WriteLogSimple("Console WriteLine => Current Firmware Version: ");
                        return;
                    }

                    Console.WriteLine("Current Firmware Version: 0x" + strVersion);
                    WriteLogSimple("Console WriteLine => Current Firmware Version: 0x" + strVersion);

                    return;
                }
                else
                {
                    Console.WriteLine("No SUEConverter detected");
                    WriteLogSimple("Console WriteLine => No SUEConverter detected");

                    return;
                }
            }
            catch (Exception e)
            {
                WriteLogSimple(e.ToString());
            }
            finally
            {
                Console.WriteLine("End: ConverterFWTool -check");
                WriteLogSimple("Console WriteLine: End: ConverterFWTool -check");
                // This runs on a worker thread, and CloseApp touches the window.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => CloseApp()));
            }
        }

        /// <summary>
        /// Only Successful and Unsuccessful change the UI; any other result, such as Processing,
        /// leaves it as it is. UpdateProgressBarStatus calls this from its own dispatcher callback,
        /// where Dispatcher.Invoke on the UI thread runs the action directly.
        /// </summary>
        private void UpdateProgressGrid(FWUpdateHelper.UpdateFW_Result updateFW_Result)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (updateFW_Result == FWUpdateHelper.UpdateFW_Result.Successful)
                {
                    unsuccessfulGrid.Visibility = System.Windows.Visibility.Hidden;
                    finishGrid.Visibility = System.Windows.Visibility.Visible;

                    CommonFunction.UpdateImage(mainIcon, "Icon_Emoji.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateSuccessful");

                    // Both texts format their resource string with FWUpdateHelper.TargetVersion as
                    // the argument.
                    updateDescriptionText.Text = string.Format(Startup.LoadLanguage("MUI_ConverterUpdateSuccessHint"), FWUpdateHelper.TargetVersion);
                    updateStatusText.Text = Startup.LoadLanguage("MUI_UpdateSuccessful");
                    updateDetailText.Text = string.Format(Startup.LoadLanguage("MUI_UpdateSuccessText"), FWUpdateHelper.TargetVersion);

                    updateDetailText.Visibility = System.Windows.Visibility.Visible;
                    updateResultIcon.Visibility = System.Windows.Visibility.Visible;
                    CommonFunction.UpdateImage(updateResultIcon, "Icon_RoundCheck.png");
                }
                else if (updateFW_Result == FWUpdateHelper.UpdateFW_Result.Unsuccessful)
                {
                    unsuccessfulGrid.Visibility = System.Windows.Visibility.Visible;
                    finishGrid.Visibility = System.Windows.Visibility.Hidden;

                    CommonFunction.UpdateImage(mainIcon, "Icon_Hint.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateFailed");

                    updateDescriptionText.Text = Startup.LoadLanguage("MUI_UpdateFailedText");
                    updateStatusText.Text = Startup.LoadLanguage("MUI_UpdateFailed");
                    // On failure the detail text is cleared and hidden. ResetUpdatingGrid makes it
                    // visible again for the next attempt.
                    updateDetailText.Text = "";

                    updateDetailText.Visibility = System.Windows.Visibility.Hidden;
                    updateResultIcon.Visibility = System.Windows.Visibility.Visible;

                    CommonFunction.UpdateImage(updateResultIcon, "Icon_ClearAll.png");
                }
            }));
        }

        /// <summary>
        /// Can be called from any thread: the work goes through Dispatcher.Invoke, which blocks the
        /// caller until the UI thread has run it. prog is used only for Processing, while
        /// Successful forces 100 and Unsuccessful forces 0. For example, (Processing, 45) sets the
        /// bar to 45 and (Successful, 45) sets it to 100. Exceptions are logged, not rethrown.
        /// </summary>
        public void UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result updateFW_Result, int prog)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        if (updateFW_Result == FWUpdateHelper.UpdateFW_Result.Successful)
                        {
                            UpdateProgressGrid(FWUpdateHelper.UpdateFW_Result.Successful);
                            updateProgressBar.Value = 100;
                        }
                        else if (updateFW_Result == FWUpdateHelper.UpdateFW_Result.Unsuccessful)
                        {
                            UpdateProgressGrid(FWUpdateHelper.UpdateFW_Result.Unsuccessful);
                            updateProgressBar.Value = 0;
                        }
                        else if (updateFW_Result == FWUpdateHelper.UpdateFW_Result.Processing)
                        {
                            updateProgressBar.Value = prog;
                        }
                    }
                    catch (Exception e)
                    {
                        WriteLogSimple($"Update ProgressBar Status Error; {e}");
                    }
                }));
        }

        /// <summary>
        /// Restores the updating grid's starting look before an update thread starts. The bar first
        /// goes to 0 through UpdateProgressBarStatus and then to FAKE_PROGRESS_INIT in the second
        /// dispatch, so it ends at 10.
        /// </summary>
        public void ResetUpdatingGrid()
        {
            UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Processing, 0);

            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    CommonFunction.UpdateImage(mainIcon, "Icon_Update.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateConverterFirmware");

                    updateDescriptionText.Text = string.Format(Startup.LoadLanguage("MUI_ConverterUpdatingHint"), mainWindowViewModel.strTargetVersion);
                    updateDetailText.Visibility = System.Windows.Visibility.Visible;

                    updateStatusText.Text = Startup.LoadLanguage("MUI_Updating");
                    updateDetailText.Text = string.Format(Startup.LoadLanguage("MUI_DontDisconnectConverterHint"), FWUpdateHelper.TargetVersion);

                    updateResultIcon.Visibility = System.Windows.Visibility.Hidden;

                    FakeProgress = FAKE_PROGRESS_INIT;
                    updateProgressBar.Value = FakeProgress;

                    unsuccessfulGrid.Visibility = System.Windows.Visibility.Hidden;
                    finishGrid.Visibility = System.Windows.Visibility.Hidden;

                }));
        }

        public int FakeProgress
        {
            get { return fakeProgress; }
            set
            {
                if (fakeProgress != value)
                {
                    fakeProgress = value;
                }
            }
        }


        ProgramState _programState;
        /// <summary>
        /// A repeated value is ignored, except updating, which runs SetProgramState on every
        /// assignment, so each assignment starts another update thread. SetProgramState runs before
        /// _programState changes, so inside it the getter still returns the previous state.
        /// </summary>
        public ProgramState programState
        {
            set
            {
                if (_programState != value || value == ProgramState.updating)
                {
                    SetProgramState(value);
                    _programState = value;
                }
            }
            get { return _programState; }
        }


        /// <summary>
        /// The name must match the one given to RegisterDevice. The found flag and COM string are
        /// copied as given, so a removal event sets bConverterDetect to false along with whatever
        /// strCOM the event passed. The log line is written in both cases.
        /// </summary>
        private async void USBMonitor_USBDeviceComEvent(string strDeviceName, bool bDeviceFound, string strCOM = "")
        {
            if ("SUEConverter".Equals(strDeviceName))
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    Console.WriteLine("Find SUEConverter");
                    WriteLogSimple("Find SUEConverter");

                    mainWindowViewModel.bConverterDetect = bDeviceFound;
                    mainWindowViewModel.strCom = strCOM;
                }));
            }
        }

        private async void USBMonitor_USBDeviceChangeEvent(string strDeviceName, int nDeviceFoundCount)
        {
            if ("Focus3_1.5".Equals(strDeviceName))
            {
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    Console.WriteLine("Find Focus3_1.5");
                    WriteLogSimple("Find Focus3_1.5");

                    // Connected means at least one matching device: a count of 0 clears
                    // bHmdConnect and a count of 2 sets it.
                    mainWindowViewModel.bHmdConnect = nDeviceFoundCount > 0;
                }));
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging with the left button anywhere on the window moves it.
            this.DragMove();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Hides the window at once, then queues the teardown on the dispatcher and returns before
        /// that teardown runs. The catch only sees failures from queuing; exceptions inside the
        /// queued lambda are not caught here.
        /// </summary>
        public async void CloseApp()
        {
            WriteLogSimple("Close App Start");

            this.Hide();
            try
            {
                this.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        mainWindowViewModel.Dispose();

                        WriteLogSimple("Remove tools temp folder");
                        // Folder removal receives the tracked tool process IDs and runs on the
                        // thread pool; it is not awaited before Shutdown.
                        Task deleteTempFolder = Task.Run(() =>
                        {
                            CommonFunction.DeleteDirectory(Startup.m_strTempDirectory, lsToolsProcess);
                        });

                        WriteLogSimple("Dispose usb monitor");
                        usbMonitor.Dispose();

                        // The final log line is awaited, so it is written before Shutdown is
                        // requested.
                        await WriteLogAsync("Application Shutdown");
                        System.Windows.Application.Current.Shutdown();
                    }));
            }
            catch (Exception e)
            {
                await WriteLogAsync($"Application Shutdown Error: {e}");
            }
        }


        /// <summary>
        /// A null message is logged as an empty string, and every entry is tagged with this
        /// window's source name.
        /// </summary>
        private static void WriteLogSimple(string log)
        {
            CommonFunction.WriteLogSimple(log ?? "", "MainWindow");
        }

        private static async Task WriteLogAsync(string log)
        {
            await CommonFunction.WriteLogAsync(log ?? "", "MainWindow");
        }

        /// <summary>
        /// Adding an ID already in the list does nothing, so each ID appears at most once and a
        /// single RemoveToolsProccess call clears it.
        /// </summary>
        public static void AddToolsProccess(int PID)
        {
            if (!lsToolsProcess.Contains(PID))
                lsToolsProcess.Add(PID);
        }

        /// <summary>
        /// Removing an ID that is not tracked does nothing.
        /// </summary>
        public static void RemoveToolsProccess(int PID)
        {
            if (lsToolsProcess.Contains(PID))
                lsToolsProcess.Remove(PID);
        }

        /// <summary>
        /// Declared async but contains no await, so it runs to completion on the caller's thread.
        /// It first shows only the grid whose key equals status and hides the rest, so a state with
        /// no entry in GridState leaves every grid hidden. It then sets the icon and title, and for
        /// checking and updating it starts a background worker.
        /// </summary>
        public async void SetProgramState(ProgramState status)
        {
            foreach (KeyValuePair<ProgramState, System.Windows.Controls.Grid> item in mainWindowViewModel.GridState)
            {
                if (item.Key.Equals(status))
                    item.Value.Visibility = System.Windows.Visibility.Visible;
                else
                    item.Value.Visibility = System.Windows.Visibility.Hidden;
            }

            string com = "";
            string version = "";
            switch (status)
            {
                case ProgramState.start:
                    CommonFunction.UpdateImage(mainIcon, "Icon_Update.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateConverterFirmware");
                    break;
                case ProgramState.checking:
                    CommonFunction.UpdateImage(mainIcon, "Icon_Update.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateConverterFirmware");

                    // On the UI thread, Dispatcher.Invoke runs immediately, so com is filled
                    // before the thread below captures it. An empty port still starts the check.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { com = mainWindowViewModel.strCom; }));

                    Thread thread = new Thread(() => FWUpdateHelper.CheckFWVersion(com));
                    thread.IsBackground = true;
                    thread.Start();
                    WriteLogSimple("Start check thread");
                    break;
                case ProgramState.toolsMissFailed:
                    CommonFunction.UpdateImage(mainIcon, "Icon_Hint.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateConverterFirmware");
                    break;
                case ProgramState.checkFailed:
                    CommonFunction.UpdateImage(mainIcon, "Icon_Hint.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UnableToVerify");
                    break;
                case ProgramState.updateRequired:
                    CommonFunction.UpdateImage(mainIcon, "Icon_Update.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_UpdateConverterFirmware");
                    // The current and target versions are formatted into the hint at this moment,
                    // so a later change to either is not reflected.
                    updateRequireText.Text = string.Format(Startup.LoadLanguage("MUI_ConverterUpdateVersionHint"), mainWindowViewModel.strCurrentVersion, mainWindowViewModel.strTargetVersion);
                    break;
                case ProgramState.sameVersion:
                    CommonFunction.UpdateImage(mainIcon, "Icon_Emoji.png");
                    mainTitle.Text = Startup.LoadLanguage("MUI_FirmwareIsUpToDate");
                    SameVerionUpdateText.Text = string.Format(Startup.LoadLanguage("MUI_ConverterAlreadyUpdateHint"), mainWindowViewModel.strCurrentVersion);
                    break;
                case ProgramState.updating:
                    //Reset ProcessBar
                    ResetUpdatingGrid();
                    // The port and target version are read after the reset and handed to the
                    // thread as captured locals, so later view-model changes do not reach a
                    // running update.
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { com = mainWindowViewModel.strCom; version = mainWindowViewModel.strTargetVersion; }));

                    Thread updatethread = new Thread(() => FWUpdateHelper.UpdateFWVersion(com, version));
                    updatethread.IsBackground = true;
                    updatethread.Start();
                    WriteLogSimple("Start update thread");

                    break;
                default:
                    break;
            }

        }
    }
}
