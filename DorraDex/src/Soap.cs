/*
 * Posts a SOAP XML body over HTTP and keeps the reply text. Callers set Url, and optionally
 * Username and Password, then call SendRequest, then read the reply with GetResponse, which
 * returns null until a send has completed. Network and HTTP errors from SendRequest reach the
 * caller.
 */
using System.Net;
using System.IO;
using System.Text;
using System;

namespace DorraDex {

    public class Soap {

        private string url = null;
        private string response = null;
        private string username = "";
        private string password = "";

        public Soap() {
        }

        public string Url {
            get {
                return url;
            }
            set {
                url = value;
            }
        }

        public string Username {
            get {
                return username;
            }
            set {
                username = value;
            }
        }

        public string Password {
            get {
                return password;
            }
            set {
                password = value;
            }
        }

        public void SendRequest(string xml) {
            
            // set up the SOAP request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("SOAPAction", "");
            request.ContentType = "text/xml;charset=\"utf-8\"";
            // The byte count of the UTF-8 body, which matches the buffer written below.
            request.ContentLength = Encoding.UTF8.GetByteCount(xml);
            request.Accept = "text/xml";
            request.Method = "POST";
            // Credentials are attached only when a user name is set.
            if (username.Length > 0)
            {
                request.Credentials = new NetworkCredential(username, password);
            }
            request.KeepAlive = false;
            // The timeout is in milliseconds, so 5 seconds.
            request.Timeout = 5000;

            Stream requestStream = request.GetRequestStream();
            byte[] buffer = Encoding.UTF8.GetBytes(xml);

            IAsyncResult asyncWrite = requestStream.BeginWrite(buffer, 0, buffer.Length, null, null);

            // Waits for the write to finish right away, so the send runs synchronously.
            asyncWrite.AsyncWaitHandle.WaitOne();
            requestStream.EndWrite(asyncWrite);

            //send the request
            HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();

            // read the response
            StreamReader reader = new StreamReader(webResponse.GetResponseStream());
            // The whole reply body is stored as text for GetResponse.
            response = reader.ReadToEnd();
            webResponse.Close();
            reader.Dispose();
            reader.Close();
            request.Abort();
            requestStream.Dispose();
            requestStream.Close();
        }

        public string GetResponse() {
            return response;
        }


    }
}
