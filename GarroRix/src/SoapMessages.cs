/*
 * Builds the SOAP envelopes the program exchanges, as plain strings, by joining a fixed envelope
 * prefix, one or more values and the closing tags. Some values go through HtmlEncode or the
 * room-name encoder first. Others are spliced in as they stand, so they become markup, and the
 * caller must supply well-formed text or an XML fragment. The device update message is split in
 * two: a header that leaves the response element open, and a footer that closes it, with the
 * caller's body content placed between them. No method keeps state, so calls are independent apart
 * from that header-then-footer order.
 */
using System.Linq;
using System.Text;

namespace GarroRix
{
  class SoapMessages
  {
    /// <summary>
    /// Builds the authentication request. The username is escaped, so "a&amp;b" is sent as
    /// "&lt;GARVATRO:username&gt;a&amp;amp;b&lt;/GARVATRO:username&gt;".
    /// </summary>
    public static string AuthenticateMessage(string username)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:authenticate xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:username>" +
      HtmlEncode(username) +
      "</GARVATRO:username></GARVATRO:authenticate></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// Wraps an escaped status in an authenticate_response element; the PIN variant below differs
    /// only in the element name.
    /// </summary>
    public static string AuthenticateResponseMessage(string status)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:authenticate_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
      HtmlEncode(status) +
      "</GARVATRO:status></GARVATRO:authenticate_response></SOAP:Body></SOAP:Envelope>";
    }

