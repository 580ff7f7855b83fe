/*
 * Hosts the Windows service entry point plus shared helpers: hashing strings to hex, reading a
 * status value from a SOAP reply, RSA encryption and decryption against a machine-wide key
 * container, appending to a text log, granting the current account access to its key file, and
 * replacing the first match in a string. Main runs subSetKeyContainer before the service starts,
 * because encrypt and decrypt build their provider from the static cp. Those two methods pass data
 * only through static fields: a caller sets TextToEncrypt or TextToDecrypt, calls the method, then
 * reads encrypted or decrypted, so interleaved calls overwrite each other's buffers and results.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using DorraDex;

namespace GarroRix
{
    class ModFunctions
    {
        /// <summary>
        /// Shared logger that records the exceptions caught in encrypt, decrypt and
        /// TryKeyContainerPermissionCheck.
        /// </summary>
        static LoggerGARVATRO logger = new LoggerGARVATRO("GarroRix", "Application");
        static System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
        /// <summary>
        /// Scratch buffers shared by encrypt and decrypt; each call overwrites them.
        /// </summary>
        static byte[] textbytes;
        static byte[] encryptedtextbytes;
        static CspParameters cp = new CspParameters();
        /// <summary>
        /// Inputs and outputs of encrypt and decrypt, exchanged through these static fields rather
        /// than through parameters and return values.
        /// </summary>
        public static string TextToDecrypt;
        public static string TextToEncrypt;
        public static string decrypted;
        public static string encrypted;

        #region "Methods"

        public static void Main()
        {
            subSetKeyContainer();
                
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            // ServiceBase.Run blocks until the service stops, so Main does not return while the
            // service is running.
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new GarroRix() };
            ServiceBase.Run(ServicesToRun);
        }

        internal static void subSetKeyContainer()
        {
            // cp must be set before the service starts, because encrypt and decrypt build their
            // RSA provider from it. The machine key store makes one key container shared by all
            // accounts on the machine.
            cp.Flags = CspProviderFlags.UseMachineKeyStore;
            cp.KeyContainerName = "CryptKeyCon";
        }

        /// <summary>
        /// Hashes the text's bytes in the system default code page and returns 32 lowercase hex
        /// characters, because "x2" writes each of the 16 bytes as two digits.
        /// </summary>
        public static string strMD5_Encrypt(string strToHash)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] HashValue = md5.ComputeHash(Encoding.Default.GetBytes(strToHash));
            StringBuilder MyStringBuilder = new StringBuilder();

            for (int i = 0; i <= HashValue.Length - 1; i++)
            {
                MyStringBuilder.Append(HashValue[i].ToString("x2"));
            }

            return MyStringBuilder.ToString();

        }

        /// <summary>
        /// Hashes the ASCII bytes of the text and returns 64 uppercase hex characters, since Hex
        /// gives uppercase digits.
        /// </summary>
        public static string strSHA256_Encrypt(string strToHash)
        {

            SHA256Managed hashstring = new SHA256Managed();
            ASCIIEncoding Encoder = new ASCIIEncoding();
            byte[] hash = hashstring.ComputeHash(Encoder.GetBytes(strToHash));
            StringBuilder MyStringBuilder = new StringBuilder(hash.Length * 2);

            for (int i = 0; i <= hash.Length - 1; i++) {
                // Hex drops the leading zero, so "0" is prepended and the last two characters
                // kept: 0x0A gives "0A" and then "0A", while 0xFF gives "0FF" and then "FF".
                MyStringBuilder.Append(Microsoft.VisualBasic.Strings.Right(("0" + Microsoft.VisualBasic.Conversion.Hex(hash[i])), 2));

            }

            return MyStringBuilder.ToString();
        }

        public static string ParseChallenge(string xml)
        {
            string xPathStatus = null;
            string strStatus = null;
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the incoming XML are not
            // fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xml);

            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
            ns.AddNamespace("SOAP", "http://www.w3.org/2001/12/soap-envelope");
            ns.AddNamespace("GARVATRO", "http://www.quasatixtechnology.com");
            // The status element must exist at this path under these two namespace URIs; a reply
            // using other prefixes still matches, but a reply using other URIs does not.
            xPathStatus = "SOAP:Envelope/SOAP:Body/GARVATRO:authenticate_response/GARVATRO:status";
            strStatus = xmlDoc.SelectSingleNode(xPathStatus, ns).InnerText;
            return strStatus;
        }

        public static void encrypt()
        {
            try
            {
                // Opens the key container named in cp, creating it on first use, so encrypt and
                // decrypt share one key pair.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
                textbytes = encoder.GetBytes(TextToEncrypt.ToCharArray());
                // true selects OAEP padding, and decrypt must use the same setting. Any failure,
                // such as text too long for the key, is logged and leaves encrypted null.
                encryptedtextbytes = rsa.Encrypt(textbytes, true);
                encrypted = Convert.ToBase64String(encryptedtextbytes);
                rsa.Clear();
            }
            catch (Exception excep)
            {
                logger.LogException(excep);
                encrypted = null;
            }
        }
        public static void decrypt()
        {

            // Uses the same container and OAEP setting as encrypt, so only text encrypted with
            // this machine's key decrypts.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
            try
            {
                // On any failure, decrypted is left null, so no caller takes an earlier call's
                // plaintext.
                encryptedtextbytes = Convert.FromBase64String(TextToDecrypt);
                textbytes = rsa.Decrypt(encryptedtextbytes, true);
                // Decodes as UTF-8, the same encoding encrypt used on the plaintext.
                decrypted = encoder.GetString(textbytes);
                rsa.Clear();
            }
            catch (Exception excep)
            {
                logger.LogException(excep);
                decrypted = null;
            }

        }

        public static void subSaveLog(string strMessage)
        {
            // Appending with true creates the file if it is missing, but the folder must already
            // exist. Each line reads the local time, " | ", then the message.
            string logFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Keywest Technology\\Traffic Manager Server\\Application\\Settings\\DalvorixLog.txt";
            using (StreamWriter logger = new StreamWriter(logFile, true))
            {
                logger.WriteLine(DateTime.Now.ToString() + " | " + strMessage);
            }
        }

        /// <summary>
        /// Returns true only when a machine key file containing secretKeyName is found and the
        /// current account either already has a rule on it or is given one. It returns false when
        /// the process is not an administrator, when no file matches, or when any step throws,
        /// because the exception is logged and ret keeps false.
        /// </summary>
        internal static bool TryKeyContainerPermissionCheck(string secretKeyName)
        {
            bool ret = false;

            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal appPrincipal = new WindowsPrincipal(wi);


            // Give ServiceHost a chance at access
            if (appPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                try
                {
                    foreach (string path in
                        System.IO.Directory.GetFiles("C:\\Documents and Settings\\All Users\\Application Data\\Microsoft\\Crypto\\RSA\\MachineKeys"))
                    {
                        FileInfo file = new FileInfo(path);

                        // Skip large files
                        if (file.Length > 5120)
                            continue;

                        // If this is our keystore we'll find this encrypted name.
                        using (StreamReader reader = file.OpenText())
                        {
                            string content = reader.ReadToEnd();
                            if (content.Contains(secretKeyName))
                            {
                                FileSecurity fs = file.GetAccessControl();

                                // Check to see if we're already on this ACL
                                bool fullControl = false;
                                // Looks at both explicit and inherited rules, translated to
                                // account names. A match on the name alone counts, whatever the
                                // rights or allow/deny type of that rule.
                                foreach (FileSystemAccessRule rule in
                                    fs.GetAccessRules(true, true, typeof(NTAccount)))
                                {
                                    // Compared case-insensitively, because account names may
                                    // differ in case between the ACL and the identity.
                                    if (rule.IdentityReference.Value.ToLower() == wi.Name.ToLower())
                                    {
                                        ret = true; // User is already in our access list.
                                        fullControl = true;
                                        break;
                                    }
                                }

                                if (!fullControl)
                                {
                                    fs.AddAccessRule(new FileSystemAccessRule(wi.Name,
                                        FileSystemRights.FullControl, AccessControlType.Allow));
                                    // The rule is added only to the in-memory copy until it is
                                    // written back here.
                                    file.SetAccessControl(fs); // This needs to get set for this identity
                                    ret = true;
                                }

                                // Stops at the first file that matches, so at most one key file is
                                // changed.
                                break;
                            }
                        }
                    }
                }
                catch (System.UnauthorizedAccessException uae)
                {
                    logger.LogException(uae, "ModFunctions.cs::TryKeyContainerPermissionCheck().UnauthorizedAccessException");
                }
                catch (Exception e)
                {
                    logger.LogException(e, "ModFunctions.cs::TryKeyContainerPermissionCheck().GenericException");
                }
            }

            return ret;
        }

        /// <summary>
        /// Example: source "a-b-c", find "-", replace "+" gives Place 1 and "a" + "+" + "b-c" =
        /// "a+b-c"; when find is absent the source is returned unchanged. An empty find matches at
        /// 0, so replace is put in front.
        /// </summary>
        public static string ReplaceFirstInstance(string source, string find, string replace)
        {
            int Place = source.IndexOf(find);
            if(Place >= 0)
            {
                return source.Substring(0, Place) + replace + source.Substring(Place + find.Length);
            }

            return source;
        }

        #endregion
    }
}
