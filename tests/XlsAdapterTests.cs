using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PM_App.Tests
{
    public class XlsAdapterTests
    {
        private const string ItemHeader = "idx,name,duramax,attribute,price";

        // 皮甲的attribute单元格带映射表以外的属性ID 23
        private static readonly object[][] ItemsWithUnmappedId = Sheets.Items.Take(5).Concat(new[] { new object[] { 4, "皮甲", 3000, "3#9#2|3#23#7|", 80 } }).ToArray();

        private static XlsAdapter Open(string path)
        {
            var adapter = new XlsAdapter();
            adapter.OpenDatabase(path);
            return adapter;
        }

        private static Dictionary<string, object> Values(params object[] pairs)
        {
            var values = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                values[(string)pairs[i]] = pairs[i + 1];
            return values;
        }

        [Fact]
        public void OpenDatabase_LoadsServerFolderOrTheFolderOfOneFile()
        {
            string root = Sheets.NewFolder();
            string data = Directory.CreateDirectory(Path.Combine(root, "Mir200", "Envir", "data")).FullName;
            Sheets.Write(data, "cfg_item.xls", Sheets.Items);
            string magicPath = Sheets.Write(data, "cfg_magic.xls", Sheets.Magic);

            foreach (string path in new[] { root, magicPath })
            {
                using (var adapter = Open(path))
                {
                    Assert.Equal(new[] { "StdItems", "Magic" }, adapter.GetTableNames());
                    Assert.True(adapter.TestConnection());
                }
            }
        }

        [Fact]
        public void OpenDatabase_ErrorPaths()
        {
            string empty = Sheets.NewFolder();
            using (var adapter = new XlsAdapter())
            {
                Assert.Throws<ArgumentException>(() => adapter.OpenDatabase(""));
                Assert.Equal("路径不存在", Assert.Throws<FileNotFoundException>(() => adapter.OpenDatabase(Path.Combine(empty, "missing"))).Message);
                Assert.Contains("未能打开任何XLS文件", Assert.ThrowsAny<Exception>(() => adapter.OpenDatabase(empty)).Message);
                Assert.Throws<InvalidOperationException>(() => adapter.GetTableNames());
                Assert.Contains("未打开", Assert.Throws<InvalidOperationException>(() => adapter.GetTableData("Magic")).Message);
            }
        }

        [Fact]
        public void GetTableData_FindsHeaderBelowCommentAndUnpacksAttribute()
        {
            string folder = Sheets.NewFolder();
            Sheets.Write(folder, "cfg_item.xls", Sheets.Items);
            using (var adapter = Open(folder))
            {
                var table = adapter.GetTableData("StdItems");
                var names = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                Assert.Equal(new[] { "idx", "name", "duramax", "HP", "MP", "AC", "AC2", "MAC", "MAC2", "DC", "DC2",
                    "MC", "MC2", "SC", "SC2", "HIT", "SPEED", "price", "X15" }, names.Take(19));
                Assert.Equal(4, table.Rows.Count);
                var row = table.Rows[0];
                Assert.Equal("木剑", row["name"]);
                Assert.Equal("15", row["HP"]);
                Assert.Equal("2", row["DC"]);
                Assert.All(names.Skip(4).Where(n => n != "DC" && n != "price"), n => Assert.Equal("0", row[n]));
            }
        }

        [Fact]
        public void GeneratedAndRepeatedColumns_AreReadAndSavedUnderTheirOwnColumns()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", new[]
            {
                new object[] { "// 技能表" },
                new object[] { "idx", "name", null, "name" },
                new object[] { 1, "火球", "X", "火球2" },
                new object[] { 2, "雷电", null, "雷电2" },
            });
            using (var adapter = Open(folder))
            {
                var table = adapter.GetTableData("Magic");
                Assert.Equal(new[] { "idx", "name", "未定义3", "name_3" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new object[] { "1", "火球", "X", "火球2" }, table.Rows[0].ItemArray);
                Assert.Equal(new object[] { "2", "雷电", "", "雷电2" }, table.Rows[1].ItemArray);

                table.Rows[1]["未定义3"] = "Z";
                adapter.SaveFromDataTable("Magic", table);
                Assert.Equal(new[] { "// 技能表", "idx,name,,name", "1,火球,X,火球2", "2,雷电,Z,雷电2" }, Sheets.Read(path));
            }
        }

        [Fact]
        public void GetTableColumns_ListsHeaderCells()
        {
            string folder = Sheets.NewFolder();
            Sheets.Write(folder, "cfg_item.xls", Sheets.Items);
            using (var adapter = Open(folder))
                Assert.Equal(ItemHeader.Split(','), adapter.GetTableColumns("StdItems").Select(c => c.Name));
        }

        [Fact]
        public void InsertRecordAndInsertRecords_ReachTheFileOnDispose()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", Sheets.Magic);
            string itemPath = Sheets.Write(folder, "cfg_item.xls", Sheets.Items);
            using (var adapter = Open(folder))
            {
                adapter.InsertRecord("Magic", Values("idx", 5, "name", "e"));
                adapter.InsertRecords("Magic", new List<Dictionary<string, object>> { Values("idx", 6, "name", "f"), Values("name", "g", "level", 3) });
                adapter.InsertRecord("StdItems", Values("idx", 5, "name", "铜剑", "HP", "30", "DC", "3"));
                adapter.InsertRecords("StdItems", new List<Dictionary<string, object>> { Values("idx", 6, "MP", "7") });
            }
            Assert.Equal(new[] { "5,e", "6,f", ",g" }, Sheets.Read(path).Skip(5));
            Assert.Equal(new[] { "5,铜剑,,3#1#30|3#3#3|", "6,,,3#2#7|" }, Sheets.Read(itemPath).Skip(6));
        }

        [Fact]
        public void InsertRecord_IsSavedByTheTimerWithoutDispose()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", Sheets.Magic);
            var written = File.GetLastWriteTimeUtc(path);
            var adapter = Open(folder);
            adapter.InsertRecord("Magic", Values("idx", 5, "name", "e"));
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // 文件被定时保存改写之后才读取，读取时打开文件会使保存失败
                if (File.GetLastWriteTimeUtc(path) == written)
                    return false;
                try { return Sheets.Read(path).Contains("5,e"); }
                catch (Exception) { return false; }
            }, 5000));

            // 文件被占用时定时保存失败，更改仍待保存，释放时写入
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                adapter.InsertRecord("Magic", Values("idx", 6, "name", "f"));
                Thread.Sleep(500);
            }
            adapter.Dispose();
            Assert.Contains("6,f", Sheets.Read(path));
        }

        [Fact]
        public void UpdateRecord_WritesPlainColumnAndRebuildsAttribute()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_item.xls", ItemsWithUnmappedId);
            using (var adapter = Open(folder))
            {
                adapter.UpdateRecord("StdItems", Values("price", 120, "HP", "99"), Values("idx", 1));
                adapter.UpdateRecord("StdItems", Values("AC", "3"), Values("idx", 4));
            }
            Assert.Equal("1,木剑,5000,3#1#99|3#3#2|,120", Sheets.Read(path)[2]);
            Assert.Equal("4,皮甲,3000,3#9#3|3#23#7|,80", Sheets.Read(path)[5]);
        }

        [Fact]
        public void ClearTable_KeepsRowsUpToTheHeader()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_item.xls", Sheets.Items);
            using (var adapter = Open(folder))
                adapter.ClearTable("StdItems");
            Assert.Equal(new[] { "// 物品表", ItemHeader }, Sheets.Read(path));
        }

        [Fact]
        public void DeleteRecord_SavesAtOnceWithNoBlankRowsLeft()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", Sheets.Magic);
            using (var adapter = Open(folder))
            {
                adapter.DeleteRecord("Magic", Values("idx", 2));
                adapter.DeleteRecord("Magic", Values("idx", 3));
                Assert.Equal(new[] { "idx,name", "1,a", "4,d" }, Sheets.Read(path));
                Assert.Equal(2, adapter.GetTableData("Magic").Rows.Count);
            }
        }

        [Fact]
        public void XlsFileWithXlsxContent_OpensThroughFallbackAndDeletes()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", Sheets.Magic, xlsx: true);
            using (var adapter = Open(folder))
            {
                Assert.Equal(4, adapter.GetTableData("Magic").Rows.Count);
                adapter.DeleteRecord("Magic", Values("idx", 2));
                Assert.Equal(new[] { "idx,name", "1,a", "3,c", "4,d" }, Sheets.Read(path));
            }
        }

        [Fact]
        public void BatchUpdateIndexes_ReadsANumericHeaderCell()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", new[]
            {
                new object[] { "idx", "name", 1 },
                new object[] { 1, "a" },
                new object[] { 2, "b" },
            });
            using (var adapter = Open(folder))
            {
                Assert.Equal(1, adapter.BatchUpdateIndexes("Magic", "idx", "name", new List<(object, int)> { ("a", 9) }));
                Assert.Equal(new[] { "idx,name,1", "9,a", "2,b" }, Sheets.Read(path));
            }
        }

        [Fact]
        public void AddColumn_SavesAtOnce()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_magic.xls", Sheets.Magic);
            using (var adapter = Open(folder))
            {
                adapter.AddColumn("Magic", "level", "string");
                Assert.Equal(new[] { "idx,name,level", "1,a," }, Sheets.Read(path).Take(2));
            }
        }

        [Fact]
        public void DropColumn_SavesAtOnce()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_item.xls", Sheets.Items.Concat(new[] { new object[] { 5, "草鞋" } }).ToArray());
            using (var adapter = Open(folder))
            {
                adapter.DropColumn("StdItems", "attribute");
                Assert.Equal(new[] { "// 物品表", "idx,name,duramax,price", "1,木剑,5000,100", "2,铁剑,6000,300", "3,布衣,6000,50", "4,皮甲,3000,80", "5,草鞋" },
                    Sheets.Read(path));
            }
        }

        [Fact]
        public void SaveFromDataTable_WritesEditsDeletesAddsAndPacksStats()
        {
            string folder = Sheets.NewFolder();
            string path = Sheets.Write(folder, "cfg_item.xls", ItemsWithUnmappedId);
            using (var adapter = Open(folder))
            {
                var table = adapter.GetTableData("StdItems");
                table.Rows[1]["price"] = "120";
                table.Rows[1]["HP"] = "99";
                table.Rows[2].Delete();
                table.Rows[3]["HP"] = "1";
                var added = table.NewRow();
                added["idx"] = "7";
                added["name"] = "金剑";
                table.Rows.Add(added);

                adapter.SaveFromDataTable("StdItems", table);

                Assert.Equal(new[]
                {
                    "// 物品表", ItemHeader,
                    "1,木剑,5000,3#1#10|3#1#5|3#3#2|,100",
                    "2,铁剑,6000,3#1#99|3#3#4|3#4#9|,120",
                    "4,皮甲,3000,3#1#1|3#9#2|3#23#7|,80",
                    "7,金剑,,,",
                }, Sheets.Read(path));
            }
        }
    }
}
