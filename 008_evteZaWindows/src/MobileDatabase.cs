using System;
using System.Data;
using System.Xml;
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
        DateTime? GetLastNEMSISSuccessfulUpdate(Version version);
        void UpdateMobileExportStatus(DateTime updateTime, int success, Version version);
        DataTable GetServiceSettings();
        DataTable GetDataTable(string tableName);
    }

    public class MobileDataSet : IDisposable
    {
        public MobileDataSet(ulong prid, IConnectionManager connectionManager) { throw new NotImplementedException(); }
        public void ValidateChart() { throw new NotImplementedException(); }
        public string[] GetImageTables() { throw new NotImplementedException(); }
        public DataSet GetDataSet() { throw new NotImplementedException(); }
        public string GetUTCOffset() { throw new NotImplementedException(); }
        public void InitializeReporting() { throw new NotImplementedException(); }
        public ulong GetParentPRID() { throw new NotImplementedException(); }
        public DataTable GetPRMain() { throw new NotImplementedException(); }
        public DataTable LoadTableData(string tableName, ulong prid, string idType) { throw new NotImplementedException(); }
        public DataTable GetVitalsFirst() { throw new NotImplementedException(); }
        public DataTable GetVitalsLast() { throw new NotImplementedException(); }
        public DataSet GetViewData() { throw new NotImplementedException(); }
        public void AddAttributes(XmlDocument document) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}

namespace evteZaWindows.Framework.Data.Sqlite
{
    using evteZaWindows.Database;

    public class MobileDatabaseSQLite : IMobileDatabase
    {
        public MobileDatabaseSQLite(IConnectionManager connectionManager) { throw new NotImplementedException(); }
        public void Create(bool overwrite) { throw new NotImplementedException(); }
        public bool DatabaseExists() { throw new NotImplementedException(); }
        public void ThrowIfNotExists() { throw new NotImplementedException(); }
        public bool CheckPermission(int privilegeId, int userId) { throw new NotImplementedException(); }
        public bool ColumnExists(string tableName, string columnName) { throw new NotImplementedException(); }
        public void CreateColumn(string tableName, string columnName, string sqlType) { throw new NotImplementedException(); }
        public int GetServiceID() { throw new NotImplementedException(); }
        public int GetCommandID() { throw new NotImplementedException(); }
        public int GetRegionID() { throw new NotImplementedException(); }
        public void SetMachineId(string machineId) { throw new NotImplementedException(); }
        public string GetMachineId() { throw new NotImplementedException(); }
        public int GetLastUser() { throw new NotImplementedException(); }
        public int GetChartCount() { throw new NotImplementedException(); }
        public string GetLoginTime(int userId) { throw new NotImplementedException(); }
        public string GetLogoutTime(int userId) { throw new NotImplementedException(); }
        public string GetUsername(int userId) { throw new NotImplementedException(); }
        public string GetUsername(decimal userId) { throw new NotImplementedException(); }
        public string GetSecurePassword(decimal userId) { throw new NotImplementedException(); }
        public bool ChartExists(ulong prid) { throw new NotImplementedException(); }
        public string GetIdColumn(string tableName) { throw new NotImplementedException(); }
        public DataColumnCollection GetColumnsFromLocalTable(string tableName) { throw new NotImplementedException(); }
        public void ImportLocalDataFromTable(DataTable table) { throw new NotImplementedException(); }
        public void SpecialCaseCorrectTable(DataSet dataSet) { throw new NotImplementedException(); }
        public DataRow[] Lookup(string tableName, string filter) { throw new NotImplementedException(); }
        public DateTime? GetLastNEMSISSuccessfulUpdate(Version version) { throw new NotImplementedException(); }
        public void UpdateMobileExportStatus(DateTime updateTime, int success, Version version) { throw new NotImplementedException(); }
        public DataTable GetServiceSettings() { throw new NotImplementedException(); }
        public DataTable GetDataTable(string tableName) { throw new NotImplementedException(); }
    }
}
