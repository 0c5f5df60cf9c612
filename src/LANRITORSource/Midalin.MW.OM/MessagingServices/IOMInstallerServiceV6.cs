/*
 * Service Center registration calls, implemented over HTTP by OMInstallerService and handed out by
 * OMAdminProxy.
 */
using LANRITOR.Business.Administration.Common;
using Midalin.MW.OM.MessagingServices.DataModels;

namespace Midalin.MW.OM.MessagingServices
{
    public interface IOMInstallerServiceV6
    {
        SCRegistrationResponse RegisterAgent(DeviceManager device);
        SCRegistrationResponse ReRegisterAgent(DeviceManager device);
    }
}
