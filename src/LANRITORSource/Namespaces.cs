// Namespaces that MacDMInstaller.cs imports and that hold no type of their own in this program.
namespace Midalin.MW.OM.DataAccess.MWData
{
}

namespace Midalin.MW.Install.Business.PreUpgrade
{
}

namespace LANRITOR.Business.Administration.Common.Install
{
}