    public static string AuthenticatePINResponseMessage(string status)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:authenticate_pin_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
      HtmlEncode(status) +
      "</GARVATRO:status></GARVATRO:authenticate_pin_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// Status and deviceid go in unescaped, so any '&lt;' or '&amp;' in them must already be
    /// escaped. The int uid is written as its decimal text by string concatenation.
    /// </summary>
    public static string RegisterResponseMessage(string status, string deviceid, int uid)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:register_door_card_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
      status +
      "</GARVATRO:status><GARVATRO:deviceid>" +
      deviceid +
      "</GARVATRO:deviceid><GARVATRO:uid>" +
      uid +
      "</GARVATRO:uid></GARVATRO:register_door_card_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// Opens the envelope, body and get_update_door_card_response elements and leaves all three
    /// open. A caller appends its update elements after this and must finish with
    /// DeviceUpdateMessageFooter, or the XML is not well-formed.
    /// </summary>
    public static string DeviceUpdateMessageHeader(string username, string hash)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_update_door_card_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\"><GARVATRO:username>" +
      HtmlEncode(username) +
      "</GARVATRO:username><GARVATRO:hash>" +
      HtmlEncode(hash) +
      "</GARVATRO:hash>";
    }

    /// <summary>
    /// Closes, innermost first, exactly the three elements DeviceUpdateMessageHeader leaves open.
    /// </summary>
    public static string DeviceUpdateMessageFooter()
    {
      return "</GARVATRO:get_update_door_card_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// The xml argument becomes the child markup of the network element. It must be a well-formed
    /// fragment, since nothing here escapes or checks it.
    /// </summary>
    public static string NetworkStructureResponseMessage(string xml)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_network_structure_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:network>" +
        xml +
        "</GARVATRO:network></GARVATRO:get_network_structure_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// Only status reaches the output, and it is inserted unescaped.
    /// </summary>
    internal static string RequestHelpResponseMessage(string username, string hash, string status, string strRoomID)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:request_help_door_card_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
        status +
        "</GARVATRO:status></GARVATRO:request_help_door_card_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// Builds the add_event response from status alone, inserted as it stands.
    /// </summary>
    internal static string AddEventResponseMessage(string username, string hash, string status)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:add_event_door_card_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
        status +
        "</GARVATRO:status></GARVATRO:add_event_door_card_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// Room names are escaped by DorraDex.HttpUtility, not by the local HtmlEncode, so their
    /// output may differ for the same input.
    /// </summary>
    public static string RequestRoomNamesResponseMessage(string strRooms)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_room_names_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:roomnames>" +
        DorraDex.HttpUtility.HtmlEncode(strRooms) +
        "</GARVATRO:roomnames></GARVATRO:get_room_names_response></SOAP:Body></SOAP:Envelope>";
    }

    public static string HtmlEncode(string text) 
		{
			// A null input returns null. Concatenating null in C# adds nothing, so callers here
			// emit an empty element rather than failing.
			if (text == null)
				return null;

			// The input length is only a starting capacity; the builder grows as entities make the
			// output longer.
			StringBuilder result = new StringBuilder(text.Length);
			int l = text.Length;
			// The loop indexes UTF-16 code units; a surrogate pair, a character outside the Basic
			// Multilingual Plane, is taken whole and comes out as one reference.
			for (int i = 0; i != l; i++) 
			{
				switch (text[i])
				{
					// Only these four characters get named entities. Because '&' itself is
					// escaped, text that already holds "&lt;" comes out as "&amp;lt;".
					case '<':
						result.Append("&lt;");
						break;
					case '>':
						result.Append("&gt;");
						break;
					case '"':
						result.Append("&quot;");
						break;
					case '&':
						result.Append("&amp;");
						break;
					default:
						// Characters above 159 become decimal references, e.g. 'é' (233) becomes
						// "&#233;", so they survive whatever encoding the receiver assumes.
						// Characters from 127 to 159 pass through unchanged.
						if (text[i] > 159) 
						{
							result.Append("&#");
							// For a pair, ConvertToUtf32 reads both units. For example, U+1F600
							// gives 128512 and the output "&#128512;". The post-increment then
							// moves i onto the low surrogate, and the loop step moves past it. A
							// lone surrogate is written as its own code unit number. The invariant
							// culture keeps the digits plain ASCII.
							result.Append((char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i++) : text[i]).ToString(System.Globalization.CultureInfo.InvariantCulture));
							result.Append(";");
						} else
						{
							result.Append(text[i]);
						}
						break;
				}
			}
			return result.ToString();
		}

    /// <summary>
    /// The argument is placed directly as the children of register_door_card_response. This is the
    /// same element name RegisterResponseMessage uses, so receivers see one element name carrying
    /// different children.
    /// </summary>
    internal static string RegisterRoomIDsMessage(string strRoomIDsXML)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:register_door_card_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" >" +
        strRoomIDsXML +
        "</GARVATRO:register_door_card_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// strStatus is inserted unescaped, so it must already be valid element text.
    /// </summary>
    internal static string RequestServiceStatusResponseMessage(string strStatus)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_service_status_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
        strStatus +
        "</GARVATRO:status></GARVATRO:get_service_status_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// strResult is placed inside a status element as it stands.
    /// </summary>
    internal static string RequestServiceControllerResponseMessage(string strResult)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_service_controller_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
        strResult +
        "</GARVATRO:status></GARVATRO:get_service_controller_response></SOAP:Body></SOAP:Envelope>";
    }
    /// <summary>
    /// File contents go into strContents unescaped. Contents holding '&lt;' or '&amp;' must be
    /// escaped before this call for the envelope to parse.
    /// </summary>
    internal static string GetFileContentsResponseMessage(string strValue)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:get_file_contents_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:strContents>" +
        strValue +
        "</GARVATRO:strContents></GARVATRO:get_file_contents_response></SOAP:Body></SOAP:Envelope>";
    }

    /// <summary>
    /// The delete result is inserted raw into the status element, like the other status-only
    /// responses above.
    /// </summary>
    internal static string DeleteDoorCardResponseMessage(string strResult)
    {
      return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SOAP:Envelope SOAP:encodingStyle=\"http://www.w3.org/2001/12/soap-encoding\" xmlns:SOAP=\"http://www.w3.org/2001/12/soap-envelope\"><SOAP:Body><GARVATRO:delete_door_card_response xmlns:GARVATRO=\"http://www.quasatixtechnology.com\" ><GARVATRO:status>" +
        strResult +
        "</GARVATRO:status></GARVATRO:delete_door_card_response></SOAP:Body></SOAP:Envelope>";
    }
  }
}
