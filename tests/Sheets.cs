using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PM_App.Tests
{
    /// <summary>
    /// 在临时文件夹中生成小工作簿，并把文件内容读回为 "单元格,单元格" 形式的行
    /// </summary>
    internal static class Sheets
    {
        public static readonly object[][] Items =
        {
            new object[] { "// 物品表" },
            new object[] { "idx", "name", "duramax", "attribute", "price" },
            new object[] { 1, "木剑", 5000, "3#1#10|3#1#5|3#3#2|", 100 },
            new object[] { 2, "铁剑", 6000, "3#3#4|3#4#9|", 300 },
            new object[] { 3, "布衣", 6000, null, 50 },
            new object[] { 4, "皮甲", 3000, "3#9#2|", 80 },
        };

        public static readonly object[][] Magic =
        {
            new object[] { "idx", "name" },
            new object[] { 1, "a" },
            new object[] { 2, "b" },
            new object[] { 3, "c" },
            new object[] { 4, "d" },
        };

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pm_app_" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>写入单个工作表：数字为数值单元格，null 不建单元格；xlsx 为 true 时写入 xlsx 内容</summary>
        public static string Write(string folder, string fileName, object[][] rows, bool xlsx = false)
        {
            IWorkbook workbook = xlsx ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Sheet1");
            for (int i = 0; i < rows.Length; i++)
            {
                var row = sheet.CreateRow(i);
                for (int j = 0; j < rows[i].Length; j++)
                {
                    if (rows[i][j] is int number)
                        row.CreateCell(j).SetCellValue(number);
                    else if (rows[i][j] is string text)
                        row.CreateCell(j).SetCellValue(text);
                }
            }
            string path = Path.Combine(folder, fileName);
            using (var stream = File.Create(path))
                workbook.Write(stream);
            return path;
        }

        public static List<string> Read(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var sheet = WorkbookFactory.Create(stream).GetSheetAt(0);
                var rows = new List<string>();
                for (int i = 0; i <= sheet.LastRowNum; i++)
                {
                    var row = sheet.GetRow(i);
                    rows.Add(row == null ? "(null)" : string.Join(",",
                        Enumerable.Range(0, Math.Max((int)row.LastCellNum, 0)).Select(j => row.GetCell(j)?.ToString() ?? "")));
                }
                return rows;
            }
        }
    }
}
