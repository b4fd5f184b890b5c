using System.Collections.Generic;
using System.Data;

namespace PM_App
{
    /// <summary>
    /// 数据库适配器接口
    /// </summary>
    public interface IDatabaseAdapter
    {
        string DatabaseType { get; }
        void OpenDatabase(string filePath);
        List<string> GetTableNames();
        DataTable GetTableData(string tableName);
        List<ColumnInfo> GetTableColumns(string tableName);
        void InsertRecord(string tableName, Dictionary<string, object> values);
        void InsertRecords(string tableName, List<Dictionary<string, object>> records);
        void UpdateRecord(string tableName, Dictionary<string, object> values, Dictionary<string, object> whereConditions);
        void DeleteRecord(string tableName, Dictionary<string, object> whereConditions);
        void ClearTable(string tableName);
        bool TestConnection();
        int BatchUpdateIndexes(string tableName, string idxColumnName, string pkColumnName, List<(object pkValue, int newIndex)> updates);
        void AddColumn(string tableName, string columnName, string columnType);
        void DropColumn(string tableName, string columnName);
        void SaveFromDataTable(string tableName, DataTable dataTable);
    }
}
