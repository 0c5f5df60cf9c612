/*
 * Posts XML to the Service Center and turns replies into SCRegistrationResponse objects;
 * InstallManagerBase also calls Post directly for status and uninstall messages.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using LANRITOR.Business.Administration.Common;
using Midalin.MW.OM.MessagingServices.DataModels;

namespace Midalin.MW.OM.MessagingServices
{
    // The Service Center's installer service over HTTP: each call posts XML to <service URL>/<call name>.
    public class OMInstallerService : IOMInstallerServiceV6
    {
        private string url;

        #region Constructors
        public OMInstallerService(string url)
        {
            this.url = url;
        }
        #endregion

        #region Public Methods
        public SCRegistrationResponse RegisterAgent(DeviceManager device)
        {
            return this.Call("RegisterAgent", device);
        }

        public SCRegistrationResponse ReRegisterAgent(DeviceManager device)
        {
            return this.Call("ReRegisterAgent", device);
        }

        public static string Post(string url, string call, string xml)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                return client.UploadString(url.TrimEnd('/') + "/" + call, xml);
            }
        }
        #endregion

        #region Private Methods
        private SCRegistrationResponse Call(string call, DeviceManager device)
        {
            StringBuilder xml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            // A StringBuilder-backed writer would declare utf-16, which would contradict the UTF-8
            // body that Post sends.
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                new XmlSerializer(typeof(DeviceManager)).Serialize(writer, device);
            }

            string response = Post(this.url, call, xml.ToString());
            // A reply whose XML does not match SCRegistrationResponse makes Deserialize throw
            // InvalidOperationException.
            return (SCRegistrationResponse)new XmlSerializer(typeof(SCRegistrationResponse)).Deserialize(new StringReader(response));
        }
        #endregion
    }
}
