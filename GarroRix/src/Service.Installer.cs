/*
 * Registers a Windows service named GarroRix that runs as LocalSystem and starts automatically,
 * writes its INI settings file from the installer's parameters, and then starts it. Install writes
 * the file first, then the base install runs the two child installers set up in
 * InitializeComponent, and then the AfterInstall handler starts the service. The install-type
 * parameter decides which other parameters fill the settings, and the rest keep fixed defaults. A
 * failure while writing the file is rethrown and fails the install, while a failure to start the
 * service is only logged.
 */
using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Security.Permissions;
using System.Configuration.Install;
using System.Collections;
using System.IO;

namespace GarroRix
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class and run it when the assembly
    /// is installed.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Designer container released in Dispose; InitializeComponent does not fill it.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Sets the account the service process runs under; configured in InitializeComponent.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Sets the service's name, description and start mode; configured in InitializeComponent.
        /// </summary>
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            // The class's own AfterInstall event fires after base.Install has run every child
            // installer, so by then the service is registered and can be started.
            AfterInstall += new InstallEventHandler(ServiceInstaller_AfterInstall);
        }

        /// <summary>
        /// The name passed to ServiceController must match ServiceName set in InitializeComponent.
        /// Errors are logged and not rethrown, so a service that fails to start still leaves the
        /// install complete.
        /// </summary>
        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                ServiceController serviceController = new ServiceController("GarroRix");
                serviceController.Start();
            }
            catch (Exception ex)
            {
                ModFunctions.subSaveLog("An error occurred during WriteFile: " + ex.Message);
            }
        }

        /// <summary>
        /// Overrides the install step so the settings file is in place before any installer code
        /// runs.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary savedState)
        {
            // The settings file is written before the base install registers the service and
            // raises AfterInstall, which starts it, so the service's first start finds the new file.
            WriteFile("Install");
            base.Install(savedState);
        }

        /// <summary>
        /// Builds the whole settings file from scratch on every call, so values from an earlier
        /// install do not carry over.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        private void WriteFile(string action)
        {
            try
            {
                string fullPathToFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Keywest Technology\\Traffic Manager Server\\Application\\Settings\\DalvorixSettings.ini";
                // Context.Parameters returns null for a key that was not passed, so a missing
                // install type matches none of the branches below and only the defaults are
                // written.
                string strInstallType = this.Context.Parameters["KeyValue0"];
                // Every setting starts from these defaults, and each install-type branch
                // overwrites only the fields it uses. For example, a BASIC install keeps Days at
                // "30" and ManualOverride at "0".
                string strExchangeAccount = string.Empty;
                string strExchangePassword = string.Empty;
                string strWriteToExchange = string.Empty;
                string strDays = "30";
                string strRoomsList = string.Empty;
                string strSMTP = string.Empty;
                string strLogonUserName = string.Empty; string strLogonPassword = string.Empty; string strLogonPort = string.Empty; string strLogonSSL = string.Empty;
                string strNSSPath = string.Empty;
                string strExchangeManualOverride = "0";

                if (strInstallType == "EXCHANGE")
                {
                    strExchangeAccount = this.Context.Parameters["KeyValue1"];
                    strExchangePassword = this.Context.Parameters["KeyValue2"];
                    strDays = this.Context.Parameters["KeyValue4"];
                    strExchangeManualOverride = this.Context.Parameters["ExchangeManualOverride"];
                }
                else if (strInstallType == "BASIC")
                {
                    strRoomsList = this.Context.Parameters["KeyValue13"];
                    strSMTP = this.Context.Parameters["KeyValue8"];
                    strLogonUserName = this.Context.Parameters["KeyValue9"];
                    strLogonPassword = this.Context.Parameters["KeyValue10"];
                    strLogonPort = this.Context.Parameters["KeyValue11"];
                    // SSL follows only whether a logon user name was given. A user name of "mail"
                    // gives "true", and an empty or missing one gives "false"; the port is not
                    // checked.
                    strLogonSSL = (string.IsNullOrEmpty(strLogonUserName) ? "false" : "true");
                }
                else if (strInstallType == "DELPHI")
                {
                    strRoomsList = this.Context.Parameters["KeyValue13"];
                    strSMTP = this.Context.Parameters["KeyValue8"];
                    strLogonUserName = this.Context.Parameters["KeyValue9"];
                    strLogonPassword = this.Context.Parameters["KeyValue10"];
                    strLogonPort = this.Context.Parameters["KeyValue11"];
                    strLogonSSL = (string.IsNullOrEmpty(strLogonUserName) ? "false" : "true");
                    var environmentTypeAlt = this.Context.Parameters["KeyValue14"];

                    // A DELPHI install whose KeyValue14 is "2" is recorded as NSS, and the NSS
                    // file path is read for either outcome.
                    if (environmentTypeAlt == "2")
                    {
                        strInstallType = "NSS";
                    }

                    strNSSPath = this.Context.Parameters["KeyValue15"];
                }
                // Help desk, property ID and PIN are read for every install type, including
                // unrecognized ones.
                string strHelpDesk = this.Context.Parameters["KeyValue5"];
                string strPropertyID = this.Context.Parameters["KeyValue3"];
                string strQuasatixPIN = this.Context.Parameters["KeyValue7"];

                if (strWriteToExchange == "1")
                {
                    strWriteToExchange = "True";
                }
                else
                {
                    strWriteToExchange = "False";
                }

                // Deleting first means the append-mode writer below starts an empty file rather
                // than adding to an old one.
                if (File.Exists(fullPathToFile))
                {
                    File.Delete(fullPathToFile);
                }

                // The comment header and the [Settings] section line are written first. Closing
                // the writer before IniFile runs releases the file and flushes the text, so the
                // keys land under that section.
                using (StreamWriter sw = new StreamWriter(fullPathToFile, true))
                {
                    sw.WriteLine(";This is the configuration file for the Garrorix.");
                    sw.WriteLine(";Account - A valid email address for accessing a Microsoft Exchange calendar data. Example: myaccount@domain.com");
                    sw.WriteLine(";Password - The read-only encrypted password of the account email address");
                    sw.WriteLine(";PropertyID - The property id to a numeric value identifying the company or organization");
                    sw.WriteLine(";Frequency - The frequency value for the number of minutes between accessing Exchange calendar data");
                    sw.WriteLine(";Days - The days value to the number of calendar days to get");
                    sw.WriteLine(";Encrypted - The read-only boolean of the encrypted state of the password for the account email address");
                    sw.WriteLine(";HelpDesk - The help desk email address");
                    sw.WriteLine(";WriteToExchange - The boolean that indicates whether DalvoRix writes to the Microsoft Exchange calendar");
                    sw.WriteLine(";Rooms - Room names, separated by a comma");
                    sw.WriteLine(";InstallType - BASIC, EXCHANGE, DELPHI or NSS");
                    sw.WriteLine(";NSSFile - The location of the Events.nss data file");
                    sw.WriteLine(";URL - The Microsoft Exchange Server URL, or an empty value for Autodiscover");
                    sw.WriteLine(";Domain - The Microsoft Exchange Server account domain, or an empty value for Autodiscover");
                    sw.WriteLine(";ExchangeVersion - The version of Microsoft Exchange Server. An empty value is acceptable, or these explicit versions:");
                    sw.WriteLine(";  • Exchange2007_SP1");
                    sw.WriteLine(";  • Exchange2010");
                    sw.WriteLine(";  • Exchange2010_SP1");
                    sw.WriteLine(";  • Exchange2010_SP2");
                    sw.WriteLine(";  • Exchange2013");
                    sw.WriteLine(";KeepAlive - The enabled state of the Microsoft Exchange Server keepalive");
                    sw.WriteLine(";Pause - The number of seconds to pause between requests of different Microsoft Exchange Server accounts");
                    sw.WriteLine(";ManualOverride - If set to true (1) then the Exchange Service will not pull the list of rooms down from the Exchange server");
                    sw.WriteLine(";");
                    sw.WriteLine(";Note: changes to this file may require restarting the service before taking effect");
                    sw.WriteLine("[Settings]");
                }

                // Each key is written to the Settings section that the header block just created.
                IniFile settingsFile = new IniFile(fullPathToFile);
                settingsFile.IniWriteValue("Settings", "Account", strExchangeAccount);
                settingsFile.IniWriteValue("Settings", "Password", strExchangePassword);
                settingsFile.IniWriteValue("Settings", "PIN", strQuasatixPIN);
                settingsFile.IniWriteValue("Settings", "PropertyID", strPropertyID);
                // Frequency, Encrypted, KeepAlive and Pause are fixed values that no installer
                // parameter can change.
                settingsFile.IniWriteValue("Settings", "Frequency", "15");
                settingsFile.IniWriteValue("Settings", "Days", strDays);
                settingsFile.IniWriteValue("Settings", "Encrypted", "False");
                settingsFile.IniWriteValue("Settings", "HelpDesk", strHelpDesk);
                settingsFile.IniWriteValue("Settings", "SMTP", strSMTP);
                settingsFile.IniWriteValue("Settings", "LogonUserName", strLogonUserName);
                settingsFile.IniWriteValue("Settings", "LogonPassword", strLogonPassword);
                settingsFile.IniWriteValue("Settings", "LogonPort", strLogonPort);
                settingsFile.IniWriteValue("Settings", "SSL", strLogonSSL);
                settingsFile.IniWriteValue("Settings", "WriteToExchange", strWriteToExchange);
                settingsFile.IniWriteValue("Settings", "Rooms", strRoomsList);
                settingsFile.IniWriteValue("Settings", "InstallType", strInstallType);
                settingsFile.IniWriteValue("Settings", "NSSFile", strNSSPath);
                // URL, Domain and ExchangeVersion are left empty, which the header text above
                // describes as the choice for Autodiscover.
                settingsFile.IniWriteValue("Settings", "URL", string.Empty);
                settingsFile.IniWriteValue("Settings", "Domain", string.Empty);
                settingsFile.IniWriteValue("Settings", "ExchangeVersion", string.Empty);
                settingsFile.IniWriteValue("Settings", "KeepAlive", "True");
                settingsFile.IniWriteValue("Settings", "Pause", "0");
                // Stays "0" unless an EXCHANGE install supplies the ExchangeManualOverride
                // parameter.
                settingsFile.IniWriteValue("Settings", "ManualOverride", strExchangeManualOverride);
            }
            catch (Exception ex)
            {
                // Any failure here, including a missing Settings folder (StreamWriter does not
                // create directories), is logged where it can be and fails the install.
                ModFunctions.subSaveLog("An error occurred during WriteFile: " + ex.Message);
                throw;
            }
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        /// <summary>
        /// Standard dispose pattern: the container is released only on an explicit Dispose, then
        /// the base installer is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// With LocalSystem as the account, no user name or password is needed, so both are null.
        /// Both installers are added to Installers, which base.Install runs. ServiceName here must
        /// stay in step with the name used in ServiceInstaller_AfterInstall.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.AfterInstall += new InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            this.serviceInstaller1.Description = "Manages a network of Dalvorix Door Card devices";
            this.serviceInstaller1.ServiceName = "GarroRix";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
