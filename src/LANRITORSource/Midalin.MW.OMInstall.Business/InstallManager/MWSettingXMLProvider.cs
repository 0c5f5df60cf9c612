/*
 * Reads settings from the child elements of an XML file's root; MWTemplateInfoProvider is the same
 * reader under another type.
 */
using System.IO;
using System.Xml;

namespace Midalin.MW.OMInstall.Business.InstallManager
{
    // Settings kept as the child elements of an XML file's root: <MWSetting><CustomerGuid>…</CustomerGuid>…</MWSetting>
    public class MWSettingXMLProvider : IMWSettingProvider
    {
        private XmlDocument document = new XmlDocument();

        #region Constructors
        public MWSettingXMLProvider(string file)
        {
            // A missing file leaves the document empty, so every GetValue returns null; a
            // malformed file throws XmlException here.
            if (File.Exists(file))
            {
                this.document.Load(file);
            }
        }
        #endregion

        #region Public Methods
        public string GetValue(string name)
        {
            // Takes the first direct child of the root with exactly that name and returns its
            // text, or null when there is none.
            XmlElement entry = this.document.DocumentElement == null ? null : this.document.DocumentElement[name];
            return entry == null ? null : entry.InnerText;
        }
        #endregion
    }

    public class MWTemplateInfoProvider : MWSettingXMLProvider
    {
        #region Constructors
        public MWTemplateInfoProvider(string file)
            : base(file)
        {
        }
        #endregion
    }
}
