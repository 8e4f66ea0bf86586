/*
 * Defines the service class handed to the service host; its start and stop handlers only write
 * timestamped lines to the debug files, while the sync timer lives in Program.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using VS_WebFramework;
using Microsoft.Win32;
using System.Timers;


namespace WelmeLin
{
    public class WelmeLin : ServiceBase
    {

        private IContainer components;
        private string _userrootdir = "";

     

        public WelmeLin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Calls OnStart with null arguments so the start logging can be run outside the service
        /// host.
        /// </summary>
        public void onDebug()
        {
            this.OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            // A new WELRETROWebServices is created on each call rather than shared with Program.
            WELRETROWebServices Services = new WELRETROWebServices();
            Services.CreateDebugFiles("Service Started at " + DateTime.Now.ToString() + "\r\n\r\n", true);
        }

        protected override void OnStop()
        {
            // Stopping writes a log line only; the timer in Program is not stopped here.
            WELRETROWebServices Services = new WELRETROWebServices();
            Services.CreateDebugFiles("Service Stopped at " + DateTime.Now.ToString() + "\r\n\r\n", true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion

    }
}
