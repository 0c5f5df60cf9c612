/*
 * Agent description sent to the Service Center: OMInstallerService serializes it with
 * XmlSerializer, so each public property becomes an element of that name and renaming one changes
 * what the server receives.
 */
using System;

namespace LANRITOR.Business.Administration.Common
{
    public enum OMLType
    {
        MacDM
    }

    public class DeviceManager
    {
        #region Properties
        public Guid AgentGuid { get; set; }
        public Guid CustomerGuid { get; set; }
        public int MWExpertSystemPort { get; set; }
        public OMLType OMLType { get; set; }
        public string OSVersion { get; set; }
        public DateTime TimeOnAgent { get; set; }
        public string VarCode { get; set; }
        public string Version { get; set; }
        #endregion
    }
}
