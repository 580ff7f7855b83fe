/*
 * Holds a tree of network nodes (root, servers, divisions, devices) that is read from and written
 * to XML built from nested subdivision elements. RecursiveRead builds Node objects from an
 * XmlTextReader by matching text against the concatenated names of open elements, and
 * RecursiveSubdivisionWrite writes the same shape back for Save and ToXML. The class's enumerator
 * walks every node except the root in depth-first order, and the lookup helpers search in that
 * order. SaveWithNewNode and DeleteNode edit the XML file directly with LINQ to XML;
 * SaveWithNewNode then reloads it. Root is assigned only by Load or LoadFromString, so one of them
 * must run before enumerating or writing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Collections;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Net;
using DorraDex;

namespace GarroRix
{
    /// <summary>
    /// Represents the structure of the network
    /// </summary>
    public class NetworkStructure : IEnumerable
    {
        public enum Wake
        {
            ON, OFF
        }

        /// <summary>
        /// Kinds of node. RecursiveRead picks one from a server, device or division element, and
        /// the load methods give the top node NODE_ROOT; a node with none of those elements keeps
        /// NODE_DIVISION.
        /// </summary>
        public enum NodeType
        {
            NODE_ROOT, NODE_SERVER, NODE_DIVISION, NODE_DEVICE
        }

        /// <summary>
        /// One element of the tree: child nodes are kept in Nodes, and RecursiveRead points each
        /// child's parent back at its container.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// Shared by every Node instance, so ids keep increasing across all trees and reloads
            /// and are never reused.
            /// </summary>
            static long currentID;
            public long id;
            public Node parent;
            bool updateready, deactivate;
            public bool Eas;
            public List<Node> Nodes = new List<Node>();
            NodeType type = NodeType.NODE_DIVISION;
            public RoomEventContainer RoomEvents = new RoomEventContainer();
            String name = "";
            String address = "";
            string deviceID = string.Empty, roomID = string.Empty, propertyID = string.Empty;
            int uid = -1;
            string description = string.Empty;
            string configurationURL = string.Empty, backgroundimage = string.Empty, sourcefilemodifiedtime = string.Empty;
            /// <summary>
            /// Device on and off times, written as deviceOnTime and deviceOffTime and filled from
            /// those elements on read.
            /// </summary>
            public String on = "", off = "";
            public string Filename = "";

            /// <summary>
            /// Pre-increment makes the first node created in the process get id 1; a reload builds
            /// new Node objects, so ids from an earlier load never match the new tree.
            /// </summary>
            public Node()
            {
                id = ++currentID;
            }
            [Category("UID"), Browsable(true), ReadOnly(false), Description("The UID of the device")]
            public int UID
            {
                get
                {
                    return uid;
                }
                set
                {
                    uid = value;
                }
            }

            /// <summary>
            /// Get/Sets the name of the node
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(false), Description("The name of the device")]
            public String Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            /// <summary>
            /// Gets/Sets the IP address of the node
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(true), Description("The IP Address of the device")]
            public String Address
            {
                get
                {
                    return address;
                }
                set
                {
                    address = value;
                }
            }

            /// <summary>
            /// Gets/Sets the device ID
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(true), Description("The ID of the device")]
            public string DeviceID
            {
                get
                {
                    // Reading Type here also runs its browsable update. A non-device node always
                    // reports an empty DeviceID, whatever was stored, so writers and lookups see
                    // "" for it.
                    if (Type == NodeType.NODE_DEVICE)
                        return deviceID;
                    else
                        return string.Empty;
                }
                set
                {
                    deviceID = value;
                }
            }

            /// <summary>
            /// Gets/Sets the property ID
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(true), Description("The property ID of the device")]
            public string PropertyID
            {
                get
                {
                    return propertyID;
                }
                set
                {
                    propertyID = value;
                }
            }

            /// <summary>
            /// Gets/Sets the room ID
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(true), Description("The room ID of the device")]
            public string RoomID
            {
                get
                {
                    return roomID;
                }
                set
                {
                    roomID = value;
                }
            }

            /// <summary>
            /// Gets/Sets the device's description
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(false), Description("The description of the device")]
            public string Description
            {
                get
                {
                    return description;
                }
                set
                {
                    description = value;
                }
            }

            /// <summary>
            /// Gets/Sets the link to the configuration URL
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(true), Description("The configuration page URL of the device")]
            public string ConfigurationURL
            {
                get
                {
                    return configurationURL;
                }
                set
                {
                    configurationURL = value;
                }
            }

            /// <summary>
            /// Gets/Sets the link to the device's background image
            /// </summary>
            [Category("Data"), Browsable(true), ReadOnly(false), Description("The background image of the device")]
            public string BackgroundImage
            {
                get
                {
                    return backgroundimage;
                }
                set
                {
                    backgroundimage = value;
                }
            }

            /// <summary>
            /// Gets/Sets the update ready status, indicating the device has logged on and requested an update
            /// </summary>
            [Category("Data"), Browsable(false), ReadOnly(true), Description("The update ready status of the device")]
            public bool UpdateReady
            {
                get
                {
                    return updateready;
                }
                set
                {
                    updateready = value;
                }
            }

            /// <summary>
            /// Gets/Sets the deactivate status, indicating whether or not the device should be deactivated (sleep) or activated (wake)
            /// </summary>
            [Category("Data"), Browsable(false), ReadOnly(true), Description("The deactivation status of the device")]
            public bool Deactivate
            {
                get
                {
                    return deactivate;
                }
                set
                {
                    deactivate = value;
                }
            }

            /// <summary>
            /// Gets/Sets the type indicating what type of node this is
            /// </summary>
            [Category("Data"), Browsable(false), ReadOnly(false), Description("The type of device")]
            public NodeType Type
            {
                // Each read of Type has a side effect before the value is returned.
                get
                {
                    // Every read sets the Browsable flag of these six properties to true for a
                    // device and to false otherwise, so a property grid lists the device fields
                    // only for devices. DeviceID, intNumberOfDevices and the XML writers all read
                    // Type, so they trigger this as well.
                    string[] readonlyPropertyNames = {"DeviceID", 
                                                        "RoomID", 
                                                        "PropertyID", 
                                                        "Description", 
                                                        "ConfigurationURL", 
                                                        "BackgroundImage"};
                    subMakePropertiesBrowsable(this, readonlyPropertyNames, type == NodeType.NODE_DEVICE);
                    return type;
                }
                set
                {
                    type = value;
                }
            }

            /// <summary>
            /// Gets/Sets the last source file modification time
            /// </summary>
            [Category("Data"), Browsable(false), ReadOnly(false), Description("The date and time the source file was last modified")]
            public string SourceFileModifiedTime
            {
                get
                {
                    return sourcefilemodifiedtime;
                }
                set
                {
                    sourcefilemodifiedtime = value;
                }
            }

            /// <summary>
            /// Sets the Browsable flag of each named property by writing the private field of its
            /// BrowsableAttribute through reflection. The attribute object that TypeDescriptor
            /// returns is changed in place; no field of the node is touched.
            /// </summary>
            private void subMakePropertiesBrowsable(object selectedObject, string[] cllPropertyNames, bool browsableFlag)
            {
                PropertyDescriptorCollection pdc = null;
                AttributeCollection attributes = null;
                Type auxType = null;
                System.ComponentModel.BrowsableAttribute auxAttribute = null;
                System.Reflection.FieldInfo auxField = null;
                try
                {
                    foreach (string readonlyPropertyName in cllPropertyNames)
                    {
                        pdc = TypeDescriptor.GetProperties(selectedObject);
                        // The indexer yields null for a name that is not a property of Node. All
                        // names passed in the shown calls exist.
                        attributes = pdc[readonlyPropertyName].Attributes;
                        auxAttribute = (System.ComponentModel.BrowsableAttribute)attributes[typeof(System.ComponentModel.BrowsableAttribute)];
                        // The field is looked up on the attribute's runtime type. If neither field
                        // name exists, GetField returns null, SetValue throws, and the catch
                        // rethrows the exception.
                        auxType = auxAttribute.GetType();
                        // Mono keeps the flag in the auto-property's backing field.
                        auxField = auxType.GetField("browsable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                            ?? auxType.GetField("<Browsable>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        auxField.SetValue(auxAttribute, browsableFlag);
                    }
                }
                catch (Exception ex) { throw ex; }
                finally
                {
                    pdc = null;
                    attributes = null;
                    auxType = null;
                    auxAttribute = null;
                    auxField = null;
                }

                // The Length > 3 test is true only for the six-name call from Type, so the
                // two-name recursive call below cannot recurse again. For a division, the six
                // fields are first hidden, and then PropertyID and Name are forced visible.
                if (type == NodeType.NODE_DIVISION && cllPropertyNames.Length > 3)
                {
                    string[] nonReadonlyPropertyNames = {"PropertyID","Name"};
                    browsableFlag = true;
                    subMakePropertiesBrowsable(selectedObject, nonReadonlyPropertyNames, browsableFlag);
                }

            }

            /// <summary>
            /// Writes this node alone as a subdivision fragment with every field, whatever its
            /// type, and always wraps the address in a device element. No children are written, and
            /// no server or division element. The names use mixed case, but RecursiveRead
            /// lowercases names, so they read back the same.
            /// </summary>
            public string ToXML()
            {
                StringBuilder xmlstr = new StringBuilder();
                XmlTextWriter writer = new XmlTextWriter(new StringWriter(xmlstr));
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw("<subdivision>" +
                "<name>" + Name + "</name>");
                writer.WriteRaw("<device>" +
                    "<address>" + SoapMessages.HtmlEncode(Address) + "</address>" +
                "</device>");
                writer.WriteRaw("<deviceID>" + SoapMessages.HtmlEncode(DeviceID) + "</deviceID>");
                writer.WriteRaw("<propertyID>" + SoapMessages.HtmlEncode(PropertyID) + "</propertyID>");
                writer.WriteRaw("<roomID>" + SoapMessages.HtmlEncode(RoomID) + "</roomID>");
                writer.WriteRaw("<description>" + SoapMessages.HtmlEncode(Description) + "</description>");
                writer.WriteRaw("<configurationurl>" + SoapMessages.HtmlEncode(ConfigurationURL) + "</configurationurl>");
                writer.WriteRaw("<backgroundimage>" + SoapMessages.HtmlEncode(BackgroundImage) + "</backgroundimage>");
                writer.WriteRaw("<UID>" + uid + "</UID>");
                writer.WriteRaw("<deviceOnTime>" + SoapMessages.HtmlEncode(on) + "</deviceOnTime>");
                writer.WriteRaw("<deviceOffTime>" + SoapMessages.HtmlEncode(off) + "</deviceOffTime>");
                writer.WriteRaw("</subdivision>");

                return xmlstr.ToString();
            }
        }

        /// <summary>
        /// Top of the parsed tree. Its type is forced to NODE_ROOT, and the enumerator never yields
        /// it.
        /// </summary>
        Node root;
        /// <summary>
        /// Names read from levels/level/name elements. They are cleared at each load and written
        /// back first by ToXML.
        /// </summary>
        List<string> levels = new List<string>();
        DorraDex.LoggerGARVATRO logger = new DorraDex.LoggerGARVATRO("GarroRix", "Application");
        /// <summary>
        /// Holds the file name only while Load calls LoadXMLDoc, and is empty again afterwards.
        /// </summary>
        string filepath = string.Empty;
        /// <summary>
        /// Writes the root's Address. That value is set only if an address element's text was read
        /// at the top level, outside any subdivision; otherwise it is the empty string.
        /// </summary>
        public void writeIP(StreamWriter outfile)
        {
            outfile.WriteLine(root.Address);
        }
        public NetworkStructure()
        {
        }

        public void UpdateNode(NetworkStructure.Node node)
        {
            foreach (NetworkStructure.Node n in this)
            {
                if (n.id == node.id)
                    node = n;
            }
        }
        /// <summary>
        /// Returns the first node in enumeration order with an exactly equal RoomID, or null.
        /// RoomID defaults to "", so searching for "" returns the first node that was read without
        /// a roomID.
        /// </summary>
        public Node GetNodeByRoomId(string RoomID)
        {
            foreach (NetworkStructure.Node n in this)
            {
                if (n.RoomID == RoomID)
                    return n;
            }
            return null;
        }
        /// <summary>
        /// Returns the first match in enumeration order, or null. DeviceID is "" for every
        /// non-device node, so searching for "" returns the first non-device node, if any comes
        /// before a device with an empty id.
        /// </summary>
        public Node GetNodeByDeviceId(string DeviceID)
        {
            foreach (NetworkStructure.Node n in this)
            {
                if (n.DeviceID == DeviceID)
                    return n;
            }
            return null;
        }
        /// <summary>
        /// Counts and returns the number of devices in the network structure
        /// </summary>
        /// <returns>The number of devices in the network structure</returns>
        public int intNumberOfDevices()
        {
            // Root is never yielded, so a root marked NODE_ROOT is never counted. Each Type read
            // also runs the browsable update.
            int intNumberOfDevices = 0;
            foreach (Node n in this)
            {
                if (n.Type == NodeType.NODE_DEVICE)
                    intNumberOfDevices++;
            }
            return intNumberOfDevices;
        }

        /// <summary>
        /// Returns the flag of the first node whose RoomID matches, even when it is false and a
        /// later node with the same RoomID has it set. Returns false when nothing matches.
        /// </summary>
        public bool HasUpdateReady(string RoomID)
        {
            foreach (NetworkStructure.Node n in this)
            {
                if (n.RoomID == RoomID)
                    return n.UpdateReady;
            }
            return false;
        }

        /// <summary>
        /// Same first-match rule, keyed on DeviceID. Since non-device nodes report "", an empty id
        /// checks the first non-device node.
        /// </summary>
        public bool IsDeactivated(string DeviceID)
        {
            foreach (NetworkStructure.Node n in this)
            {
                if (n.DeviceID == DeviceID)
                    return n.Deactivate;
            }
            return false;
        }

        #region IEnumerable Members
        /// <summary>
        /// Iterative depth-first preorder walk. Children are pushed last to first, so the first
        /// child is popped next. For root with children A (holding B) and C, the order is A, B, C.
        /// Root is visited but not yielded.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            Stack<Node> stack = new Stack<Node>();
            Stack<Node> traversed = new Stack<Node>();

            stack.Push(root);
            while (stack.Count > 0)
            {
                Node node = stack.Pop(); 
                if (node != root)
                    yield return node;
                traversed.Push(node);
                for (int i = (node.Nodes.Count - 1); i >= 0; --i)
                {
                    // The traversed and pending checks keep a Node object that appears in more
                    // than one child list from being yielded twice. Both Contains calls scan their
                    // whole stack, so the cost grows quadratically with the node count.
                    if ((!traversed.Contains(node.Nodes[i])) && (!stack.Contains(node.Nodes[i])))
                        stack.Push(node.Nodes[i]);
                }
            }
        }
        #endregion
        #region IEnumerable Members
        /// <summary>
        /// Forwards to the public iterator, so foreach over the class and calls made through
        /// IEnumerable walk nodes in the same order.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Recursive method to read XML nodes from an XML file or XML string
        /// </summary>
        /// <param name="reader">The XML Reader holding the file or string to read from</param>
        /// <returns>The node read</returns>
        Node RecursiveRead(System.Xml.XmlTextReader reader)
        {
            // Each call fills one node. A nested subdivision start recurses, and the matching
            // subdivision end returns to the caller, so the recursion depth follows the XML
            // nesting.
            Node node = new Node();

            // nodestr joins the lowercased names of the open elements in this call, so text is
            // matched by its element path: device/address gives "deviceaddress", server/address
            // gives "serveraddress", and division/propertyID gives "divisionpropertyid".
            string nodestr = "";
            // prevnodestr and nodetype hold the two most recently opened element names. They are
            // used only to spot a name element directly after a level element.
            string prevnodestr = "";
            string nodetype = "";

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // The name is appended before any recursion, so after a child subdivision
                        // returns, "subdivision" stays at the end of this call's path until the
                        // next end element trims it.
                        nodestr += reader.Name.ToLower();
                        prevnodestr = nodetype;
                        nodetype = reader.Name;
                        if (nodetype == "subdivision")
                        {
                            Node subnode = RecursiveRead(reader);
                            subnode.parent = node;
                            node.Nodes.Add(subnode);
                        }
                        else if (nodetype == "server")
                        {
                            // The type is chosen by which wrapper element appears in the
                            // subdivision; the address inside it is handled under Text.
                            node.Type = NodeType.NODE_SERVER;
                        }
                        else if (nodetype == "device")
                        {
                            node.Type = NodeType.NODE_DEVICE;
                        }
                        else if (nodetype == "division")
                        {
                            node.Type = NodeType.NODE_DIVISION;
                        }
                        break;
                    case XmlNodeType.Text:
                        // For levels/level/name, prevnodestr is "level" and nodetype is "name",
                        // while nodestr is a longer path. This test comes first, so a level name
                        // goes to levels and never becomes a node's Name.
                        if (prevnodestr == "level" && nodetype == "name")
                        {
                            levels.Add(reader.Value);
                        }
                        else if (nodestr == "name")
                        {
                            // Matches only when name is the sole open element in this call, which
                            // is the subdivision's own name child.
                            node.Name = reader.Value;
                        }
                        else if (nodestr == "uid")
                        {
                            // Base-10 parse: "42" gives 42. Non-numeric text throws
                            // FormatException, and a value outside the int range throws
                            // OverflowException; neither is caught here.
                            node.UID = System.Convert.ToInt32(reader.Value, 10);
                        }
                        else if (nodestr == "deviceaddress")
                        {
                            node.Address = reader.Value;
                        }
                        else if (nodestr == "serveraddress")
                        {
                            // A server address passes through GetIPAddress, so the sentinel text
                            // is swapped for this host's IPv4 address; any other text is kept as
                            // written.
                            node.Address = GetIPAddress(reader.Value);
                        }
                        else if (nodestr == "deviceid")
                        {
                            node.DeviceID = reader.Value;
                        }
                        else if (nodestr == "propertyid")
                        {
                            node.PropertyID = reader.Value;
                        }
                        else if (nodestr == "divisionpropertyid")
                        {
                            node.PropertyID = reader.Value;
                        }
                        else if (nodestr == "roomid")
                        {
                            node.RoomID = reader.Value;
                        }
                        else if (nodestr == "description")
                        {
                            node.Description = reader.Value;
                        }
                        else if (nodestr == "configurationurl")
                        {
                            node.ConfigurationURL = reader.Value;
                        }
                        else if (nodestr == "backgroundimage")
                        {
                            node.BackgroundImage = reader.Value;
                        }
                        else if (nodestr == "deviceontime")
                        {
                            node.on = reader.Value;
                        }
                        else if (nodestr == "deviceofftime")
                        {
                            node.off = reader.Value;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Trims the path. When the end name is not a suffix of the path (for
                        // example, mixed-case "deviceID" against the lowercased "deviceid"),
                        // characters are removed until it is one or the path is empty, so such
                        // ends clear the whole path.
                        while (!nodestr.EndsWith(reader.Name) && nodestr.Length > 0)
                        {
                            nodestr = nodestr.Remove(nodestr.Length - 1);
                        }
                        // Remove the element's name from the end of the str
                        if (nodestr.Length >= reader.Name.Length)
                            nodestr = nodestr.Remove(nodestr.Length - reader.Name.Length);
                        else
                            nodestr = "";
                        // Ends this call at its own subdivision end. The top-level call instead
                        // runs until the reader reaches end of document.
                        if (reader.Name == "subdivision")
                            return node;
                        break;
                    case XmlNodeType.Attribute:
                        break;
                    default:
                        break;
                }
            }
            return node;
        }

        /// <summary>
        /// Gets the current IP address from the server
        /// </summary>
        /// <param name="strIPAddress">Flag/XML string holding the IP Address</param>
        /// <returns>The server's IP address</returns>
        public string GetIPAddress(string strIPAddress)
        {
            if (strIPAddress == "IPAddress")
            {
                string ipaddress = "";

                string host = System.Net.Dns.GetHostName();
                IPHostEntry hostInformation = System.Net.Dns.GetHostEntry(host);
                IPAddress[] IpAddressList = hostInformation.AddressList;
                for (int i = IpAddressList.Length - 1; i >= 0; i--)
                {
                    if (IpAddressList[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ipaddress = IpAddressList[i].ToString();
                        break;
                    }
                }

                return ipaddress;
            }
            else
                return strIPAddress;
        }

        /// <summary>
        /// Writes a node's name and its type-specific element, then its children depth-first,
        /// inside one subdivision element. This is the shape RecursiveRead expects. Anything other
        /// than a server or device, including NODE_ROOT, takes the division branch.
        /// </summary>
        void RecursiveSubdivisionWrite(Node node, XmlTextWriter writer)
        {
            // Text values are passed through SoapMessages.HtmlEncode before being written raw.
            writer.WriteRaw("<subdivision>");
            writer.WriteRaw("<name>" + SoapMessages.HtmlEncode(node.Name) + "</name>");
            if (node.Type == NodeType.NODE_SERVER)
                writer.WriteRaw("<server>" + "<address>" + SoapMessages.HtmlEncode(node.Address) + "</address>" + "</server>");
            else if (node.Type == NodeType.NODE_DEVICE)
            {
                writer.WriteRaw("<device>" + "<address>" + SoapMessages.HtmlEncode(node.Address) + "</address>" + "</device>");
                writer.WriteRaw("<deviceID>" + SoapMessages.HtmlEncode(node.DeviceID) + "</deviceID>");
                writer.WriteRaw("<propertyID>" + SoapMessages.HtmlEncode(node.PropertyID) + "</propertyID>");
                writer.WriteRaw("<roomid>" + SoapMessages.HtmlEncode(node.RoomID) + "</roomid>");
                writer.WriteRaw("<description>" + SoapMessages.HtmlEncode(node.Description) + "</description>");
                writer.WriteRaw("<configurationurl>" + SoapMessages.HtmlEncode(node.ConfigurationURL) + "</configurationurl>");
                writer.WriteRaw("<backgroundimage>" + SoapMessages.HtmlEncode(node.BackgroundImage) + "</backgroundimage>");
                writer.WriteRaw("<UID>" + node.UID + "</UID>");
                writer.WriteRaw("<deviceOnTime>" + SoapMessages.HtmlEncode(node.on) + "</deviceOnTime>");
                writer.WriteRaw("<deviceOffTime>" + SoapMessages.HtmlEncode(node.off) + "</deviceOffTime>");
            }
            else
                writer.WriteRaw("<division>" + "<propertyID>" + SoapMessages.HtmlEncode(node.PropertyID) + "</propertyID>" + "</division>");

            // Children are written inside the parent's subdivision, after its own fields, so the
            // nesting read back matches this tree.
            foreach (Node n in node.Nodes)
            {
                RecursiveSubdivisionWrite(n, writer);
            }
            writer.WriteRaw("</subdivision>");
        }

        /// <summary>
        /// Loads the XML from a string
        /// </summary>
        /// <param name="xml">The XML string to create the structure from</param>
        public void LoadFromString(string xml)
        {
            // Disabling the resolver keeps the reader from fetching external resources. Levels are
            // cleared so names from an earlier load do not pile up.
            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
            {
                reader.XmlResolver = null;
                levels.Clear();
                root = RecursiveRead(reader);
                // Overrides any server, device or division type the top-level read may have set.
                root.Type = NodeType.NODE_ROOT;
            }
        }
        /// <summary>
        /// Loads the XML file from memory and/or a local source
        /// </summary>
        /// <param name="filename">The name of the file to load from</param>
        public void Load(string filename)
        {
            // LoadXMLDoc reads filepath, so it must be set before the call. A malformed file gets
            // its error line and position logged, and the reader below then fails on the same
            // error.
            filepath = filename;

            LoadXMLDoc();

            filepath = string.Empty;

            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                reader.XmlResolver = null;
                levels.Clear();
                root = RecursiveRead(reader);
                root.Type = NodeType.NODE_ROOT;
            }
        }

        /// <summary>
        /// Saves the XML file to memory and/or a local source
        /// </summary>
        /// <param name="filename">The name of the file to save in</param>
        public void Save(string filename)
        {
            using (XmlTextWriter writer = new XmlTextWriter(filename, System.Text.Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\" ?>");
                writer.WriteRaw(ToXML());
            }
        }

        /// <summary>
        /// Takes the NetworkStructure and turns it into a flat XML string
        /// </summary>
        /// <returns>XML string representing the network of devices</returns>
        public string ToXML()
        {
            StringBuilder xmlstr = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(xmlstr)))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteRaw("<enterprise_network>");

                writer.WriteRaw("<levels>");
                foreach (string str in levels)
                {
                    writer.WriteRaw("<level>" + "<name>" + SoapMessages.HtmlEncode(str) + "</name></level>");
                }
                writer.WriteRaw("</levels>");

                if (root.Nodes.Count > 0)
                    RecursiveSubdivisionWrite(root.Nodes[0], writer);

                writer.WriteRaw("</enterprise_network>");
            }
            return xmlstr.ToString();
        }

        /// <summary>
        /// Parses filepath with external resolution disabled. An XmlException is logged with its
        /// position and null is returned; other errors, such as a missing file, propagate.
        /// </summary>
        public XmlDocument LoadXMLDoc()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(filepath);
                return doc;
            }
            catch (XmlException ex)
            {
                logger.LogException(ex);
                logger.LogError("Possibly malformed XML document: " + filepath + "\n\nat line: "
                    + ex.LineNumber + ", position: " + ex.LinePosition + ".");
            }
            return null;
        }
        /// <summary>
        /// Edits the file on disk rather than the in-memory tree, then reloads it, so existing Node
        /// references are replaced by new objects with new ids. Any exception is logged and not
        /// rethrown. newNode.DeviceID is written as "" unless newNode.Type is NODE_DEVICE.
        /// </summary>
        public void SaveWithNewNode(Node newNode, string strFilename)
        {
            try
            {

                XDocument xDoc = XDocument.Load(strFilename);



                // The division match ignores case, as does the match in the else branch below.
                bool divisionExists = blnDivisionExists(newNode.PropertyID, xDoc);

                // With no division for the PropertyID, each top-level subdivision gets a new
                // subdivision named after the PropertyID. It holds a division with that ID and a
                // device subdivision for newNode.
                if (!divisionExists)
                {
                    //Step 1. Create root XML elements and add to XDoc
                    IEnumerable<XElement> subDivision = xDoc.Elements("enterprise_network").Elements("subdivision");
                    foreach (XElement el in subDivision)
                    {
                        el.Add(new XElement("subdivision", new XElement("name", newNode.PropertyID),
                                                           new XElement("division",
                                                                        new XElement("propertyID", newNode.PropertyID)
                                                           ),
                                                           new XElement("subdivision", new XElement("name", newNode.Name),
                                                                            new XElement("device", new XElement("address", newNode.Address)),
                                                                            new XElement("deviceID", newNode.DeviceID),
                                                                            new XElement("propertyID", newNode.PropertyID),
                                                                            new XElement("roomID", newNode.RoomID),
                                                                            new XElement("description", newNode.Description),
                                                                            new XElement("configurationurl", newNode.ConfigurationURL),
                                                                            new XElement("backgroundimage", newNode.BackgroundImage),
                                                                            new XElement("deviceOnTime", newNode.on),
                                                                            new XElement("deviceOffTime", newNode.off),
                                                                            new XElement("UID", newNode.UID)
                                                           )
                                    )
                                );
                    }
                }
                else
                {
                    //Step 1. Get root element with a matching PropertyID
                    IEnumerable<XElement> divisionSubdivisions =
                        from div in xDoc.Descendants("division")
                        where ((string)div.Element("propertyID")).ToLower() == newNode.PropertyID.ToLower()
                        select div.Parent;

                    //Step 2. Create XML from the passed node
                    foreach (XElement subdivision in divisionSubdivisions)
                    {
                        //Step 3. Add child subdivision to the newly added subdivision
                        subdivision.Add(
                                new XElement("subdivision", new XElement("name", newNode.Name),
                                                            new XElement("device", new XElement("address", newNode.Address)),
                                                            new XElement("deviceID", newNode.DeviceID),
                                                            new XElement("propertyID", newNode.PropertyID),
                                                            new XElement("roomID", newNode.RoomID),
                                                            new XElement("description", newNode.Description),
                                                            new XElement("configurationurl", newNode.ConfigurationURL),
                                                            new XElement("backgroundimage", newNode.BackgroundImage),
                                                            new XElement("deviceOnTime", newNode.on),
                                                            new XElement("deviceOffTime", newNode.off),
                                                            new XElement("UID", newNode.UID)
                                    )
                        );
                    }
                }

                //Save/Update the XML File
                xDoc.Save(strFilename);

                // Rebuilds root and levels from the saved file, so the tree matches the new
                // element.
                Load(strFilename);
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

        }//Public Sub SaveWithNewNode

        /// <summary>
        /// Checks every division's first propertyID descendant, lowercased on both sides: "Bldg"
        /// matches "BLDG". First() throws if a division has no propertyID, and a null propertyID
        /// argument throws; SaveWithNewNode's catch logs either.
        /// </summary>
        private bool blnDivisionExists(string propertyID, XDocument xmlDoc)
        {
            IEnumerable<IDContainer<string>> propertyIDs =
            from divisions in xmlDoc.Descendants("division")
            select new IDContainer<string>(divisions.Descendants("propertyID").First().Value);

            foreach (IDContainer<string> id in propertyIDs)
            {
                if (propertyID.ToLower() == id.ID.ToLower())
                    return true;
            }

            return false;
        }//End Function blnDivisionExists


        /// <summary>
        /// Writes a single node in the same form as RecursiveSubdivisionWrite but without its
        /// children, to a writer owned by the caller.
        /// </summary>
        public void AddNode(Node node, XmlTextWriter writer)
        {
            writer.WriteRaw("<subdivision>");
            writer.WriteRaw("<name>" + SoapMessages.HtmlEncode(node.Name) + "</name>");
            if (node.Type == NodeType.NODE_SERVER)
                writer.WriteRaw("<server>" + "<address>" + SoapMessages.HtmlEncode(node.Address) + "</address>" + "</server>");
            else if (node.Type == NodeType.NODE_DEVICE)
            {
                writer.WriteRaw("<device>" + "<address>" + SoapMessages.HtmlEncode(node.Address) + "</address>" + "</device>");
                writer.WriteRaw("<deviceID>" + SoapMessages.HtmlEncode(node.DeviceID) + "</deviceID>");
                writer.WriteRaw("<propertyID>" + SoapMessages.HtmlEncode(node.PropertyID) + "</propertyID>");
                writer.WriteRaw("<roomid>" + SoapMessages.HtmlEncode(node.RoomID) + "</roomid>");
                writer.WriteRaw("<description>" + SoapMessages.HtmlEncode(node.Description) + "</description>");
                writer.WriteRaw("<configurationurl>" + SoapMessages.HtmlEncode(node.ConfigurationURL) + "</configurationurl>");
                writer.WriteRaw("<backgroundimage>" + SoapMessages.HtmlEncode(node.BackgroundImage) + "</backgroundimage>");
                writer.WriteRaw("<UID>" + node.UID + "</UID>");
                writer.WriteRaw("<deviceOnTime>" + SoapMessages.HtmlEncode(node.on) + "</deviceOnTime>");
                writer.WriteRaw("<deviceOffTime>" + SoapMessages.HtmlEncode(node.off) + "</deviceOffTime>");
            }
            else
                writer.WriteRaw("<division>" + "<propertyID>" + SoapMessages.HtmlEncode(node.PropertyID) + "</propertyID>" + "</division>");

            writer.WriteRaw("</subdivision>");
        }
        /// <summary>
        /// Deletes by an exact, case-sensitive name match and saves; the in-memory tree is not
        /// changed until the next Load.
        /// </summary>
        public void DeleteNode(string strNodeName, string strFilename)
        {
            XDocument doc = XDocument.Load(strFilename);
            // A direct child of the document root is checked first, and only that first match is
            // removed.
            XElement firstsubdivision = doc.Root.Elements("subdivision").Where(x => (string)x.Element("name") == strNodeName).FirstOrDefault();
            if (firstsubdivision != null)
                firstsubdivision.Remove();
            else
                doc.Descendants("subdivision").Where(p => p.Element("name").Value == strNodeName).Remove();

            doc.Save(strFilename);

            GC.Collect();
            GC.WaitForPendingFinalizers();

        }
    }
}
