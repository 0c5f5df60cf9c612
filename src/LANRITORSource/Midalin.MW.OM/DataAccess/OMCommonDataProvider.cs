/*
 * Name/value access to the MWConfig table through the database SqlHelperGeneric currently points
 * at.
 */
using LANRITOR.DataAccess.Sql;

namespace Midalin.MW.OM.DataAccess
{
    public static class OMCommonDataProvider
    {
        #region Static Methods
        public static void SetValueInMWConfig(string name, string value)
        {
            // Tries UPDATE first and INSERTs only when it changed zero rows.
            if (SqlHelperGeneric.ExecuteNonQuery("UPDATE MWConfig SET Value = @p1 WHERE Name = @p0", name, value) == 0)
            {
                SqlHelperGeneric.ExecuteNonQuery("INSERT INTO MWConfig (Name, Value) VALUES (@p0, @p1)", name, value);
            }
        }

        public static string GetValueFromMWConfig(string name)
        {
            // A missing row or a NULL Value gives null, because 'as string' maps both null and
            // DBNull to null.
            return SqlHelperGeneric.ExecuteScalar("SELECT Value FROM MWConfig WHERE Name = @p0", name) as string;
        }
        #endregion
    }
}
