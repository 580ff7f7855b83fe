/*
 * Runs as a Windows service that keeps room-booking data for door card devices and answers their
 * SOAP-style XML requests over HTTP. A one-second timer advances a static counter through a
 * two-minute cycle. At fixed seconds in that cycle it syncs event, subroom and screenshot files
 * with the web folder, rebuilds each device's events and the web status file, and, once enough
 * minutes have passed, reloads bookings from Exchange, an NSS text file or the INI room list. A
 * background worker does one booking pull and then runs the HttpListener loop. Its callback passes
 * each request body to an ordered list of handlers and sends back the first non-empty reply. The
 * timer code and the handlers share the in-memory device tree, the RoomIDs map, the install type,
 * PropertyID and the current challenge, and they save changes to XML and INI files.
 */
using System;
using System.ServiceProcess;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.VisualBasic;
using DorraDex;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.ObjectModel;

namespace GarroRix
{
    /// <summary>
    /// Holds all state in instance fields that the timer handler, the background worker and the
    /// listener callbacks read and write directly. A field set on one path, such as PropertyID,
    /// type or the challenge, is what every other path sees next.
    /// </summary>
    public class GarroRix : ServiceBase
    {
        /// <summary>
        /// Container that owns RunClock, so Dispose releases it.
        /// </summary>
        private IContainer components;
        private System.Windows.Forms.Timer RunClock;
        /// <summary>
        /// Runs serverBGWorker_DoWork on a worker thread. OnStop's CancelAsync sets the
        /// CancellationPending flag that subStartListener's accept loop checks.
        /// </summary>
        private BackgroundWorker serverBGWorker;

        /// <summary>
        /// EWS connection. It stays null for non-Exchange installs except briefly inside
        /// subAddNewEvent. The room-name edit handlers act only while it is null, and
        /// subSendHelpDeskEmail sends through EWS instead of SMTP when it is set.
        /// </summary>
        private ExchangeService service;
        /// <summary>
        /// INI Account value, which may be a ';'-separated list. Its first entry becomes a resource
        /// on door-card bookings, and each entry is compared with the event's room ID in
        /// subCreateAppointment.
        /// </summary>
        private string emailAddress;
        /// <summary>
        /// Password list matched by position to the entries of emailAddress. subGetExchangeData
        /// decrypts it, except on the pass that first encrypts the INI copy, when it stays plain in
        /// memory.
        /// </summary>
        private string strPassword;
        private string notificationAddress;
        /// <summary>
        /// Read from the INI by subGetExchangeData. It names '&lt;PropertyID&gt;.xml' and
        /// '&lt;PropertyID&gt; CustomEvents.xml', so until the first pull it is null and
        /// TryCreateEventsPropertyFile skips its work.
        /// </summary>
        private string PropertyID;
        /// <summary>
        /// Minute threshold: when intFreqCount reaches it, routineDeviceUpdates reloads booking
        /// data and rewrites the NSS file.
        /// </summary>
        private int intFrequency;
        /// <summary>
        /// Minutes counted since the last reload; DoNextExecution adds one at second 60 and one at
        /// second 120 of each cycle.
        /// </summary>
        private int intFreqCount;
        /// <summary>
        /// Number of days after today that the Exchange calendar query covers.
        /// </summary>
        private int intDays;
        /// <summary>
        /// True sends door-card bookings to Exchange as real appointments; false appends them to
        /// the custom events XML.
        /// </summary>
        private bool blnWriteToExchange;
        /// <summary>
        /// Set by subAddNewEvent and read straight after it by SoapResponseAddEventDoorCard to
        /// choose the reply.
        /// </summary>
        private bool blnValidMeetingName;
        /// <summary>
        /// Current install mode. subGetExchangeData and every property pass of routineDeviceUpdates
        /// re-read it from the INI.
        /// </summary>
        private InstallType type;
        /// <summary>
        /// Device tree file, loaded in OnStart and saved again after UID assignment, the hourly
        /// wake check, node addition and node deletion.
        /// </summary>
        private string deviceStructureFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\DeviceStructure.xml";
        /// <summary>
        /// In-memory device tree that most routines enumerate. Node flags such as UpdateReady and
        /// RoomEvents live only here until the next save.
        /// </summary>
        private NetworkStructure networkStructure = new NetworkStructure();
        /// <summary>
        /// INI file that nearly every method opens again, so edits on disk take effect on the next
        /// call without a restart.
        /// </summary>
        private string strSettingsFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\DalvorixSettings.ini";
        private string strApplicationFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application";
        /// <summary>
        /// Subroom map read by findSubroomsById; subCopyDataFile pulls a newer web copy over it.
        /// </summary>
        private string subroomsFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\Subrooms.xml";
        private int intNotificationInterval = 1;
        /// <summary>
        /// Decimal text of the latest authenticate request's random bytes. blnVerified hashes it,
        /// so one challenge serves every client until the next authenticate request replaces it.
        /// </summary>
        private string strRandom = string.Empty;
        /// <summary>
        /// MD5 of strRandom, set with it in SoapResponseAuthenticate and mixed into the PIN hash by
        /// blnPINVerified.
        /// </summary>
        private string challenge;

        private List<string> devicesToDelete;

        /// <summary>
        /// Listener capable of handling multiple asynchronous requests allowing service to
        /// continuously listen for TCP traffic on new connections in the on the specified prefixes.
        /// </summary>
        private HttpListener listener = new HttpListener();

        //services
        private List<KeyValuePair<string, EmailAddress>> lstRoomIDs = new List<KeyValuePair<string, EmailAddress>>();
        /// <summary>
        /// Maps room display names to room addresses. Addresses are either mailboxes from Exchange
        /// room lists or synthesised 'name@PropertyID' values. subLoadRoomIDs refills the map from
        /// the INI only while it is empty, so room-name handlers clear it first to force a reload.
        /// </summary>
        private Dictionary<string, EmailAddress> RoomIDs = new Dictionary<string, EmailAddress>();
        private static int intInterval; //static so that it persists throughout the calling of the Service1 class constructer each interval

        /// <summary>
        /// Log sink for every caught exception; most routines log and carry on rather than rethrow.
        /// </summary>
        private DorraDex.LoggerGARVATRO logger = new DorraDex.LoggerGARVATRO("GarroRix", "Application");

