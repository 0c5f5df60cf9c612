/*
 * Reads the uninstall password from OmDesktop.xml in the given directory.
 */
using System.IO;
using System.Xml;

namespace Midalin.MW.OM.Utils
{
    public static class BrandingUtil
    {
        #region Static Methods
        // OmDesktop.xml: <OmDesktop><UninstallPassword>…</UninstallPassword></OmDesktop>
        public static string ReadOmDesktopXmlAndExtractUninstallPassword(string binDir)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(binDir, "OmDesktop.xml"));
            // A missing UninstallPassword element gives a NullReferenceException; a missing file
            // throws from Load.
            return doc.DocumentElement["UninstallPassword"].InnerText;
        }
        #endregion
    }
}
