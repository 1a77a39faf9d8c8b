/*
 * Drives a firmware check and update screen: button commands move the main window between program
 * states, each state mapped to one grid. Status callbacks from FWUpdateHelper arrive as static
 * events and are turned into state changes or progress bar updates. While an update runs, a shared
 * one-second timer advances a simulated progress value, and real progress reports only ever move
 * that value forward. When an update finishes successfully, the device version is read again over
 * the stored port and compared with the target before success is shown. Dispose must be called to
 * detach the instance from the static events and timer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Timers;

namespace ConverterFWTool
{
    public class MainWindowViewModel : DependencyObject
    {
        SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        private bool disposed = false;

        /// <summary>
        /// Static, so one timer is shared by every instance; without a SynchronizingObject its
        /// Elapsed handler runs on a thread-pool thread rather than the UI thread.
        /// </summary>
        static Timer FakeProgressTimer = new Timer();

        MainWindow mainWindow;

        /// <summary>
        /// Lookup from each program state to the grid shown for it, filled once in the constructor
        /// with seven entries.
        /// </summary>
        public Dictionary<ProgramState, Grid> GridState = new Dictionary<ProgramState, Grid>();

        /// <summary>
        /// Defaults to Unsuccessful until a result is set.
        /// </summary>
        public static readonly DependencyProperty updateFW_ResultProperty = DependencyProperty.Register("updateFW_Result", typeof(FWUpdateHelper.UpdateFW_Result), typeof(MainWindowViewModel), new PropertyMetadata(FWUpdateHelper.UpdateFW_Result.Unsuccessful));

        public FWUpdateHelper.UpdateFW_Result updateFW_Result
        {
            get { return (FWUpdateHelper.UpdateFW_Result)GetValue(updateFW_ResultProperty); }
            set { SetValue(updateFW_ResultProperty, value); }
        }

        public static readonly DependencyProperty strMsgProperty = DependencyProperty.Register("strMsg", typeof(string), typeof(MainWindowViewModel), new PropertyMetadata(string.Empty));

        public string strMsg
        {
            get { return (string)GetValue(strMsgProperty); }
            set { SetValue(strMsgProperty, value); }
        }

        /// <summary>
        /// Wires each command to its private action, builds the state-to-grid map, subscribes to
        /// the helper's static events and configures the shared timer, then puts the window into
        /// the start state.
        /// </summary>
        public MainWindowViewModel(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;

            StartCommand = new ActionCommand((o) =>
            {
                StartAction();
            });

            CloseCommand = new ActionCommand((o) =>
            {
                CloseAction();
            });

            UpdateCommand = new ActionCommand((o) =>
            {
                UpdateAction();
            });

            RetryCheckCommand = new ActionCommand((o) =>
            {
                RetryCheckAction();
            });

            RetryUpdateCommand = new ActionCommand((o) =>
            {
                RetryUpdateAction();
            });

            GridState.Add(ProgramState.start, mainWindow.StartGrid);
            GridState.Add(ProgramState.checking, mainWindow.CheckingGrid);
            GridState.Add(ProgramState.toolsMissFailed, mainWindow.ToolsMissGrid);
            GridState.Add(ProgramState.checkFailed, mainWindow.FailedGrid);
            GridState.Add(ProgramState.sameVersion, mainWindow.SameVerionUpdateGrid);
            GridState.Add(ProgramState.updateRequired, mainWindow.UpdateGrid);
            GridState.Add(ProgramState.updating, mainWindow.UpdatingGrid);

            // These subscriptions keep this instance reachable from static events until Dispose
            // removes them.
            FWUpdateHelper.FWCheckingStatusEvent += FWUpdateHelper_FWCheckingStatusEvent;
            FWUpdateHelper.FWUpdatingStatusEvent += FWUpdateHelper_FWUpdatingStatusEvent;

            // Each construction adds one more Elapsed handler to the shared timer, so Dispose is
            // what removes it again.
            FakeProgressTimer.Interval = 1000;
            FakeProgressTimer.Elapsed += FakeProgressTimer_Elapsed;
            FakeProgressTimer.AutoReset = true;

            mainWindow.programState = ProgramState.start;
        }

        /// <summary>
        /// Each tick adds one to the window's progress value and shows it only while it stays below
        /// 30; the tick that reaches 30 stops the timer. Starting from 0, ticks show 1 through 29
        /// and the thirtieth tick leaves the value at 30 and stops.
        /// </summary>
        private void FakeProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            mainWindow.FakeProgress++;
            if (mainWindow.FakeProgress < 30)
            {
                mainWindow.UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Processing, mainWindow.FakeProgress);
                WriteLogSimple(string.Format("Update with fake progress: {0}", mainWindow.FakeProgress));
            }
            else
            {
                FakeProgressTimer.Stop();
            }
        }

        /// <summary>
        /// Maps a check result to the next program state and records the reported version. The body
        /// runs through the Dispatcher because dependency properties may only be set on the thread
        /// that owns them.
        /// </summary>
        public void FWUpdateHelper_FWCheckingStatusEvent(FWUpdateHelper.CheckFW_Result checkFW_Result, string strFWVersion)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    strCurrentVersion = strFWVersion;

                    if (checkFW_Result == FWUpdateHelper.CheckFW_Result.NeedToUpdate)
                    {
                        mainWindow.SetProgramState(ProgramState.updateRequired);
                    }
                    else if (checkFW_Result == FWUpdateHelper.CheckFW_Result.SameVersion)
                    {
                        mainWindow.SetProgramState(ProgramState.sameVersion);
                    }
                    else if (checkFW_Result == FWUpdateHelper.CheckFW_Result.ConnectHeadsetFailed)
                    {
                        mainWindow.SetProgramState(ProgramState.checkFailed);
                    }
                    else if (checkFW_Result == FWUpdateHelper.CheckFW_Result.GeneralFailed)
                    {
                        mainWindow.SetProgramState(ProgramState.checkFailed);
                    }
                }
            ));
        }

        /// <summary>
        /// Handles update progress reports: bStartFake starts the simulated timer, bFinish ends the
        /// run and decides the final result, and any other report is a plain progress value.
        /// </summary>
        private async void FWUpdateHelper_FWUpdatingStatusEvent(int nProgress, bool bFinish = false, bool bResult = false, bool bStartFake = false)
        {
            if (bStartFake)
            {
                FakeProgressTimer.Start();
                WriteLogSimple("Start fake progress");
            }

            if (bFinish)
            {
                // The timer is stopped first so a late tick cannot overwrite the final status.
                FakeProgressTimer.Stop();

                string com = "";

                // strCom is a dependency property, so it is read on the owning thread and copied
                // into a local for the async version query.
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        com = strCom;
                    }
                ));

                // A reported success still needs the device to return the target version; an empty
                // version, a mismatch or a reported failure all end as Unsuccessful.
                if (bResult)
                {
                    WriteLogSimple("Check version to double confirm (Success case)");
                    string strVersion = await FWUpdateHelper.GetVersion(com);
                    if (!string.IsNullOrEmpty(strVersion))
                    {
                        int nVersion, nTargetVersion;
                        // Both versions are parsed as base-16 and compared as numbers, so "0A" and
                        // "a" both give 10 and count as equal despite different text.
                        nVersion = Convert.ToInt32(strVersion, 16);
                        nTargetVersion = Convert.ToInt32(FWUpdateHelper.TargetVersion, 16);

                        if (nVersion == nTargetVersion)
                        {
                            mainWindow.UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Successful, nProgress);
                        }
                        else
                        {
                            mainWindow.UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Unsuccessful, nProgress);
                        }
                    }
                    else
                    {
                        mainWindow.UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Unsuccessful, nProgress);
                    }
                }
                else
                {
                    mainWindow.UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Unsuccessful, nProgress);
                }
            }
            else
            {
                // Progress only moves forward. With the simulated value at 25, a report of 20 is
                // ignored, while a report of 40 is shown and becomes the new value, so the next
                // timer tick reaches 41, which is not below 30, and stops the timer.
                if (nProgress > mainWindow.FakeProgress)
                {
                    mainWindow.UpdateProgressBarStatus(FWUpdateHelper.UpdateFW_Result.Processing, nProgress);
                    mainWindow.FakeProgress = nProgress;
                    WriteLogSimple(string.Format("Update with received progress: {0}", nProgress));
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose call (disposing true) detaches handlers and releases the
        /// handle; the finalizer path just marks the instance disposed. The flag makes repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The static events and the static timer hold a reference to this instance
                    // until these handlers are removed. Until then, the finalizer cannot run.
                    FakeProgressTimer.Elapsed -= FakeProgressTimer_Elapsed;
                    FWUpdateHelper.FWUpdatingStatusEvent -= FWUpdateHelper_FWUpdatingStatusEvent;
                    FWUpdateHelper.FWCheckingStatusEvent -= FWUpdateHelper_FWCheckingStatusEvent;
                    handle.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Runs only after the static events and timer no longer reference this instance.
        /// </summary>
        ~MainWindowViewModel()
        {
            Dispose(false);
        }

        public ICommand StartCommand { get; set; }

        public ICommand CloseCommand { get; set; }

        public ICommand UpdateCommand { get; set; }

        public ICommand RetryCheckCommand { get; set; }

        public ICommand RetryUpdateCommand { get; set; }

        /// <summary>
        /// Both connection flags default to false.
        /// </summary>
        public static readonly DependencyProperty bConverterDetectProperty = DependencyProperty.Register("bConverterDetect", typeof(bool), typeof(MainWindowViewModel), new PropertyMetadata(false));

        public bool bConverterDetect
        {
            get { return (bool)GetValue(bConverterDetectProperty); }
            set { SetValue(bConverterDetectProperty, value); }
        }

        public static readonly DependencyProperty bHmdConnectProperty = DependencyProperty.Register("bHmdConnect", typeof(bool), typeof(MainWindowViewModel), new PropertyMetadata(false));

        public bool bHmdConnect
        {
            get { return (bool)GetValue(bHmdConnectProperty); }
            set { SetValue(bHmdConnectProperty, value); }
        }

        public static readonly DependencyProperty strComProperty = DependencyProperty.Register("strCom", typeof(string), typeof(MainWindowViewModel), new PropertyMetadata(string.Empty));

        public string strCom
        {
            get { return (string)GetValue(strComProperty); }
            set { SetValue(strComProperty, value); }
        }

        public static readonly DependencyProperty strCurrentVersionProperty = DependencyProperty.Register("strCurrentVersion", typeof(string), typeof(MainWindowViewModel), new PropertyMetadata(string.Empty));

        public string strCurrentVersion
        {
            get { return (string)GetValue(strCurrentVersionProperty); }
            set { SetValue(strCurrentVersionProperty, value); }
        }

        public static readonly DependencyProperty strTargetVersionProperty = DependencyProperty.Register("strTargetVersion", typeof(string), typeof(MainWindowViewModel), new PropertyMetadata(string.Empty));

        public string strTargetVersion
        {
            get { return (string)GetValue(strTargetVersionProperty); }
            set { SetValue(strTargetVersionProperty, value); }
        }

        private void CloseAction()
        {
            WriteLogSimple("Close action");
            mainWindow.CloseApp();
        }

        /// <summary>
        /// Checks for the tools file before moving to the checking state; if it is missing, the
        /// state becomes checkFailed rather than toolsMissFailed.
        /// </summary>
        private void StartAction()
        {
            WriteLogSimple("Start action");
            bool bResult = FWUpdateHelper.CheckToolsFile();
            if (bResult)
            {
                WriteLogSimple("Check tools file: Successful (for check version)");
                mainWindow.programState = ProgramState.checking;
            }
            else
            {
                mainWindow.programState = ProgramState.checkFailed;
            }
        }

        /// <summary>
        /// Applies the same tools file check as StartAction before entering the updating state.
        /// </summary>
        private void UpdateAction()
        {
            WriteLogSimple("Update action");
            bool bResult = FWUpdateHelper.CheckToolsFile();
            if (bResult)
            {
                WriteLogSimple("Check tools file: Successful (for update version)");
                mainWindow.programState = ProgramState.updating;
            }
            else
            {
                mainWindow.programState = ProgramState.checkFailed;
            }
        }

        /// <summary>
        /// Returns to the start state so the user can begin the check again.
        /// </summary>
        private void RetryCheckAction()
        {
            WriteLogSimple("Retry to do check firmware version");
            mainWindow.programState = ProgramState.start;
        }

        /// <summary>
        /// Goes straight back to the updating state without repeating the tools file check that
        /// UpdateAction performs.
        /// </summary>
        private void RetryUpdateAction()
        {
            WriteLogSimple("Retry to do update firmware version");
            mainWindow.programState = ProgramState.updating;
        }

        /// <summary>
        /// Replaces a null message with an empty string and tags every entry with this class name.
        /// </summary>
        private static void WriteLogSimple(string log)
        {
            CommonFunction.WriteLogSimple(log ?? "", "MainWindowViewModel");
        }

        /// <summary>
        /// Asynchronous counterpart of WriteLogSimple, with the same null handling and tag.
        /// </summary>
        private static async Task WriteLogAsync(string log)
        {
            await CommonFunction.WriteLogAsync(log ?? "", "MainWindowViewModel");
        }
    }
}
