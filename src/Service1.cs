/*
 * Wraps the gateway as a Windows service: OnStart logs the two-part assembly version and creates
 * the Listener, and OnStop stops it. Console mode calls the same two methods around a wait for
 * Enter, so OnStop must follow OnStart.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Reflection;

namespace SSLGateNet
{
    public partial class Service1 : ServiceBase
    {
        private Listener _listener;
        private readonly bool _consoleMode;

        public Service1(bool consoleMode)
        {
            _consoleMode = consoleMode;
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Utils.WriteToEventLog("SSLGate " + Assembly.GetExecutingAssembly().GetName().Version.ToString(2) + " started" +
                                  (_consoleMode ? " (console mode)" : ""), EventLogEntryType.Information);
            _listener = new Listener();
        }

        protected override void OnStop()
        {
            _listener.Stop();
            _listener = null;
        }

        public void StartOnConsole(string[] args)
        {
            OnStart(args);
            Console.WriteLine("Press enter to stop program");
            // Console.Read returns once a line is entered, because console input is line-buffered.
            Console.Read();
            OnStop();
        }
    }
}
