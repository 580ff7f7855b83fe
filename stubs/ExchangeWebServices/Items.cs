// Stand-in for the Exchange Web Services Managed API (no registry serves it here): the item,
// address and view types that GarroRix uses, kept in the mailbox files of ExchangeService.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// EWS also has an Exception value, which is missing here, so a stored AppointmentType of
    /// Exception falls back to Single when FromXml reads it.
    /// </summary>
    public enum AppointmentType { Single, Occurrence, RecurringMaster }

    public enum SendInvitationsMode { SendOnlyToAll }

    public enum Sensitivity { Normal, Personal, Private, Confidential }

    public enum BasePropertySet { IdOnly }

    public class PropertyDefinition { }

    public class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition();
    }

    public class AppointmentSchema : ItemSchema
    {
        public static readonly PropertyDefinition Start = new PropertyDefinition();
        public static readonly PropertyDefinition End = new PropertyDefinition();
        public static readonly PropertyDefinition Organizer = new PropertyDefinition();
        public static readonly PropertyDefinition Location = new PropertyDefinition();
        public static readonly PropertyDefinition IsRecurring = new PropertyDefinition();
        public static readonly PropertyDefinition AppointmentType = new PropertyDefinition();
    }

    /// <summary>
    /// Every stored property is always loaded, so the set only records what was asked for.
    /// </summary>
    public class PropertySet
    {
        /// <summary>
        /// The arguments are thrown away, unlike EWS, where the set decides which properties a
        /// search or bind loads.
        /// </summary>
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties) { }
    }

    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
        public PropertySet PropertySet { get; set; }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem>
    {
        private readonly List<TItem> items;

        internal FindItemsResults(IEnumerable<TItem> found)
        {
            items = found.ToList();
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; private set; }

        public override string ToString()
        {
            return UniqueId;
        }
    }

    public class MessageBody
    {
        public MessageBody(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public static implicit operator MessageBody(string text)
        {
            return new MessageBody(text);
        }
    }

    public class EmailAddress
    {
        public EmailAddress(string smtpAddress) : this(null, smtpAddress) { }

        public EmailAddress(string name, string smtpAddress)
        {
            Name = name;
            Address = smtpAddress;
        }

        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class Attendee : EmailAddress
    {
        public Attendee(string smtpAddress) : base(smtpAddress) { }

        public Attendee(EmailAddress mailbox) : base(mailbox.Name, mailbox.Address) { }
    }

    public class AttendeeCollection : Collection<Attendee>
    {
        public Attendee Add(string smtpAddress)
        {
            Attendee attendee = new Attendee(smtpAddress);
            Add(attendee);
            return attendee;
        }
    }

    public class EmailAddressCollection : Collection<EmailAddress>
    {
        public EmailAddress Add(string smtpAddress)
        {
            EmailAddress address = new EmailAddress(smtpAddress);
            Add(address);
            return address;
        }
    }

    public class Item
    {
        protected readonly ExchangeService service;

        public Item(ExchangeService service)
        {
            this.service = service;
        }

        public ItemId Id { get; protected set; }
        public Sensitivity Sensitivity { get; set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service)
        {
            Resources = new AttendeeCollection();
            RequiredAttendees = new AttendeeCollection();
            OptionalAttendees = new AttendeeCollection();
        }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public bool IsAllDayEvent { get; set; }
        public bool IsMeeting { get; private set; }
        public AppointmentType AppointmentType { get; private set; }
        public string ICalUid { get; private set; }
        public EmailAddress Organizer { get; private set; }
        public AttendeeCollection Resources { get; private set; }
        public AttendeeCollection RequiredAttendees { get; private set; }
        public AttendeeCollection OptionalAttendees { get; private set; }

        /// <summary>
        /// Adds the appointment to the mailbox calendar as a single item organized by the
        /// service's account; with attendees or resources it is a meeting.
        /// </summary>
        public void Save(SendInvitationsMode sendInvitationsMode)
        {
            // The SendInvitationsMode argument is ignored and no invitation goes to anyone,
            // whereas EWS with SendOnlyToAll mails the attendees; the ID and ICalUid are new GUIDs
            // made here rather than by a server.
            Id = new ItemId(Guid.NewGuid().ToString("N"));
            ICalUid = Guid.NewGuid().ToString("N");
            AppointmentType = AppointmentType.Single;
            IsMeeting = Resources.Count + RequiredAttendees.Count + OptionalAttendees.Count > 0;
            string account = service.Credentials == null ? null : service.Credentials.User;
            Organizer = new EmailAddress(account, account);
            service.AddToMailboxFile("Calendar", new XElement("Appointment",
                new XAttribute("Id", Id.UniqueId), new XAttribute("ICalUid", ICalUid),
                new XAttribute("Subject", Subject ?? ""), new XAttribute("Body", Body == null ? "" : Body.Text),
                new XAttribute("Start", Start), new XAttribute("End", End),
                new XAttribute("Location", Location ?? ""), new XAttribute("IsAllDayEvent", IsAllDayEvent),
                new XAttribute("IsMeeting", IsMeeting), new XAttribute("AppointmentType", AppointmentType),
                new XAttribute("Sensitivity", Sensitivity), new XAttribute("OrganizerName", account ?? ""),
                new XAttribute("OrganizerAddress", account ?? ""),
                new XAttribute("Resources", string.Join(";", Resources.Select(a => a.Address))),
                new XAttribute("RequiredAttendees", string.Join(";", RequiredAttendees.Select(a => a.Address))),
                new XAttribute("OptionalAttendees", string.Join(";", OptionalAttendees.Select(a => a.Address)))));
        }

        /// <summary>
        /// The recurring master that shares the occurrence's ICalUid.
        /// </summary>
        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId occurrenceId)
        {
            XElement[] calendar = service.LoadMailboxFile("Calendar").Root.Elements("Appointment").ToArray();
            XElement occurrence = calendar.FirstOrDefault(a => (string)a.Attribute("Id") == occurrenceId.UniqueId);
            XElement master = occurrence == null ? null : calendar.FirstOrDefault(a =>
                (string)a.Attribute("ICalUid") == (string)occurrence.Attribute("ICalUid")
                && (string)a.Attribute("AppointmentType") == AppointmentType.RecurringMaster.ToString());
            if (master == null)
                throw new InvalidOperationException("No recurring master for item '" + occurrenceId + "'.");
            return FromXml(service, master);
        }

        internal static Appointment FromXml(ExchangeService service, XElement element)
        {
            Appointment appointment = new Appointment(service);
            appointment.Id = new ItemId((string)element.Attribute("Id"));
            appointment.ICalUid = (string)element.Attribute("ICalUid");
            appointment.Subject = (string)element.Attribute("Subject");
            appointment.Body = (string)element.Attribute("Body");
            appointment.Start = (DateTime)element.Attribute("Start");
            appointment.End = (DateTime)element.Attribute("End");
            appointment.Location = (string)element.Attribute("Location");
            appointment.IsAllDayEvent = (bool?)element.Attribute("IsAllDayEvent") ?? false;
            appointment.IsMeeting = (bool?)element.Attribute("IsMeeting") ?? false;
            appointment.AppointmentType = ParseOrDefault((string)element.Attribute("AppointmentType"), AppointmentType.Single);
            appointment.Sensitivity = ParseOrDefault((string)element.Attribute("Sensitivity"), Sensitivity.Normal);
            appointment.Organizer = new EmailAddress((string)element.Attribute("OrganizerName"), (string)element.Attribute("OrganizerAddress"));
            AddAddresses(appointment.Resources, (string)element.Attribute("Resources"));
            AddAddresses(appointment.RequiredAttendees, (string)element.Attribute("RequiredAttendees"));
            AddAddresses(appointment.OptionalAttendees, (string)element.Attribute("OptionalAttendees"));
            return appointment;
        }

        private static TEnum ParseOrDefault<TEnum>(string text, TEnum fallback) where TEnum : struct
        {
            TEnum value;
            return Enum.TryParse(text, out value) ? value : fallback;
        }

        private static void AddAddresses(AttendeeCollection attendees, string addresses)
        {
            foreach (string address in (addresses ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                attendees.Add(address);
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
            ToRecipients = new EmailAddressCollection();
        }

        public EmailAddressCollection ToRecipients { get; private set; }

        /// <summary>
        /// There is no server to deliver it: the message lands in the mailbox's sent items.
        /// </summary>
        public void SendAndSaveCopy()
        {
            service.AddToMailboxFile("SentItems", new XElement("Message",
                new XAttribute("Subject", Subject ?? ""),
                new XAttribute("To", string.Join(";", ToRecipients.Select(a => a.Address))),
                Body == null ? "" : Body.Text));
        }
    }
}
