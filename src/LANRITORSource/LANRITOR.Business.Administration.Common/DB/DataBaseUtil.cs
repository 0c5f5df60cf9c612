/*
 * Reads the site GUID from the MWConfig row SiteGuid: no row or an empty value gives Guid.Empty,
 * and malformed text throws FormatException.
 */
using System;

using Midalin.MW.OM.DataAccess;

namespace LANRITOR.Business.Administration.Common.DB
{
    public static class DataBaseUtil
    {
        public const string SiteGuidEntry = "SiteGuid";

        #region Static Methods
        public static Guid GetSiteGUID()
        {
            string siteGuid = OMCommonDataProvider.GetValueFromMWConfig(SiteGuidEntry);
            return string.IsNullOrEmpty(siteGuid) ? Guid.Empty : new Guid(siteGuid);
        }
        #endregion
    }
}
