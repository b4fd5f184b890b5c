using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PM_App.Tests
{
    public class Form1Tests
    {
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void Form1_ShowsEachTableInItsGridAndSavesAGridEdit()
        {
            string folder = Sheets.NewFolder();
            string itemPath = Sheets.Write(folder, "cfg_item.xls", Sheets.Items);
            Sheets.Write(folder, "cfg_monster.xls", Sheets.Items);
            Sheets.Write(folder, "cfg_magic.xls", Sheets.Magic);
            using (var form = new Form1(folder))
            {
                form.Show();
                var grids = new[] { "dataGridView1", "dataGridView2", "dataGridView3" }.Select(n => Find<DataGridView>(form, n)).ToList();
                Assert.Equal(new[] { "StdItems", "Monster", "Magic" }, grids.Select(g => ((DataTable)g.DataSource).TableName));
                Assert.Equal("木剑", grids[0].Rows[0].Cells["name"].Value);

                grids[0].Rows[0].Cells["price"].Value = "120";
                Find<Button>(form, "buttonSave").PerformClick();

                Assert.Equal("1,木剑,5000,3#1#10|3#1#5|3#3#2|,120", Sheets.Read(itemPath)[2]);
                form.Close();
            }
        }

        [Fact]
        public void ClosingForm1_WritesPendingChangesFromTheGridInHeaderOrder()
        {
            string folder = Sheets.NewFolder();
            string itemPath = Sheets.Write(folder, "cfg_item.xls", Sheets.Items);
            using (var form = new Form1(folder))
            {
                form.Show();
                Find<DataGridView>(form, "dataGridView1").Rows[0].Cells["name"].Value = "青铜剑";
                var manager = (DatabaseOperationManager)typeof(Form1).GetField("_manager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                manager.Adapter.UpdateRecord("StdItems", new Dictionary<string, object> { { "price", 100 } }, new Dictionary<string, object> { { "idx", 1 } });
                form.Close();
            }
            Assert.Equal(new[]
            {
                "// 物品表", "idx,name,duramax,attribute,price",
                "1,青铜剑,5000,3#1#15|3#3#2|,100",
                "2,铁剑,6000,3#3#4|3#4#9|,300",
                "3,布衣,6000,,50",
                "4,皮甲,3000,3#9#2|,80",
            }, Sheets.Read(itemPath));
        }
    }
}
