using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DorraDex;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarroRix.Tests
{
    /// <summary>
    /// The service started as the service manager starts it (OnStart), in the folders the code
    /// names (MONO_IOMAP=all maps them under /), answering SOAP requests on port 8091. Its timer
    /// is stopped, so each test runs the timer's work itself.
    /// </summary>
    class RunningService : global::GarroRix.GarroRix
    {
        public const string App = "/Keywest Technology/Traffic Manager Server/Application";
        public const string Settings = App + "/Settings/";
        public const string Devices = App + "/SWDevices/";
        public const string Web = "/inetpub/wwwroot/tmlive/";

        /// <summary>
        /// Empties the folders that the Windows setup would have made (with links for the other
        /// spellings of the web folder's names) and puts Subrooms.xml in place, then writes the
        /// settings file through the installer example with these Name=Value parameters.
        /// </summary>
        public static void Install(params string[] parameters)
        {
            Process.Start("/bin/sh", "-c \"rm -rf '" + App + "' /inetpub && mkdir -p '" + Settings + "' '" + Devices + "' '" + App + "/adb' " + Web + "data/DalvoRix "
                + Web + "TNImage && ln -sfn /inetpub /Inetpub && ln -s data " + Web + "Data && ln -s DalvoRix " + Web + "data/Dalvorix\"").WaitForExit();
            File.Copy("Settings/Subrooms.xml", Settings + "Subrooms.xml");
            InstallerExample.Main(parameters);
        }

        /// <summary>
        /// A BASIC install of property 1 with the rooms Board Room and Hall, help desk mail through
        /// an SMTP server on this machine.
        /// </summary>
        public static void InstallBasic()
        {
            Install("KeyValue0=BASIC", "KeyValue3=1", "KeyValue5=help@example.com", "KeyValue7=1234", "KeyValue8=127.0.0.1",
                "KeyValue9=desk@example.com", "KeyValue10=secret", "KeyValue11=25", "KeyValue13=Board Room,Hall");
        }

        public static void SetSetting(string key, string value)
        {
            new IniFile(Settings + "DalvorixSettings.ini").IniWriteValue("Settings", key, value);
        }

        public static string Setting(string key)
        {
            return new IniFile(Settings + "DalvorixSettings.ini").IniReadValue("Settings", key);
        }

        /// <summary>
        /// A device structure with one device per room ID given, SWD001 onwards, under division
        /// property 1.
        /// </summary>
        public static void WriteDevices(params string[] roomIDs)
        {
            string devices = "";
            for (int i = 0; i < roomIDs.Length; i++)
            {
                string id = "SWD00" + (i + 1);
                devices += "<subdivision><name>" + id + "</name><device><address>10.0.0." + (i + 1) + "</address></device><deviceID>" + id
                    + "</deviceID><propertyID>1</propertyID><roomid>" + roomIDs[i] + "</roomid><UID>" + (100 + i) + "</UID></subdivision>";
                Directory.CreateDirectory(Devices + id);
            }
            File.WriteAllText(Settings + "DeviceStructure.xml", "<enterprise_network><levels><level><name>System</name></level></levels>"
                + "<subdivision><name>Server</name><server><address>127.0.0.1</address></server><subdivision><name>1</name>"
                + "<division><propertyID>1</propertyID></division>" + devices + "</subdivision></subdivision></enterprise_network>");
        }

        public static RunningService Start()
        {
            RunningService service = new RunningService();
            service.OnStart(null);
            ((System.Timers.Timer)service.Field("thisTimer")).Enabled = false;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Post("<GARVATRO:get_network_structure/>");
                    return service;
                }
                catch (WebException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            OnStop();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Posts one request body inside a SOAP envelope, as a door card does.
        /// </summary>
        public static string Post(string body)
        {
            Soap soap = new Soap();
            soap.Url = "http://localhost:8091/";
            soap.SendRequest("<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP:Envelope xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\""
                + " xmlns:GARVATRO=\"http://www.quasatixtechnology.com\"><SOAP:Body>" + body + "</SOAP:Body></SOAP:Envelope>");
            return soap.GetResponse();
        }

        public static RoomEvent Event(string roomID, DateTime start, string id = "E1")
        {
            RoomEvent roomEvent = new RoomEvent();
            roomEvent.PropertyID = "1";
            roomEvent.EventID = id;
            roomEvent.RoomID = roomID;
            roomEvent.RoomName = roomID.Split('@')[0];
            roomEvent.EventDisplayName = "Talk " + id;
            roomEvent.StartDateTime = start;
            roomEvent.EndDateTime = start.AddHours(1);
            return roomEvent;
        }

        public static void SaveEvents(string file, params RoomEvent[] events)
        {
            RoomEventContainer container = new RoomEventContainer();
            foreach (RoomEvent roomEvent in events)
                container.Add(roomEvent);
            container.Save(file);
        }

        public static RoomEventContainer LoadEvents(string file)
        {
            RoomEventContainer container = new RoomEventContainer();
            container.Load(file);
            return container;
        }

        public object Field(string name)
        {
            return typeof(global::GarroRix.GarroRix).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        public object Call(string method, params object[] arguments)
        {
            return typeof(global::GarroRix.GarroRix).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, arguments);
        }

        public NetworkStructure.Node Device(string deviceID)
        {
            return ((NetworkStructure)Field("networkStructure")).GetNodeByDeviceId(deviceID);
        }
    }

    /// <summary>
    /// Debian's aiosmtpd as the SMTP server on this machine's port 25, keeping mail in a maildir.
    /// </summary>
    class SmtpServer : IDisposable
    {
        public const string Maildir = "/tmp/garrorix-tests-maildir";
        private readonly Process process;

        public SmtpServer()
        {
            if (Directory.Exists(Maildir))
                Directory.Delete(Maildir, true);
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + Maildir)
            {
                UseShellExecute = false
            });
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 25).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string[] Messages()
        {
            string folder = Path.Combine(Maildir, "new");
            return Directory.Exists(folder) ? Array.ConvertAll(Directory.GetFiles(folder), File.ReadAllText) : new string[0];
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
