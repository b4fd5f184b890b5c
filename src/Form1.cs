using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace PM_App
{
    /// <summary>
    /// 主窗体：三个表格分别显示 StdItems、Monster、Magic
    /// </summary>
    public class Form1 : Form
    {
        // XlsAdapter.GetCurrentDataTable 按字段名读取这三个表格
        private DataGridView dataGridView1;
        private DataGridView dataGridView2;
        private DataGridView dataGridView3;
        private TabControl tabControl1;
        private Button buttonOpen;
        private Button buttonSave;
        private Label labelStatus;

        private readonly DatabaseOperationManager _manager = new DatabaseOperationManager();
        private readonly Dictionary<string, DataGridView> _grids;
        private readonly string _startPath;

        public Form1(string startPath = null)
        {
            InitializeComponent();
            _grids = new Dictionary<string, DataGridView>
            {
                { "StdItems", dataGridView1 },
                { "Monster", dataGridView2 },
                { "Magic", dataGridView3 }
            };
            _startPath = startPath;
        }

        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView { Name = "dataGridView1", Dock = DockStyle.Fill };
            dataGridView2 = new DataGridView { Name = "dataGridView2", Dock = DockStyle.Fill };
            dataGridView3 = new DataGridView { Name = "dataGridView3", Dock = DockStyle.Fill };
            tabControl1 = new TabControl { Name = "tabControl1", Dock = DockStyle.Fill };
            tabControl1.TabPages.Add(CreateTabPage("物品 (StdItems)", dataGridView1));
            tabControl1.TabPages.Add(CreateTabPage("怪物 (Monster)", dataGridView2));
            tabControl1.TabPages.Add(CreateTabPage("技能 (Magic)", dataGridView3));

            buttonOpen = new Button { Name = "buttonOpen", Text = "打开", AutoSize = true };
            buttonOpen.Click += buttonOpen_Click;
            buttonSave = new Button { Name = "buttonSave", Text = "保存数据", AutoSize = true };
            buttonSave.Click += buttonSave_Click;
            labelStatus = new Label { Name = "labelStatus", AutoSize = true, Padding = new Padding(0, 8, 0, 0) };

            var toolPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            toolPanel.Controls.AddRange(new Control[] { buttonOpen, buttonSave, labelStatus });

            Controls.Add(tabControl1);
            Controls.Add(toolPanel);
            ClientSize = new System.Drawing.Size(1000, 600);
            Text = "PM_App 数据表编辑器";
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
        }

        private static TabPage CreateTabPage(string text, DataGridView grid)
        {
            var page = new TabPage(text);
            page.Controls.Add(grid);
            return page;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_startPath))
                OpenPath(_startPath);
        }

        private void buttonOpen_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择服务端文件夹" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenPath(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// 打开服务端文件夹或 .xls 文件，并把每个已加载的表显示在对应的表格中
        /// </summary>
        private void OpenPath(string path)
        {
            try
            {
                var adapter = _manager.Open(path);
                foreach (var grid in _grids.Values)
                    grid.DataSource = null;
                foreach (var tableName in adapter.GetTableNames())
                    _grids[tableName].DataSource = adapter.GetTableData(tableName);
                labelStatus.Text = path;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            try
            {
                foreach (var pair in _grids)
                {
                    if (pair.Value.DataSource is DataTable table)
                    {
                        pair.Value.EndEdit();
                        BindingContext[table].EndCurrentEdit();
                        _manager.Adapter.SaveFromDataTable(pair.Key, table);
                        table.AcceptChanges();
                    }
                }
                labelStatus.Text = "保存完成";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 窗体仍在 OpenForms 中，释放时可从表格取得未保存的更改
            _manager.Dispose();
        }
    }
}
