/*
 * Hosts the mail check as a Windows service. On start it reads the polling interval through a
 * trusted session and starts a timer, and each tick runs one IncomingMailMonitor pass. A shared
 * RunningState tells the monitor and the tick handler whether the service should keep running.
 * OnStop clears that flag and stops the timer, so no further pass is scheduled.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using MqUtilsNET;
using MqCenCore;
using System.Timers;
using MqRulesNET;
using static MqCenCore.BRAVOVIOServices;
using static MqCenCore.ConfigurationItemManager;

namespace MqMailCheck
{
    public class MqMailCheck : ServiceBase, IMqServiceControl
    {
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// This is static and created unstarted, so OnStop has an instance to stop even when
        /// OnStart never replaced it.
        /// </summary>
        private static Timer _timer = new Timer();
        private static RunningState _runningState = new RunningState();

        public MqMailCheck()
        {
            InitializeComponent();
            ServiceName = MqMailCheckService.ServiceName;
            MqEventLog.Source = MqMailCheckService.ServiceName;
        }


        static void Main()
        {
            ServiceBase.Run(new MqMailCheck());
        }


        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

        }


        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                MqCenCore.MqCensusSessionCore newTrustedSession = new MqCenCore.MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (newTrustedSession.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<trusted-session-key>") == true)
                {
                    // The interval stays at 2 minutes if reading the setting throws; a null
                    // setting value goes through IfNullL.
                    int intervalMins = 2;
                    try
                    {
                        intervalMins = MqCenUtils.IfNullL(newTrustedSession.Settings.GetSettingValue(Setting.MailCheckIntervalMins));
                    }
                    catch
                    {
                    }

                    // Zero or a negative value leaves no timer running, so no mail check is ever
                    // scheduled. For example, 5 minutes becomes 300000 ms.
                    if (intervalMins > 0)
                    {
                        _timer = new Timer(intervalMins * 60 * 1000); 
                        _timer.Elapsed += new ElapsedEventHandler(ExecuteTimer);
                        _timer.Start();
                    }
                }
                // The session is needed only to read the setting and is closed whether or not it
                // opened.
                newTrustedSession.CloseSession();
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        private static void ExecuteTimer(object source, ElapsedEventArgs e)
        {
            // Stopping first keeps further Elapsed events from being raised while this handler
            // runs. Starting again at the end restarts the full interval, also after a failed check,
            // unless OnStop ran meanwhile.
            _timer.Stop();

            IncomingMailMonitor incomingMailMonitor = new IncomingMailMonitor();
            // The flag is set again before each pass and handed to the monitor as its parent, so
            // the monitor shares the flag that OnStop clears.
            _runningState.Running = true;
            incomingMailMonitor.ParentThread = _runningState;
            try
            {
                incomingMailMonitor.Start();

                GC.Collect();
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            if (_runningState.Running)
                _timer.Start();
        }

        protected override void OnStop()
        {
            _timer.Stop();
            _runningState.Running = false;
        }


        /// <summary>
        /// This explicit interface member logs an error, then asks the service control manager to
        /// stop this service by name.
        /// </summary>
        void IMqServiceControl.StopService()
        {
            MqEventLog.LogError("Stopping " + ServiceName + " service because an exception occured.");
            ServiceController scThisService = new ServiceController(ServiceName);
            scThisService.Stop();
        }

    }
}
