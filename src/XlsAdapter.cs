/*
 * Exposes three spreadsheet files, one per table, as database tables through NPOI, holding each
 * parsed workbook in memory under its table name together with its file path. OpenDatabase picks a
 * folder and LoadAllXlsFiles parses whichever mapped files exist; the table operations then locate
 * the header row with FindHeaderRowIndex and work on the first sheet only. GetTableData turns the
 * rows below the header into a string DataTable and, for StdItems and Monster, unpacks the packed
 * attribute cell into one column per mapped stat, while the write paths pack those stats back. Row
 * inserts, updates and clears only mark the table pending and arm a 100 ms one-shot timer; its
 * callback rewrites pending sheets from grid data that GetCurrentDataTable reads off an open form
 * named Form1 by reflection. Deletes, index updates, column changes and SaveFromDataTable instead
 * write the file at once and reload the workbook from disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace PM_App
{
    /// <summary>
    /// XLS/XLSX 数据库适配器 - 支持 Excel 文件
    /// </summary>
    public class XlsAdapter : IDatabaseAdapter, IDisposable
    {
        // 多工作簿支持 - 每个表对应一个XLS文件
        private Dictionary<string, IWorkbook> _workbooks = new Dictionary<string, IWorkbook>();
        /// <summary>
        /// Full path each table was loaded from, keyed like _workbooks; every immediate write,
        /// SaveWorkbook and ReloadWorkbook look the path up here, so a table held in _workbooks
        /// must also have an entry here.
        /// </summary>
        private Dictionary<string, string> _filePaths = new Dictionary<string, string>();
        /// <summary>
        /// Folder the mapped files were loaded from, set by OpenDatabase in both folder mode and
        /// single-file mode.
        /// </summary>
        private string _baseDirectory;
        /// <summary>
        /// Set by OnDataChanged when a row change is pending. SaveWorkbook clears it before writing
        /// and sets it again if a table fails, the immediate-write paths clear it once no table is
        /// pending, and Dispose uses it to decide on a final save.
        /// </summary>
        private bool _dataChanged;
        /// <summary>
        /// One-shot save timer whose callback is SaveWorkbook; as a System.Threading.Timer it fires
        /// on a thread-pool thread, so SaveWorkbook can run alongside calls from other threads, and
        /// the save path takes _saveLock.
        /// </summary>
        private System.Threading.Timer _saveTimer;

        // 表名到文件名的映射
        private readonly Dictionary<string, string> _tableToFileMapping = new Dictionary<string, string>
        {
            { "StdItems", "cfg_item.xls" },
            { "Monster", "cfg_monster.xls" },
            { "Magic", "cfg_magic.xls" }
        };

        // 增量更新追踪 - 记录哪些表需要保存
        private HashSet<string> _modifiedTables = new HashSet<string>();
        /// <summary>
        /// Guards _modifiedTables and _dataChanged while SaveWorkbook writes and while the
        /// immediate-write paths drop a table from the pending set.
        /// </summary>
        private readonly object _saveLock = new object();

        // MirServer属性ID到字段名的映射
        private static readonly Dictionary<int, string> _attributeIdToFieldName = new Dictionary<int, string>
        {
            { 1, "HP" },    // 血量
            { 2, "MP" },    // 魔量
            { 3, "DC" },    // 最小攻击
            { 4, "DC2" },   // 最大攻击
            { 5, "MC" },    // 最小魔法
            { 6, "MC2" },   // 最大魔法
            { 7, "SC" },    // 最小道术
            { 8, "SC2" },   // 最大道术
            { 9, "AC" },    // 最小防御
            { 10, "AC2" },  // 最大防御
            { 11, "MAC" },  // 最小魔御
            { 12, "MAC2" }, // 最大魔御
            { 13, "HIT" },  // 命中
            { 14, "SPEED" }, // 敏捷
            { 15, "X15" },  // 幸运
            { 16, "X16" },  // 诅咒
            { 17, "X17" },  // 精准
            { 18, "X18" },  // 神圣
            { 19, "X19" },  // 强度
            { 20, "X20" },  // 韧性
            { 21, "X21" },  // 狂暴
            { 22, "X22" },  // 美眉
            { 25, "X25" },  // 准确
            { 26, "X26" },  // 物免
            { 27, "X27" },  // 隔挡
            { 28, "X28" },  // 魔免
            { 29, "X29" },  // 魔法躲避
            { 30, "X30" },  // 中毒躲避
            { 31, "X31" },  // 幸运一击
            { 32, "X32" },  // 魔屏
            { 38, "X38" },  // 加绿防
            { 39, "LUCK" }  // 幸运
        };

        // 基本属性字段（需要根据属性ID映射到MirServer字段）
        private static readonly string[] _basicAttributeFields = new string[]
        {
            "HP", "MP", "AC", "AC2", "MAC", "MAC2", "DC", "DC2", "MC", "MC2", "SC", "SC2", "HIT", "SPEED"
        };

        // 扩展属性字段（不需要映射，保持原值）
        private static readonly string[] _extendedAttributeFields = new string[]
        {
            "X15", "X16", "X17", "X18", "X19", "X20", "X21", "X22", "X25", "X26", "X27", "X28", 
            "X29", "X30", "X31", "X32", "X38", "LUCK"
        };

        public XlsAdapter()
        {
            _workbooks = new Dictionary<string, IWorkbook>();
            _filePaths = new Dictionary<string, string>();
            _dataChanged = false;
            // Due time and period are both Timeout.Infinite, so the timer starts disarmed and,
            // once OnDataChanged arms it, fires once per arming instead of repeating.
            _saveTimer = new System.Threading.Timer(_ => SaveWorkbook(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// 数据库类型标识
        /// </summary>
        public string DatabaseType => "XLS";

        /// <summary>
        /// 打开 XLS/XLSX 文件或文件夹
        /// </summary>
        /// <param name="filePath">文件路径或文件夹路径</param>
        public void OpenDatabase(string filePath)
        {
            // A null or empty path is rejected before any file-system probe; a whitespace-only
            // path passes this check and ends in the FileNotFoundException below.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("文件路径不能为空", nameof(filePath));

            // 判断是文件夹还是文件
            if (Directory.Exists(filePath))
            {
                // 文件夹模式：加载 Mir200/Envir/data 目录下的所有XLS文件
                _baseDirectory = FindXlsDirectory(filePath);
                // FindXlsDirectory falls back to the given folder when no candidate subfolder
                // holds a mapped file, so a wrong folder surfaces as the nothing-loaded exception
                // from LoadAllXlsFiles rather than here.
                LoadAllXlsFiles(_baseDirectory);
            }
            else if (File.Exists(filePath))
            {
                // 单文件模式：加载该文件所在目录下的所有XLS文件
                _baseDirectory = Path.GetDirectoryName(filePath);
                // Only the file's folder is kept; that folder is then scanned for the three mapped
                // file names, so the chosen file itself is loaded only if its name is one of them.
                LoadAllXlsFiles(_baseDirectory);
            }
            else
            {
                // Reached for a path that is neither an existing folder nor an existing file.
                throw new FileNotFoundException("路径不存在", filePath);
            }
        }
        
        /// <summary>
        /// 加载目录下的所有XLS文件
        /// </summary>
        private void LoadAllXlsFiles(string directory)
        {
            // Each mapped table is loaded on its own: a missing file is logged and skipped, and a
            // file neither parser can read is logged by the outer catch and skipped, so the result
            // may hold one, two or all three tables. Example: a folder holding only cfg_item.xls
            // yields just StdItems.
            foreach (var mapping in _tableToFileMapping)
            {
                string tableName = mapping.Key;
                string fileName = mapping.Value;
                string fullPath = Path.Combine(directory, fileName);

                try
                {
                    if (File.Exists(fullPath))
                    {
                        IWorkbook workbook = null;
                        // Lowercased so ".XLS" selects the same parser as ".xls".
                        string extension = Path.GetExtension(fullPath).ToLower();

                        // 尝试按扩展名打开文件，失败则尝试另一种格式
                        try
                        {
                            // FileShare.ReadWrite lets the file be opened while another process
                            // holds it open for writing; the stream is disposed once the
                            // constructor returns, and the workbook object is used after that.
                            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // ".xls" selects the binary HSSF parser and any other extension
                                // the OOXML XSSF parser; example: cfg_monster.xls goes to
                                // HSSFWorkbook.
                                workbook = extension == ".xls"
                                    ? (IWorkbook)new HSSFWorkbook(stream)
                                    : (IWorkbook)new XSSFWorkbook(stream);
                            }
                        }
                        catch (Exception ex)
                        {
                            // 如果按扩展名打开失败，尝试另一种格式
                            try
                            {
                                // Second attempt with the other parser, for a file whose content
                                // does not match its extension, such as OOXML content saved under
                                // a .xls name.
                                using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    workbook = extension == ".xls"
                                        ? (IWorkbook)new XSSFWorkbook(stream)
                                        : (IWorkbook)new HSSFWorkbook(stream);
                                }
                            }
                            catch (Exception)
                            {
                                // Carries the first parser's exception as the inner exception; the
                                // outer catch logs only the message and moves on to the next
                                // table, so this never reaches the caller of OpenDatabase.
                                throw new Exception($"无法打开 {fileName}，请检查文件格式是否正确", ex);
                            }
                        }

                        if (workbook != null)
                        {
                            // Indexer assignment, so opening again replaces an earlier workbook
                            // and path for the same table instead of throwing on a duplicate key.
                            _workbooks[tableName] = workbook;
                            _filePaths[tableName] = fullPath;
                            System.Diagnostics.Debug.WriteLine($"成功加载: {tableName} <- {fileName}");
                        }
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"文件不存在: {fullPath}");
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"加载 {fileName} 失败: {ex.Message}");
                    // 继续加载其他文件
                }
            }

            // Thrown only when not a single workbook is held after all three mappings were tried.
            if (_workbooks.Count == 0)
            {
                throw new Exception($"未能打开任何XLS文件，目录: {directory}");
            }
        }

        /// <summary>
        /// 获取所有表名
        /// </summary>
        public List<string> GetTableNames()
        {
            // The names returned are only the tables whose file loaded, so a caller may see fewer
            // than the three mapped names.
            if (_workbooks == null || _workbooks.Count == 0)
                throw new InvalidOperationException("工作簿未打开");

            // 返回所有已加载的表名（每个XLS文件对应一个表）
            return _workbooks.Keys.ToList();
        }

        /// <summary>
        /// 获取表数据
        /// </summary>
        public DataTable GetTableData(string tableName)
        {
            // Builds an all-string DataTable: one column per non-empty header cell, or per empty
            // header cell that has data in the next nine rows, renamed on duplicates, with the
            // attribute column replaced by virtual stat columns for StdItems and Monster. Each
            // data row is then copied cell by cell through the sheet-index-to-name map, and its
            // attribute cell is parsed into the stat columns.
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                var workbook = _workbooks[tableName];
                // 每个XLS文件只有一个sheet（索引0）
                var sheet = workbook.GetSheetAt(0);
                // 创建DataTable存储数据，直接使用tableName作为DataTable的名称
                var dataTable = new DataTable(tableName);

                // 智能查找表头行：先找到表头行，再从下一行开始读取数据
                int headerRowIndex = FindHeaderRowIndex(sheet);
                // FindHeaderRowIndex returns 0 when no early row looks like a header, so such a
                // sheet uses its first row as the header.
                var headerRow = sheet.GetRow(headerRowIndex);
                // GetRow yields null for a row that was never written, which gives a table with no
                // columns and no rows.
                if (headerRow == null)
                    return dataTable; // 空表

                // 按列名读取，确保正确对齐数据
                int attributeColumnIndex = -1; // attribute列的索引
                // This and expColumnIndex hold DataTable column positions at the moment the column
                // was added, not sheet indices, because they serve as insertion points for the
                // stat columns. Example: if duramax is the third column kept, the value is 2.
                int duramaxColumnIndex = -1; // duramax列的索引（用于对齐）
                int expColumnIndex = -1; // exp列的索引（用于对齐）
                // Sheet column index to final DataTable column name; the row loop relies on it so
                // renamed columns such as 未定义N or name_N still receive the right cells.
                var columnNames = new Dictionary<int, string>(); // 表格列索引 -> DataTable列名

                // NPOI's LastCellNum is one past the last cell index, so j covers every header
                // cell; a row with no cells reports -1 and the loop does not run.
                for (var j = 0; j < headerRow.LastCellNum; j++)
                {
                    var cell = headerRow.GetCell(j);
                    string columnName = cell != null ? GetCellValue(cell) : string.Empty;

                    // 如果是空列，检查是否在数据中也有值
                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        // 检查后续几行数据中是否有值
                        bool hasDataInColumn = false;
                        // Looks at no more than the nine rows after the header and stops at the
                        // sheet's last row. Example: a header at row 2 means rows 3 through 11 are
                        // probed.
                        for (var checkRow = headerRowIndex + 1; checkRow <= sheet.LastRowNum && checkRow < headerRowIndex + 10; checkRow++)
                        {
                            var dataRowCheck = sheet.GetRow(checkRow);
                            if (dataRowCheck != null)
                            {
                                var cellCheck = dataRowCheck.GetCell(j);
                                if (cellCheck != null && !string.IsNullOrWhiteSpace(GetCellValue(cellCheck)))
                                {
                                    hasDataInColumn = true;
                                    break;
                                }
                            }
                        }

                        // 如果表头为空但数据中有值，为这一列生成一个名称
                        if (hasDataInColumn)
                        {
                            // Named from the 1-based position: an empty header at j = 4 becomes
                            // 未定义5, the same name GetTableColumns and
                            // IncrementalUpdateFromDataTable give it.
                            columnName = $"未定义{j + 1}";
                        }
                        else
                        {
                            continue; // 跳过真正的空列
                        }
                    }

                    // 处理重复列名：如果已存在，添加列索引后缀
                    if (dataTable.Columns.Contains(columnName))
                    {
                        // The suffix is the 0-based sheet index, so a second "name" at j = 5
                        // becomes name_5; IncrementalUpdateFromDataTable builds the same names
                        // when mapping back.
                        columnName = $"{columnName}_{j}";
                    }

                    // 如果是attribute列，记录索引但不添加到列名列表（将在后续处理）
                    if (columnName.Equals("attribute", StringComparison.OrdinalIgnoreCase))
                    {
                        // No DataTable column is created and the index stays out of columnNames;
                        // the raw text is read per row and expanded into the stat columns.
                        attributeColumnIndex = j; // 记录attribute列的索引
                        continue; // 不添加到columnNames列表，稍后会被基本属性和扩展属性替换
                    }

                    // 记录duramax和exp列的索引（用于后续对齐）
                    if (columnName.Equals("duramax", StringComparison.OrdinalIgnoreCase))
                    {
                        // 使用DataTable的列数作为索引（第一个添加新列时的索引）
                        duramaxColumnIndex = dataTable.Columns.Count;
                    }
                    // When both duramax and exp are present, the insertion point below uses
                    // duramax.
                    if (columnName.Equals("exp", StringComparison.OrdinalIgnoreCase))
                    {
                        // 使用DataTable的列数作为索引（第一个添加新列时的索引）
                        expColumnIndex = dataTable.Columns.Count;
                    }

                    // Sheet indices are unique, so Add never meets a duplicate key here.
                    columnNames.Add(j, columnName);
                    dataTable.Columns.Add(columnName, typeof(string));
                }

                // 如果找到了attribute列，根据表名添加相应的虚拟列
                if (attributeColumnIndex >= 0)
                {
                    // StdItems和Monster表：添加基本属性和扩展属性
                    if (tableName.Equals("Monster", StringComparison.OrdinalIgnoreCase) ||
                        tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase))
                    {
                        // 在正确的位置插入basic attributes，确保数据正确对齐
                        // 如果有duramax和exp列，在它们之后插入；否则在最后
                        int insertStartIndex;
                        // Example: columns idx, name, duramax with duramax at position 2 give
                        // insertStartIndex 3; HP goes to 3, MP to 4 and so on, keeping the
                        // _basicAttributeFields order, and any real columns after duramax move
                        // right.
                        if (duramaxColumnIndex >= 0)
                        {
                            insertStartIndex = duramaxColumnIndex + 1; // 在duramax之后插入
                        }
                        else if (expColumnIndex >= 0)
                        {
                            insertStartIndex = expColumnIndex + 1; // 在exp之后插入
                        }
                        else
                        {
                            insertStartIndex = dataTable.Columns.Count; // 在最后插入
                        }

                        // 添加基本属性列
                        foreach (string basicField in _basicAttributeFields)
                        {
                            // A stat that already exists as a real header column is not added
                            // again; that column keeps its sheet value unless the parsed attribute
                            // overwrites it below.
                            if (!dataTable.Columns.Contains(basicField))
                            {
                                // 在指定位置插入基本属性列
                                var newColumn = new DataColumn(basicField, typeof(string));
                                dataTable.Columns.Add(newColumn);
                                // Added at the end first, then moved; SetOrdinal shifts the
                                // columns at and after the target position one place right.
                                newColumn.SetOrdinal(insertStartIndex);
                                insertStartIndex++;
                            }
                        }

                        // 扩展属性添加在最后
                        foreach (string extField in _extendedAttributeFields)
                        {
                            // Extended stats are appended after every real column.
                            if (!dataTable.Columns.Contains(extField))
                            {
                                dataTable.Columns.Add(extField, typeof(string));
                            }
                        }
                    }
                    // 其他表：不添加属性列
                }

                // 从真实的表头行之后开始读取数据行（跳过注释行）
                int lastRowIndex = sheet.LastRowNum;
                // Rows never written come back null and are skipped, so DataTable row k need not
                // be sheet row header + 1 + k when the sheet has gaps.
                for (var i = headerRowIndex + 1; i <= lastRowIndex; i++)
                {
                    var dataRow = sheet.GetRow(i);
                    if (dataRow == null) continue;

                    var row = dataTable.NewRow();
                    string attributeValue = string.Empty; // 存储attribute列的值
                    for (var j = 0; j < headerRow.LastCellNum; j++)
                    {
                        var headerCell = headerRow.GetCell(j);
                        // The raw header text is read again only to spot the attribute column; a
                        // null header cell gets a placeholder that can never equal attribute.
                        // Every other value is placed through columnNames, so columns dropped in
                        // the header pass are ignored.
                        string columnName = headerCell != null ? GetCellValue(headerCell) : $"列{j + 1}";

                        // 如果是attribute列，暂时跳过（后续会解析并填充到基本属性和扩展属性中）
                        if (columnName.Equals("attribute", StringComparison.OrdinalIgnoreCase))
                        {
                            var cell = dataRow.GetCell(j);
                            attributeValue = cell != null ? GetCellValue(cell) : string.Empty;
                            continue;
                        }

                        // 使用表头循环为该列取的名称（未定义N、name_N 等）
                        if (columnNames.TryGetValue(j, out columnName))
                        {
                            var cell = dataRow.GetCell(j);
                            string cellValue = cell != null ? GetCellValue(cell) : string.Empty;
                            row[columnName] = cellValue;
                        }
                    }

                    // 对于StdItems和Monster表：从attribute列解析属性值并填充
                    if (attributeColumnIndex >= 0 && 
                        (tableName.Equals("Monster", StringComparison.OrdinalIgnoreCase) || 
                         tableName.Equals("StdItems", StringComparison.OrdinalIgnoreCase)))
                    {
                        // 先将所有basic和extended属性列设为默认值"0"
                        foreach (string fieldName in _attributeIdToFieldName.Values)
                        {
                            // Every stat column starts as "0" unless a real header column of that
                            // name already filled it, so a row without an attribute value shows
                            // zeros rather than empty strings.
                            if (dataTable.Columns.Contains(fieldName))
                            {
                                if (string.IsNullOrEmpty(row[fieldName]?.ToString()))
                                {
                                    row[fieldName] = "0";
                                }
                            }
                        }
                        
                        // 然后解析attribute列并填充属性值
                        if (!string.IsNullOrEmpty(attributeValue))
                        {
                            // Repeated ids in the cell are summed by ParseAttributeField, and ids
                            // outside the map are left out of the view.
                            var parsedAttributes = ParseAttributeField(attributeValue);
                            
                            // 将解析到的属性值填充到对应列
                            foreach (var kvp in parsedAttributes)
                            {
                                if (dataTable.Columns.Contains(kvp.Key))
                                {
                                    // Parsed values overwrite the "0" default and any value copied
                                    // from a same-named real column.
                                    row[kvp.Key] = kvp.Value;
                                }
                            }
                            System.Diagnostics.Debug.WriteLine($"[GetTableData] 已解析attribute: {attributeValue} -> {parsedAttributes.Count}个属性");
                        }
                    }

                    // AcceptChanges after the loop marks every added row Unchanged, so later row
                    // states reflect only the user's edits; IncrementalUpdateFromDataTable skips
                    // rows left in the Deleted state.
                    dataTable.Rows.Add(row);
                }

                // 接受所有更改，使行状态为未修改
                dataTable.AcceptChanges();
                return dataTable;
            }
            catch (Exception ex)
            {
                // Any failure is rewrapped with the table name, and the original exception is kept
                // as the inner one.
                throw new InvalidOperationException($"读取表数据失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取列信息
        /// </summary>
        public List<ColumnInfo> GetTableColumns(string tableName)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                // Unlike GetTableData, lists every header cell, including the attribute column and
                // empty ones, without duplicate suffixes or stat columns, so its names and count
                // can differ from the DataTable's columns.
                var columns = new List<ColumnInfo>();
                var workbook = _workbooks[tableName];
                // 每个XLS文件只有一个sheet（索引0）
                var sheet = workbook.GetSheetAt(0);

                // 智能查找表头行：先找到表头行（从注释行之后开始查找）
                int headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);
                if (headerRow == null)
                    return columns;

                // 读取表头（直接按列名读取，不进行删除操作）
                for (int j = 0; j < headerRow.LastCellNum; j++)
                {
                    var cell = headerRow.GetCell(j);
                    string columnName = cell != null ? GetCellValue(cell) : string.Empty;
                    // Blank headers get the same 1-based 未定义N name GetTableData uses.
                    string finalColumnName = string.IsNullOrWhiteSpace(columnName) ? $"未定义{j + 1}" : columnName;

                    // Every column is reported as a nullable string without a primary key, since
                    // cell text is all the adapter reads.
                    columns.Add(new ColumnInfo
                    {
                        Name = finalColumnName,
                        DataType = typeof(string),
                        AllowNull = true,
                        IsPrimaryKey = false
                    });
                }

                return columns;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"获取表列信息失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 插入记录
        /// </summary>
        public void InsertRecord(string tableName, Dictionary<string, object> values)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                var workbook = _workbooks[tableName];
                // 每个XLS文件只有一个sheet（索引0）
                var sheet = workbook.GetSheetAt(0);
                var headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                // The new row goes after LastRowNum. Columns are matched to headers by exact text;
                // stat keys (HP …) are packed into attribute, other keys with no header are ignored.
                var newRowIndex = sheet.LastRowNum + 1;
                // Appended at LastRowNum + 1, so with a header at row 0 and data down to row 5 the
                // record lands on row 6.
                var dataRow = sheet.CreateRow(newRowIndex);

                // Without a header row, headerRow is null and this loop throws; the catch below
                // rewraps it.
                for (var j = 0; j < headerRow.LastCellNum; j++)
                {
                    string columnName = GetCellValue(headerRow.GetCell(j));
                    // Matching uses the comparer of the caller's dictionary against the exact
                    // header text.
                    if (values.ContainsKey(columnName))
                    {
                        var cell = dataRow.CreateCell(j);
                        // SetCellValue infers the cell type from the value's text, so "12" becomes
                        // a numeric cell.
                        SetCellValue(cell, values[columnName]);
                    }
                }

                // 属性值（HP 等）没有表头，打包写入attribute列
                UpdateRowValues(dataRow, headerRow, GetAttributeValues(values));

                // The row exists only in memory until the timer-driven save runs.
                OnDataChanged(tableName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"插入记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 批量插入记录
        /// </summary>
        public void InsertRecords(string tableName, List<Dictionary<string, object>> records)
        {
            // Same per-record logic as InsertRecord; each record goes to the LastRowNum + 1
            // current at that moment, so records land in list order on consecutive rows.
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                var workbook = _workbooks[tableName];
                // 每个XLS文件只有一个sheet（索引0）
                var sheet = workbook.GetSheetAt(0);
                var headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                foreach (var record in records)
                {
                    var newRowIndex = sheet.LastRowNum + 1;
                    var dataRow = sheet.CreateRow(newRowIndex);

                    for (var j = 0; j < headerRow.LastCellNum; j++)
                    {
                        string columnName = GetCellValue(headerRow.GetCell(j));
                        if (record.ContainsKey(columnName))
                        {
                            var cell = dataRow.CreateCell(j);
                            SetCellValue(cell, record[columnName]);
                        }
                    }

                    // 属性值（HP 等）没有表头，打包写入attribute列
                    UpdateRowValues(dataRow, headerRow, GetAttributeValues(record));
                }

                // One change mark covers the whole batch; an empty list still marks the table
                // pending.
                OnDataChanged(tableName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"批量插入记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 更新记录
        /// </summary>
        public void UpdateRecord(string tableName, Dictionary<string, object> values,
            Dictionary<string, object> whereConditions)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                var workbook = _workbooks[tableName];
                // 每个XLS文件只有一个sheet（索引0）
                var sheet = workbook.GetSheetAt(0);
                var headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                int updatedCount = 0;

                // Scans every data row below the header, so all matching rows are changed, not
                // just the first.
                for (var i = headerRowIndex + 1; i <= sheet.LastRowNum; i++)
                {
                    var dataRow = sheet.GetRow(i);
                    if (dataRow == null) continue;

                    // With an empty condition dictionary RowMatchesConditions returns true and
                    // every row is updated.
                    if (RowMatchesConditions(dataRow, headerRow, whereConditions))
                    {
                        UpdateRowValues(dataRow, headerRow, values);
                        updatedCount++;
                    }
                }

                // The table is marked pending only if some row matched.
                if (updatedCount > 0)
                {
                    OnDataChanged(tableName);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"更新记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 删除记录 - 使用立即保存和重新加载策略
        /// </summary>
        public void DeleteRecord(string tableName, Dictionary<string, object> whereConditions)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);
                var headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                // Rows are visited from the bottom up, so moving the rows below a deleted one
                // never shifts a row that has yet to be checked.
                int deletedCount = 0;

                // 从后往前删除行
                for (var i = sheet.LastRowNum; i > headerRowIndex; i--)
                {
                    var dataRow = sheet.GetRow(i);
                    if (dataRow == null) continue;

                    if (RowMatchesConditions(dataRow, headerRow, whereConditions))
                    {
                        // RemoveRow empties this position; the rows below are then moved up one
                        // place so the data stays contiguous.
                        sheet.RemoveRow(dataRow);
                        // If i is not below the new LastRowNum, there are no rows beneath the
                        // removed one to move.
                        if (i < sheet.LastRowNum)
                        {
                            // Captured before ShiftRows changes LastRowNum, so the row left behind
                            // at the old bottom can still be found.
                            int lastRowNum = sheet.LastRowNum;
                            sheet.ShiftRows(i + 1, lastRowNum, -1);
                            // .xls 移位后原最后一行仍留在表中（没有单元格），删除它
                            var emptyRow = sheet.GetRow(lastRowNum);
                            if (emptyRow != null)
                                sheet.RemoveRow(emptyRow);
                        }
                        deletedCount++;
                    }
                }

                if (deletedCount > 0)
                {
                    // 立即保存文件
                    string filePath = _filePaths[tableName];
                    // FileMode.Create truncates the existing file; the write contains every
                    // in-memory change of this workbook, including pending inserts and updates.
                    using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(stream, false);
                    }

                    // 从修改集合中移除，避免重复保存
                    lock (_saveLock)
                    {
                        // The write above already stored this table's pending changes, so it
                        // leaves the pending set; when nothing else is pending the flag is cleared
                        // and the timer disarmed.
                        _modifiedTables.Remove(tableName);
                        if (_modifiedTables.Count == 0)
                        {
                            _dataChanged = false;
                            _saveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }

                    // 重新加载工作簿确保状态一致
                    ReloadWorkbook(tableName, filePath);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"删除记录失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 清空表
        /// </summary>
        public void ClearTable(string tableName)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            try
            {
                var workbook = _workbooks[tableName];
                // 每个XLS文件只有一个sheet（索引0）
                var sheet = workbook.GetSheetAt(0);
                var headerRowIndex = FindHeaderRowIndex(sheet);

                // The header and any rows above it, such as comment rows, are kept; rows below are
                // removed bottom-up.
                int lastRow = sheet.LastRowNum;
                for (int i = lastRow; i > headerRowIndex; i--)
                {
                    var row = sheet.GetRow(i);
                    if (row != null)
                    {
                        sheet.RemoveRow(row);
                    }
                }

                // As with inserts, the cleared sheet reaches disk only when the timer-driven save
                // runs.
                OnDataChanged(tableName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"清空表失败 [{tableName}]: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 测试连接
        /// </summary>
        public bool TestConnection()
        {
            // Only checks that some workbook is held in memory; it touches no file.
            return _workbooks != null && _workbooks.Count > 0;
        }

        /// <summary>
        /// 批量更新索引 - 快速更新指定表的IDX列
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="idxColumnName">索引列名</param>
        /// <param name="pkColumnName">主键列名</param>
        /// <param name="updates">要更新的数据 (主键值, 新索引值)</param>
        /// <returns>成功更新的行数</returns>
        public int BatchUpdateIndexes(string tableName, string idxColumnName, string pkColumnName,
            List<(object pkValue, int newIndex)> updates)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            // Null or empty updates return 0 without touching the sheet or the file.
            if (updates == null || updates.Count == 0)
                return 0;

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int updatedCount = 0;

            try
            {
                var workbook = _workbooks[tableName];
                var sheet = workbook.GetSheetAt(0);
                int headerRowIndex = FindHeaderRowIndex(sheet);
                var headerRow = sheet.GetRow(headerRowIndex);

                if (headerRow == null)
                    throw new InvalidOperationException("找不到表头行");

                // 定位列索引
                int pkColIndex = -1;
                int idxColIndex = -1;

                // Header names are compared case-insensitively and the loop does not stop at a
                // match, so if a name occurs twice the later column wins.
                for (int j = 0; j < headerRow.LastCellNum; j++)
                {
                    var cell = headerRow.GetCell(j);
                    if (cell != null)
                    {
                        string header = GetCellValue(cell);
                        if (header.Equals(pkColumnName, StringComparison.OrdinalIgnoreCase))
                            pkColIndex = j;
                        if (header.Equals(idxColumnName, StringComparison.OrdinalIgnoreCase))
                            idxColIndex = j;
                    }
                }

                // Either column missing aborts before any cell is changed.
                if (pkColIndex < 0 || idxColIndex < 0)
                    throw new InvalidOperationException($"找不到列: {pkColumnName} 或 {idxColumnName}");

                // 构建更新字典以加快查找
                var updateDict = new Dictionary<string, int>();
                foreach (var (pkValue, newIndex) in updates)
                {
                    // Keyed by the key's text, with a null key becoming ""; a repeated key keeps
                    // its last index.
                    updateDict[pkValue?.ToString() ?? ""] = newIndex;
                }

                // 遍历数据行并更新
                for (int i = headerRowIndex + 1; i <= sheet.LastRowNum; i++)
                {
                    var row = sheet.GetRow(i);
                    if (row == null) continue;

                    // Rows without a key cell are skipped. Keys are compared as text, so an int
                    // key 1001 matches a numeric cell 1001, whose double prints as "1001".
                    var pkCell = row.GetCell(pkColIndex);
                    if (pkCell == null) continue;

                    // 获取主键值
                    string pkValue = GetCellValueAsString(pkCell);

                    // 检查是否需要更新
                    if (updateDict.TryGetValue(pkValue, out int newIndex))
                    {
                        var idxCell = row.GetCell(idxColIndex) ?? row.CreateCell(idxColIndex);
                        // The int is stored as a numeric cell, replacing any previous value or
                        // type.
                        idxCell.SetCellValue(newIndex);
                        updatedCount++;
                    }
                }

                // 立即保存
                if (updatedCount > 0)
                {
                    // Written and reloaded at once, with the pending set handled as in
                    // DeleteRecord; when nothing matched, the file is left alone.
                    string filePath = _filePaths[tableName];
                    using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        workbook.Write(stream, false);
                    }

                    // 从修改集合中移除
                    lock (_saveLock)
                    {
                        _modifiedTables.Remove(tableName);
                        if (_modifiedTables.Count == 0)
                        {
                            _dataChanged = false;
                            _saveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }

                    // 重新加载工作簿
                    ReloadWorkbook(tableName, filePath);
                }

                stopwatch.Stop();
                System.Diagnostics.Debug.WriteLine($"[BatchUpdateIndexes] {tableName}: 更新{updatedCount}行, 耗时{stopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[BatchUpdateIndexes] 失败: {ex.Message}");
                // Logged, then rethrown with its original stack.
                throw;
            }

            return updatedCount;
        }

        /// <summary>
        /// 重新加载工作簿（用于删除操作后保持状态一致）
        /// </summary>
        private void ReloadWorkbook(string tableName, string filePath)
        {
            try
            {
                // Picks the parser by extension only, without the fallback LoadAllXlsFiles has, so
                // a file whose content does not match its extension fails here.
                string extension = Path.GetExtension(filePath).ToLower();
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    IWorkbook newWorkbook = extension == ".xls"
                        ? (IWorkbook)new HSSFWorkbook(stream)
                        : (IWorkbook)new XSSFWorkbook(stream);
                    // The dictionary entry is swapped only after a successful parse.
                    _workbooks[tableName] = newWorkbook;
                }
            }
            catch (Exception ex)
            {
                // On failure the previous in-memory workbook stays in use; the file on disk
                // already holds what was just written.
                System.Diagnostics.Debug.WriteLine($"[ReloadWorkbook] 重新加载失败: {ex.Message}");
                // 不抛出异常，保持原有工作簿
            }
        }

        /// <summary>
        /// 将单元格值转换为字符串（用于比较）
        /// </summary>
        private string GetCellValueAsString(ICell cell)
        {
            // Used only for key matching. Unlike GetCellValue, a date-formatted number comes back
            // as its raw number and a null string as "".
            if (cell == null) return "";

            switch (cell.CellType)
            {
                case CellType.Numeric:
                    // Example: 1001.0 prints as "1001" and 12.5 as "12.5" under the current
                    // culture.
                    return cell.NumericCellValue.ToString();
                case CellType.String:
                    return cell.StringCellValue ?? "";
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    // NumericCellValue throws for a formula with a cached text result, and that
                    // case falls back to the cached string.
                    try
                    {
                        return cell.NumericCellValue.ToString();
                    }
                    catch
                    {
                        return cell.StringCellValue ?? "";
                    }
                default:
                    return "";
            }
        }

        /// <summary>
        /// 添加列
        /// </summary>
        public void AddColumn(string tableName, string columnName, string columnType)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            // Unlike the row operations, a new column is written to the file at once; the pending
            // set and timer are left as they are.
            var workbook = _workbooks[tableName];
            var sheet = workbook.GetSheetAt(0);
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);

            if (headerRow == null)
                throw new InvalidOperationException("找不到表头行");

            // 在表头最后添加新列
            int newColIndex = headerRow.LastCellNum;
            // LastCellNum is one past the last header cell, so a header with cells 0 to 9 gets the
            // new column at 10.
            var newHeaderCell = headerRow.CreateCell(newColIndex);
            newHeaderCell.SetCellValue(columnName);

            // 为所有数据行添加空单元格
            for (int i = headerRowIndex + 1; i <= sheet.LastRowNum; i++)
            {
                // Rows that do not exist stay absent; existing rows get an empty text cell in the
                // new column.
                var row = sheet.GetRow(i);
                if (row != null)
                {
                    var newCell = row.CreateCell(newColIndex);
                    newCell.SetCellValue("");
                }
            }

            // 保存文件
            string filePath = _filePaths[tableName];
            // Writing here also stores any pending row changes of this workbook.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream, false);
            }

            // 重新加载工作簿
            ReloadWorkbook(tableName, filePath);
        }

        /// <summary>
        /// 删除列
        /// </summary>
        public void DropColumn(string tableName, string columnName)
        {
            if (!_workbooks.ContainsKey(tableName))
                throw new InvalidOperationException($"表 {tableName} 未打开");

            // Like AddColumn, the column is removed by moving cells left and the file is written
            // at once.
            var workbook = _workbooks[tableName];
            var sheet = workbook.GetSheetAt(0);
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);

            if (headerRow == null)
                throw new InvalidOperationException("找不到表头行");

            // 查找列的索引
            int colIndex = -1;
            for (int j = 0; j < headerRow.LastCellNum; j++)
            {
                var cell = headerRow.GetCell(j);
                // The first header cell whose text equals the name case-insensitively is the one
                // removed.
                if (cell != null && GetCellValue(cell).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    colIndex = j;
                    break;
                }
            }

            if (colIndex < 0)
                throw new InvalidOperationException($"找不到列 {columnName}");

            // 清空列的所有数据（包括表头）
            for (int i = headerRowIndex; i <= sheet.LastRowNum; i++)
            {
                // The header row is included, so the header names move left together with their
                // data.
                var row = sheet.GetRow(i);
                if (row != null)
                {
                    // 将后续单元格前移，覆盖当前列
                    for (int j = colIndex; j < row.LastCellNum - 1; j++)
                    {
                        // Each cell from colIndex on takes the next cell's value. Example: A, B,
                        // C, D with column 1 dropped becomes A, C, D, "" and the last cell is then
                        // removed, leaving A, C, D.
                        var currentCell = row.GetCell(j);
                        var nextCell = row.GetCell(j + 1);

                        if (currentCell == null) currentCell = row.CreateCell(j);
                        if (nextCell != null)
                        {
                            switch (nextCell.CellType)
                            {
                                case CellType.Numeric:
                                    currentCell.SetCellValue(nextCell.NumericCellValue);
                                    break;
                                case CellType.String:
                                    currentCell.SetCellValue(nextCell.StringCellValue);
                                    break;
                                case CellType.Boolean:
                                    currentCell.SetCellValue(nextCell.BooleanCellValue);
                                    break;
                                // Formula, blank and error cells are copied as empty text, and
                                // cell styles are not moved.
                                default:
                                    currentCell.SetCellValue("");
                                    break;
                            }
                        }
                        else
                        {
                            currentCell.SetCellValue("");
                        }
                    }

                    // 删除最后一个单元格（只在该行到达被删除的列时；较短的行没有移位）
                    var lastCell = row.GetCell(row.LastCellNum - 1);
                    if (lastCell != null && lastCell.ColumnIndex >= colIndex)
                    {
                        row.RemoveCell(lastCell);
                    }
                }
            }

            // 保存文件
            string filePath = _filePaths[tableName];
            // Written and reloaded at once, as in AddColumn.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream, false);
            }

            // 重新加载工作簿
            ReloadWorkbook(tableName, filePath);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // A pending row change is saved first, then the timer is disposed and every workbook
            // closed; any exception in this sequence is swallowed.
            try
            {
                // 保存所有可能的未保存更改
                if (_dataChanged)
                {
                    // Runs SaveWorkbook on the caller's thread; if the form is already gone,
                    // GetCurrentDataTable returns null and the in-memory sheets are written as
                    // they are.
                    SaveWorkbook();
                }

                // 清理保存定时器
                _saveTimer?.Dispose();
                
                // Each workbook is closed and both dictionaries emptied, so the adapter holds no
                // tables afterwards.
                foreach (var workbook in _workbooks.Values)
                {
                    workbook?.Close();
                }
                _workbooks?.Clear();
                _filePaths?.Clear();
            }
            catch
            {
                // 忽略关闭时的异常
            }
        }

        #region 私有辅助方法

        /// <summary>
        /// 智能查找表头行索引：从第一行开始，查找第一个看起来像表头的行（跳过注释行）
        /// </summary>
        private int FindHeaderRowIndex(ISheet sheet)
        {
            // 从第0行开始查找，查找前6行
            for (int i = 0; i <= Math.Min(5, sheet.LastRowNum); i++)
            {
                // Only column A of at most the first six rows, 0 to 5, is examined.
                var row = sheet.GetRow(i);
                if (row != null)
                {
                    // 检查第一列的值
                    var cell = row.GetCell(0);
                    if (cell != null)
                    {
                        // A trimmed value starting with "//" marks a comment row and is skipped,
                        // as is a blank first cell.
                        string value = GetCellValue(cell).Trim();
                        // 跳过注释行（以"//"开头）和空行
                        if (!value.StartsWith("//;") && !value.StartsWith("//") && !string.IsNullOrWhiteSpace(value))
                        {
                            // 检查是否包含英文字段名（如idx, name, price等）或常见表头名
                            if (value.ToLower().StartsWith("idx") || 
                                value.ToLower().StartsWith("id") ||
                                value.ToLower().StartsWith("name") ||
                                IsEnglishFieldName(value))
                            {
                                // Example: row 0 reads "//物品配置" and row 1 "Idx", so 1 is returned.
                                // Prefix tests ignore case, and IsEnglishFieldName also accepts
                                // mostly-ASCII text; digits count as field characters, so a first
                                // cell reading 100 is accepted too.
                                return i;
                            }
                        }
                    }
                }
            }

            // 如果没找到，返回第0行
            return 0;
        }

        /// <summary>
        /// 判断是否为英文字段名（简单启发式：包含字母且不是纯数字）
        /// </summary>
        private bool IsEnglishFieldName(string text)
        {
            // Null or blank text never counts as a field name.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            int letterCount = 0;
            foreach (char c in text)
            {
                // Counts ASCII letters, digits and underscores, and the result needs strictly more
                // than 70% of the length. Example: "Name" gives 4 > 2.8, true; "物品ID" gives 2 >
                // 2.8, false.
                if (char.IsLetter(c) && c < 128) // ASCII字母
                {
                    letterCount++;
                }
                else if (char.IsDigit(c) || c == '_')
                {
                    letterCount++; // 数字和下划线也算
                }
            }

            // 如果超过70%是字母/数字/下划线，认为是英文字段名
            return letterCount > text.Length * 0.7;
        }

        /// <summary>
        /// Gives the displayed text that every read and match uses: date-formatted numbers become
        /// "yyyy-MM-dd HH:mm:ss", other numbers use double.ToString in the current culture so 5
        /// gives "5", and a null or blank cell gives "".
        /// </summary>
        private string GetCellValue(ICell cell)
        {
            if (cell == null) return string.Empty;

            switch (cell.CellType)
            {
                case CellType.Numeric:
                    // 检查是否是日期格式
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        var date = cell.DateCellValue;
                        return string.Format("{0:yyyy-MM-dd HH:mm:ss}", date);
                    }
                    return cell.NumericCellValue.ToString();
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    // 对于公式，尝试获取计算后的值
                    try
                    {
                        // The cached numeric result comes first; a formula whose cached result is
                        // text makes NumericCellValue throw and falls back to the string.
                        return cell.NumericCellValue.ToString();
                    }
                    catch
                    {
                        return cell.StringCellValue;
                    }
                case CellType.Blank:
                    return string.Empty;
                default:
                    // Error cells and any other types use NPOI's own ToString of the cell.
                    return cell.ToString() ?? string.Empty;
            }
        }

        private void SetCellValue(ICell cell, object value)
        {
            // The order matters: number first, then date, then bool. "1" is stored as a number and
            // "true" as a boolean. Only a DateTime value becomes a date cell; text stays text.
            if (value == null || value == DBNull.Value)
            {
                // Null and DBNull become an empty text cell, not a blank one.
                cell.SetCellValue(string.Empty);
                return;
            }

            // 根据值的类型设置单元格
            string strValue = value.ToString();

            // 尝试解析为数字
            if (double.TryParse(strValue, out double numValue))
            {
                // double.TryParse uses the current culture, so "007" is stored as 7 and loses its
                // leading zeros, and "1e3" becomes 1000.
                cell.SetCellValue(numValue);
                return;
            }

            // 日期值
            if (value is DateTime dateValue)
            {
                cell.SetCellValue(dateValue);
                return;
            }

            // 尝试解析为布尔值
            if (bool.TryParse(strValue, out bool boolValue))
            {
                // bool.TryParse ignores case, so "True" and "false" become boolean cells.
                cell.SetCellValue(boolValue);
                return;
            }

            // 默认作为字符串
            cell.SetCellValue(strValue);
        }

        /// <summary>
        /// All conditions must hold. Header lookup is exact, case-sensitive text, and a condition
        /// naming a missing column makes the row fail. Values are compared as displayed text, so an
        /// int 5 matches a numeric cell 5, "5.0" does not, and a null expected value matches an
        /// empty or missing cell.
        /// </summary>
        private bool RowMatchesConditions(IRow row, IRow headerRow, Dictionary<string, object> conditions)
        {
            foreach (var condition in conditions)
            {
                string columnName = condition.Key;
                object expectedValue = condition.Value;

                // 查找列索引
                int colIndex = -1;
                for (int j = 0; j < headerRow.LastCellNum; j++)
                {
                    if (GetCellValue(headerRow.GetCell(j)) == columnName)
                    {
                        colIndex = j;
                        break;
                    }
                }

                if (colIndex < 0) return false;

                // 获取单元格值
                string actualValue = GetCellValue(row.GetCell(colIndex));
                string compareValue = expectedValue?.ToString() ?? string.Empty;

                if (actualValue != compareValue)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the values into stat fields, which go into the packed attribute cell when the
        /// header has an attribute column, and ordinary fields, which go to the first header cell
        /// with exactly the same text; keys with neither are ignored. Without an attribute column,
        /// stat keys are handled as ordinary fields.
        /// </summary>
        private void UpdateRowValues(IRow row, IRow headerRow, Dictionary<string, object> values)
        {
            // 查找attribute列的索引
            int attributeColumnIndex = -1;
            // Case-insensitive search for the attribute header; the first match wins.
            for (int j = 0; j < headerRow.LastCellNum; j++)
            {
                if (GetCellValue(headerRow.GetCell(j)).Equals("attribute", StringComparison.OrdinalIgnoreCase))
                {
                    attributeColumnIndex = j;
                    break;
                }
            }

            // 分离基本属性/扩展属性和其他字段
            var attributeFieldsToUpdate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // 字段名 -> 值
            var otherFieldsToUpdate = new Dictionary<string, object>();

            foreach (var kvp in values)
            {
                string columnName = kvp.Key;
                object value = kvp.Value;

                // 如果列名在基本属性或扩展属性列表中，且attribute列存在，需要更新attribute字段
                if (attributeColumnIndex >= 0 &&
                    (_attributeIdToFieldName.Values.Contains(columnName, StringComparer.OrdinalIgnoreCase)))
                {
                    // Null becomes "", which BuildAttributeField drops, so setting a stat to null
                    // or "0" removes its item from the cell.
                    string strValue = value?.ToString() ?? string.Empty;
                    attributeFieldsToUpdate[columnName] = strValue;
                }
                else
                {
                    // 其他字段直接更新
                    otherFieldsToUpdate[columnName] = value;
                }
            }

            // 更新其他字段
            foreach (var kvp in otherFieldsToUpdate)
            {
                string columnName = kvp.Key;
                object value = kvp.Value;

                // 查找列索引
                for (int j = 0; j < headerRow.LastCellNum; j++)
                {
                    // The first header with identical text wins; a key with no header is skipped
                    // without error.
                    if (GetCellValue(headerRow.GetCell(j)) == columnName)
                    {
                        var cell = row.GetCell(j) ?? row.CreateCell(j);
                        SetCellValue(cell, value);
                        break;
                    }
                }
            }

            // 更新attribute字段
            if (attributeColumnIndex >= 0 && attributeFieldsToUpdate.Count > 0)
            {
                // Example: a cell "3#1#100|3#3#5|" updated with HP = 200 parses to HP 200 and DC 5
                // and is rebuilt as "3#1#200|3#3#5|", with unmapped items of the old cell
                // appended.
                var attributeCell = row.GetCell(attributeColumnIndex);
                string currentAttribute = attributeCell != null ? GetCellValue(attributeCell) : string.Empty;

                // 解析当前attribute值
                var attributes = ParseAttributeField(currentAttribute);

                // 更新要修改的属性
                foreach (var kvp in attributeFieldsToUpdate)
                {
                    attributes[kvp.Key] = kvp.Value;
                }

                // 重新构建attribute字段
                string newAttribute = BuildAttributeField(attributes, currentAttribute);

                // 更新attribute单元格
                if (attributeCell == null) attributeCell = row.CreateCell(attributeColumnIndex);
                // The rebuilt text contains '#', so SetCellValue cannot parse it as a number and
                // stores it as text.
                SetCellValue(attributeCell, newAttribute);
            }
        }

        private void OnDataChanged(string tableName = null)
        {
            // 标记数据已修改，等待统一保存
            _dataChanged = true;
            // Without a table name only the flag is set; if nothing else is pending, SaveWorkbook
            // then saves every loaded table.
            if (!string.IsNullOrEmpty(tableName))
            {
                _modifiedTables.Add(tableName);
            }

            // This is a one-shot 100 ms delay that restarts on every change. When it fires,
            // SaveWorkbook writes the pending tables.
            _saveTimer?.Change(100, Timeout.Infinite);
        }

        /// <summary>
        /// 从DataTable保存数据到XLS文件（增量更新版本）- 用户点击"保存数据"按钮时调用
        /// </summary>
        public void SaveFromDataTable(string tableName, DataTable dataTable)
        {
            // Runs the incremental update on the held workbook, writes the file and reloads it;
            // the pending set and the timer are not touched.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            // A null or empty DataTable returns without writing, so this path never empties a
            // sheet.
            if (dataTable == null || dataTable.Rows.Count == 0)
                return;

            // An unknown table name is ignored without an exception, unlike the other public
            // methods.
            if (!_workbooks.ContainsKey(tableName))
                return;

            try
            {
                var workbook = _workbooks[tableName];
                string filePath = _filePaths[tableName];

                // 增量更新：只更新变更的数据
                IncrementalUpdateFromDataTable(workbook, tableName, dataTable);

                // 保存文件
                using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    workbook.Write(stream, false);
                }

                // 重新加载工作簿
                ReloadWorkbook(tableName, filePath);
                
                stopwatch.Stop();
                System.Diagnostics.Debug.WriteLine($"[SaveFromDataTable] {tableName}: 保存完成，耗时{stopwatch.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SaveFromDataTable] 失败: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// 增量更新Excel文件 - 只更新变更的数据
        /// </summary>
        private int IncrementalUpdateFromDataTable(IWorkbook workbook, string tableName, DataTable dataTable)
        {
            // Works by position: the k-th row not marked Deleted is written to sheet row header +
            // 1 + k, each mapped column only where its text differs from the cell, and sheet rows
            // past the last written one are then removed.
            var sheet = workbook.GetSheetAt(0);
            if (sheet == null) return 0;

            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null) return 0;

            // 构建列名到列索引的映射（与 GetTableData 的列名一致：空表头为 未定义N，重复的列名为 name_N）
            var columnIndexMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Rebuilds the column names GetTableData produces, trimmed here, so each DataTable
            // column finds its sheet index.
            for (int j = 0; j < headerRow.LastCellNum; j++)
            {
                var cell = headerRow.GetCell(j);
                string columnName = cell != null ? GetCellValue(cell).Trim() : string.Empty;
                if (string.IsNullOrEmpty(columnName))
                {
                    columnName = $"未定义{j + 1}";
                }
                // The first occurrence keeps its name and later ones get the sheet index; example:
                // headers idx, name, blank, name map to idx, name, 未定义3 and name_3.
                columnIndexMap[columnIndexMap.ContainsKey(columnName) ? $"{columnName}_{j}" : columnName] = j;
            }

            // 表头有attribute列且DataTable带属性列（StdItems、Monster）时，属性列打包写回attribute列
            var attributeFields = _attributeIdToFieldName.Values.Where(dataTable.Columns.Contains).ToList();
            // Packing happens only when the header has an attribute column and the DataTable
            // carries at least one stat column, as tables from GetTableData for StdItems and
            // Monster do.
            bool packAttribute = columnIndexMap.TryGetValue("attribute", out int attributeColIndex) && attributeFields.Count > 0;

            int updatedCount = 0;
            int deletedCount = 0;

            // 准备要写入的行数据
            var rowsToWrite = new List<DataRow>();
            // Deleted rows are counted and left out, so the rows after them move up in the sheet.
            foreach (DataRow row in dataTable.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    deletedCount++;
                    continue;
                }
                rowsToWrite.Add(row);
            }

            // 计算需要写入的行数
            int newRowCount = rowsToWrite.Count;
            // Counts sheet row numbers below the header, including rows that were never written.
            int existingRowCount = sheet.LastRowNum - headerRowIndex;

            // 处理更新和追加
            for (int i = 0; i < newRowCount; i++)
            {
                // Example: with the header at row 1, the third kept row goes to sheet row 4; a
                // missing sheet row is created.
                int excelRowIndex = headerRowIndex + 1 + i;
                var excelRow = sheet.GetRow(excelRowIndex);
                
                if (excelRow == null)
                {
                    excelRow = sheet.CreateRow(excelRowIndex);
                }

                var dataRow = rowsToWrite[i];
                
                foreach (DataColumn column in dataTable.Columns)
                {
                    // DataTable columns are matched to headers case-insensitively. Stat columns
                    // have no header of their own and are packed into attribute below.
                    if (columnIndexMap.TryGetValue(column.ColumnName, out int colIndex))
                    {
                        object value = dataRow[column];
                        
                        var cell = excelRow.GetCell(colIndex) ?? excelRow.CreateCell(colIndex);
                        
                        // 检查是否需要更新（值不同时才更新）
                        string currentCellValue = GetCellValue(cell);
                        string newValue = value == null || value == DBNull.Value ? "" : value.ToString();
                        
                        // Compared as displayed text, so DBNull against an empty cell, or "5"
                        // against a numeric 5, counts as unchanged and the cell keeps its type and
                        // format.
                        if (currentCellValue != newValue)
                        {
                            // When the DataTable comes from GetTableData its values are strings,
                            // so SetCellValueSmart stores edited cells as text.
                            SetCellValueSmart(cell, value, column.ColumnName);
                            updatedCount++;
                        }
                    }
                }

                if (packAttribute)
                {
                    // 映射表以外的属性ID取自该行原来的attribute单元格（删除行后它在表格中的位置靠后，尚未被改写）
                    string originalAttribute = GetCellValue(sheet.GetRow(headerRowIndex + 1 + dataTable.Rows.IndexOf(dataRow))?.GetCell(attributeColIndex));
                    // Example: HP = 100 and DC = 5 in the row with an original cell
                    // "3#1#90|3#23#5|" give "3#1#100|3#3#5|3#23#5|": mapped items sorted by id,
                    // then the unmapped ones from the old cell.
                    string newAttribute = BuildAttributeFieldFromValues(attributeFields.ToDictionary(f => f, f => dataRow[f]?.ToString())) + GetUnmappedAttributeItems(originalAttribute);
                    var attributeCell = excelRow.GetCell(attributeColIndex) ?? excelRow.CreateCell(attributeColIndex);
                    string currentAttribute = GetCellValue(attributeCell);

                    // 只在属性内容不同时改写，内容相同的单元格保持原样（如 3#1#10|3#1#5| 不改为 3#1#15|）
                    if (BuildAttributeFieldFromValues(ParseAttributeField(currentAttribute)) + GetUnmappedAttributeItems(currentAttribute) != newAttribute)
                    {
                        SetCellValueSmart(attributeCell, newAttribute, "attribute");
                        updatedCount++;
                    }
                }
            }

            // 如果新数据行数小于原有行数，删除多余的行
            if (existingRowCount > newRowCount)
            {
                // Removes bottom-up down to the first row past the data. Example: header at 0,
                // LastRowNum 10 and 8 kept rows remove rows 10 and 9.
                for (int i = sheet.LastRowNum; i > headerRowIndex + newRowCount; i--)
                {
                    var row = sheet.GetRow(i);
                    if (row != null)
                    {
                        sheet.RemoveRow(row);
                    }
                }
            }

            System.Diagnostics.Debug.WriteLine($"[IncrementalUpdate] {tableName}: 更新{updatedCount}个单元格, 删除{deletedCount}行");
            return updatedCount;
        }
        
        /// <summary>
        /// 智能设置单元格值，根据列名判断数据类型
        /// </summary>
        private void SetCellValueSmart(ICell cell, object value, string columnName)
        {
            // Unlike SetCellValue, keeps the CLR type instead of parsing text, so a string "12"
            // stays text.
            if (value == null || value == DBNull.Value)
            {
                cell.SetCellValue("");
                return;
            }
            
            // 对于attribute列，始终作为字符串处理
            if (columnName.Equals("attribute", StringComparison.OrdinalIgnoreCase))
            {
                // The packed attribute text is always stored as a string.
                cell.SetCellValue(value.ToString());
                return;
            }
            
            // 尝试保持原始数据类型
            if (value is int intValue)
            {
                cell.SetCellValue(intValue);
            }
            else if (value is long longValue)
            {
                cell.SetCellValue(longValue);
            }
            else if (value is double doubleValue)
            {
                cell.SetCellValue(doubleValue);
            }
            else if (value is decimal decimalValue)
            {
                // Decimal goes through double, so digits beyond double precision are lost.
                cell.SetCellValue((double)decimalValue);
            }
            else if (value is bool boolValue)
            {
                cell.SetCellValue(boolValue);
            }
            else if (value is DateTime dateTimeValue)
            {
                cell.SetCellValue(dateTimeValue);
            }
            else
            {
                cell.SetCellValue(value.ToString());
            }
        }

        /// <summary>
        /// 从DataTable保存特定表的数据到XLS文件
        /// </summary>
        private void SaveSheetDataFromDataTable(IWorkbook workbook, string tableName, DataTable dataTable)
        {
            // Full rewrite used by the timer save: every data row below the header is removed,
            // then each DataTable row is written in order starting at header + 1.
            var sheet = workbook.GetSheetAt(0);
            if (sheet == null) return;

            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null) return;

            // 清除表头以下的所有现有数据行（从后往前删除）
            for (int i = sheet.LastRowNum; i > headerRowIndex; i--)
            {
                var row = sheet.GetRow(i);
                if (row != null)
                {
                    sheet.RemoveRow(row);
                }
            }

            // 查找attribute列的索引
            int attributeColumnIndex = -1;
            // Trimmed, case-insensitive search; the first attribute header wins.
            for (int i = 0; i < headerRow.LastCellNum; i++)
            {
                var headerCell = headerRow.GetCell(i);
                if (headerCell != null && GetCellValue(headerCell).Trim().Equals("attribute", StringComparison.OrdinalIgnoreCase))
                {
                    attributeColumnIndex = i;
                    break;
                }
            }

            // 写入数据行
            for (int rowIndex = 0; rowIndex < dataTable.Rows.Count; rowIndex++)
            {
                // Rows are written densely, so gaps in the old sheet disappear.
                var dataRow = sheet.CreateRow(headerRowIndex + 1 + rowIndex);
                var dataTableRow = dataTable.Rows[rowIndex];

                // 收集要写入attribute列的属性值
                var attributeValues = new Dictionary<string, string>(); // 字段名 -> 值
                if (attributeColumnIndex >= 0)
                {
                    foreach (var kvp in _attributeIdToFieldName)
                    {
                        string fieldName = kvp.Value;
                        if (dataTable.Columns.Contains(fieldName))
                        {
                            // A DBNull value prints as "" and is skipped, and "0" is skipped too,
                            // so only non-zero stats are packed; the cell is built from the
                            // DataTable's mapped stats alone.
                            string value = dataTableRow[fieldName]?.ToString() ?? "0";
                            if (value != "0" && !string.IsNullOrWhiteSpace(value))
                            {
                                attributeValues[fieldName] = value;
                            }
                        }
                    }
                }

                // 按表头顺序写入数据（包括attribute列）
                int dataTableColIndex = 0;  // 用于跟踪DataTable中非基本属性/扩展属性列的索引
                
                // Header cells are walked in order; each that is not attribute and not a stat name
                // takes the next non-stat DataTable column by position, not by name, and a null
                // header cell gets no cell and consumes nothing. Example: header idx, name,
                // attribute, price against DataTable idx, name, price, HP, MP… fills idx, name and
                // price in order.
                for (int colIndex = 0; colIndex < headerRow.LastCellNum; colIndex++)
                {
                    var headerCell = headerRow.GetCell(colIndex);
                    if (headerCell != null)
                    {
                        string columnName = GetCellValue(headerCell).Trim();
                        var cell = dataRow.CreateCell(colIndex);

                        // With no non-zero stats the attribute cell is written as empty text.
                        if (colIndex == attributeColumnIndex)
                        {
                            // 写入attribute列的值
                            if (attributeValues.Count > 0)
                            {
                                string attributeValue = BuildAttributeFieldFromValues(attributeValues);
                                cell.SetCellValue(attributeValue);
                            }
                            else
                            {
                                cell.SetCellValue("");
                            }
                        }
                        else if (!_attributeIdToFieldName.ContainsValue(columnName) && dataTableColIndex < dataTable.Columns.Count)
                        {
                            // 按顺序从DataTable中找下一个非基本属性/扩展属性列
                            string dataTableColumnName = dataTable.Columns[dataTableColIndex].ColumnName;
                            // Stat columns have no header of their own and are skipped here.
                            while (dataTableColIndex < dataTable.Columns.Count && _attributeIdToFieldName.ContainsValue(dataTableColumnName))
                            {
                                dataTableColIndex++;
                                if (dataTableColIndex < dataTable.Columns.Count)
                                {
                                    dataTableColumnName = dataTable.Columns[dataTableColIndex].ColumnName;
                                }
                            }
                            
                            // 写入匹配到的数据
                            if (dataTableColIndex < dataTable.Columns.Count)
                            {
                                object value = dataTableRow[dataTableColumnName];
                                // A DBNull value leaves the blank cell created above, yet still
                                // consumes the DataTable column.
                                if (value != null && value != DBNull.Value)
                                {
                                    string strValue = value.ToString() ?? string.Empty;
                                    // Numeric-looking text is stored as a number, other text as a
                                    // string.
                                    if (double.TryParse(strValue, out double numValue))
                                    {
                                        cell.SetCellValue(numValue);
                                    }
                                    else
                                    {
                                        cell.SetCellValue(strValue);
                                    }
                                }
                                dataTableColIndex++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 保存所有已修改的表到文件
        /// </summary>
        private void SaveWorkbook()
        {
            // Quick check without the lock; it is repeated inside because the timer callback and
            // Dispose can both get here.
            if (!_dataChanged)
                return;

            lock (_saveLock)
            {
                if (!_dataChanged)
                    return;

                // The flag is cleared before writing. A table that fails is logged, not rethrown,
                // and stays in the pending set with the flag set again, so the next save writes it.
                _dataChanged = false;

                // 如果有变更记录，只保存变更的表；否则保存全部
                var tablesToSave = _modifiedTables.Count > 0
                    ? _modifiedTables.ToList()
                    : _workbooks.Keys.ToList();

                // A copy of the pending set is iterated because successful tables are removed from
                // it inside the loop; with nothing pending every loaded table is saved.
                foreach (var tableName in tablesToSave)
                {
                    if (_workbooks.ContainsKey(tableName))
                    {
                        var workbook = _workbooks[tableName];
                        string filePath = _filePaths[tableName];

                        // SaveSheetData rewrites the sheet from the grid when it can; when it
                        // cannot, the workbook is written as it stands in memory.
                        try
                        {
                            // 从DataTable中获取数据并保存
                            SaveSheetData(workbook, tableName);

                            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                            {
                                workbook.Write(stream, false);
                            }
                            
                            System.Diagnostics.Debug.WriteLine($"[SaveWorkbook] 已保存表: {tableName}");
                            // 清除已保存的表记录
                            _modifiedTables.Remove(tableName);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[SaveWorkbook] 保存 {tableName} 失败: {ex.Message}");
                            // The table stays in the pending set; no timer is re-armed here, so
                            // the retry waits for the next change or for Dispose.
                            _dataChanged = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 保存特定表的数据到XLS文件的对应工作表
        /// </summary>
        private void SaveSheetData(IWorkbook workbook, string tableName)
        {
            // Leaves the sheet untouched when there is no header row, no grid DataTable or an
            // empty one, so an empty grid never wipes the file's data.
            var sheet = workbook.GetSheetAt(0);
            if (sheet == null) return;

            // 获取表头行
            int headerRowIndex = FindHeaderRowIndex(sheet);
            var headerRow = sheet.GetRow(headerRowIndex);
            if (headerRow == null) return;

            // 获取当前数据表中的数据
            var dataTable = GetCurrentDataTable(tableName);
            if (dataTable == null) 
            {
                System.Diagnostics.Debug.WriteLine($"[SaveSheetData] {tableName}: DataTable为null");
                return;
            }

            // 检查DataTable是否为空
            if (dataTable.Rows.Count == 0)
            {
                System.Diagnostics.Debug.WriteLine($"[SaveSheetData] {tableName}: DataTable为空，跳过删除以防止数据丢失");
                return; // 防止在DataTable为空时清除整表数据
            }

            // 按表头顺序写入，基本属性和扩展属性列打包回attribute列
            SaveSheetDataFromDataTable(workbook, tableName, dataTable);
            
            Console.WriteLine($"[SaveSheetData] 已写入 {dataTable.Rows.Count} 行数据到Sheet");
        }

        /// <summary>
        /// 获取指定表的当前DataTable（从主窗体获取最新数据）
        /// </summary>
        private DataTable GetCurrentDataTable(string tableName)
        {
            // Reads the grid's DataTable off a running form through reflection; returns null on
            // any miss, and every exception is caught and logged.
            Console.WriteLine($"[GetCurrentDataTable] 开始获取表 {tableName} 的DataTable");
            
            try
            {
                // 尝试通过反射获取Form1中对应的DataGridView和DataSource
                var managerType = Type.GetType("PM_App.DatabaseOperationManager");
                if (managerType == null) 
                {
                    Console.WriteLine("[GetCurrentDataTable] DatabaseOperationManager类型未找到");
                    return null;
                }

                // 获取Form1的实例
                var form1Type = Type.GetType("PM_App.Form1");
                // Type.GetType with a name lacking the assembly searches the calling assembly and
                // the core library, so these types must live in this assembly.
                if (form1Type == null) 
                {
                    Console.WriteLine("[GetCurrentDataTable] Form1类型未找到");
                    return null;
                }

                // The instance is the first open form whose type name is Form1, whatever its
                // namespace.
                var form1Instance = System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>().FirstOrDefault(f => f.GetType().Name == "Form1");
                if (form1Instance == null)
                {
                    Console.WriteLine("[GetCurrentDataTable] Form1实例未找到");
                    return null;
                }

                Console.WriteLine("[GetCurrentDataTable] 找到Form1实例");

                // 根据表名获取对应的DataGridView
                System.Windows.Forms.DataGridView dataGridView = null;
                
                // Each table maps to a private field of the form; any other table name leaves
                // dataGridView null.
                switch (tableName)
                {
                    case "StdItems":
                        var dgv1Field = form1Type.GetField("dataGridView1", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        dataGridView = dgv1Field?.GetValue(form1Instance) as System.Windows.Forms.DataGridView;
                        Console.WriteLine($"[GetCurrentDataTable] dataGridView1: {(dataGridView != null ? "找到" : "未找到")}");
                        break;
                    case "Monster":
                        var dgv2Field = form1Type.GetField("dataGridView2", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        dataGridView = dgv2Field?.GetValue(form1Instance) as System.Windows.Forms.DataGridView;
                        Console.WriteLine($"[GetCurrentDataTable] dataGridView2: {(dataGridView != null ? "找到" : "未找到")}");
                        break;
                    case "Magic":
                        var dgv3Field = form1Type.GetField("dataGridView3", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        dataGridView = dgv3Field?.GetValue(form1Instance) as System.Windows.Forms.DataGridView;
                        Console.WriteLine($"[GetCurrentDataTable] dataGridView3: {(dataGridView != null ? "找到" : "未找到")}");
                        break;
                }

                if (dataGridView == null)
                {
                    Console.WriteLine("[GetCurrentDataTable] DataGridView为null");
                    return null;
                }

                if (dataGridView.DataSource == null) 
                {
                    Console.WriteLine("[GetCurrentDataTable] DataSource为null");
                    return null;
                }

                // 尝试多种方式获取DataTable
                Console.WriteLine($"[GetCurrentDataTable] DataSource类型: {dataGridView.DataSource?.GetType().Name ?? "null"}");
                // Accepts a DataTable bound directly or through a BindingSource; any other source,
                // such as a DataView, gives null.
                if (dataGridView.DataSource is DataTable dt)
                {
                    Console.WriteLine($"[GetCurrentDataTable] 成功获取DataTable，行数: {dt.Rows.Count}");
                    return dt;
                }
                else if (dataGridView.DataSource is System.Windows.Forms.BindingSource bindingSource)
                {
                    if (bindingSource.DataSource is DataTable innerDt)
                    {
                        Console.WriteLine($"[GetCurrentDataTable] 从BindingSource获取DataTable，行数: {innerDt.Rows.Count}");
                        return innerDt;
                    }
                }
                
                Console.WriteLine("[GetCurrentDataTable] DataSource不是DataTable类型");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetCurrentDataTable] 获取DataTable失败: {ex.Message}");
                Console.WriteLine($"[GetCurrentDataTable] 堆栈跟踪: {ex.StackTrace}");
            }
            
            return null;
        }

        #region 属性解析和构建辅助方法

        /// <summary>
        /// 解析attribute字段，提取所有属性ID和值
        /// </summary>
        /// <param name="attributeValue">attribute字段的值</param>
        /// <returns>字典：字段名 -> 值（字符串）</returns>
        private Dictionary<string, string> ParseAttributeField(string attributeValue)
        {
            // Keys are case-insensitive. Items are split on '|' and each on '#', with the id in
            // part 1 and the value in part 2; items with fewer than three parts or a non-integer
            // id are skipped, and ids outside the map are dropped here but kept by
            // GetUnmappedAttributeItems.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(attributeValue))
                return result;

            try
            {
                // 按"|"分割每个属性项
                var attributeItems = attributeValue.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var item in attributeItems)
                {
                    // 按"#"分割每个属性项的组成部分
                    var parts = item.Split('#');
                    if (parts.Length >= 3)
                    {
                        if (int.TryParse(parts[1], out int attributeId))
                        {
                            // 查找属性ID对应的字段名
                            if (_attributeIdToFieldName.TryGetValue(attributeId, out string fieldName))
                            {
                                // 解析属性值 (parts[2])
                                string attributeString = parts[2];

                                // Repeated ids are summed when both values are integers; otherwise
                                // the first value stays. Example: "3#1#10|3#1#5|3#9#-2|" gives HP
                                // 15 and AC -2.
                                if (result.ContainsKey(fieldName))
                                {
                                    // 如果已经存在相同字段且两个值都是数字，取两个值的和
                                    if (int.TryParse(result[fieldName], out int existingValue) &&
                                        int.TryParse(attributeString, out int newValue))
                                    {
                                        result[fieldName] = (existingValue + newValue).ToString();
                                    }
                                }
                                else
                                {
                                    result[fieldName] = attributeString;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // 忽略解析错误
            }

            return result;
        }

        /// <summary>
        /// 构建attribute字段，将属性字典转换为字符串
        /// </summary>
        /// <param name="attributes">属性字典</param>
        /// <param name="originalAttribute">原始attribute值（用于回退）</param>
        /// <returns>构建的attribute字段字符串</returns>
        private string BuildAttributeField(Dictionary<string, string> attributes, string originalAttribute)
        {
            // An empty dictionary returns the original text unchanged.
            if (attributes == null || attributes.Count == 0)
                return originalAttribute ?? string.Empty;

            try
            {
                var attributeItems = new List<string>();

                // 将字段名转换为属性ID
                var fieldNameToId = _attributeIdToFieldName.ToDictionary(
                    kvp => kvp.Value,
                    kvp => kvp.Key,
                    StringComparer.OrdinalIgnoreCase);

                // 构建每个属性项
                foreach (var kvp in attributes)
                {
                    string fieldName = kvp.Key;
                    // Blank and "0" values drop their item; "00" or "0.0" would still be written.
                    string value = kvp.Value;

                    // 跳过空值和无效属性
                    if (string.IsNullOrWhiteSpace(value) || value == "0")
                        continue;

                    // 查找属性ID
                    if (fieldNameToId.TryGetValue(fieldName, out int attributeId))
                    {
                        // 构建属性项：3#属性ID#属性值|
                        // 格式：3#8#-5000| (属性ID为8，值为-5000)
                        attributeItems.Add($"3#{attributeId}#{value}|");
                    }
                }

                // Items follow the dictionary's enumeration order, not id order. Each one already
                // ends with '|', so they are joined with no separator. Items of the original cell
                // whose ids are not in the map follow unchanged.
                return string.Join("", attributeItems) + GetUnmappedAttributeItems(originalAttribute);
            }
            catch
            {
                // Any failure returns the original text.
                return originalAttribute ?? string.Empty;
            }
        }

        /// <summary>
        /// 取出attribute字段中属性ID不在映射表中的属性项（如 3#23#5|），重建attribute时原样保留
        /// </summary>
        private string GetUnmappedAttributeItems(string attributeValue)
        {
            // Keeps items with at least three '#' parts whose integer id is not in the map, each
            // re-terminated with '|'. Example: "3#1#10|3#23#5|" gives "3#23#5|"; items with a
            // non-numeric id are dropped.
            return string.Concat((attributeValue ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(item => item.Split('#').Length >= 3 && int.TryParse(item.Split('#')[1], out int attributeId) && !_attributeIdToFieldName.ContainsKey(attributeId))
                .Select(item => item + "|"));
        }

        /// <summary>
        /// 取出属性字段（HP 等）的值
        /// </summary>
        private Dictionary<string, object> GetAttributeValues(Dictionary<string, object> values)
        {
            // Keeps only entries whose key names a mapped stat field, ignoring case;
            // UpdateRowValues then packs them into the attribute cell.
            return values.Where(kvp => _attributeIdToFieldName.Values.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// 从属性值构建attribute字段（用于保存）
        /// </summary>
        /// <param name="attributeValues">属性字段名到值的映射</param>
        /// <returns>构建的attribute字段字符串</returns>
        private string BuildAttributeFieldFromValues(Dictionary<string, string> attributeValues)
        {
            // Returns "" for a null or empty input, so callers get an empty cell rather than a
            // lone '|'.
            if (attributeValues == null || attributeValues.Count == 0)
                return string.Empty;
            
            try
            {
                // 构建字段名到属性ID的映射
                var fieldNameToId = _attributeIdToFieldName.ToDictionary(
                    kvp => kvp.Value,
                    kvp => kvp.Key,
                    StringComparer.OrdinalIgnoreCase);
                
                // Unknown names are filtered out and the rest ordered by id, so the output does
                // not depend on the dictionary's order. Example: {DC: "5", HP: "100"} gives
                // "3#1#100|3#3#5|".
                var attributeItems = new List<string>();
                
                // 构建每个属性项
                foreach (var kvp in attributeValues
                    .Where(kvp => fieldNameToId.ContainsKey(kvp.Key))  // 只处理已知的字段
                    .OrderBy(kvp => fieldNameToId[kvp.Key]))
                {
                    string fieldName = kvp.Key;
                    string value = kvp.Value;
                    
                    // 跳过空值和0值
                    if (string.IsNullOrWhiteSpace(value) || value == "0")
                        continue;
                    
                    int attributeId = fieldNameToId[fieldName];
                    attributeItems.Add($"3#{attributeId}#{value}");
                }
                
                // Unmapped items are not included here; IncrementalUpdateFromDataTable appends
                // them itself.
                return attributeItems.Count > 0 ? string.Join("|", attributeItems) + "|" : string.Empty;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BuildAttributeFieldFromValues] 构建失败: {ex.Message}");
                return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// 查找XLS文件目录 - 检查是否存在任何映射的XLS文件
        /// </summary>
        private string FindXlsDirectory(string rootDir)
        {
            // 检查常见路径
            string[] possiblePaths = new[]
            {
                Path.Combine(rootDir, "Mir200", "Envir", "data"),
                Path.Combine(rootDir, "mir200", "Envir", "data"),
                Path.Combine(rootDir, "Mir200", "envir", "data"),
                Path.Combine(rootDir, "mir200", "envir", "data"),
                Path.Combine(rootDir, "Envir", "data"),
                Path.Combine(rootDir, "envir", "data"),
                Path.Combine(rootDir, "Mirserver", "Mir200", "Envir", "data"),
                Path.Combine(rootDir, "mirserver", "Mir200", "Envir", "data"),
                Path.Combine(rootDir, "data"),
                Path.Combine(rootDir, "Data"),
                rootDir
            };

            // Candidates are tried in the listed order; the first existing folder holding any one
            // of the three mapped files wins, and rootDir itself comes last. On a case-insensitive
            // file system the casing variants name the same folder.
            foreach (string path in possiblePaths)
            {
                if (Directory.Exists(path))
                {
                    // 检查目录下是否存在任何映射的XLS文件
                    foreach (var fileName in _tableToFileMapping.Values)
                    {
                        string fullPath = Path.Combine(path, fileName);
                        if (File.Exists(fullPath))
                        {
                            System.Diagnostics.Debug.WriteLine($"找到XLS目录: {path}");
                            return path;
                        }
                    }
                }
            }

            // 如果找不到，返回根目录（让后续流程处理错误）
            System.Diagnostics.Debug.WriteLine($"未找到标准XLS目录，使用根目录: {rootDir}");
            // Returning rootDir leaves the nothing-loaded case to LoadAllXlsFiles.
            return rootDir;
        }
        #endregion
    }
}
