/*
 * Declares the contract for the local chart database: making and checking the store, reading
 * users, permissions, service ids and charts, changing local table schemas, importing downloaded
 * tables and recording NEMSIS download results. DatabaseExists and ThrowIfNotExists report whether
 * Create has already made the store.
 */
using System;
using System.Data;
using evteZaWindows.Framework.Data.Sqlite;

namespace evteZaWindows.Database
{
    public interface IMobileDatabase
    {
        void Create(bool overwrite);
        bool DatabaseExists();
        void ThrowIfNotExists();
        bool CheckPermission(int privilegeId, int userId);
        bool ColumnExists(string tableName, string columnName);
        void CreateColumn(string tableName, string columnName, string sqlType);
        int GetServiceID();
        int GetCommandID();
        int GetRegionID();
        void SetMachineId(string machineId);
        string GetMachineId();
        int GetLastUser();
        int GetChartCount();
        string GetLoginTime(int userId);
        string GetLogoutTime(int userId);
        string GetUsername(int userId);
        bool ChartExists(ulong prid);
        string GetIdColumn(string tableName);
        DataColumnCollection GetColumnsFromLocalTable(string tableName);
        void ImportLocalDataFromTable(DataTable table);
        void SpecialCaseCorrectTable(DataSet dataSet);
        DataRow[] Lookup(string tableName, string filter);
        /// <summary>
        /// The version picks which download's status is read or recorded; the SQLite implementation
        /// reads any version when it is null.
        /// </summary>
        DateTime? GetLastNEMSISSuccessfulUpdate(Version version);
        void UpdateMobileExportStatus(DateTime updateTime, int success, Version version);
        DataTable GetServiceSettings();
        DataTable GetDataTable(string tableName);
    }
}
