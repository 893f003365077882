/*
 * Windows service that runs the image work on a timer. OnStart attaches TimerTick to the timer,
 * and each tick rereads the interval from the registry and starts a new thread running DoWork.
 * DoWork reads the folder, text flag and text position settings, checks that the folder exists,
 * hands off to RunFromService and writes one EventLog entry per run. Pause, continue and power
 * events only stop or restart the timer. OnStop uses the shared stopRequested flag and then a join
 * and abort on the latest worker thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace BingDailyImage {
    class BingDailyImageService : ServiceBase {
        /// <summary>
        /// Delay before the first tick after start, continue or a power resume; the first tick then
        /// replaces it with the registry timeout.
        /// </summary>
        const int defaultTimerTimeout = 10000; // 10 seconds

        System.ComponentModel.IContainer components;
        /// <summary>
        /// Each tick overwrites this, so OnStop can only reach the most recently started worker.
        /// </summary>
        Thread processThread = null;
        /// <summary>
        /// Set by OnStop and reset by OnStart; DoWork checks it only on entry, so a run already
        /// past that check continues until the abort.
        /// </summary>
        bool stopRequested = false;
        /// <summary>
        /// Set by OnPause and cleared by OnContinue; OnPowerEvent reads it so that a resume does
        /// not restart a paused service.
        /// </summary>
        bool paused = false;
        System.Timers.Timer timer = new System.Timers.Timer(defaultTimerTimeout);

        public BingDailyImageService() {
            InitializeComponent();
        }

        #region Service
        /// <summary>
        /// Each Can* flag lets the service control manager deliver the matching callback: power
        /// events to OnPowerEvent, pause and continue to OnPause and OnContinue, and shutdown to
        /// OnShutdown.
        /// </summary>
        void InitializeComponent() {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = Constants.BingDailyImageServiceName;

            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = true;
            this.CanStop = true;
            this.CanShutdown = true;
        }
        #endregion

        void TimerTick(object sender, EventArgs e) {
            // Rereading the interval on every tick means a changed registry timeout applies from
            // the next cycle without a restart.
            this.timer.Interval = BingDailyImage.RegistryReadTimeout();

            this.processThread = new Thread(new ThreadStart(this.DoWork));
            this.processThread.Start();
        }

        /// <summary>
        /// Log text builds up across the steps and is written once at the end, so each run shows as
        /// a single event entry.
        /// </summary>
        void DoWork() {
            try {
                if (stopRequested) {
                    return;
                }

                var savefolder = BingDailyImage.RegistryReadFolder();
                var addText = BingDailyImage.RegistryReadAddText();
                var textPosition = BingDailyImage.RegistryReadTextPosition();

                string logMessage = string.Empty;
                logMessage += string.Format("Beginning work. Save folder is '{0}'.\n", savefolder);

                // Without the save folder there is nothing to do: the log says why and the work ends.
                if (Directory.Exists(savefolder) == false) {
                    logMessage += "Target directory does not exist. Exiting work.\n";
                    EventLog.WriteEntry(logMessage, EventLogEntryType.Information);
                    return;
                }

                // Marks the hand-off as a region where an abort or unhandled exception could
                // affect other work in the application domain, so the host can treat a failure
                // there more severely.
                Thread.BeginCriticalRegion();
                logMessage += BingDailyImage.RunFromService(savefolder, addText, textPosition);
                Thread.EndCriticalRegion();

                logMessage += "Work done.";
                EventLog.WriteEntry(logMessage, EventLogEntryType.Information);

            } catch (ThreadAbortException th) {
                // Reached when OnStop aborts this thread; the runtime raises the abort again once
                // this handler finishes.
                EventLog.WriteEntry(String.Format("Thread aborted during processing.\n\nReason: {0}", th.Message), EventLogEntryType.Error);
            } catch (Exception ex) {
                EventLog.WriteEntry(String.Format("Exception during processing.\n\nReason: {0}", ex.Message), EventLogEntryType.Error);
            }
        }

        #region ServiceBase abstract functions
        protected override void OnStart(string[] args) {
            EventLog.WriteEntry(String.Format("Service event: OnStart(), processing timer started."), EventLogEntryType.Information);

            // The handler is attached before Start so the first Elapsed event already has a
            // subscriber.
            this.timer.Elapsed += new ElapsedEventHandler(this.TimerTick);
            this.timer.Start();

            this.stopRequested = false;
        }

        /// <summary>
        /// Stopping the timer only prevents future ticks; a worker thread that is already running
        /// is left to finish.
        /// </summary>
        protected override void OnPause() {
            EventLog.WriteEntry(String.Format("Service event: OnPause(), processing timer stopped."), EventLogEntryType.Information);
            this.timer.Stop();
            this.paused = true;
        }

        protected override void OnContinue() {
            EventLog.WriteEntry(String.Format("Service event: OnContinue(), processing timer started."), EventLogEntryType.Information);

            // Resetting to the short default makes work resume about 10 seconds after continue,
            // and that tick then restores the registry interval.
            this.timer.Interval = defaultTimerTimeout;
            this.timer.Start();
            this.paused = false;
        }

        /// <summary>
        /// Suspend and low-battery events stop the timer, and resume or status-change events
        /// restart it with the 10-second delay unless the service is paused. For example,
        /// BatteryLow stops the timer and a later PowerStatusChange starts it again. Returning true
        /// for every status, including QuerySuspend, never refuses a suspend.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
            switch (powerStatus) {
                case PowerBroadcastStatus.QuerySuspend:
                case PowerBroadcastStatus.Suspend:
                case PowerBroadcastStatus.BatteryLow:
                    EventLog.WriteEntry(String.Format("Service event: OnPowerStatus({0}), processing timer stopped.", powerStatus), EventLogEntryType.Information);
                    this.timer.Stop();
                    break;
                case PowerBroadcastStatus.QuerySuspendFailed:
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.PowerStatusChange:
                case PowerBroadcastStatus.ResumeAutomatic:
                    // A paused service keeps its timer stopped until OnContinue starts it.
                    if (this.paused) {
                        break;
                    }
                    EventLog.WriteEntry(String.Format("Service event: OnPowerStatus({0}), processing timer started.", powerStatus), EventLogEntryType.Information);
                    this.timer.Interval = defaultTimerTimeout;
                    this.timer.Start();
                    break;
                default:
                    break;
            }

            return true;
        }

        protected override void OnStop() {
            EventLog.WriteEntry(String.Format("Service event: OnStop(). Stopping service."), EventLogEntryType.Information);

            if (this.processThread != null) {
                // Only a thread reported as exactly Running is handled; a worker that is blocked
                // in a wait reports WaitSleepJoin and is left alone.
                if (this.processThread.ThreadState == System.Threading.ThreadState.Running) {
                    EventLog.WriteEntry(String.Format("Service event: OnStop(). Processing thread running, stopping thread."), EventLogEntryType.Information);
                    this.stopRequested = true;
                    // The worker gets up to one second to see stopRequested before Abort is
                    // called.
                    this.processThread.Join(1000);
                    this.processThread.Abort();
                }
            }
        }

        protected override void OnShutdown() {
            EventLog.WriteEntry(String.Format("Service event: OnShutdown(). Stopping service."), EventLogEntryType.Information);
            // Stop goes through ServiceBase, which calls OnStop, so shutdown uses the same thread
            // handling as a normal stop.
            Stop();
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
