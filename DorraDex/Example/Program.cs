namespace DorraDex
{
    using System;
    using System.IO;

    /// <summary>
    /// Shows the library's public calls: DorraDexExample DELPHI_XML EVENTS_XML NSS_FILE SOAP_URL
    /// loads the Delphi file, prints its room names, saves the events as XML and as NSS, reads
    /// the XML back, then posts a get_room_names request to the URL and prints the reply.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            RoomEventContainer events = new RoomEventContainer();
            events.LoadDelphiXML(File.ReadAllText(args[0]));
            foreach (string roomName in events.returnRoomNames())
                Console.WriteLine("Room: " + roomName);

            events.Save(args[1]);
            events.SaveNSS(args[2]);
            RoomEventContainer readBack = new RoomEventContainer();
            readBack.LoadXML(File.ReadAllText(args[1]));
            Console.WriteLine("Events saved and read back: " + readBack.Count);

            Soap soap = new Soap();
            soap.Url = args[3];
            soap.SendRequest("<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP:Envelope xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_room_names xmlns:GARVATRO=\"http://www.quasatixtechnology.com\"><GARVATRO:username>example</GARVATRO:username></GARVATRO:get_room_names></SOAP:Body></SOAP:Envelope>");
            string reply = soap.GetResponse();
            Console.WriteLine(reply);
            Console.WriteLine("'GARVATRO:' occurs " + Utility.CountOccurances(reply, "GARVATRO:") + " times ("
                + Utility.CountOverlappingOccurances(reply, "GARVATRO:") + " counting overlaps)");
        }
    }
}
