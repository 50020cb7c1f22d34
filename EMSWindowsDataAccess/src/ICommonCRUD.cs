/*
 * Declares parameterised reads that return either a whole DataSet or a single object, plus a
 * replaceable IConnectionManager.
 */
using System.Collections.Generic;
using System.Data;
using evteZaWindows.Framework.Data.Sqlite;
using EMSWindowsPropertyLayer;

namespace EMSWindowsDataAccess
{
    public interface ICommonCRUD
    {
        DataSet GetData(string query, List<DatabaseParam> lstdbparam);
        object GetSingleRow(string query, List<DatabaseParam> lstdbparam);
        IConnectionManager ConnectionManager { get; set; }
    }
}
