/*
 * Windows service wrapper that forwards service-control events to a single Tesla instance. Start
 * runs Tesla.Start, stop runs Tesla.Stop, and the pre-shutdown notice runs Tesla.Shutdown.
 * ServiceBase does not expose pre-shutdown, so the constructor adds its flag to the accepted
 * controls through reflection, and OnCustomCommand catches control code 15.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System;
using System.Reflection;

namespace tesla_windows_service
{
    public class TelsaService : ServiceBase
    {
        /// <summary>
        /// Win32 values: the accept flag asks the service control manager to send pre-shutdown, and
        /// the control code is what then arrives.
        /// </summary>
        const int SERVICE_ACCEPT_PRESHUTDOWN = 0x100;
        const int SERVICE_CONTROL_PRESHUTDOWN = 0xf;

        private Tesla tesla;
        private IContainer components = null;

        public TelsaService()
        {
            InitializeComponent();
            // Tesla is built here, so its WMI query and message channel already exist before
            // OnStart runs.
            tesla = new Tesla();
            this.CanStop = true;

            // Mono's ServiceBase has no such field, and mono-service never sends pre-shutdown.
            if (Type.GetType("Mono.Runtime") == null)
            {
                FieldInfo acceptedCommandsFieldInfo = typeof(System.ServiceProcess.ServiceBase).GetField(
               "acceptedCommands", BindingFlags.Instance | BindingFlags.NonPublic);
                if (acceptedCommandsFieldInfo == null) throw
                   new ApplicationException("acceptedCommands field not found");

                // The private field holds ServiceBase's accepted-controls mask; ORing in 0x100
                // keeps the flags already set for stop and shutdown.
                int value = (int)acceptedCommandsFieldInfo.GetValue(this);

                acceptedCommandsFieldInfo.SetValue(this, value | SERVICE_ACCEPT_PRESHUTDOWN);
            }
        }

        /// <summary>
        /// Runs the start path without the service control manager, for example under a debugger.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            tesla.Start();
        }

        protected override void OnStop()
        {
            tesla.Stop();
        }

        protected override void OnCustomCommand(int command)
        {
            // ServiceBase has no handler for pre-shutdown, so it arrives here as a custom command;
            // every other code goes to the base class.
            if (command == SERVICE_CONTROL_PRESHUTDOWN)
            {
                tesla.Shutdown();
            }
            else
            {
                base.OnCustomCommand(command);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CanShutdown = true;
            this.ServiceName = "TeslaService";
        }
    }
}