        /// <summary>
        /// Only wires up components. Files, the timer and the worker start in OnStart.
        /// </summary>
        public GarroRix()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Releases the component container (and RunClock with it) before the base service cleanup.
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
        /// Creates the worker with cancellation support and binds DoWork. Nothing runs until
        /// OnStart calls RunWorkerAsync.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.RunClock = new System.Windows.Forms.Timer(this.components);
            this.serverBGWorker = new System.ComponentModel.BackgroundWorker();
            this.serverBGWorker.WorkerSupportsCancellation = true;
            this.serverBGWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.serverBGWorker_DoWork);
            this.ServiceName = "Service1";
        }

        /// <summary>
        /// Queue of settings XML that SoapResponseGetUpdateDoorCard has sent to devices.
        /// CheckWakeDevices empties it once an hour to read each device's on/off hours.
        /// </summary>
        private List<ParseData> parseData = new List<ParseData>();
        /// <summary>
        /// A device ID paired with the DoorCardSettings XML most recently sent to that device.
        /// </summary>
        struct ParseData
        {
            public string deviceId;
            public string xml;
            public ParseData(string deviceID, string settingsXml)
            {
                deviceId = deviceID;
                xml = settingsXml;
            }
        }
        /// <summary>
        /// Batch scripts run by CheckWakeDevices. Before each script starts, the device addresses
        /// it should act on are written to the IPs file below.
        /// </summary>
        private string wakeOffBatFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"/Keywest Technology/Traffic Manager Server/Application/adb/Turn ALL DalvoRix Screens OFF.bat";
        private string wakeOnBatFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"/Keywest Technology/Traffic Manager Server/Application/adb/Turn ALL DalvoRix Screens ON.bat";
        private string wakeIPsFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"/Keywest Technology/Traffic Manager Server/Application/adb/IPs.txt";
        /// <summary>
        /// Latch that makes CheckWakeDevices run once in minute 0, even though the timer fires
        /// about sixty times during that minute.
        /// </summary>
        private bool hourCheck = false;

        /// <summary>
        /// Parsed by name from the INI InstallType key, so 'EXCHANGE' gives 1. The mode decides
        /// where subGetExchangeData loads bookings from and whether routineDeviceUpdates prunes
        /// expired events locally.
        /// </summary>
        public enum InstallType
        {
            BASIC = 0,
            EXCHANGE = 1,
            DELPHI = 2,
            NSS = 3
        }

        /// <summary>
        /// Starts a file with no window and blocks until it exits, so CheckWakeDevices rewrites the
        /// shared IPs file only after the previous script has finished. A failure to start is
        /// logged, not thrown.
        /// </summary>
        private void launchProc(string pathToFile)
        {
            try
            {
                ProcessStartInfo procStartInfo = new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = pathToFile,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    ErrorDialog = false, //show error window or not,
                };
                var proc = new Process();
                proc.StartInfo = procStartInfo;
                proc.Start();

                proc.WaitForExit();
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Makes sure the device tree file exists, loads it and writes it back, recomputes the next
        /// free device ID, then starts the one-second timer and the background worker.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            ModFunctions.subSetKeyContainer();

            //check for the file
            if (!File.Exists(deviceStructureFilePath))
            {
                // A missing tree file is replaced by a one-server skeleton, so Load below always
                // has a document to read.
                subCreateDeviceStructureXML();
            }
            //load the file
            networkStructure.Load(deviceStructureFilePath); 

            networkStructure.Save(deviceStructureFilePath);

            // Must follow Load, because the next ID is derived from the device IDs now in memory.
            subUpdateNextAvailableDeviceID(networkStructure);

            // System.Timers.Timer raises Elapsed on thread-pool threads, so DoNextExecution runs
            // apart from the worker and listener threads.
            thisTimer = new System.Timers.Timer();
            thisTimer.Interval = 1000; // ms in a sec
            thisTimer.Elapsed += new System.Timers.ElapsedEventHandler(thisTimer_Elapsed);
            thisTimer.Enabled = true;

            devicesToDelete = new List<string>();
            // Starting the worker last means the listener comes up only after the initial booking
            // pull in serverBGWorker_DoWork completes.
            serverBGWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Seeds an empty RoomEvents document for the current property, so later loads and merges
        /// of '&lt;PropertyID&gt;.xml' find a file. It does nothing while PropertyID is unset or
        /// when the file already exists.
        /// </summary>
        private void TryCreateEventsPropertyFile()
        {
            string eventsFile = strApplicationFolder + @"\Settings\" + PropertyID + ".xml";
            if (!File.Exists(eventsFile) && !string.IsNullOrEmpty(PropertyID))
            {
                string emptyXmlFile = "<?xml version=\"1.0\" standalone=\"yes\"?><RoomEvents/>";
                try
                {
                    // File.Create returns an open stream; disposing it at once frees the handle
                    // before StreamWriter opens the same path.
                    File.Create(eventsFile).Dispose();

                    using (StreamWriter sw = new StreamWriter(eventsFile))
                    {
                        logger.LogInformation("Creating '" + eventsFile + "' \n\n\n" + emptyXmlFile);
                        sw.WriteLine(emptyXmlFile);
                        sw.Flush();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                }
            }
        }

        private void thisTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DoNextExecution();
        }
        private System.Timers.Timer thisTimer;

        /// <summary>
        /// Stops accepting requests, flags the worker for cancellation and halts the timer.
        /// subStartListener only checks that flag between accepted requests.
        /// </summary>
        protected override void OnStop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
            
            serverBGWorker.CancelAsync();
            this.thisTimer.Enabled = false;
            this.thisTimer.Stop();
            // Close the listener
            listener.Close();
        }

        /// <summary>
        /// timer tick handler driving the periodic file and device update routines
        /// </summary>
        private void DoNextExecution()
        {
            // Resetting the interval keeps the one-second period on every tick.
            thisTimer.Interval = 1000; //ms

            // Guard for a counter that has run past 120 without reaching the reset branch below.
            // The counter is forced back to 0 with the timer briefly disabled, then counting
            // continues from 1.
            int secondsLeftInCycle = (2 * 60) - intInterval;
            if (secondsLeftInCycle < 0)
            {
                thisTimer.Enabled = false;
                intInterval = 0;
                thisTimer.Enabled = true;
            }
            intInterval = intInterval + 1;
            try
            {
                // Minute 0 of each hour runs the wake/sleep schedule once. hourCheck stays set
                // until minute 1, so the other ticks in minute 0 skip it.
                if (DateTime.Now.Minute == 0 && !hourCheck)
                {
                    hourCheck = true;
                    CheckWakeDevices();
                }

                if (DateTime.Now.Minute == 1)
                {
                    hourCheck = false;
                }

                // Seconds 5 and 65 of the cycle, so once a minute. The step creates the property
                // events file if needed, copies screenshots to the web folder, pulls newer web
                // copies of the data and subroom files, then merges custom events into the data
                // file.
                if (intInterval == 5 || intInterval == 65)
                {
                    TryCreateEventsPropertyFile();
                    subCopyDeviceScreenCapture();
                    subCopyDataFile();
                    subMergeCustomEvents(strApplicationFolder + @"\Settings\" + PropertyID + ".xml");
                }
                else if (intInterval == 60) //one minute has passed
                {
                    // One minute counted here and one at second 120. The threshold is only checked
                    // at second 120, so with Frequency 3 the count is 2 at the first check and 4
                    // at the second; the reload therefore happens after four minutes.
                    intFreqCount = intFreqCount + 1;
                }
                else if (intInterval == 120)//two minutes have passed, run the device updates
                {
                    // Setting the counter to 0 starts the next two-minute cycle before the long
                    // device update runs.
                    intInterval = 0;
                    intFreqCount = intFreqCount + 1;
                    routineDeviceUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// all update actions conducted for each interval.
        /// Refreshes the events xml for each property in use
        /// Sets the Device Status file for reporting to the web front-end
        /// </summary>
        public void routineDeviceUpdates()
        {
            // Collects each distinct PropertyID among device nodes, so each property's events file
            // is processed once however many devices share it.
            List<string> uniquePropertyIDs = new List<string>();
            foreach (NetworkStructure.Node node in networkStructure)
            {
                if (node.Type == NetworkStructure.NodeType.NODE_DEVICE)
                {
                    if (!uniquePropertyIDs.Contains(node.PropertyID))
                    {
                        uniquePropertyIDs.Add(node.PropertyID);
                    }
                }
            }

            foreach (string propertyID in uniquePropertyIDs)
            {

                // The install type is re-read for every property and overwrites the field. A
                // missing or unknown value makes Enum.Parse throw; DoNextExecution catches and
                // logs it, and the rest of this run is skipped.
                IniFile ini = new IniFile(strSettingsFile);
                type = (InstallType)Enum.Parse(typeof(InstallType), ini.IniReadValue("Settings", "InstallType"));

                string dataFile = strApplicationFolder + @"\Settings\" + propertyID + ".xml";
                if (!File.Exists(dataFile))
                {
                    // A missing events file is replaced by an empty RoomEvents document so the
                    // steps below can load it.
                    subCreateEventsXML(dataFile);
                }

                // Exchange installs skip local expiry pruning, because subGetExchangeData rewrites
                // their file from the server.
                if (type != InstallType.EXCHANGE)
                {
                    subRefreshEventXML(dataFile);
                }

                subMergeCustomEvents(dataFile);

                // Loads with retries on IO contention, because listener requests may be using the
                // same file at the same moment.
                RoomEventContainer RE = attemptLoadEventContainer(dataFile);
                RoomEventController Controller = new RoomEventController();

				// Only non-Exchange installs pass the loaded events to the controller before
				// GetEvents is called below.
				if (type != InstallType.EXCHANGE)
				{
					Controller.UpdateEvents(RE);
				}

                // For each device of this property, gets the events for its room plus every room
                // it belongs to. They are stored on the node only when the controller reports that
                // room as changed.
                foreach (NetworkStructure.Node node in networkStructure)
                {
                    if (node.Type == NetworkStructure.NodeType.NODE_DEVICE && node.PropertyID == propertyID)
                    {
                        // UpdateReady is raised here and cleared on both branches below. It
                        // therefore gates only this one check and ends false after the pass.
                        node.UpdateReady = true; //event checks if event has changed 
                        subCreateDeviceFolder(node.DeviceID); //creates a new door card device folder if necessary

                        List<string> subrooms = findSubroomsById(node.RoomID);
                        RoomEventContainer RoomEvents = Controller.GetEvents(subrooms);

                        if (Controller.IsUpdated(node.RoomID) && node.UpdateReady) //if the event checker says that the event has been updated _and_ updateReady is to to true for the device
                        {
                            node.UpdateReady = false; //set this to false so that the update only gets processed once per update
                            node.RoomEvents = RoomEvents; //stored the updated event for writing to the device
                        }
                        else
                        {
                            node.UpdateReady = false;
                        }

                    }
                }//end for each node loop
            }
            // Runs once after all properties: the web status file is rebuilt, then any pending
            // global door-card settings are pushed to device folders.
            subEditDeviceStatusFile(); //sets the device status file
            subGlobalDoorCardSettingsCheck();

            // Threshold reached: booking data is reloaded, the NSS output is rewritten and the
            // minute count starts again.
            if (intFreqCount >= intFrequency)
            {
                subGetExchangeData(); //re-pull the Exchange date
                subSaveNSSFile();//update the custom NSS file
                intFreqCount = 0; //reset the frequency counter
            }
        }

        /// <summary>
        /// Hourly job. It applies queued device settings to learn each device's on/off hour and
        /// saves the tree. It then writes the addresses of devices due to power on and runs the ON
        /// script, and does the same for devices due to power off.
        /// </summary>
        public void CheckWakeDevices()
        {
            foreach(ParseData parseItem in parseData)
            {
                ParseWakeDevice(parseItem);
            }
            // A fresh list replaces the queue, so settings queued after this point wait for the
            // next hour.
            parseData = new List<ParseData>(); //reset for next pass

            networkStructure.Save(deviceStructureFilePath);

            int hourNow = DateTime.Now.Hour;
            // Hours are stored on nodes as text. The value compared is one less than the current
            // hour, so at 14:00 a node whose on value is '13' is put on the power-on list.
            string adjustedHourNow = (hourNow - 1).ToString();
            List<string> powerOnList = new List<string>();
            List<string> powerOffList = new List<string>();

            foreach (NetworkStructure.Node node in networkStructure)
            {
                if(node.Type == NetworkStructure.NodeType.NODE_DEVICE)
                {
                    if(!string.IsNullOrEmpty(node.on))
                    {
                        if (node.on == adjustedHourNow)
                        {
                            powerOnList.Add(node.Address);
                        }
                    }

                    if (!string.IsNullOrEmpty(node.off))
                    {
                        if (node.off == adjustedHourNow)
                        {
                            powerOffList.Add(node.Address);
                        }
                    }
                }
            }

            try
            {
                // The IPs file is emptied and refilled before each script. Because launchProc
                // waits, the ON script has exited before the file is overwritten with the OFF
                // list.
                File.WriteAllText(wakeIPsFilePath, string.Empty);
                using (StreamWriter writer = new StreamWriter(wakeIPsFilePath, true))
                {
                    foreach (string ip in powerOnList)
                    {
                        writer.WriteLine(ip);
                    }
                }

                // No script runs when no device is due, though the IPs file has still been
                // rewritten, empty.
                if (powerOnList.Count > 0)
                {
                    launchProc(wakeOnBatFilePath);
                }

                File.WriteAllText(wakeIPsFilePath, string.Empty);
                using (StreamWriter writer = new StreamWriter(wakeIPsFilePath, true))
                {
                    foreach (string ip in powerOffList)
                    {
                        writer.WriteLine(ip);
                    }
                }

                if (powerOffList.Count > 0)
                {
                    launchProc(wakeOffBatFilePath);
                }

            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Reads one queued settings XML string and copies its DeviceOnTime and DeviceOffTime text
        /// onto the matching node. Null device IDs and devices missing from the tree are skipped.
        /// </summary>
        private void ParseWakeDevice(ParseData item)
        {
            if (item.deviceId != null)
            {
                NetworkStructure.Node node = networkStructure.GetNodeByDeviceId(item.deviceId);
                if (node != null)
                {
                    using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(item.xml)))
                    {

                        string value = "";

                        // The reader remembers the name of the last element it passed and assigns
                        // each text node according to that name. Names keep the prefix as written,
                        // e.g. 'GARVATRO:DeviceOnTime'.
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element: // The node is an element.
                                    value = reader.Name;
                                    break;
                                case XmlNodeType.Text: //Display the text in each element.
                                    if (value == "GARVATRO:DeviceOnTime")
                                    {
                                        node.on = reader.Value;
                                    }
                                    if (value == "GARVATRO:DeviceOffTime")
                                    {
                                        node.off = reader.Value;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// subroutine that eliminates expired events, 
        /// </summary>
        private void subRefreshEventXML(string strDataFile)
        {
            IniFile ini = new IniFile(strSettingsFile);
            // ExpireTime is a grace period in hours. With 2, an event ending at 10:00 is kept
            // until 12:00; a blank or non-numeric value means no grace.
            string ExpireTime = ini.IniReadValue("Settings", "ExpireTime");
            int noHrs = 0;
            bool convertToInt = Int32.TryParse(ExpireTime, out noHrs);
            if (!convertToInt) { noHrs = 0; }//if error (unable to convert the string to int) then set time hours to 0


            // A missing file ends the call before subAddDeclaration, which would otherwise throw
            // on it.
            if (!File.Exists(strDataFile)) { return; }
            // First pulls a newer web copy of the current property's data file, so pruning works
            // on the latest events.
            subCopyDataFile();
            RoomEventContainer RE = new RoomEventContainer();
            RoomEventContainer tempRE = new RoomEventContainer();
            RE.Load(strDataFile);

            foreach (RoomEvent objEvent in RE)
            {
                DateTime objEndDate = objEvent.EndDateTime;
                objEndDate = objEndDate.AddHours(noHrs);
                if (objEndDate < DateTime.Now){/*do nothing*/}//event has expired
                else
                {
                    // Events whose EventID is already kept are dropped, so duplicates shrink to
                    // their first occurrence.
                    if (tempRE.FindByEventID(objEvent.EventID) == null) //if the RE with the same ID is not already in the tempRE add it
                    {
                        tempRE.Add(objEvent);
                    }
                }
            }
            // Saves only when something was loaded. If every event has expired, the empty
            // container is saved and the file is cleared; an already-empty file is left alone.
            if (tempRE.RoomEvents.Count > 0 || RE.RoomEvents.Count > 0)
            {
                tempRE.Save(strDataFile);
            }

            // Makes sure the XML declaration is present after the container's save.
            subAddDeclaration(strDataFile);
        }

        /// <summary>
        /// Writes the User defined NSS file for RoomScheduler to read from
        /// </summary>
        private void subSaveNSSFile()
        {
            if (type == InstallType.DELPHI || type == InstallType.NSS) { return; } //if the type is Delphi we cannot write to the nss file because we are using it as data

            IniFile ini = new IniFile(strSettingsFile);
            // A blank or unknown EventSort keeps ByRoom; TitleFormat likewise falls back to
            // ByBooker.
            string EventSort = ini.IniReadValue("Settings", "EventSort");
            NSSEventSort Sort = NSSEventSort.ByRoom;
            if (!string.IsNullOrEmpty(EventSort))
            {
                if (EventSort == "ByTitle") { Sort = NSSEventSort.ByTitle; }
                if (EventSort == "ByTime") { Sort = NSSEventSort.ByTime; }
                if (EventSort == "ByRoom") { Sort = NSSEventSort.ByRoom; }
            }

            string TitleFormat = ini.IniReadValue("Settings", "TitleFormat");
            NSSTitleFormat Format = NSSTitleFormat.ByBooker;
            if (!string.IsNullOrEmpty(TitleFormat))
            {
                if (TitleFormat == "Blank") { Format = NSSTitleFormat.Blank; }
                if (TitleFormat == "ByBooker") { Format = NSSTitleFormat.ByBooker; }
                if (TitleFormat == "ByRoom") { Format = NSSTitleFormat.ByRoom; }
            }

            string strFile = ini.IniReadValue("Settings", "NSSFile");
            if (string.IsNullOrEmpty(strFile))
            {
                strFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\Events.nss";
            }

            // Only a local absolute path is accepted. A relative path or a path on another host
            // leaves the NSS file unwritten.
            if (!IsPathValidRootedLocal(strFile))
            {
                return;
            }

            string strPropertyXML = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
            if (!File.Exists(strPropertyXML))
            {
                subCreateEventsXML(strPropertyXML);
            }

            RoomEventContainer RE = new RoomEventContainer();
            RE.Load(strPropertyXML);

            RoomEventController Controller = new RoomEventController();
            // Gives the property's events to the controller so GetEvents below can filter them per
            // room.
            Controller.UpdateEvents(RE);

            List<NSSObject> objNSS = new List<NSSObject>();
            // Opening the StreamWriter on the path truncates any previous NSS file.
            using (StreamWriter objNSSfile = new StreamWriter(strFile))
            {
                objNSSfile.Write("");

                // For each known room, keeps its events that start today (compared as short date
                // strings). One NSS entry is emitted for every room key contained in the event's
                // RoomName, so with rooms 'Room A' and 'Room A1' an event in 'Room A1' matches
                // both keys and yields two entries.
                foreach (KeyValuePair<string, EmailAddress> kvp in RoomIDs)
                {
                    List<string> subrooms = new List<string>();
                    subrooms.Add(kvp.Value.Address);
                    RoomEventContainer RoomEvents = Controller.GetEvents(subrooms);
                    foreach (RoomEvent re in RoomEvents)
                    {
                        DateTime StartDate = re.StartDateTime;
                        if (StartDate.ToShortDateString() == DateTime.Today.ToShortDateString())
                        {
                            foreach (KeyValuePair<string, EmailAddress> roomKeyPair in RoomIDs)
                            {
                                if (re.RoomName.Contains(roomKeyPair.Key))
                                {
                                    NSSObject objNSSItem = new NSSObject(re.GroupName, re.GroupName, re.EventDisplayName, string.Empty, roomKeyPair.Key, re.StartDateTime, re.EndDateTime, string.Empty);
                                    objNSS.Add(objNSSItem);
                                }
                            }
                        }
                    }
                }

                // The formatter applies the chosen sort and title format and returns the lines
                // written below.
                NSSFormatter objFormatter = new NSSFormatter(Sort, Format, objNSS);

                List<string> Lines = objFormatter.getOutput();
                foreach (string Line in Lines)
                {
                    objNSSfile.WriteLine(Line);
                }
            }
        }

        /// <summary>
        /// A drive path such as 'C:\x' parses as a file URI with no host, which Uri reports as
        /// loopback. A relative path fails TryCreate, and a UNC path naming another machine has a
        /// host, so both return false.
        /// </summary>
        public bool IsPathValidRootedLocal(string pathString)
        {
            Uri pathUri;
            return Uri.TryCreate(pathString, UriKind.Absolute, out pathUri) && pathUri.IsLoopback;
        }

        /// <summary>
        /// One-shot push. When the web front-end has left GlobalSettings.xml in its DalvoRix data
        /// folder, that file overwrites Settings.xml in every existing device folder and is then
        /// deleted, so later calls do nothing until a new file appears. Devices without a folder
        /// are skipped.
        /// </summary>
        private void subGlobalDoorCardSettingsCheck()
        {
            string driveLetter = Path.GetPathRoot(strApplicationFolder);
            string dir = driveLetter + @"inetpub\wwwroot\tmlive\data\DalvoRix\";

            string GlobalSettings = dir + "GlobalSettings.xml";
            if (File.Exists(GlobalSettings))
            {
                var swDevicesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices\";
                string destination;

                foreach (NetworkStructure.Node node in networkStructure)
                {
                    if (node.Type == NetworkStructure.NodeType.NODE_DEVICE)
                    {
                        destination = swDevicesFolderPath + node.DeviceID + @"\Settings.xml";
                        if (Directory.Exists(swDevicesFolderPath + node.DeviceID))
                        {
                            File.Copy(GlobalSettings, destination, true);
                        }
                    }
                }
                //done copying, so delete the file
                File.Delete(GlobalSettings);
            }
        }

        /// <summary>
        /// Creates HTTP listener and routes its response by SoapAction
        /// </summary>
         private void subStartListener()
         {
            try
            {
                // Registers a wildcard host prefix on a fixed port, so requests to any host name
                // of the machine are accepted.
                listener.Prefixes.Add("http://*:8091/");
                listener.Start();
                // Handles one accept at a time: the next BeginGetContext is issued only after the
                // previous one completes, while its callback may still be running. Cancellation is
                // checked only between requests.
                while (!serverBGWorker.CancellationPending)
                {
                    IAsyncResult result = listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
                    result.AsyncWaitHandle.WaitOne(); // attempt to wait for the thread to finish before repeating the loop
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
         }

           
        /// <summary>
        /// Completes one accepted request. It parses the body as XML, builds the reply with
        /// subGetResponseString and writes it as UTF-8 with an exact content length. Any failure,
        /// including a body that is not XML, is logged and the response is aborted instead of
        /// answered.
        /// </summary>
        public void ListenerCallback(IAsyncResult result)
        {
            HttpListenerContext context = null;
            try
            {
                HttpListener listener = (HttpListener)result.AsyncState;
                context = listener.EndGetContext(result);

                HttpListenerRequest request = context.Request;
                XmlDocument document = new XmlDocument();
                // With no resolver set, DTDs and external entities referenced by the body are not
                // fetched.
                document.XmlResolver = null;
                document.Load(request.InputStream);

                string responseString = subGetResponseString(document);

                HttpListenerResponse response = context.Response;
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                using (Stream output = response.OutputStream)
                {
                    output.Write(buffer, 0, buffer.Length);
                    output.Flush();
                }

            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                context?.Response.Abort();
            }
                             
        }

        /// <summary>
        /// Answers an authenticate request that has a username child by issuing a new challenge;
        /// the username's value is not looked at. Without the tag it returns empty, so the
        /// dispatcher tries the next handler.
        /// </summary>
        private string SoapResponseAuthenticate(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:authenticate");
                if (requestNodes.Count > 0)
                {
                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username")
                                {
                                    // Ten random non-zero bytes are joined as decimal text; bytes
                                    // 7, 200 and 13 give '720013'. That text goes into strRandom
                                    // for blnVerified, and its MD5 becomes both the challenge
                                    // returned to the client and the value blnPINVerified mixes
                                    // in.
                                    byte[] r = new byte[10];
                                    System.Security.Cryptography.RandomNumberGenerator.Create().GetNonZeroBytes(r);
                                    strRandom = string.Empty;
                                    for (int x = 0; x <= 9; x++)
                                    {
                                        strRandom += r[x].ToString();
                                    }
                                    string key = ModFunctions.strMD5_Encrypt(strRandom);
                                    challenge = key;
                                    string access_code = SoapMessages.AuthenticateResponseMessage(key);
                                    return access_code;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                // An exception produces an error element rather than an empty string, so the
                // dispatcher stops and returns it instead of trying later handlers.
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }
       
        /// <summary>
        /// Checks a PIN hash for an authenticate_pin request. Property and room values are read,
        /// but only username, hash and device ID feed the check. The first request element that has
        /// children decides the reply.
        /// </summary>
        private string SoapResponseAuthenticatePin(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:authenticate_pin");
                if (requestNodes.Count > 0)
                {
                    string uservalue = "";
                    string hash = "";
                    string propertyvalue = "";
                    string deviceId = "";
                    string roomIdentifier = "";
                    string ApproveMessage = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username")
                                {
                                    // FirstChild is null for an empty element, so an empty
                                    // username, hash, propertyid, deviceid or roomid throws here
                                    // and the error reply is sent.
                                    uservalue = node.ChildNodes[j].FirstChild.Value;
                                }
                                else if (theItem == "GARVATRO:hash")
                                {
                                    hash = node.ChildNodes[j].FirstChild.Value;
                                }
                                else if (theItem == "GARVATRO:propertyid")
                                {
                                    propertyvalue = node.ChildNodes[j].FirstChild.Value;
                                }
                                else if (theItem == "GARVATRO:deviceid")
                                {
                                    deviceId = node.ChildNodes[j].FirstChild.Value;
                                }
                                else if (theItem == "GARVATRO:roomid")
                                {
                                    roomIdentifier = node.ChildNodes[j].FirstChild.Value;
                                }
                            }
                            if (blnPINVerified(uservalue, hash, deviceId))
                            {
                                ApproveMessage = SoapMessages.AuthenticatePINResponseMessage("success");
                            }
                            else
                            {
                                ApproveMessage = SoapMessages.AuthenticatePINResponseMessage("failure");
                            }
                            return ApproveMessage;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }
        
        /// <summary>
        /// Registers a device. With no room ID it returns the room list for the matching property,
        /// or an empty list. With a room ID it verifies the credentials for that room, adds a
        /// device node, writes the room name into the device's Settings.xml and returns the new
        /// device ID and UID.
        /// </summary>
        private string SoapResponseRegisterDoorCard(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:register_door_card");
                if (requestNodes.Count > 0)
                {
                    string uservalue = "";
                    string hash = "";
                    string address = "";
                    string propertyvalue = "";
                    string roomval = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username")
                                { 
                                    uservalue = node.ChildNodes[j].FirstChild.Value; 
                                }
                                else if (theItem == "GARVATRO:hash") 
                                { 
                                    hash = node.ChildNodes[j].FirstChild.Value; 
                                }
                                else if (theItem == "GARVATRO:address") 
                                { 
                                    address = node.ChildNodes[j].FirstChild.Value; 
                                }
                                else if (theItem == "GARVATRO:propertyid" && node.ChildNodes[j].FirstChild != null)
                                { 
                                    // propertyid and roomid may be empty elements. The FirstChild
                                    // null check leaves the value blank instead of throwing.
                                    propertyvalue = node.ChildNodes[j].FirstChild.Value; 
                                }
                                else if (theItem == "GARVATRO:roomid" && node.ChildNodes[j].FirstChild != null)
                                { 
                                    roomval = node.ChildNodes[j].FirstChild.Value; 
                                }
                            }

                            // An empty roomid is the discovery step: the device gets the room list
                            // before registering against one room. A property mismatch returns an
                            // empty rooms element.
                            if (String.IsNullOrEmpty(roomval))
                            {
                                if (propertyvalue == this.PropertyID)
                                {
                                    return SoapMessages.RegisterRoomIDsMessage(subGetRoomIDsXML());
                                }
                                return SoapMessages.RegisterRoomIDsMessage("<GARVATRO:rooms></GARVATRO:rooms>");
                            }
                        }
                    }

                    // If username, hash or room is missing, the method returns empty. The
                    // dispatcher then tries later handlers and, if none answers, sends the generic
                    // error.
                    if (!string.IsNullOrEmpty(uservalue) && !string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(roomval))
                    {
                        bool verified = blnVerified(uservalue, hash, "status", roomval); //didn't send the PIN at this medium, received just the hash of the userlogin
                        if (!verified || propertyvalue != this.PropertyID)
                        {   
                            return SoapMessages.RegisterResponseMessage("failure", string.Empty, 0);
                        }
                        // The same UID value is stored on the new node and returned to the device,
                        // which sends it back on later polls.
                        int uid = Utility.getUnixTimestamp();
                        // If the next device ID is already in the tree, no node is added and that
                        // ID is still returned.
                        string strDeviceID = subAddDeviceToNetwork(propertyvalue, roomval, address, "", "", uid);
                        string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices\" + strDeviceID;
                        string strSettingsXmlPath = directoryPath + @"\Settings.xml";
                        subEditSettingsFile(strSettingsXmlPath, roomval);

                        return SoapMessages.RegisterResponseMessage("success", strDeviceID, uid);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Turns a help request into a help-desk email naming the room and replies with success.
        /// The room address is mapped back to its display name through RoomIDs, falling back to the
        /// raw room ID.
        /// </summary>
        private string SoapResponseRequestHelpDoorCard(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:request_help_door_card");
                if (requestNodes.Count > 0)
                {
                    string uservalue = "";
                    string hash = "";
                    string roomval = "";
                    string propertyvalue = "";
                    string deviceId = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username") { uservalue = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:hash") { hash = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:roomid") { roomval = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:propertyid") { propertyvalue = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:deviceid") { deviceId = node.ChildNodes[j].FirstChild.Value; }
                            }
                            string roomName = roomval;
                            if (RoomIDs != null)
                            {
                                EmailAddress email = new EmailAddress(roomval);
                                foreach (KeyValuePair<string, EmailAddress> kvp in RoomIDs)
                                {
                                    if (email.Address.Equals(kvp.Value.Address))
                                    {
                                        roomName = kvp.Key;
                                        break;
                                    }
                                }
                            }
                            string msg = "A request for help was made at " + DateTime.Now.ToShortTimeString() + " from the DalvoRix Door Card from the following room: " + roomName;
                            // A null address makes subSendHelpDeskEmail use the INI HelpDesk
                            // recipients.
                            subSendHelpDeskEmail(roomName, null, "Request For Help From " + roomName, msg);
                            string serverResponse = SoapMessages.RequestHelpResponseMessage(uservalue, hash, "success", roomName);
                            return serverResponse;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Books a room from a door card. The request is rejected if it overlaps an existing event
        /// in the same room; otherwise the event is built and stored, unless its name is outside
        /// the allowed list. Custom events are then merged into the property file so devices see
        /// the booking on their next poll.
        /// </summary>
        private string SoapResponseAddEventDoorCard(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:add_event_door_card");
                if (requestNodes.Count > 0)
                {
                    string uservalue = "";
                    string hash = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username") { uservalue = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:hash") { hash = node.ChildNodes[j].FirstChild.Value; }
                            }
                        }
                    }
                    // The time check runs first and reloads booking data. The name check happens
                    // inside subAddNewEvent, which returns before storing anything when the name
                    // is not allowed.
                    if (!blnValidateMeetingTime(requestNodes))
                    {
                        return SoapMessages.AddEventResponseMessage(uservalue, hash, "Failure: The event time conflicts with another");
                    }
                    subAddNewEvent(requestNodes);
                    if (!blnValidMeetingName)
                    {
                        return SoapMessages.AddEventResponseMessage(uservalue, hash, "Failure: The event name is not allowed");
                    }
                    // Merging straight away puts the new custom event into the property file
                    // without waiting for the timer.
                    string strPropertyXML = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
                    subMergeCustomEvents(strPropertyXML);
                    string serverResponse = SoapMessages.AddEventResponseMessage(uservalue, hash, "success");
                    return serverResponse;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Main device poll. After verifying the caller for its room, it may assign a UID and tells
        /// unknown UIDs or unknown devices to reset. Otherwise it builds the settings timestamp,
        /// the background image when flagged, the settings XML when changed, the room events, a
        /// status summary and the server address inside the update envelope.
        /// </summary>
        private string SoapResponseGetUpdateDoorCard(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:get_update_door_card");
                if (requestNodes.Count > 0)
                {
                    string uservalue = "";
                    string hash = "";
                    string currentIp = "";
                    string propertyvalue = "";
                    string roomId = "";
                    string deviceId = "";
                    string timestamp = "";
                    int uid = 0;
                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username") { uservalue = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:hash") { hash = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:address") { currentIp = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:propertyid") { propertyvalue = node.ChildNodes[j].FirstChild.Value; }
                                else if (theItem == "GARVATRO:roomid")
                                {
                                    // A missing room or device ID becomes 'Unknown', which
                                    // subGetDoorCardSettings treats as nothing to send.
                                    if (node.ChildNodes[j].FirstChild == null) { roomId = "Unknown"; }
                                    else { roomId = node.ChildNodes[j].FirstChild.Value; }
                                }
                                else if (theItem == "GARVATRO:deviceid")
                                {
                                    if (node.ChildNodes[j].FirstChild == null) { deviceId = "Unknown"; }
                                    else { deviceId = node.ChildNodes[j].FirstChild.Value; }
                                }
                                else if (theItem == "GARVATRO:timestamp")
                                {
                                    // A device that sends no timestamp gets a fixed old one, so it
                                    // compares unequal to the settings file time and the settings
                                    // are sent.
                                    if (node.ChildNodes[j].FirstChild == null) { timestamp = "08/11/2012 4:28:02 PM"; }
                                    else { timestamp = node.ChildNodes[j].FirstChild.Value; }
                                }
                                else if (theItem == "GARVATRO:uid")
                                {
                                    // The UID is parsed as base 10; non-numeric text throws and
                                    // the error reply is sent.
                                    if (node.ChildNodes[j].FirstChild == null) { uid = 0; }
                                    else { uid = Convert.ToInt32(node.ChildNodes[j].FirstChild.Value, 10); }
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(uservalue) && !string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(roomId))
                    {
                        bool verified = blnVerified(uservalue, hash, "status", roomId);
                        if (!verified)
                        {
                            response = SoapMessages.DeviceUpdateMessageHeader(uservalue, hash);
                            response += "<GARVATRO:error_message>General Failure</GARVATRO:error_message>";
                            response += SoapMessages.DeviceUpdateMessageFooter();
                            return response;
                        }
                        response = SoapMessages.DeviceUpdateMessageHeader(uservalue, hash);

                        //detect if we need to assign an new UID
                        if (uid == 0)
                        {
                            // UID 0 means the device has none yet. The value starts from the
                            // current timestamp and is stepped up until no device node holds it:
                            // if 1000 and 1001 are taken and the timestamp is 1000, 1002 is
                            // assigned.
                            List<int> currentIds = new List<int>();

                            foreach (NetworkStructure.Node node in networkStructure)
                            {
                                if (node.Type == NetworkStructure.NodeType.NODE_DEVICE)
                                {
                                    currentIds.Add(node.UID);
                                }
                            }

                            uid = Utility.getUnixTimestamp();

                            while (currentIds.Contains(uid))
                            {
                                ++uid;
                            }

                            response += "<GARVATRO:assignuid>" + uid + "</GARVATRO:assignuid>";

                            // The new UID is stored on the node found by device ID and saved at
                            // once, so the unknown-UID check below accepts it.
                            NetworkStructure.Node deviceNode = networkStructure.GetNodeByDeviceId(deviceId);
                            deviceNode.UID = uid;

                            //save modification to uid to file
                            networkStructure.Save(deviceStructureFilePath);
                        }

                        // A UID held by no device node gets a Reset status plus the envelope
                        // footer, and nothing else is sent.
                        string resetResponse = rejectUnknownUid(uid);
                        if (!string.IsNullOrEmpty(resetResponse))
                        {
                            response += resetResponse;
                            return response;
                        }

                        // Read before the settings and events calls below, because they may raise
                        // or clear UpdateReady for this room.
                        bool UpdateReady = networkStructure.HasUpdateReady(roomId);

                        string strNewStatus = "<GARVATRO:status>";
                        // A non-empty result means the device's settings are out of date. The same
                        // XML is queued so the hourly wake check can read its on/off hours.
                        string strConfigResponse = subGetDoorCardSettings(roomId, deviceId, timestamp);
                        if (!string.IsNullOrEmpty(strConfigResponse))
                        {
                            strNewStatus += "Configuration,";
                            parseData.Add(new ParseData(deviceId, strConfigResponse));
                        }

                        // The device sends this value back on its next poll;
                        // subGetDoorCardSettings compares it with the file's write time to decide
                        // whether to resend.
                        response += "<GARVATRO:timestamp>" + subGetTimeStamp(deviceId) + "</GARVATRO:timestamp>";

                        //if the updateReady is set to true then send the subGetBackgroundImage query to the device
                        if (UpdateReady)
                        {
                            response += subGetBackgroundImage(roomId);
                        }

                        response += strConfigResponse;

                        string strEventsResponse = subGetEventsByRoomID(roomId, UpdateReady);
                        response += strEventsResponse;

                        NetworkStructure.Node node2 = networkStructure.GetNodeByDeviceId(deviceId);
                        // A device ID missing from the tree also gets Reset, even though events
                        // have already been appended.
                        if (node2 == null)
                        {
                            this.logger.LogWarning("Warning: Telling device '" + deviceId + "' to reset.");
                            response += "<GARVATRO:status>Reset</GARVATRO:status>";
                            response += SoapMessages.DeviceUpdateMessageFooter();
                            return response; // Device not found, need to reset device.
                        }
                        // Records the device's current address for the status file and the wake
                        // scripts.
                        node2.Address = currentIp;

                        string IdleFlag = "<GARVATRO:RoomEvents></GARVATRO:RoomEvents>";
                        // An empty event list serialises to exactly IdleFlag, so only longer
                        // output counts as events. With no events and no configuration, the status
                        // reads 'No Updates'.
                        if (strEventsResponse.Length > IdleFlag.Length + 1)
                        {
                            strNewStatus += "Room Events";
                        }
                        else if (!strNewStatus.Contains("Configuration"))
                        {
                            strNewStatus += "No Updates";
                        }
                        // The later Replace of ',<' drops a trailing comma:
                        // '<GARVATRO:status>Configuration,</GARVATRO:status>' loses it, while
                        // 'Configuration,Room Events' keeps its inner comma.
                        strNewStatus += "</GARVATRO:status>";

                        //must remove trailing comma
                        response += strNewStatus.Replace(",<", "<");
                        response += "<GARVATRO:serveraddress>" + networkStructure.GetIPAddress("IPAddress") + "</GARVATRO:serveraddress>";

                        response += SoapMessages.DeviceUpdateMessageFooter();

                        return response;
                    }//end the security check
                }//end empty XmlNode check
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response:\n\n\n" + response);
                logger.LogError("Current loaded XmlDocument:\n\n\n" + document.OuterXml);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }
        
        /// <summary>
        /// Returns the whole device tree as XML in reply to get_network_structure.
        /// </summary>
        private string SoapResponseGetNetworkStructure(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:get_network_structure");
                if (requestNodes.Count > 0)
                {
                    return SoapMessages.NetworkStructureResponseMessage(networkStructure.ToXML());
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Returns the room names, sorted alphabetically and comma-separated. A request with no
        /// username value gets an empty result and falls through to later handlers.
        /// </summary>
        private string SoapResponseGetRoomNames(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:get_room_names");
                if (requestNodes.Count > 0)
                {
                    string uservalue = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:username") { uservalue = node.ChildNodes[j].FirstChild.Value; }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(uservalue))
                    {
                        response = SoapMessages.RequestRoomNamesResponseMessage(strGetRoomIDs());
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Renames rooms in the INI Rooms list. It acts only while service is null, i.e. outside
        /// Exchange mode, and then rebuilds RoomIDs from the list.
        /// </summary>
        private string SoapResponseEditRoomNames(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                logger.LogInformation("SoapResponseEditRoomNames\n\n\n" + document.OuterXml);

                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:edit_room_names");
                if (requestNodes.Count > 0 && service == null)
                {
                    IniFile ini = new IniFile(strSettingsFile);
                    string strIniValue = ini.IniReadValue("Settings", "Rooms");
                    string strPreviousValue = "";
                    string strUpdatedValue = "";

                    XmlNodeList xmlElements = document.GetElementsByTagName("GARVATRO:room");

                    foreach (XmlNode xmlNode in xmlElements)
                    {
                        XmlNodeList nodeChildren = xmlNode.ChildNodes;
                        foreach (XmlNode child in nodeChildren)
                        {
                            switch (child.Name)
                            {
                                case "GARVATRO:previousname":
                                    strPreviousValue = child.InnerText;
                                    break;
                                case "GARVATRO:newname":
                                    strUpdatedValue = child.InnerText;
                                    break;
                            }
                        }

                        // Wrapping the list and the names in commas makes only whole entries
                        // match. Rooms 'A,B,C' with previous 'B' and new 'D' gives ',A,B,C,', then
                        // ',A,D,C,', then 'A,D,C'; an entry 'BB' is never touched. Only the first
                        // match is replaced.
                        strIniValue = ModFunctions.ReplaceFirstInstance("," + strIniValue + ",", "," + strPreviousValue + ",", "," + strUpdatedValue + ",").Trim(',');
                    }

                    ini.IniWriteValue("Settings", "Rooms", strIniValue);
                    // RoomIDs must be emptied, because subLoadRoomIDs rereads the INI only when
                    // the map is empty.
                    RoomIDs.Clear();
                    this.subLoadRoomIDs();

                    // The reply depends on the last room's new name. If that name is empty, the
                    // method returns empty even though the INI was written.
                    if (!string.IsNullOrEmpty(strUpdatedValue))
                    {
                        response = SoapMessages.RequestRoomNamesResponseMessage(strGetRoomIDs());
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Removes named rooms from the INI Rooms list (non-Exchange only) and rebuilds RoomIDs.
        /// </summary>
        private string SoapResponseDeleteRoomNames(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                logger.LogInformation("SoapResponseDeleteRoomNames\n\n\n" + document.OuterXml);

                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:delete_room_names");
                if (requestNodes.Count > 0 && service == null)
                {
                    IniFile ini = new IniFile(strSettingsFile);
                    string strIniValue = ini.IniReadValue("Settings", "Rooms");
                    string strNewValue = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:room")
                                {
                                    strNewValue = node.ChildNodes[j].FirstChild.Value;
                                    // Every whole-entry match is removed: ',A,B,C,' minus 'B'
                                    // gives ',A,C,', then 'A,C'. Matches do not overlap, so
                                    // ',B,B,' becomes ',B,' and one of two adjacent duplicates
                                    // remains.
                                    strIniValue = ("," + strIniValue + ",").Replace("," + strNewValue + ",", ",").Trim(',');
                                    // Collapses doubled commas left by empty entries; the check
                                    // below removes a trailing one.
                                    strIniValue = strIniValue.Replace(",,", ",");
                                    if (strIniValue.EndsWith(","))
                                    {
                                        strIniValue = strIniValue.Substring(0, strIniValue.Length-1);
                                    }
                                }
                            }
                        }
                    }

                    ini.IniWriteValue("Settings", "Rooms", strIniValue);
                    RoomIDs.Clear();
                    this.subLoadRoomIDs();

                    if (!string.IsNullOrEmpty(strNewValue))
                    {
                        response = SoapMessages.RequestRoomNamesResponseMessage(strGetRoomIDs());
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Appends the first room element's text to the INI Rooms list (non-Exchange only) and
        /// rebuilds RoomIDs. It does not check whether a room of that name already exists.
        /// </summary>
        private string SoapResponseAddRoomNames(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
			    logger.LogInformation("SoapResponseAddRoomNames\n\n\n" + document.OuterXml);

                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:add_room_names");
                if (requestNodes.Count > 0 && service == null)
                {
                    IniFile ini = new IniFile(strSettingsFile);
                    string strIniValue = ini.IniReadValue("Settings", "Rooms");
                    XmlNodeList xmlElements = document.GetElementsByTagName("GARVATRO:room");
                    string strNewValue = xmlElements[0].InnerText;

                    // With an empty Rooms value this gives ',Name'. subLoadRoomIDs then loads the
                    // empty first entry as a room with a blank name.
                    strIniValue = strIniValue + "," + strNewValue;
                    ini.IniWriteValue("Settings", "Rooms", strIniValue);
                    RoomIDs.Clear();
                    this.subLoadRoomIDs();

                    if (!string.IsNullOrEmpty(strNewValue))
                    {
                        response = SoapMessages.RequestRoomNamesResponseMessage(strGetRoomIDs());
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Reports the status of the Windows service registered as 'GarroRix' as text, such as
        /// 'Running'.
        /// </summary>
        private string SoapResponseGetServiceStatus(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:get_service_status");
                if (requestNodes.Count > 0)
                {
                    ServiceController sc = new System.ServiceProcess.ServiceController("GarroRix");
                    string status = sc.Status.ToString();
                    response = SoapMessages.RequestServiceStatusResponseMessage(status);
                    return response;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Starts, stops or restarts the service registered as 'GarroRix' after checking
        /// credentials. An unknown command replies with an empty result, and a missing username or
        /// hash element throws and sends the error reply.
        /// </summary>
        private string SoapResponseGetServiceController(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:get_service_controller");
                if (requestNodes.Count > 0)
                {
                    string command = "";

                    foreach (XmlNode node in requestNodes)
                    {
                        if (node.HasChildNodes)
                        {
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                string theItem = node.ChildNodes[j].Name;
                                if (theItem == "GARVATRO:command") { command = node.ChildNodes[j].FirstChild.Value; }
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(command))
                    {
                        if (!blnVerified(document.GetElementsByTagName("GARVATRO:username")[0].InnerText, document.GetElementsByTagName("GARVATRO:hash")[0].InnerText, "status"))
                        {
                            return SoapMessages.RequestServiceControllerResponseMessage("failure");
                        }
                        String result = String.Empty;
                        switch (command)
                        {
                            case "start":
                                result = subStartService();
                                break;
                            case "stop":
                                result = subStopService();
                                break;
                            case "restart":
                                result = subRestartService();
                                break;
                        }

                        response = SoapMessages.RequestServiceControllerResponseMessage(result);
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Returns a file from the Settings folder. XML files are returned as their raw document,
        /// anything else wrapped in the response message. A missing file, or a name that resolves
        /// outside the folder, gives an empty reply that falls through to the generic error.
        /// </summary>
        private string SoapResponseGetFileContents(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:get_file_contents");
                if (requestNodes.Count > 0)
                {
                    XmlNodeList fileNameContents = document.GetElementsByTagName("GARVATRO:filename");
                    string strFileName = fileNameContents[0].InnerText;

                    //build the complete file path and determine if it exists
                    string strSettingsFolder = strApplicationFolder + @"\Settings\";
                    string strFilePath = strSettingsFolder + strFileName;
                    if (IsPathInsideFolder(strFilePath, strSettingsFolder) && File.Exists(strFilePath))
                    {
                        //determine if it's an XML file to decide how to return its content

                        if (Path.GetExtension(strFilePath) == ".xml")
                        {
                            XmlDocument xmlDocument = new XmlDocument();
                            xmlDocument.Load(strFilePath);
                            response = xmlDocument.OuterXml;
                            return response;
                        }
                        else
                        {
                            //return the plain file content wrapped in the response message
                            string strFileContents = File.ReadAllText(strFilePath);
                            return SoapMessages.GetFileContentsResponseMessage(strFileContents);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Resolves both paths, collapsing '..', and compares the prefix case-insensitively, so
        /// 'Settings\..\x.ini' resolves outside and fails. The appended separator stops a sibling
        /// such as 'Settings2' passing as inside 'Settings'. Paths that GetFullPath rejects return
        /// false.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            try
            {
                string fullFolder = Path.GetFullPath(folder);
                if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    fullFolder += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes a device after checking credentials: its node is deleted from the tree file, the
        /// tree is reloaded from disk and its device folder is deleted. An unknown device ID leaves
        /// node null, so the call throws and the error reply is sent.
        /// </summary>
        private string SoapResponseDeleteDoorCard(XmlDocument document)
        {
            string response = string.Empty;
            try
            {
                XmlNodeList requestNodes = document.GetElementsByTagName("GARVATRO:delete_door_card");
                if (requestNodes.Count > 0)
                {
                    XmlNodeList deviceIdNodes = document.GetElementsByTagName("GARVATRO:deviceid");
                    string deviceId = deviceIdNodes[0].InnerText;
                    if (!blnVerified(document.GetElementsByTagName("GARVATRO:username")[0].InnerText, document.GetElementsByTagName("GARVATRO:hash")[0].InnerText, "status"))
                    {
                        return SoapMessages.DeleteDoorCardResponseMessage("false");
                    }

                    NetworkStructure.Node node = networkStructure.GetNodeByDeviceId(deviceId);
                    networkStructure.DeleteNode(node.Name, deviceStructureFilePath);
                    // Reloaded so that memory matches what DeleteNode wrote to disk.
                    networkStructure.Load(deviceStructureFilePath); 
                    subDeleteFolder(deviceId);

                    response += SoapMessages.DeleteDoorCardResponseMessage("true");
                    return response;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response: " + response);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }
            return response;
        }

        /// <summary>
        /// Tries each handler in list order and returns the first non-empty reply. Each handler
        /// returns empty unless its own request element is present and its preconditions hold. When
        /// none answers, a fixed error element is returned and the request is logged.
        /// </summary>
        private string subGetResponseString(XmlDocument document)
        {
            string response = string.Empty;

            var soapResponseBuilders = new List<Func<XmlDocument,string>>();
            soapResponseBuilders.Add(SoapResponseAuthenticate);
            soapResponseBuilders.Add(SoapResponseAuthenticatePin);
            soapResponseBuilders.Add(SoapResponseRegisterDoorCard);
            soapResponseBuilders.Add(SoapResponseRequestHelpDoorCard);
            soapResponseBuilders.Add(SoapResponseAddEventDoorCard);
            soapResponseBuilders.Add(SoapResponseGetUpdateDoorCard);
            soapResponseBuilders.Add(SoapResponseGetNetworkStructure);
            soapResponseBuilders.Add(SoapResponseGetRoomNames);
            soapResponseBuilders.Add(SoapResponseEditRoomNames);
            soapResponseBuilders.Add(SoapResponseDeleteRoomNames);
            soapResponseBuilders.Add(SoapResponseAddRoomNames);
            soapResponseBuilders.Add(SoapResponseGetServiceStatus);
            soapResponseBuilders.Add(SoapResponseGetServiceController);
            soapResponseBuilders.Add(SoapResponseGetFileContents);
            soapResponseBuilders.Add(SoapResponseDeleteDoorCard);

            try
            {
                foreach(var soapResponseBuilder in soapResponseBuilders)
                {
                    response = soapResponseBuilder(document);
                    if(!string.IsNullOrEmpty(response))
                    {
                        return response;
                    }
                }

                response = "<GARVATRO:error_message>Failure: fileNameNode.Count is 0.</GARVATRO:error_message>";
                logger.LogError("Unhandled SoapResponse\n\n\n" + document.OuterXml);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                logger.LogError("Current response:\n\n\n" + document.OuterXml);
                response = "<GARVATRO:error_message>Failure: " + ex.Message + "</GARVATRO:error_message>";
            }

            return response;


        }

        /// <summary>
        /// Returns the Reset status plus the envelope footer when no device node carries the UID,
        /// otherwise empty, so the caller can append it and stop.
        /// </summary>
        private string rejectUnknownUid(int uid)
        {
            string response = string.Empty;
            if (checkRejectUnknownUid(uid))
            {
                response = "<GARVATRO:status>Reset</GARVATRO:status>";
                response += SoapMessages.DeviceUpdateMessageFooter();
            }
            return response;
        }

        /// <summary>
        /// Linear scan of the tree; true when no device node holds this UID.
        /// </summary>
        private bool checkRejectUnknownUid(int uid)
        {
            bool reject = true;
            foreach (NetworkStructure.Node node in networkStructure)
            {
                if (node.Type == NetworkStructure.NodeType.NODE_DEVICE && node.UID == uid)
                {
                    reject = false;
                    break;
                }
            }
            return reject;
        }

        /// <summary>
        /// Last write time of the device's Settings.xml in UTC, formatted in the current culture;
        /// empty when the file is missing.
        /// </summary>
        private string subGetTimeStamp(string strDeviceID)
        {
            string strTimeStamp = string.Empty;
            string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices\" + strDeviceID;
            string strSettingsXmlPath = directoryPath + @"\Settings.xml";
            if (File.Exists(strSettingsXmlPath))
            {
                strTimeStamp = File.GetLastWriteTimeUtc(strSettingsXmlPath).ToString();
            }
            return strTimeStamp;
        }

        /// <summary>
        /// Builds an EWS Appointment from the request fields and passes it to subAddRoomEvent with
        /// the room ID. That call stores it as a custom event or creates it in Exchange. The target
        /// room's node is then flagged for update.
        /// </summary>
        private void subAddNewEvent(XmlNodeList requestNodes)
        {
            string roomName = "";
            string date = "";
            string startTime = "";
            string endTime = "";
            string roomID = "";
            blnValidMeetingName = true;

            foreach (XmlNode node in requestNodes)
            {
                if (node.HasChildNodes)
                {
                    // Non-Exchange installs need a service object only to construct the
                    // Appointment. It is set back to null afterwards, because other code treats a
                    // non-null service as a live Exchange connection.
                    if (type != InstallType.EXCHANGE)
                    {
                        service = new ExchangeService(); //only needed to build the appointment object
                    }
                    Appointment appointment = new Appointment(service);

                    for (int j = 0; j < node.ChildNodes.Count; j++)
                    {
                        string theItem = node.ChildNodes[j].Name;
                        if (theItem == "GARVATRO:name")
                        {
                            appointment.Subject = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:roomid")
                        {
                            roomID = node.ChildNodes[j].FirstChild.Value;
                        }
                        // Resources are added when roomname is met, using whatever roomID has been
                        // read so far. roomid must therefore come before roomname in the request
                        // for the room to be attached. The first ';' entry of the account setting
                        // is added ahead of the room.
                        if (theItem == "GARVATRO:roomname")
                        {
                            roomName = node.ChildNodes[j].FirstChild.Value;

                            char[] arrDelimiters = { ';' };
                            string[] arrAccounts = emailAddress.Split(arrDelimiters, StringSplitOptions.RemoveEmptyEntries);
                            if (arrAccounts.Length > 0)
                            {
                                EmailAddress organizer = new EmailAddress(arrAccounts[0]);
                                appointment.Resources.Add(new Attendee(organizer));
                            }
                            else
                            {
                                appointment.Resources.Add(new Attendee("Empty Address"));
                            }
                            appointment.Resources.Add(new Attendee(roomID));
                            appointment.Location = roomName;
                        }
                        if (theItem == "GARVATRO:date")
                        {
                            date = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:starttime")
                        {
                            startTime = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:endtime")
                        {
                            endTime = node.ChildNodes[j].FirstChild.Value;
                        }
                    }

                    // A rejected name leaves blnValidMeetingName false and returns before anything
                    // is stored.
                    if (!blnValidateMeetingName(appointment.Subject))
                    {
                        blnValidMeetingName = false;
                        if (type != InstallType.EXCHANGE)
                        {
                            service = null;
                        }
                        return;
                    }

                    // The date and time strings are joined and parsed in the current culture.
                    // Unparseable input throws, and the caller sends its error reply.
                    appointment.Start = DateTime.Parse(date + " " + startTime);
                    appointment.End = DateTime.Parse(date + " " + endTime);
                    appointment.IsAllDayEvent = false;

                    RoomEventContainer RoomEvents = new RoomEventContainer();
                    string strPropertyXML = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
                    RoomEvents.Load(strPropertyXML);
                    // The container loaded here is never saved. The event persists through
                    // subAddRoomEvent's custom-event or Exchange write.
                    subAddRoomEvent(RoomEvents, appointment, null, roomID);

                    NetworkStructure.Node roomNode = networkStructure.GetNodeByRoomId(roomID);
                    if (roomNode != null)
                    {
                        roomNode.UpdateReady = true;
                    }

                    if (type != InstallType.EXCHANGE)
                    {
                        service = null;
                    }
                }
            }
        }

        /// <summary>
        /// Allow-list of exact, case-sensitive subjects; anything else, including null, is
        /// rejected.
        /// </summary>
        private bool blnValidateMeetingName(string strMeetingName)
        {
            bool blnValid = false;
            switch (strMeetingName)
            {
                case "Meeting":
                case "Personal":
                case "Conference":
                case "Seminar":
                case "Workshop":
                    blnValid = true;
                    break;
            }
            return blnValid;
        }

        /// <summary>
        /// Reloads booking data, then returns false if the requested slot overlaps any stored event
        /// with the same room ID in the property file.
        /// </summary>
        private bool blnValidateMeetingTime(XmlNodeList requestNodes)
        {
            subGetExchangeData();

            string date = "";
            string startTime = "";
            string endTime = "";
            string roomID = "";
            string meetingName = "";
            string roomName = "";

            foreach (XmlNode node in requestNodes)
            {
                if (node.HasChildNodes)
                {
                    for (int j = 0; j < node.ChildNodes.Count; j++)
                    {
                        string theItem = node.ChildNodes[j].Name;
                        if (theItem == "GARVATRO:name")
                        {
                            meetingName = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:roomid")
                        {
                            roomID = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:roomname")
                        {
                            roomName = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:date")
                        {
                            date = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:starttime")
                        {
                            startTime = node.ChildNodes[j].FirstChild.Value;
                        }
                        if (theItem == "GARVATRO:endtime")
                        {
                            endTime = node.ChildNodes[j].FirstChild.Value;
                        }
                    }
                }
            }

            // Parse failures throw, and SoapResponseAddEventDoorCard sends its error reply.
            DateTime newStart = DateTime.Parse(date + " " + startTime);
            DateTime newEnd = DateTime.Parse(date + " " + endTime);

            RoomEventContainer RoomEvents = new RoomEventContainer();
            string strPropertyXML = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
            RoomEvents.Load(strPropertyXML);

            foreach (RoomEvent re in RoomEvents)
            {
                if (re.RoomID == roomID && blnTimePeriodOverlap(re.StartDateTime, re.EndDateTime, newStart, newEnd))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// true when the test period (TS - TE) overlaps the booked period (BS - BE)
        /// </summary>
        public bool blnTimePeriodOverlap(DateTime BS, DateTime BE, DateTime TS, DateTime TE)
        {
            // Touching ends do not overlap. With a booking of 10:00-11:00, a test of 11:00-12:00
            // fails all three clauses. A test of 10:30-11:30 meets the first clause, and
            // 09:00-12:00 meets the third.
            return (TS >= BS && TS < BE) || (TE <= BE && TE > BS) || (TS <= BS && TE >= BE);
        }

        /// <summary>
        /// Clears the room node's UpdateReady and returns its background image name; a room with no
        /// node throws.
        /// </summary>
        private string subGetBackgroundImage(string strRoomID)
        {
            NetworkStructure.Node node = networkStructure.GetNodeByRoomId(strRoomID);
            node.UpdateReady = false;
            return "<GARVATRO:backgroundimage>" + node.BackgroundImage + "</GARVATRO:backgroundimage>";
        }

        /// <summary>
        /// returns the door card settings xml when the device's copy is out of date
        /// </summary>
        private string subGetDoorCardSettings(string strRoomID, string strDeviceID, string strTimeStamp)
        {
            // Returns empty when the device has no node or the room is unknown. Otherwise it
            // reconciles the device's settings with the web copy and returns them when the
            // device's timestamp does not match.
            string strSettingsResponse = string.Empty;
            NetworkStructure.Node node = networkStructure.GetNodeByDeviceId(strDeviceID);
            if (node != null)
            {
                // 'Unknown' is what SoapResponseGetUpdateDoorCard substitutes for a missing room
                // ID.
                if (strRoomID == "Unknown")
                {
                    return strSettingsResponse;
                }

                string driveLetter = Path.GetPathRoot(strApplicationFolder);
                string webSettingsFolder = driveLetter + @"inetpub\wwwroot\tmlive\data\DalvoRix\";
                if (File.Exists(webSettingsFolder + "GlobalSettings.xml"))
                {
                    subGlobalDoorCardSettingsCheck();
                }

                string deviceFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices\" + strDeviceID;
                string deviceSettingsFile = deviceFolder + @"\Settings.xml";
                string webDeviceSettingsFile = webSettingsFolder + strDeviceID + " Settings.xml";

                if (!Directory.Exists(webSettingsFolder))
                {
                    Directory.CreateDirectory(webSettingsFolder);
                }

                // File.GetLastWriteTime returns a fixed early date for a missing file, so when the
                // web copy exists and the device copy does not, the web copy is always copied in.
                if (File.Exists(webDeviceSettingsFile))
                {
                    //the web front-end has newer settings, push them to the device folder
                    if (File.GetLastWriteTime(webDeviceSettingsFile) > File.GetLastWriteTime(deviceSettingsFile))
                    {
                        File.Copy(webDeviceSettingsFile, deviceSettingsFile, true);
                        node.UpdateReady = true;
                    }
                }
                else
                {
                    // No web copy yet: the device copy is created from defaults if missing and
                    // published as the web copy. Copy without overwrite is enough, since the web
                    // file was just found absent.
                    if (!File.Exists(deviceSettingsFile))
                    {
                        subCreateSettingsXML(deviceSettingsFile);
                    }
                    File.Copy(deviceSettingsFile, webDeviceSettingsFile);
                }

                if (File.Exists(deviceSettingsFile) && !string.IsNullOrEmpty(strTimeStamp))
                {
                    DateTime lastWrite = File.GetLastWriteTimeUtc(deviceSettingsFile);
                    // Both times are turned into strings in the current culture, so equality is
                    // judged at whole-second text level. The device sends back the value from
                    // subGetTimeStamp, so a match means it already has this version.
                    if (lastWrite.ToString() != DateTime.Parse(strTimeStamp).ToString())
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(deviceSettingsFile);
                        xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
                        ns.AddNamespace("GARVATRO", "http://www.quasatixtechnology.com");

                        // Only the DoorCardSettings element is returned. The images it names are
                        // copied into the device folder first.
                        XmlNode settingsNode = xmlDoc.SelectSingleNode("GARVATRO:DoorCardSettings", ns);
                        subCopyImages(webSettingsFolder, deviceFolder, xmlDoc, ns);
                        strSettingsResponse = settingsNode.OuterXml;
                    }
                }
            }
            return strSettingsResponse;
        }

        /// <summary>
        /// Loads an events file, retrying while failures wrap an IOException, such as a file in
        /// use. Any other first failure is rethrown.
        /// </summary>
        private RoomEventContainer attemptLoadEventContainer(string dataFilePath)
        {
            RoomEventContainer container = new RoomEventContainer();
            try
            {
                container.Load(dataFilePath);
            }
            catch (Exception ex)
            {
                if (ex.InnerException is IOException)
                {
                    logger.LogException(ex, "Attempting to recover from IO exception....");
                    bool recovered = false;
                    int attempts = 0;
                    while (!recovered)
                    {
                        // Retries every 30 ms. A retry that fails with a non-IO error ends the
                        // loop and the container is returned as it stands. A failure on the
                        // eleventh retry rethrows that exception, so at most eleven retries follow
                        // the first attempt.
                        Thread.Sleep(30);
                        try
                        {
                            attempts++;
                            container.Load(dataFilePath);
                            recovered = true;
                            logger.LogWarning("It took " + attempts + " tries to recover from exception!");
                        }
                        catch (Exception retryEx)
                        {
                            if (!(retryEx.InnerException is IOException))
                            {
                                break;
                            }
                            if (attempts > 10)
                            {
                                logger.LogError("Too many attempts to recover, throwing exception...");
                                throw;
                            }
                        }
                    }
                }
                else
                {
                    throw;
                }
            }
            return container;
        }

        /// <summary>
        /// Writes the default DoorCardSettings document for a device that has neither a local nor a
        /// web settings file. Its on and off times are '-1'.
        /// </summary>
        private void subCreateSettingsXML(string strFilename)
        {
            StringBuilder sbSettings = new StringBuilder();
            sbSettings.Append("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>");
            sbSettings.Append("<GARVATRO:DoorCardSettings  xmlns:GARVATRO=\"http://www.quasatixtechnology.com\">");
            sbSettings.Append("    <GARVATRO:AspectRatio>4:3</GARVATRO:AspectRatio>");
            sbSettings.Append("    <GARVATRO:Organization>Quasatix Technology</GARVATRO:Organization>");
            sbSettings.Append("    <GARVATRO:Room>Meeting Room</GARVATRO:Room>");
            sbSettings.Append("    <GARVATRO:ClockType>1</GARVATRO:ClockType>");
            sbSettings.Append("    <GARVATRO:ClockFormat>h:mm</GARVATRO:ClockFormat>");
            sbSettings.Append("    <GARVATRO:Transition>None</GARVATRO:Transition>");
            sbSettings.Append("    <GARVATRO:FontColor>FFFFFF</GARVATRO:FontColor>");
            sbSettings.Append("    <GARVATRO:BackgroundColor>4371CC</GARVATRO:BackgroundColor>");
            sbSettings.Append("    <GARVATRO:Template>2</GARVATRO:Template>");
            sbSettings.Append("    <GARVATRO:IsLogo>true</GARVATRO:IsLogo>");
            sbSettings.Append("    <GARVATRO:LogoFilename></GARVATRO:LogoFilename>");
            sbSettings.Append("    <GARVATRO:IsBackground>false</GARVATRO:IsBackground>");
            sbSettings.Append("    <GARVATRO:BackgroundFilename></GARVATRO:BackgroundFilename>");
            sbSettings.Append("    <GARVATRO:IsNoEvents>false</GARVATRO:IsNoEvents>");
            sbSettings.Append("    <GARVATRO:NoEventsFilename></GARVATRO:NoEventsFilename>");
            sbSettings.Append("    <GARVATRO:PreviewDwell>15</GARVATRO:PreviewDwell>");
            sbSettings.Append("    <GARVATRO:DeviceOnTime>-1</GARVATRO:DeviceOnTime>");
            sbSettings.Append("    <GARVATRO:DeviceOffTime>-1</GARVATRO:DeviceOffTime>");
            sbSettings.Append("</GARVATRO:DoorCardSettings>");

            using (StreamWriter outputFile = new StreamWriter(strFilename))
            {
                outputFile.Write(sbSettings.ToString());
            }
        }

        /// <summary>
        /// Copies the logo, background and no-events images named in the settings from the web
        /// folder into the device folder. An empty filename points at the folder itself, which
        /// File.Exists rejects, so nothing is copied; a missing element throws.
        /// </summary>
        private void subCopyImages(string strSourcePath, string strDestinationPath, XmlDocument document, XmlNamespaceManager ns)
        {
            XmlNode logoNode = document.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:LogoFilename", ns);
            subFileCopyValidation(strSourcePath + @"\" + logoNode.InnerText, strDestinationPath + @"\" + logoNode.InnerText);

            XmlNode backgroundNode = document.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:BackgroundFilename", ns);
            subFileCopyValidation(strSourcePath + @"\" + backgroundNode.InnerText, strDestinationPath + @"\" + backgroundNode.InnerText);

            XmlNode noEventsNode = document.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:NoEventsFilename", ns);
            subFileCopyValidation(strSourcePath + @"\" + noEventsNode.InnerText, strDestinationPath + @"\" + noEventsNode.InnerText);
        }

        /// <summary>
        /// copies the source file when the destination is missing or older than the source
        /// </summary>
        private void subFileCopyValidation(string strSourceFile, string strDestinationFile)
        {
            // Copy errors are logged and swallowed, so one failed copy does not stop the caller's
            // loop.
            try
            {
                if (File.Exists(strSourceFile) && !File.Exists(strDestinationFile))
                {
                    File.Copy(strSourceFile, strDestinationFile, true);
                }
                else if (File.Exists(strSourceFile) && File.Exists(strDestinationFile) && File.GetLastWriteTime(strSourceFile) > File.GetLastWriteTime(strDestinationFile))
                {
                    File.Copy(strSourceFile, strDestinationFile, true);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Builds the RoomEvents XML for a room's node from the property file, including events of
        /// rooms it belongs to, and stores them on the node with UpdateReady cleared. Returns empty
        /// when the room has no node, the file is missing or anything throws.
        /// </summary>
        private string subGetEventsByRoomID(string strRoomID, bool blnUpdateReady)
        {
            string strEvents = string.Empty;
            NetworkStructure.Node node = null;
            try
            {
                node = networkStructure.GetNodeByRoomId(strRoomID);
                if (node == null)
                {
                    logger.LogError("Error: 'item' is null, exiting Service1.cs::subGetEventsByRoomID(). \n\n strRoomID: " + strRoomID + "\n\nblnUpdateReady: " + blnUpdateReady);
                    return "";
                }

                string strPropertyXML = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
                if (File.Exists(strPropertyXML))
                {
                    RoomEventContainer RE = attemptLoadEventContainer(strPropertyXML);
                    RoomEventController Controller = new RoomEventController();
                    Controller.UpdateEvents(RE);

                    List<string> subrooms = findSubroomsById(node.RoomID);
                    RoomEventContainer RoomEvents = Controller.GetEvents(subrooms);
                    if (RoomEvents != null)
                    {
                        node.RoomEvents = RoomEvents;
                        strEvents += subRoomEventXML(node.RoomEvents);
                        node.UpdateReady = false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                if (node != null)
                {
                    logger.LogError("Current node xml:\n\n\n" + node.ToXML());
                }
            }
            return strEvents;
        }

        /// <summary>
        /// returns the room id together with the names of the rooms it is a sub-room of
        /// </summary>
        private List<string> findSubroomsById(string roomID)
        {
            // The room's own ID comes first, followed by parent names, so GetEvents receives IDs
            // and names in one list.
            List<string> rooms = new List<string>();
            rooms.Add(roomID);

            XDocument doc = XDocument.Load(subroomsFilePath);
            // Each matching roomid element climbs two levels and takes that element's name child.
            // The file is read on every call and must exist, or Load throws.
            IEnumerable<string> parentRooms = doc.Descendants("roomid")
                .Where(n => n.Value == roomID)
                .Select(n => n.Parent.Parent.Element("name").Value);

            foreach (string name in parentRooms)
            {
                rooms.Add(name);
            }
            return rooms;
        }

        /// <summary>
        /// this subroutine computes and returns the event list for a data file
        /// Called during an update
        /// </summary>
        /// <param name="roomEventContainer"></param>
        /// <returns></returns>
        private string subRoomEventXML(RoomEventContainer roomEventContainer)
        {
            System.Text.StringBuilder sbEvents = new System.Text.StringBuilder();
            sbEvents.Append("<GARVATRO:RoomEvents>");
            foreach (RoomEvent roomEvent in roomEventContainer)
            {
                sbEvents.Append("<GARVATRO:RoomEvent>");
                // Text values are HTML-encoded, so characters such as '&' and '<' cannot break the
                // XML. Dates use the sortable 's' pattern yyyy-MM-ddTHH:mm:ss, and attendance
                // counts are written as plain integers.
                sbEvents.Append("<GARVATRO:PropertyID>" + HttpUtility.HtmlEncode(roomEvent.PropertyID) + "</GARVATRO:PropertyID>");
                sbEvents.Append("<GARVATRO:PropertyName>" + HttpUtility.HtmlEncode(roomEvent.PropertyName) + "</GARVATRO:PropertyName>");
                sbEvents.Append("<GARVATRO:EventID>" + HttpUtility.HtmlEncode(roomEvent.EventID) + "</GARVATRO:EventID>");
                sbEvents.Append("<GARVATRO:EventName>" + HttpUtility.HtmlEncode(roomEvent.EventName) + "</GARVATRO:EventName>");
                sbEvents.Append("<GARVATRO:EventLogo>" + HttpUtility.HtmlEncode(roomEvent.EventLogo) + "</GARVATRO:EventLogo>");
                sbEvents.Append("<GARVATRO:EventDisplayName>" + HttpUtility.HtmlEncode(roomEvent.EventDisplayName) + "</GARVATRO:EventDisplayName>");
                sbEvents.Append("<GARVATRO:GroupName>" + HttpUtility.HtmlEncode(roomEvent.GroupName) + "</GARVATRO:GroupName>");
                sbEvents.Append("<GARVATRO:GroupID>" + HttpUtility.HtmlEncode(roomEvent.GroupID) + "</GARVATRO:GroupID>");
                sbEvents.Append("<GARVATRO:StartDateTime>" + HttpUtility.HtmlEncode(roomEvent.StartDateTime.ToString("s")) + "</GARVATRO:StartDateTime>");
                sbEvents.Append("<GARVATRO:EndDateTime>" + HttpUtility.HtmlEncode(roomEvent.EndDateTime.ToString("s")) + "</GARVATRO:EndDateTime>");
                sbEvents.Append("<GARVATRO:RoomID>" + HttpUtility.HtmlEncode(roomEvent.RoomID) + "</GARVATRO:RoomID>");
                sbEvents.Append("<GARVATRO:RoomName>" + HttpUtility.HtmlEncode(roomEvent.RoomName) + "</GARVATRO:RoomName>");
                sbEvents.Append("<GARVATRO:MeetingID>" + HttpUtility.HtmlEncode(roomEvent.MeetingID) + "</GARVATRO:MeetingID>");
                sbEvents.Append("<GARVATRO:MeetingName>" + HttpUtility.HtmlEncode(roomEvent.MeetingName) + "</GARVATRO:MeetingName>");
                sbEvents.Append("<GARVATRO:MeetingDisplayName>" + HttpUtility.HtmlEncode(roomEvent.MeetingDisplayName) + "</GARVATRO:MeetingDisplayName>");
                sbEvents.Append("<GARVATRO:AgreedAttendance>" + roomEvent.AgreedAttendance.ToString() + "</GARVATRO:AgreedAttendance>");
                sbEvents.Append("<GARVATRO:ExpectedAttendance>" + roomEvent.ExpectedAttendance.ToString() + "</GARVATRO:ExpectedAttendance>");
                sbEvents.Append("<GARVATRO:GuaranteedAttendance>" + roomEvent.GuaranteedAttendance.ToString() + "</GARVATRO:GuaranteedAttendance>");
                sbEvents.Append("<GARVATRO:SetAttendance>" + roomEvent.SetAttendance.ToString() + "</GARVATRO:SetAttendance>");
                sbEvents.Append("<GARVATRO:IsPostable>" + (roomEvent.IsPostable ? "true" : "false") + "</GARVATRO:IsPostable>");
                sbEvents.Append("</GARVATRO:RoomEvent>");
            }
            sbEvents.Append("</GARVATRO:RoomEvents>");

            return sbEvents.ToString();
        }

        /// <summary>
        /// Sends a message to the given addresses or, when none are given, to the INI HelpDesk
        /// list. An empty list or '(none)' is logged and skipped. With an Exchange service it sends
        /// through EWS and keeps a sent copy; otherwise it sends through SMTP from the INI logon
        /// user.
        /// </summary>
        private void subSendHelpDeskEmail(string strRoomName, string strAddress = "", string strSubject = "", string strBody = "")
        {
            //if strAddress is not empty, use the parameter
            //otherwise default to the setting stored in the settings .ini file
            IniFile ini = new IniFile(strSettingsFile);
            string strEmailAddress = ini.IniReadValue("Settings", "HelpDesk");
            if (!string.IsNullOrEmpty(strAddress))
            {
                strEmailAddress = strAddress;
            }

            if (string.IsNullOrEmpty(strEmailAddress) || strEmailAddress == "(none)")
            {
                logger.LogError("Service1.cs::subSendHelpDeskEmail()" +  " - A request for room help could not be sent to email address 'none'");
                return;
            }
            
            if (service != null)
            {
                EmailMessage email = new EmailMessage(service);
                email.Subject = strSubject;
                email.Body = new MessageBody(strBody);
                

                //always call split because it could be a ';' delemited list of email addresses
                char[] delimiters = new char[] { ';' };
                // ';' separates several recipients; each piece is added as written.
                string[] addresses = strEmailAddress.Split(delimiters);
                foreach (string address in addresses)
                {
                    email.ToRecipients.Add(address);
                }
                    
                email.SendAndSaveCopy();
            }
            else 
            {
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress(ini.IniReadValue("Settings", "LogonUserName"));
                mail.Subject = strSubject; 
                mail.Body = strBody;



                char[] delimiters = new char[] { ';' };
                // An empty piece, such as one after a trailing ';', makes
                // MailAddressCollection.Add throw.
                string[] addresses = strEmailAddress.Split(delimiters);
                foreach (string address2 in addresses)
                {
                    mail.To.Add(address2);
                }

                SmtpClient client = new SmtpClient(ini.IniReadValue("Settings", "SMTP"));
                // Credentials and port are set only when SSL is on, with the stored INI password
                // decrypted first. Without SSL the client uses its default port and no
                // credentials. A blank SSL value makes Convert.ToBoolean throw.
                if (Convert.ToBoolean(ini.IniReadValue("Settings", "SSL")))
                {
                    client.UseDefaultCredentials = false;
                    client.EnableSsl = true;

                    string pwd = ini.IniReadValue("Settings", "LogonPassword");
                    ModFunctions.TextToDecrypt = pwd;
                    ModFunctions.decrypt(); 
                    pwd = ModFunctions.decrypted;

                    client.Credentials = new NetworkCredential(ini.IniReadValue("Settings", "LogonUserName"), pwd);
                    client.Port = Convert.ToInt32(ini.IniReadValue("Settings", "LogonPort"));
                }
                client.Send(mail);
            }
        }

        /// <summary>
        /// Creates a device node under the next available device ID. Its description is the room's
        /// display name, and its configuration URL is port 8080 on the device address. The node is
        /// saved to the tree file, its folder is created and the next free ID is recomputed. On
        /// error the literal 'device error' is returned as the ID.
        /// </summary>
        private string subAddDeviceToNetwork(string strPropertyID, string strRoomID, string strAddress, string strOn, string strOff, int uid)
        {
            try
            {
                NetworkStructure.Node node = new NetworkStructure.Node();
                node.Type = NetworkStructure.NodeType.NODE_DEVICE;
                node.PropertyID = strPropertyID;
                node.RoomID = strRoomID;
                string nextId = Settings1.Default.nextAvailableDeviceID;
                node.DeviceID = nextId;
                node.Address = strAddress;
                node.Name = nextId;
                node.UID = uid;
                node.Description = subGetKeyByValue(strRoomID);
                node.ConfigurationURL = "http://" + strAddress + ":8080";
                node.on = strOn;
                node.off = strOff;

                NetworkStructure.Node existingNode = networkStructure.GetNodeByDeviceId(nextId);

                // If a node already uses that ID, nothing is added and the ID is still returned.
                if (existingNode == null)
                {
                    networkStructure.SaveWithNewNode(node, deviceStructureFilePath);

                    subCreateDeviceFolder(nextId);

                    subUpdateNextAvailableDeviceID(networkStructure);
                }

                return nextId;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return "device error";
            }
        }

        /// <summary>
        /// blnVerified() Determines what the 'strHash' is and try to match it to the stored value
        /// strType is either NULL or 'Status'
        /// </summary>
        protected bool blnVerified(string strUser, string strHash, string strType, string strRoomID = "")
        {
            // With a room ID, the room must match a RoomIDs address before the check below runs
            // without it. An unknown room is logged with the full room list and fails.
            if (!string.IsNullOrEmpty(strRoomID))
            {
               EmailAddress testRoomId = new EmailAddress(strRoomID); 
               string allrooms = "";
               foreach (KeyValuePair<string, EmailAddress> entry in RoomIDs.OrderBy(x => x.Key))
               {
                    allrooms += entry.Value.Address + ",";
                    if (testRoomId.Address == entry.Value.Address)
                    {
                        return blnVerified(strUser, strHash, strType);
                    }
               }
               logger.LogError("Service1.cs::blnVerified().  |  Room Not Found: '" + strRoomID + "' using address: '" + testRoomId.Address + "' ALL ROOMS: " + RoomIDs.Count + " " + allrooms);
               return false;
            }

            string strFileKey = null;
            string strFileValue = null;
            string strFileLine = null;
            bool blnUserMatched = false;
            string strServicePassword = string.Empty;
            //find the docroot for this device
            string strDriveLetter = Path.GetPathRoot(strApplicationFolder);
            // Userlogin.ini is read line by line as key=value pairs. The first USERPWD after a
            // USERNAME equal to strUser is the stored, encrypted password.
            string strDir = strDriveLetter + @"inetpub\wwwroot\tmlive\data\";
            string strFileToOpen = strDir + @"Userlogin.ini";
            if (File.Exists(strFileToOpen))
            {
                using (StreamReader iFile = new StreamReader(strFileToOpen))
                {
                    strFileLine = iFile.ReadLine();
                    while (strFileLine != null)
                    {
                        if (Microsoft.VisualBasic.Strings.InStr(strFileLine, "=", CompareMethod.Binary) > 0)
                        {
                            // InStr and Mid are 1-based: for 'USERNAME=bob', InStr gives 9, the
                            // key is Mid(1, 8) = 'USERNAME' and the value is Mid(10) = 'bob'. Keys
                            // compare case-insensitively, values exactly.
                            strFileKey = Microsoft.VisualBasic.Strings.Mid(strFileLine, 1, Microsoft.VisualBasic.Strings.InStr(strFileLine, "=", CompareMethod.Binary) - 1);
                            strFileValue = Microsoft.VisualBasic.Strings.Mid(strFileLine, Microsoft.VisualBasic.Strings.InStr(strFileLine, "=", CompareMethod.Binary) + 1);
                            if (strFileKey.ToUpper() == "USERNAME")
                            {
                                if (strFileValue == strUser)
                                { 
                                    blnUserMatched = true; 
                                }
                            }
                            else if (strFileKey.ToUpper() == "USERPWD")
                            {
                                if (blnUserMatched)
                                { 
                                    strServicePassword = strFileValue;
                                    break; 
                                }
                            }
                        }
                        strFileLine = iFile.ReadLine();
                    }
                }
            }
            if (strServicePassword == string.Empty) { strServicePassword = "DEFAULT_SERVICE_PASSWORD_PLACEHOLDER"; }
            ModFunctions.TextToDecrypt = strServicePassword;
            ModFunctions.decrypt(); 
            strServicePassword = ModFunctions.decrypted;
            // The expected hash is SHA-256 over MD5(password) followed by MD5(strRandom), which
            // equals the challenge sent by SoapResponseAuthenticate. The computed hash is
            // lower-cased, so the client's hash must be lowercase to match.
            string challengeMD5 = ModFunctions.strMD5_Encrypt(strRandom);
            string responseHash = ModFunctions.strSHA256_Encrypt(ModFunctions.strMD5_Encrypt(strServicePassword) + challengeMD5);

            if (responseHash.ToLower() == strHash) { return true; }
            else { return false; }
        }
        /// <summary>
        /// Accepts a PIN login when the client's hash matches any allowed PIN: the INI PIN list
        /// plus the PIN in the device's own Settings.xml. The password is read from Userlogin.ini
        /// the same way as in blnVerified.
        /// </summary>
        private bool blnPINVerified(string strUser, string strHashToVerify, string strDeviceID)
        {
            string strCurrentHash;
            string strFileKey = null;
            string strFileValue = null;
            string strFileLine = null;
            bool blnUserMatched = false;
            string strServicePassword = string.Empty;
            //find the docroot for this device
            string strDriveLetter = Path.GetPathRoot(strApplicationFolder);
            string strDir = strDriveLetter + @"inetpub\wwwroot\tmlive\data\";
            string strFileToOpen = strDir + @"Userlogin.ini";
            if (File.Exists(strFileToOpen))
            {
                using (StreamReader iFile = new StreamReader(strFileToOpen))
                {
                    strFileLine = iFile.ReadLine();
                    while (strFileLine != null)
                    {
                        if (Microsoft.VisualBasic.Strings.InStr(strFileLine, "=", CompareMethod.Binary) > 0)
                        {
                            strFileKey = Microsoft.VisualBasic.Strings.Mid(strFileLine, 1, Microsoft.VisualBasic.Strings.InStr(strFileLine, "=", CompareMethod.Binary) - 1);
                            strFileValue = Microsoft.VisualBasic.Strings.Mid(strFileLine, Microsoft.VisualBasic.Strings.InStr(strFileLine, "=", CompareMethod.Binary) + 1);
                            if (strFileKey.ToUpper() == "USERNAME")
                            {
                                if (strFileValue == strUser)
                                {
                                    blnUserMatched = true;
                                }
                            }
                            else if (strFileKey.ToUpper() == "USERPWD")
                            {
                                if (blnUserMatched)
                                {
                                    strServicePassword = strFileValue;
                                    break;
                                }
                            }
                        }
                        strFileLine = iFile.ReadLine();
                    }
                }
            }

            ModFunctions.TextToDecrypt = strServicePassword;
            ModFunctions.decrypt();
            strServicePassword = ModFunctions.decrypted;


            IniFile ini = new IniFile(strSettingsFile);
            string strPINs = ini.IniReadValue("Settings", "PIN");
            // ';' is treated like ',' and empty entries are dropped, so an INI value '1111;2222'
            // plus a device PIN 3333 gives three candidates.
            strPINs += strDevicePIN(strDeviceID);

            strPINs = strPINs.Replace(";", ",");
            char[] arrDelimiters = { ',' };
            string[] arrPINs = strPINs.Split(arrDelimiters, StringSplitOptions.RemoveEmptyEntries);

            //loop through the list of all pins added including the device
            //then log into the service
            foreach (string strPIN in arrPINs)
            {
                // Hash is SHA-256 over MD5(password), MD5(PIN) and the challenge field, compared
                // case-insensitively.
                strCurrentHash = ModFunctions.strSHA256_Encrypt(ModFunctions.strMD5_Encrypt(strServicePassword) + ModFunctions.strMD5_Encrypt(strPIN) + challenge);
                if (strHashToVerify == strCurrentHash || strHashToVerify.ToUpper() == strCurrentHash.ToUpper())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// returns a PIN number
        /// takes a parameter strDeviceID which is the independent ID for a device in the deviceStructure
        /// </summary>
        /// <param name="strDeviceID"></param>
        /// <returns></returns>
        private string strDevicePIN(string strDeviceID)
        {
            string strReturnPIN = string.Empty;

            string swDevicesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices";
            string strSettingsXmlPath = swDevicesFolderPath + @"\" + strDeviceID + @"\Settings.xml";
            if (File.Exists(strSettingsXmlPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strSettingsXmlPath);

                
                XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
                ns.AddNamespace("GARVATRO", "http://www.quasatixtechnology.com");

                XmlNode PINNode = xmlDoc.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:PIN", ns);

                
                if (PINNode == null) { return strReturnPIN; }

                // The leading comma lets the result be appended straight onto the INI PIN list; no
                // PIN element gives empty.
                strReturnPIN = "," + PINNode.InnerText;
            }
            return strReturnPIN;
        }

       

        /// <summary>
        /// Rewrites the web status INI from scratch on each run. It writes a [System] section with
        /// the device count and account, then one section per active device with its address, room,
        /// check-in time and image status. An overdue notification is checked for each device as it
        /// goes.
        /// </summary>
        private void subEditDeviceStatusFile()
        {
            try
            {
                string driveLetter = Path.GetPathRoot(strApplicationFolder);
                string strStatusFile = driveLetter + @"Inetpub\wwwroot\tmlive\Data\DeviceStatus.ini";

                if (!File.Exists(strStatusFile))
                {
                    File.Create(strStatusFile).Dispose();
                }

                IniFile iniStatusFile = new IniFile(strStatusFile);

                const FileMode fileMode = FileMode.Create; //destroy the file every time a call is made, this makes sure out of date devices are removed

                using (FileStream fs = new FileStream(strStatusFile, fileMode, FileAccess.ReadWrite, FileShare.ReadWrite))
                using (StreamWriter outputFile = new StreamWriter(fs)) 
                {
                    outputFile.WriteLine("[System]");
                    outputFile.WriteLine("Total=" + networkStructure.intNumberOfDevices().ToString());
                    outputFile.WriteLine("EmailAddress=" + emailAddress.ToString());

                    foreach (NetworkStructure.Node node in networkStructure)
                    {
                        if (node.Type == NetworkStructure.NodeType.NODE_DEVICE)
                        {
                            //should the ghosted devices be rendered from the network
                            if (node.Deactivate)
                            {
                                // Deactivated devices get no section in the file, only the
                                // UpdateReady flag.
                                node.UpdateReady = true;
                            }
                            else
                            {
                                string pathToScreenCapture = strApplicationFolder + @"\SWDevices\" + node.DeviceID + @"\" + node.DeviceID + ".jpg";
                                ImageProperties objImage = new ImageProperties(pathToScreenCapture);

                                outputFile.WriteLine("");
                                outputFile.WriteLine("[" + node.DeviceID + "]");
                                outputFile.WriteLine("Name=" + node.Name);
                                outputFile.WriteLine("Description=" + subGetKeyByValue(node.RoomID));
                                outputFile.WriteLine("PropertyID=" + node.PropertyID);
                                outputFile.WriteLine("IP=" + node.Address);
                                outputFile.WriteLine("Division=" + node.parent.Name);
                                outputFile.WriteLine("RoomID=" + node.RoomID);
                                outputFile.WriteLine("ConfigurationURL=" + node.ConfigurationURL);
                                outputFile.WriteLine("Check-in Time=" + objImage.Time);
                                outputFile.WriteLine("Status=" + objImage.Status);
                                outputFile.WriteLine("ScreenImage=" + objImage.ScreenImage);
                                outputFile.WriteLine("BackgroundImage=" + node.BackgroundImage);

                                // Checked on every run, so an overdue device triggers another
                                // email every two minutes for as long as it stays overdue.
                                subSendNotification(objImage, node.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Takes a device's check-in time from the last write of its screenshot. Status becomes
        /// ERROR when that time is more than seven minutes old: two minutes' allowance plus five.
        /// </summary>
        public class ImageProperties
        {
            private int _intInterval = 0;
            public int intInterval
            {
                get { return _intInterval; }
                set { _intInterval = value; }
            }
            public string ScreenImage = "";
            public string Status = "GOOD";
            public string Time = string.Empty;

            public ImageProperties(string strFilename)
            {
                this.ScreenImage = Path.GetFileName(strFilename);

                // The time is kept as a 'G' string in the local culture and parsed back. A missing
                // screenshot gives the fixed early date File.GetLastWriteTime returns for absent
                // files, so such devices show ERROR.
                this.Time = File.GetLastWriteTime(strFilename).ToString("G");

                DateTime result = DateTime.Parse(this.Time);

                //check the status, should add the device check-in time as late as 2 minutes after the screen image is returned
                DateTime adjustedTimeStamp = result.AddMinutes(2);

                TimeSpan t = DateTime.Now.Subtract(adjustedTimeStamp);
                // With a screenshot at 10:00 the adjusted time is 10:02. At 10:08 the gap is 6
                // minutes, giving ERROR; at 10:06 it is 4, so the status stays GOOD.
                if (t.TotalMinutes > 5)
                {
                    this.Status = "ERROR";
                }
            }

        }

        /// <summary>
        /// Emails the device's NotificationAddress when its last check-in is older than
        /// NotificationInterval minutes. A missing or blank element, or an interval of '0',
        /// disables it. The node name is used as the device folder name, and a missing Settings.xml
        /// throws into subEditDeviceStatusFile's handler.
        /// </summary>
        private void subSendNotification(ImageProperties objImage, string strName)
        {
            string swDevicesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices";
            string strSettingsXmlPath = swDevicesFolderPath + @"\" + strName + @"\Settings.xml";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(strSettingsXmlPath);

            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
            ns.AddNamespace("GARVATRO", "http://www.quasatixtechnology.com");

            XmlNode addressNode = xmlDoc.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:NotificationAddress", ns);
            if (addressNode == null) { return; }
            string address = addressNode.InnerText;

            XmlNode intervalNode = xmlDoc.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:NotificationInterval", ns);
            if (intervalNode == null) { return; }
            string interval = intervalNode.InnerText;

            if (!string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(interval) && interval != "0")
            {
                int uinterval = Convert.ToInt32(interval);
                string emailSubject = "Device " + strName + " is overdue";
                string emailBody = "This device has not checked in to the server in over " + uinterval + " minutes";

                objImage.intInterval = uinterval;
                DateTime deviceCheckIn = DateTime.Parse(objImage.Time);

                // With interval 15 and a check-in at 09:00, at 09:16 the cutoff is 09:01, which is
                // later than 09:00, so the email is sent.
                if ((DateTime.Now.AddMinutes(-uinterval) > deviceCheckIn))
                {
                    subSendHelpDeskEmail(null, address, emailSubject, emailBody);
                }
            }
        }

        /// <summary>
        /// Creates the device folder and copies the default settings and images into it
        /// </summary>
        /// <param name="strDeviceID"></param>
        private void subCreateDeviceFolder(string strDeviceID)
        {
            string swDevicesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices";
            
            if (!Directory.Exists(swDevicesFolderPath))
            {
                Directory.CreateDirectory(swDevicesFolderPath);
            }

            if (!Directory.Exists(swDevicesFolderPath + @"\" + strDeviceID))
            {
                Directory.CreateDirectory(swDevicesFolderPath + @"\" + strDeviceID);
            }

            string strDriveLetter = Path.GetPathRoot(strApplicationFolder);
            string strSettingsFolder = strDriveLetter + @"inetpub\wwwroot\tmlive\data\Dalvorix";

            // Each default is copied only when the device copy is missing or older. Because
            // routineDeviceUpdates calls this every cycle, a newer DefaultSettings.xml replaces
            // existing device settings.
            subFileCopyValidation(strSettingsFolder + @"\DefaultSettings.xml", swDevicesFolderPath + @"\" + strDeviceID + @"\Settings.xml");
            subFileCopyValidation(strSettingsFolder + @"\background.png", swDevicesFolderPath + @"\" + strDeviceID + @"\background.png");
            subFileCopyValidation(strSettingsFolder + @"\GARVATRO_white_small.png", swDevicesFolderPath + @"\" + strDeviceID + @"\GARVATRO_white_small.png");
            subFileCopyValidation(strSettingsFolder + @"\GARVATRO_white.png", swDevicesFolderPath + @"\" + strDeviceID + @"\GARVATRO_white.png");
        }

        private void subEditSettingsFile(string strSettingsFile, string strRoomID)
        {
            try
            {
                // The room's display name is looked up by address in RoomIDs (blank if unknown)
                // and written into the Room element. The read-only attribute is cleared first so
                // Save can overwrite the file. Errors are logged, not thrown.
                String strRoom = subGetKeyByValue(strRoomID);
                
                //edit the settings.xml file at path strFileName
                //set the Room node textvalue to sRoom
                File.SetAttributes(strSettingsFile, FileAttributes.Normal);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strSettingsFile);
                xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
                ns.AddNamespace("GARVATRO", "http://www.quasatixtechnology.com");

                XmlNode roomNameNode = xmlDoc.SelectSingleNode("GARVATRO:DoorCardSettings/GARVATRO:Room", ns);
                roomNameNode.InnerText = strRoom;

                xmlDoc.Save(strSettingsFile);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Runs on the worker thread. The initial booking pull finishes before the listener starts,
        /// and subStartListener then blocks until cancellation.
        /// </summary>
        private void serverBGWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            subGetExchangeData();
            subStartListener();
        }

        /// <summary>
        /// Re-reads the INI settings, encrypts plain passwords the first time it sees them, and
        /// loads bookings by install type. BASIC loads only the room list, NSS imports the NSS
        /// file, DELPHI loads nothing, and EXCHANGE writes each account's calendar into the
        /// property events file.
        /// </summary>
        private void subGetExchangeData()
        {
            try
            {
                IniFile ini = new IniFile(strSettingsFile);
                emailAddress = ini.IniReadValue("Settings", "Account");
                strPassword = ini.IniReadValue("Settings", "Password");
				notificationAddress = ini.IniReadValue("Settings", "NotificationAddress");

				if (!String.IsNullOrEmpty(ini.IniReadValue("Settings", "NotificationInterval")))
				{
					intNotificationInterval = Convert.ToInt32(ini.IniReadValue("Settings", "NotificationInterval"));
				}
                string encrypted = ini.IniReadValue("Settings", "Encrypted");
                bool blnEncrypted = false;
                // An Encrypted value of 'deny' returns here, before PropertyID, frequency and
                // install type are read.
                if (encrypted.ToLower() == "deny") { return; }

                blnEncrypted = Convert.ToBoolean(ini.IniReadValue("Settings", "Encrypted"));

                // First run with a plain password: Encrypted is set to a marker while both
                // passwords are encrypted in the INI, then to True. The in-memory strPassword
                // stays plain for this pass; later passes decrypt it.
                if (!blnEncrypted)
                {
                    ini.IniWriteValue("Settings", "Encrypted", "Processing...");
                    ModFunctions.TextToEncrypt = strPassword;
                    ModFunctions.encrypt();

                    ini.IniWriteValue("Settings", "Password", ModFunctions.encrypted); 
                    ini.IniWriteValue("Settings", "Encrypted", "True");

                    string LogonUserName = ini.IniReadValue("Settings", "LogonUserName");
                    if (!string.IsNullOrEmpty(LogonUserName) && (LogonUserName != "(none)"))
                    {
                        ModFunctions.TextToEncrypt = ini.IniReadValue("Settings", "LogonPassword");
                        ModFunctions.encrypt();
                        ini.IniWriteValue("Settings", "LogonPassword", ModFunctions.encrypted);
                    }
                }
                else
                {
                    ModFunctions.TextToDecrypt = strPassword;
                    ModFunctions.decrypt();
                    strPassword = ModFunctions.decrypted;
                }

                //read the PropertyID and Frequency values in the .ini file
                PropertyID = ini.IniReadValue("Settings", "PropertyID");
                // Convert and Enum.Parse throw on missing or malformed values. The outer handler
                // logs this, and the fields after the failing one keep their old values.
                intFrequency = Convert.ToInt32(ini.IniReadValue("Settings", "Frequency"));
                intDays = Convert.ToInt32(ini.IniReadValue("Settings", "Days"));
                blnWriteToExchange = Convert.ToBoolean(ini.IniReadValue("Settings", "WriteToExchange"));
                type = (InstallType)Enum.Parse(typeof(InstallType), ini.IniReadValue("Settings", "InstallType"));

                string dataFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";

                if (type == InstallType.BASIC)
                {
                    this.subLoadRoomIDs();
                }
                else if (type == InstallType.DELPHI)
                {
                }
                else if (type == InstallType.NSS)
                {
                    this.subLoadRoomIDs();
                    this.subGleanDataFromNSS();
                }
                else if (type == InstallType.EXCHANGE)
                {
                    string strExchangeUrl = ini.IniReadValue("Settings", "URL");
                    string strExchangeDomain = ini.IniReadValue("Settings", "Domain");
                    string keepAlive = ini.IniReadValue("Settings", "KeepAlive");
                    if (string.IsNullOrEmpty(keepAlive)) {
						keepAlive = "True";
                    }

                    // A blank KeepAlive counts as true.
                    bool myKeepAlive = string.IsNullOrEmpty(keepAlive) || Convert.ToBoolean(keepAlive);

                    string pause = ini.IniReadValue("Settings", "Pause");
                    // Pause is a number of seconds slept before each account, so 5 with three
                    // accounts adds fifteen seconds to the pull.
                    int myPauseTime = string.IsNullOrEmpty(pause) ? 0 : Convert.ToInt32(pause);

                    string ExchangeVersion = ini.IniReadValue("Settings", "ExchangeVersion");
                    if (string.IsNullOrEmpty(ExchangeVersion))
                    {
                        service = new ExchangeService();
                    }
                    else
                    {
                        Microsoft.Exchange.WebServices.Data.ExchangeVersion myVersion;
                        // An unrecognised version name leaves myVersion at the enum's default
                        // value.
                        Enum.TryParse<Microsoft.Exchange.WebServices.Data.ExchangeVersion>(ExchangeVersion, out myVersion);
                        service = new ExchangeService(myVersion);
                    }

                    service.KeepAlive = myKeepAlive;

                    char[] arrDelimiters = { ';' };
                    // Accounts and passwords are matched by position. One service object is
                    // reused, so once the first account's autodiscovery sets Url, later accounts
                    // without a configured URL skip autodiscovery and use that Url.
                    string[] arrAccounts = emailAddress.Split(arrDelimiters, StringSplitOptions.RemoveEmptyEntries);
                    string[] arrPasswords = strPassword.Split(arrDelimiters, StringSplitOptions.RemoveEmptyEntries);

                    int intCount = 0;
                    foreach (string strEmailAddress in arrAccounts)
                    {
                        if (myPauseTime > 0) // optional pause between accounts
                        {
                            TimeSpan ts = new TimeSpan(0, 0, myPauseTime);
                            Thread.Sleep(ts);
                        }

                        if (string.IsNullOrEmpty(strExchangeUrl))
                        {
                            service.Credentials = new WebCredentials(strEmailAddress.Trim(), arrPasswords[intCount].Trim());
                            if (service.Url == null)
                            {
                                service.AutodiscoverUrl(strEmailAddress.Trim(), RedirectionUrlValidationCallback);
                            }
                        }
                        else
                        { 
                            service.Credentials = new WebCredentials(strEmailAddress.Trim(), arrPasswords[intCount].Trim(), strExchangeDomain.Trim()); 
                            service.Url = new Uri(strExchangeUrl.Trim()); 
                        }

                        intCount = intCount + 1;

                        // No Url after setup stops the whole pull, so later accounts and the final
                        // data-file copy are skipped.
                        if (service.Url == null)
                        {
                            logger.LogError("Unable to connect to Microsoft Exchange Server.  An error occured with AutodiscoverURL for: " + strEmailAddress.Trim());
                            return;
                        }

                        // RoomIDs is loaded once, using the first account's connection.
                        if (intCount <= 1)
                        {
							this.subLoadRoomIDs();
                        }

                        // The window runs from today's midnight to now plus Days, and only
                        // meetings are kept.
                        CalendarView cView = new CalendarView(DateTime.Today, DateTime.Now.AddDays(intDays));
                        FindItemsResults<Appointment> appointments = service.FindAppointments(WellKnownFolderName.Calendar, cView);

                        if (appointments.Count() > 0)
                        {
                            RoomEventContainer RoomEvents = new RoomEventContainer();

                            foreach (Appointment appt in appointments)
                            {
								if (appt.IsMeeting)
								{
									this.subAddRoomEvent(RoomEvents, appt);

									// For a recurring series, a second query lists items in the
									// window. An occurrence is added only if its recurring master
									// has the same iCal UID as this series. Bind or add failures
									// are logged and that occurrence is skipped.
									if (appt.AppointmentType == AppointmentType.RecurringMaster)
									{
										DateTime futureStart = DateTime.Today;
										DateTime futureEnd = futureStart.AddDays(intDays);
										CalendarView weekView = new CalendarView(futureStart, futureEnd)
										{
											PropertySet = new PropertySet(BasePropertySet.IdOnly, 
                                                ItemSchema.Subject,
                                                AppointmentSchema.End,
                                                AppointmentSchema.Organizer,
                                                AppointmentSchema.Location,
                                                AppointmentSchema.Start,
                                                AppointmentSchema.IsRecurring,
                                                AppointmentSchema.AppointmentType)
										};

										FindItemsResults<Appointment> results = service.FindAppointments(WellKnownFolderName.Calendar, weekView);

										foreach (Appointment appointment in results)
										{
											if (appointment.AppointmentType == AppointmentType.Occurrence)
											{
                                                Appointment recurringMasterItem = null;
                                                try
                                                {
                                                    recurringMasterItem = Appointment.BindToRecurringMaster(service, new ItemId(appointment.Id.ToString()));
                                                }
                                                catch (Exception ex)
                                                {
                                                    logger.LogException(ex, "Service1.cs::subGetExchangeData().BindToRecurringMaster()");
                                                }

												if (recurringMasterItem != null && recurringMasterItem.ICalUid == appt.ICalUid)
												{
                                                    try
                                                    {
                                                        this.subAddRoomEvent(RoomEvents, appointment, recurringMasterItem);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        logger.LogException(ex, "Service1.cs::subGetExchangeData().subAddRoomEvent()");
                                                    }
												}
											}
										}
									}
								}
                            }

                            // The first account's events replace the file, and later accounts only
                            // add events whose EventID is not already there. An account with no
                            // appointments leaves the file unchanged.
                            if (intCount <= 1)
                            {
                                try
                                {
                                    RoomEvents.Save(dataFile);
                                }
                                catch(Exception ex)
                                {
                                    logger.LogException(ex, "Service1.cs::subGetExchangeData().RoomEvents.Save()");
                                }
                            }
                        
                            if (intCount > 1)
                            {
                                try
                                {
                                    this.subMergeXML(RoomEvents, dataFile);
                                }
                                catch (Exception ex)
                                {
                                    logger.LogException(ex, "Service1.cs::subGetExchangeData().subMergeXML()");
                                }
                            }

                            try
                            {
                                this.subMergeCustomEvents(dataFile);
                            }
                            catch (Exception ex)
                            {
                                logger.LogException(ex, "Service1.cs::subGetExchangeData().subMergeCustomEvents()");
                            }
                        }
                    }
                    this.subCopyDataFile();
                }//end type if-else-if-else
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Converts an appointment into a RoomEvent and adds it to the container. Private meetings
        /// show as 'Private Meeting', and all-day events end one minute early. The room ID comes
        /// from the argument, from RoomIDs by location, or is synthesised. Appointments with no
        /// Exchange ID are door-card bookings and are also written out.
        /// </summary>
        private void subAddRoomEvent(RoomEventContainer RoomEvents, Appointment appt, Appointment recurringMasterItem = null, string strRoomID = "")
        {
            if (RoomEvents == null) 
            { 
                logger.LogWarning("Service1.cs::subAddRoomEvent() exiting early because RoomEvents is null."); 
                return; 
            }
            try
            {
                string EventDisplayName = appt.Subject;

                if (recurringMasterItem == null)
                {
                    if (appt.Id != null && appt.Sensitivity.ToString() == "Private")
                    {
                        EventDisplayName = "Private Meeting";
                    }
                }
                else
                {
                    if (recurringMasterItem.Sensitivity.ToString() == "Private")
                    {
                        EventDisplayName = "Private Meeting";
                    }
                }

                RoomEvent objEvent = new RoomEvent();

                objEvent.PropertyID = PropertyID;
                objEvent.IsPostable = true;
                objEvent.PropertyName = "";
                objEvent.StartDateTime = appt.Start;
                objEvent.EndDateTime = appt.End;
                TimeSpan tsDuration = new TimeSpan(0,1,0);

                // An all-day event ending at the next midnight therefore ends at 23:59 on its own
                // day.
                if (appt.IsAllDayEvent)
                {
                    objEvent.EndDateTime = appt.End.Subtract(tsDuration);
                }
                objEvent.RoomName = appt.Location;

                if (!string.IsNullOrEmpty(strRoomID))
                {
                    objEvent.RoomID = strRoomID;
                }
                else
                {
                    bool blnFound = false;
                    if (!string.IsNullOrEmpty(objEvent.RoomName))
                    {
                        blnFound = RoomIDs.ContainsKey(objEvent.RoomName);
                    }
                    
                    if (blnFound)
                    {
                        objEvent.RoomID = RoomIDs[objEvent.RoomName].Address;
                    }
                    else // if the room cannot be found and the location is not forced to be the location 
                    {
                        IniFile ini = new IniFile(strSettingsFile);
                        string strManualOverride = ini.IniReadValue("Settings", "ManualOverride");
                        bool blnManualOverride = true;

                        int intManualOverride = 0;

                        Int32.TryParse(strManualOverride, out intManualOverride);
                        // A blank, non-numeric or 0 ManualOverride lets an unknown location be
                        // registered in RoomIDs as a new room 'LocationWithoutSpaces@PropertyID'.
                        // Any other value leaves the event without a room ID.
                        if (intManualOverride == 0) { blnManualOverride = false; }

                        if (!blnManualOverride)
                        {
                            EmailAddress objEmailAddress = new EmailAddress(objEvent.RoomName.Replace(" ", null) + "@" + PropertyID);
                            if (!RoomIDs.ContainsKey(objEvent.RoomName))
                            {
                                RoomIDs.Add(objEvent.RoomName, objEmailAddress);
                            }
                            objEvent.RoomID = RoomIDs[objEvent.RoomName].Address;
                        }
                    }
                }

                objEvent.EventDisplayName = EventDisplayName;
                objEvent.AgreedAttendance = appt.RequiredAttendees.Count;
                objEvent.ExpectedAttendance = appt.RequiredAttendees.Count + appt.OptionalAttendees.Count;

                // Exchange items use their UniqueId, or a derived ID if it is blank, and take the
                // organizer's name as the group.
                if (appt.Id != null)
                { 
                    if (!string.IsNullOrEmpty(appt.Id.UniqueId))
                    {
                        objEvent.EventID = appt.Id.UniqueId;
                    }
                    else
                    {
                        objEvent.EventID = subProduceEventID(objEvent.StartDateTime, objEvent.EndDateTime, objEvent.RoomID);
                    }

                    objEvent.GroupName = "Unassigned";
                    string strOrganizer = appt.Organizer.Name ?? "Unassigned";
                    objEvent.GroupName = strOrganizer;
                }
                else
                {
                    //event created from a door card, it has no Exchange id yet
                    objEvent.EventID = subProduceEventID(objEvent.StartDateTime, objEvent.EndDateTime, objEvent.RoomID);
                    objEvent.GroupName = "DalvoRix";
                    // Door-card bookings are persisted here: to the custom events file, or as a
                    // new Exchange appointment when WriteToExchange is set.
                    if (!blnWriteToExchange)
                    {
						subWriteCustomEventXML(objEvent);
                    }
                    else
                    {
						subCreateAppointment(objEvent);
                    }
                }
                RoomEvents.Add(objEvent);
            }
            catch (Exception ex)
            {
                // A failure drops only this event and is logged.
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Sets the service variable if needed
        /// </summary>
        private void subSetService(string strEmail, string strPassword)
        {
            // Builds a fresh ExchangeService for one account from the INI URL, domain, keep-alive
            // and version settings, replacing the shared service field. Without a URL it
            // autodiscovers from the account address. The account and password fields are also
            // reloaded from the INI.
            IniFile ini = new IniFile(strSettingsFile);

            emailAddress = ini.IniReadValue("Settings", "Account");
            this.strPassword = ini.IniReadValue("Settings", "Password");
            string strExchangeUrl = ini.IniReadValue("Settings", "URL");
            string strExchangeDomain = ini.IniReadValue("Settings", "Domain");
            string keepAlive = ini.IniReadValue("Settings", "KeepAlive");
            if (string.IsNullOrEmpty(keepAlive)) { keepAlive = "True"; }

            bool myKeepAlive = string.IsNullOrEmpty(keepAlive) || Convert.ToBoolean(keepAlive);

            string ExchangeVersion = ini.IniReadValue("Settings", "ExchangeVersion");
            if (string.IsNullOrEmpty(ExchangeVersion))
            {
                service = new ExchangeService();
            }
            else
            {
                Microsoft.Exchange.WebServices.Data.ExchangeVersion myVersion;
                Enum.TryParse<Microsoft.Exchange.WebServices.Data.ExchangeVersion>(ExchangeVersion, out myVersion);
                service = new ExchangeService(myVersion);
            }
            
            service.KeepAlive = myKeepAlive;

            if (string.IsNullOrEmpty(strExchangeUrl))
            {
                service.Credentials = new WebCredentials(strEmail.Trim(), strPassword.Trim());
                if (service.Url == null)
                {
                    service.AutodiscoverUrl(strEmail.Trim(), RedirectionUrlValidationCallback);
                }
            }
            else
            { 
                service.Credentials = new WebCredentials(strEmail.Trim(), strPassword.Trim(), strExchangeDomain.Trim()); 
                service.Url = new Uri(strExchangeUrl.Trim()); 
            }


        }

        private void subCreateAppointment(RoomEvent objEvent)
        {
            try
            {
                //set the locals for determining which service instance to use
                char[] arrDelimiters = { ';' };
                // If an account equals the event's room ID, the service is rebuilt for that
                // account; otherwise the current service is used as it is.
                string[] arrAccounts = emailAddress.Split(arrDelimiters, StringSplitOptions.RemoveEmptyEntries);
                string[] arrPasswords = this.strPassword.Split(arrDelimiters, StringSplitOptions.RemoveEmptyEntries);
                int intCount = 0;
                foreach (string strEmailAddress in arrAccounts)
                {
                    if (objEvent.RoomID == strEmailAddress)
                    {
                        subSetService(strEmailAddress, arrPasswords[intCount]);
                        break;
                    }
                    intCount = intCount + 1;
                }

                Appointment appointment = new Appointment(service);

                appointment.Subject = objEvent.EventDisplayName;
                appointment.Body = (objEvent.EventDisplayName + " meeting. This meeeting was created from the DalvoRix Door Card device");
                appointment.Start = objEvent.StartDateTime;
                appointment.End = objEvent.EndDateTime;
                appointment.Location = objEvent.RoomName;
                appointment.RequiredAttendees.Add(objEvent.RoomID);

                // Saving with SendOnlyToAll creates the appointment and sends invitations,
                // including to the room listed as required attendee.
                appointment.Save(SendInvitationsMode.SendOnlyToAll);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Derives an ID from the summed start and end ticks plus the room ID, writing each
        /// character's code as hex, so '12r' becomes '313272'. Equal start, end and room always
        /// give the same ID, which lets FindByEventID drop repeats. Two slots whose tick sums match
        /// in the same room also get the same ID.
        /// </summary>
        private string subProduceEventID(DateTime startDateTime, DateTime endDateTime, string strRoomID)
        {
            string strEventID = string.Empty;

            string strDoubleID = Convert.ToString(startDateTime.Ticks + endDateTime.Ticks) + strRoomID;
            foreach (char item in strDoubleID)
            {
                int intLetter = Convert.ToInt32(item);

                strEventID = strEventID + String.Format("{0:X}", intLetter);
            }
            return strEventID;
        }

        /// <summary>
        /// Appends a door-card event to '&lt;PropertyID&gt; CustomEvents.xml', creating the file if
        /// absent. Duplicates are not checked here; subMergeCustomEvents drops them when it prunes
        /// the file.
        /// </summary>
        private void subWriteCustomEventXML(RoomEvent objEvent)
        {
            try
            {
                string customEventFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + objEvent.PropertyID + " CustomEvents.xml";
                RoomEventContainer customRoomEventContainer = new RoomEventContainer();

                if (File.Exists(customEventFilePath))
                {
                    customRoomEventContainer.Load(customEventFilePath);
                }

                customRoomEventContainer.Add(objEvent);
                customRoomEventContainer.Save(customEventFilePath);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }
		/// <summary>
		/// merges the unexpired custom events into the existing xml data file
		/// </summary>
        private void subMergeCustomEvents(string strDataFile)
        {
            // The custom file sits beside the data file, with ' CustomEvents' before the
            // extension.
            string customEventFilePath = strDataFile.Replace(".xml", " CustomEvents.xml");
            if (File.Exists(customEventFilePath))
            {
				RoomEventContainer customREcontainer = new RoomEventContainer();
                RoomEventContainer cleanCustomREcontainer = new RoomEventContainer();

                customREcontainer.Load(customEventFilePath);

                foreach(RoomEvent re in customREcontainer) //put the RoomEvents that have not expired into the new container
                {
					DateTime endDate = re.EndDateTime;
                    // Events still running or in the future are kept, first occurrence per
                    // EventID.
                    if (endDate >= DateTime.Now)
                    {
                        if (cleanCustomREcontainer.FindByEventID(re.EventID) == null)
                        {
                            cleanCustomREcontainer.Add(re);
                        }
                    }
                }

                // When none remain, neither file is touched, so expired entries stay in the custom
                // file.
                if (cleanCustomREcontainer.RoomEvents.Count > 0)
                {
                    // The pruned custom file is saved, the data file gains any kept event it
                    // lacks, and the merged file is published to the web folder as '<PropertyID>
                    // PlusInstantEvents.xml' when newer.
                    cleanCustomREcontainer.Save(customEventFilePath);

                    RoomEventContainer mergeREcontainer = new RoomEventContainer();
                    mergeREcontainer.Load(strDataFile);
                    foreach (RoomEvent re in cleanCustomREcontainer)
                    {
					    if (mergeREcontainer.FindByEventID(re.EventID) == null)
						{
							mergeREcontainer.Add(re);
						}
                    }

                    mergeREcontainer.Save(strDataFile);

                    string driveLetter = Path.GetPathRoot(strApplicationFolder);
                    string dir = driveLetter + @"inetpub\wwwroot\tmlive\data\";
                    string destination = dir + @"\" + PropertyID + " PlusInstantEvents.xml";
                    subFileCopyValidation(strDataFile, destination);
                }
            }

            // Runs even without a custom file. The data file must exist, because loading a missing
            // one throws.
            subAddDeclaration(strDataFile);
        }

        /// <summary>
        /// Adds the events whose EventID the saved file lacks; entries already in the file are
        /// kept.
        /// </summary>
        private void subMergeXML(RoomEventContainer RoomEvents, string strDataFile)
        {
            RoomEventContainer MergeRE = new RoomEventContainer();
            MergeRE.Load(strDataFile);

            foreach (RoomEvent objEvent in RoomEvents)
            {
                if (MergeRE.FindByEventID(objEvent.EventID) == null)
                {
                    MergeRE.Add(objEvent);
                }
            }

            MergeRE.Save(strDataFile);
        }

        /// <summary>
        /// Inserts an XML declaration before the root when the first node is anything else; the
        /// file is saved only in that case.
        /// </summary>
        private void subAddDeclaration(string strDataFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(strDataFile);

            bool dec = doc.FirstChild.NodeType == XmlNodeType.XmlDeclaration;

            if (!dec)
            {
                XmlDeclaration declaration;
                declaration = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                XmlElement root = doc.DocumentElement;
                doc.InsertBefore(declaration, root);
                doc.Save(strDataFile);
            }
        }

        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            return true;
        }
      

        /// <summary>
        /// Collects the numbers after the three-character prefix of every node's DeviceID ('SWD007'
        /// gives 7) and asks Utility.getNextAvailableId for the next one, starting at 1. The result
        /// is stored in user settings for subAddDeviceToNetwork. A non-numeric suffix throws, is
        /// logged, and the stored ID stays as it was.
        /// </summary>
        private void subUpdateNextAvailableDeviceID(NetworkStructure networkStructure)
        {
            try
            {
                List<int> currentIds = new List<int>();

                foreach (NetworkStructure.Node node in networkStructure)
                {
                    if (!String.IsNullOrEmpty(node.DeviceID))
                    {
                        int swdId = System.Convert.ToInt32(node.DeviceID.Substring(3));
                        currentIds.Add(swdId);

                        this.logger.LogWarning("Parsing SWD ID: " + swdId);
                    }
                }

                currentIds.Sort();
                string swdList = "foreach int i in currentIds: \n\n";
                foreach (int i in currentIds)
                {
                    swdList += "i = " + i + "\n";
                }

                this.logger.LogWarning(swdList);

                int nextAvailableId = Utility.getNextAvailableId(currentIds, 1);

                this.logger.LogWarning("nextAvaliableId: " + nextAvailableId);

                //finally set the value to the next available and save it to disk
                string newDeviceId = "SWD" + nextAvailableId.ToString().PadLeft(3, '0');
                // PadLeft only pads: 7 becomes 'SWD007', while 1234 stays 'SWD1234'.
                Settings1.Default.nextAvailableDeviceID = newDeviceId;
                Settings1.Default.Save(); 
            }
            catch (Exception ex)
            {
                this.logger.LogException(ex);
            }
        }

        /// <summary>
        /// Copies each device's '&lt;DeviceID&gt;.jpg' screenshot from its device folder to the web
        /// image folder, overwriting any earlier copy; devices without one are skipped.
        /// </summary>
        private void subCopyDeviceScreenCapture()
        {
            try
            {
                //Scan the SWDevices folder and copy the JPG file in the respective folder to the webserver folder
                foreach (NetworkStructure.Node node in networkStructure)
                {
                    if (node.Type == NetworkStructure.NodeType.NODE_DEVICE)
                    {
                        string strFilename = strApplicationFolder + @"\SWDevices\" + node.DeviceID + @"\" + node.DeviceID + ".jpg";
                        if (File.Exists(strFilename))
                        {
                            string driveLetter = Path.GetPathRoot(strApplicationFolder);
                            string dirname = driveLetter + @"Inetpub\wwwroot\tmlive\TNImage\" + node.DeviceID + ".jpg";
                            
                            if (!File.Exists(dirname)) { File.Copy(strFilename, dirname, true); } //test an incomming file from disk and copy it
                            else { File.Copy(strFilename, dirname, true); } //re-write the file to the server because it already exists
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        private void subCopyDataFile()
        {
            //Sync the data file and the subrooms file from the WebServer folder
            string strDataFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
            // Acts only once the local events file exists. It pulls the web copy of that file when
            // it is newer, then the web subroom map when it is newer or the local one is missing.
            if (File.Exists(strDataFile))
            {
                string driveLetter = Path.GetPathRoot(strApplicationFolder);
                string dir = driveLetter + @"inetpub\wwwroot\tmlive\data\";
                string destination = dir + @"\" + PropertyID + ".xml";
                subFileCopyValidation(destination, strDataFile);

                string doorcardSubroomsPath = driveLetter + @"inetpub\wwwroot\tmlive\data\" + @"DalvoRix\Subrooms.xml";
                string localSubroomsPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + @"Subrooms.xml";
                subFileCopyValidation(doorcardSubroomsPath, localSubroomsPath);
            }
        }

        /// <summary>
        /// Replaces the device tree file with a minimal skeleton of one System level and one
        /// subdivision whose server address is the literal text IPAddress.
        /// </summary>
        private void subCreateDeviceStructureXML()
        {
            if (File.Exists(deviceStructureFilePath))
            {
                File.Delete(deviceStructureFilePath);
            }

            using (StreamWriter outputFile = new StreamWriter(deviceStructureFilePath, true))
            {
                outputFile.Write(getBlankFile());
            }
        }

		/// <summary>
		/// contains the empty xml structure if one isn't created
		/// </summary>
		private string getBlankFile()
		{
			return @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>" +
							@"<enterprise_network> " +
							@"<levels>  " +
							@"<level>   " +
							@"<name>System</name>  " +
							@"</level> " +
							@"</levels> " +
							@"<subdivision>  " +
							@"<name>InfoZone Server</name>  " +
							@"<server>   " +
							@"<address>IPAddress</address>  " +
							@"</server> " +
							@"</subdivision></enterprise_network>";
		}

        /// <summary>
        /// Deletes any existing file and writes an empty RoomEvents document. Callers use it only
        /// where the file is missing, since it discards existing events.
        /// </summary>
        private void subCreateEventsXML(string strFilename)
        {
            if (File.Exists(strFilename)) { File.Delete(strFilename); }
            using (StreamWriter outputFile = new StreamWriter(strFilename, true))
            {
                outputFile.Write(getBlankEventsFile());
            }
        }

        private string getBlankEventsFile()
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><RoomEvents></RoomEvents>";
        }
        
        private string subGetRoomID(string strRoomName)
        {
            // Throws KeyNotFoundException for a room name not in RoomIDs.
            return RoomIDs[strRoomName].Address;
        }
		/// <summary>
		/// Data mining the room list from Exchange Server and supercede with locally created value(s)
		/// </summary>
        private void subLoadRoomIDs()
        {
            // Exchange mode without ManualOverride takes rooms from the server's room lists.
            // Otherwise, when RoomIDs is empty, rooms are built from the INI Rooms list.
            IniFile ini = new IniFile(strSettingsFile);
            string strManualOverride = ini.IniReadValue("Settings", "ManualOverride");
            bool blnManualOverride = true;

            int intManualOverride=0;

            Int32.TryParse(strManualOverride, out intManualOverride);
            if (intManualOverride == 0) { blnManualOverride = false; }

            // Room names key the map; the first room seen under a name wins.
            if (type == InstallType.EXCHANGE && !blnManualOverride)
            {
                EmailAddressCollection roomLists = service.GetRoomLists();// Use the ExchangeWebService's GetRoomLists that returns a collection.

                foreach (EmailAddress objItem in roomLists)
                {
                    // Use the EmailAddress that was returned from ExchangeWebService's GetRoomLists in the EWS Managed API's GetRooms method.
                    Collection<EmailAddress> rooms = service.GetRooms(objItem);
                    foreach (EmailAddress room in rooms)
                    {
                        if (!RoomIDs.ContainsKey(room.Name))
                        {
                            RoomIDs.Add(room.Name, room);
                        }
                    }
                }//end foreach loop
            }
            else if(RoomIDs.Count() == 0) //skip parsing this line again if the rooms have already been loaded
            {   
                // Each comma-separated name becomes 'name@PropertyID'. An empty entry gives a room
                // with a blank name, and both branches below add the same way.
                string strRooms = ini.IniReadValue("Settings", "Rooms");
                char[] arrDelimiters = { ',' };
                string[] arrRooms = strRooms.Split(arrDelimiters);
                foreach (string strName in arrRooms)
                {
                    EmailAddress objEmail = new EmailAddress(strName + "@" + PropertyID);

                    if (type == InstallType.NSS) //overwrite the add
                    {
                        if (!RoomIDs.ContainsKey(strName))
                        {
                            RoomIDs.Add(strName, objEmail);
                        }
                    }
                    else
                    {
                        if (!RoomIDs.ContainsKey(strName))
                        {
                            RoomIDs.Add(strName, objEmail);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Room list for registration replies: sorted by name, with name and address HTML-encoded.
        /// </summary>
        private string subGetRoomIDsXML()
        {
            string returnValue = "<GARVATRO:rooms>";
            foreach (KeyValuePair<string, EmailAddress> kvp in RoomIDs.OrderBy(x => x.Key))
            {
                returnValue += "<GARVATRO:room>";

                returnValue = returnValue + "<GARVATRO:roomname>" + HttpUtility.HtmlEncode(kvp.Key) + "</GARVATRO:roomname>";
                returnValue = returnValue + "<GARVATRO:roomID>" + HttpUtility.HtmlEncode(kvp.Value.Address) + "</GARVATRO:roomID>";

                returnValue += "</GARVATRO:room>";
            }
            returnValue += "</GARVATRO:rooms>";

            return returnValue;
        }

        /// <summary>
        /// Comma-joined room names in alphabetical order, with no trailing comma; empty when there
        /// are no rooms.
        /// </summary>
        private string strGetRoomIDs()
        {
            System.Text.StringBuilder sbRooms = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, EmailAddress> kvp in RoomIDs.OrderBy(x => x.Key)) //order Room List Alphabetically
            {
                sbRooms.Append(kvp.Key).Append(",");
            }

            string strRooms = sbRooms.ToString();
            strRooms = strRooms.TrimEnd(',');

            return strRooms;
        }

        /// <summary>
        /// Deletes the device folder and everything in it; a missing folder is ignored and errors
        /// are logged.
        /// </summary>
        private void subDeleteFolder(string strDeviceID)
        {
            try
            {
                String swDevicesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\SWDevices\";
                if (Directory.Exists(swDevicesFolderPath + strDeviceID))
                {
                    Directory.Delete(swDevicesFolderPath + strDeviceID, true);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// Reverse lookup from room address to display name; returns empty when RoomIDs has no
        /// match.
        /// </summary>
        private string subGetKeyByValue(string strValue)
        {
            string strKey = string.Empty;
            if (RoomIDs != null)
            {
                EmailAddress email = new EmailAddress(strValue);
                foreach (KeyValuePair<string, EmailAddress> kvp in RoomIDs)
                {
                    if (email.Address.Equals(kvp.Value.Address))
                    {
                        strKey = kvp.Key;
                        break;
                    }
                }
            }
            return strKey;
        }

        /// <summary>
        /// Starts the service only when it is stopped; any other state gets an 'already started'
        /// reply.
        /// </summary>
        private string subStartService()
        {
            //Attempt to start the GarroRix
            ServiceController sc = new ServiceController("GarroRix");
            try
            {
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    sc.Start(); 
                    return "Started";
                }
                else
                {
                    return string.Format("{0} --> already started", sc.DisplayName);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return string.Format("Error starting {0}", sc.DisplayName);
            }
        }

        /// <summary>
        /// Stops the service only when it is running; any other state gets an 'already stopped'
        /// reply.
        /// </summary>
        private string subStopService()
        {
            //Attempt to stop the GarroRix
            ServiceController sc = new ServiceController("GarroRix"); 
            try
            {
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop(); 
                    return "Stopped";
                }
                else 
                {
                    return string.Format("{0} --> already stopped", sc.DisplayName);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return string.Format("Error stopping {0}", sc.DisplayName);
            }
        }

        /// <summary>
        /// Stops the service if it is not stopped, then polls every 100 ms for up to 100 polls (10
        /// seconds). If it stops in time it is started again; otherwise the timeout text is
        /// returned.
        /// </summary>
        private string subRestartService()
        {
            //Attempt to restart the GarroRix
            ServiceController sc = new ServiceController("GarroRix"); 
            try
            {
                sc.Refresh();
                int timeoutMilliseconds = 10000;
                int tickcounter = 0;

                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    while (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Refresh();
                        Thread.Sleep(100);
                        tickcounter++;
                        if (tickcounter >= timeoutMilliseconds/100)
                        {
                            return "Restart Stop Timeout Exceeded";
                        }
                    }
                    sc.Start(); 
                    return string.Format("{0} --> was stopped, service has been started", sc.DisplayName);
                }
                else 
                { 
                    sc.Start();
                    return string.Format("{0} --> already stopped", sc.DisplayName);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return string.Format("Error restarting {0}", sc.DisplayName);
            }
        }

		/// <summary>
		/// copy the content of the .nss file into the RoomEvents.xml format
		/// </summary>
        private void subGleanDataFromNSS()
        {
            // Imports the NSS file as the property events file. Each line is a fixed-width record,
            // and a line too short for the offsets below throws, so the whole import stops and
            // nothing is saved.
            try
            {   
                //60char GroupID, 
                //60char MeetingID, 
                //40char ShortMeetingName, 
                //40char Organizer
                //40char RoomName, 
                //double StartTime,
                //double EndTime

                IniFile ini = new IniFile(strSettingsFile);
                // Same path default and local-path check as subSaveNSSFile, so both read and write
                // the same file.
                string strFile = ini.IniReadValue("Settings", "NSSFile");
                if (string.IsNullOrEmpty(strFile))
                {
                    strFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\Events.nss";
                }

                if (!IsPathValidRootedLocal(strFile))
                {
                    return;
                }

                string strPropertyXML = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + PropertyID + ".xml";
                if (!File.Exists(strPropertyXML))
                {
                    subCreateEventsXML(strPropertyXML);
                }

                List<string> lstItems = new List<string>();
                using (FileStream fileStream = new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    while (!streamReader.EndOfStream)
                    {
                        lstItems.Add(streamReader.ReadLine());
                    }
                }

                string[] arrItems = lstItems.ToArray();

                RoomEventContainer RoomEvents = new RoomEventContainer();
                foreach (string str in arrItems)
                {
                    RoomEvent objEvent = new RoomEvent();
                    
                    objEvent.PropertyID = PropertyID;

                    objEvent.IsPostable = true;
                    objEvent.PropertyName = "";
                    // Fixed offsets: group 0-59, event name 60-119, display name 120-159, room
                    // 171-210, start 211-214, end 215-218, attendance 243-249.
                    objEvent.GroupName = str.Substring(0, 60).Trim();
                    objEvent.EventName = str.Substring(60, 60).Trim();
                    objEvent.EventDisplayName = str.Substring(120, 40).Trim();
                    objEvent.RoomName = str.Substring(171, 40).Trim();

                    //Time is in format [HHmm]
                    //ie - 0800, 1430, 0000, 2359
                    string strStart = str.Substring(211,4);
                    string strEnd = str.Substring(215,4);
                    // 'HHmm' text such as '0830' becomes '08:30'. ParseExact gives that time on
                    // today's date.
                    DateTime dtStart = DateTime.ParseExact(strStart.Substring(0,2) + ":" + strStart.Substring(2,2), "HH:mm", null);
                    DateTime dtEnd = DateTime.ParseExact(strEnd.Substring(0,2) + ":" + strEnd.Substring(2,2), "HH:mm", null);

                    objEvent.StartDateTime = dtStart;
                    objEvent.EndDateTime = dtEnd;
                    
                    // A blank or non-numeric attendance field throws and stops the import.
                    objEvent.AgreedAttendance = Convert.ToInt32(str.Substring(243, 7).Trim());

                    //do a lookup on RoomID
                    foreach (KeyValuePair<string, EmailAddress> kvp in RoomIDs)
                    {
                        // Room names match RoomIDs keys case-insensitively. The event ID is
                        // derived only when a room matches.
                        if (kvp.Key.Equals(objEvent.RoomName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            objEvent.RoomID = kvp.Value.Address;
                            objEvent.EventID = this.subProduceEventID(objEvent.StartDateTime, objEvent.EndDateTime, objEvent.RoomID);
                            
                            break;
                        }
                    }

                    // Events whose room is not in RoomIDs are not stored directly; they are copied
                    // into each sub-room defined for that name.
                    if (string.IsNullOrEmpty(objEvent.RoomID))
                    {
                        subCheckSubRooms(RoomEvents, objEvent);
                    }
                    else
                    {                        
                        RoomEvents.Add(objEvent);
                    }
                }
                RoomEvents.Save(strPropertyXML);
                subAddDeclaration(strPropertyXML);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
        }

        /// <summary>
        /// method to add all other Subrooms to a given event, allowing for a sub-room to have to door cards assigned
        /// </summary>
        /// <param name="RoomEvents">RoomEvent List</param>
        /// <param name="objEvent">One specific RoomEvent</param>
        private void subCheckSubRooms(RoomEventContainer RoomEvents, RoomEvent objEvent)
        {
            //check for XML Subroom assignment
            //if there is a SubRoom make this event a duplicate with a generated EventID
            //and to it's respective RoomID for each sub-room assignment
            string localSubroomsFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Keywest Technology\Traffic Manager Server\Application\Settings\" + "Subrooms.xml";
            XDocument doc = XDocument.Load(localSubroomsFile);

            // Finds the subroom entries whose name equals the event's room and takes their
            // broken_down_room children. Each child's first node holds the room ID and its last
            // node the room name.
            IEnumerable<XElement> result = doc.Descendants("subroom")
                .Where(x => (string)x.Element("name") == objEvent.RoomName)
                .SelectMany(x => x.Elements("broken_down_room"), (x, brokenrooms) => brokenrooms);

            RoomEvent objCopiedRoomEvent;

            foreach (XElement xe in result)
            {
                objCopiedRoomEvent = (RoomEvent)CloneObject(objEvent);
                
                // Each copy gets its own room and a derived EventID. The original event is not
                // added.
                objCopiedRoomEvent.RoomName = ((XElement)xe.LastNode).Value;
                objCopiedRoomEvent.RoomID = ((XElement)xe.FirstNode).Value;
                objCopiedRoomEvent.EventID = this.subProduceEventID(objCopiedRoomEvent.StartDateTime, objCopiedRoomEvent.EndDateTime, objCopiedRoomEvent.RoomID);

                RoomEvents.Add(objCopiedRoomEvent);
            }
           
        }
        /// <summary>
        /// This routine takes any object type and duplicates all it's propertie values and copies them into an object of the same type.
        /// </summary>
        /// <param name="objItem"></param>
        /// <returns></returns>
        private object CloneObject(object objItem)
        {
            // Shallow copy: only public properties with setters are copied, fields are not, and
            // reference values are shared. The type needs a parameterless constructor for the
            // CreateInstance call.
            Type objType = objItem.GetType();
            PropertyInfo[] pi = objType.GetProperties();

            //create a new object of type objItem
            object objItemToCopy = objType.InvokeMember("", BindingFlags.CreateInstance, null, objItem, null);

            //find all the properties of the new object
            //then set the values of the new objItem with the old object properties
            foreach (PropertyInfo p in pi)
            {
                if (p.CanWrite)
                {
                    p.SetValue(objItemToCopy, p.GetValue(objItem, null), null);
                }
            }
            return objItemToCopy;
        }

       
    }
}
