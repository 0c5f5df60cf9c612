/*
 * Registration reply read by XmlSerializer; the constructor's empty list keeps ErrorMessages
 * non-null when the reply has no such element.
 */
using System.Collections.Generic;

namespace Midalin.MW.OM.MessagingServices.DataModels
{
    public class SCRegistrationResponse
    {
        #region Constructors
        public SCRegistrationResponse()
        {
            this.ErrorMessages = new List<string>();
        }
        #endregion

        #region Properties
        public bool Success { get; set; }
        public List<string> ErrorMessages { get; set; }
        #endregion
    }
}
