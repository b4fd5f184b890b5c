using System;

namespace PM_App
{
    /// <summary>
    /// 列信息
    /// </summary>
    public class ColumnInfo
    {
        public string Name { get; set; }
        public Type DataType { get; set; }
        public bool AllowNull { get; set; }
        public bool IsPrimaryKey { get; set; }
    }
}
