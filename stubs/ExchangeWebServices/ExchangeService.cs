// Stand-in for the Exchange Web Services Managed API (no registry serves it here). There is no
// Exchange server: the mailbox is the folder that a file: Url names, holding Calendar.xml,
// RoomLists.xml and SentItems.xml (see README.md). Only the members GarroRix calls are here.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public enum WellKnownFolderName { Calendar }

    public class WebCredentials
    {
        public WebCredentials(string username, string password) : this(username, password, "") { }

        public WebCredentials(string username, string password, string domain)
        {
            User = username;
        }

        public string User { get; private set; }
    }

    public class ExchangeService
    {
        public ExchangeService() { }

        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public bool KeepAlive { get; set; }
        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        /// <summary>
        /// There is no Autodiscover server to ask, so Url stays as it is.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback) { }

        /// <summary>
        /// The calendar items whose time overlaps the view, in stored order.
        /// </summary>
        public FindItemsResults<Appointment> FindAppointments(WellKnownFolderName parentFolderName, CalendarView calendarView)
        {
            return new FindItemsResults<Appointment>(LoadMailboxFile("Calendar").Root.Elements("Appointment")
                .Select(element => Appointment.FromXml(this, element))
                .Where(appointment => appointment.Start < calendarView.EndDate && appointment.End > calendarView.StartDate));
        }

        public EmailAddressCollection GetRoomLists()
        {
            EmailAddressCollection roomLists = new EmailAddressCollection();
            foreach (XElement roomList in LoadMailboxFile("RoomLists").Root.Elements("RoomList"))
                roomLists.Add(new EmailAddress((string)roomList.Attribute("Name"), (string)roomList.Attribute("Address")));
            return roomLists;
        }

        public Collection<EmailAddress> GetRooms(EmailAddress roomList)
        {
            return new Collection<EmailAddress>(LoadMailboxFile("RoomLists").Root.Elements("RoomList")
                .Where(list => (string)list.Attribute("Address") == roomList.Address)
                .Elements("Room")
                .Select(room => new EmailAddress((string)room.Attribute("Name"), (string)room.Attribute("Address")))
                .ToList());
        }

        internal XDocument LoadMailboxFile(string name)
        {
            string path = MailboxFilePath(name);
            return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement(name));
        }

        internal void AddToMailboxFile(string name, XElement item)
        {
            XDocument document = LoadMailboxFile(name);
            document.Root.Add(item);
            document.Save(MailboxFilePath(name));
        }

        private string MailboxFilePath(string name)
        {
            if (Url == null || !Url.IsFile)
                throw new InvalidOperationException("No mailbox folder at the service URL '" + Url + "'.");
            return Path.Combine(Url.LocalPath, name + ".xml");
        }
    }
}
