using System;

namespace PM_App
{
    /// <summary>
    /// 数据库操作管理器 - 创建并打开适配器，关闭时释放（释放时保存未保存的更改）
    /// </summary>
    public class DatabaseOperationManager : IDisposable
    {
        private XlsAdapter _adapter;

        /// <summary>
        /// 当前打开的适配器，未打开时为 null
        /// </summary>
        public IDatabaseAdapter Adapter => _adapter;

        /// <summary>
        /// 打开文件夹或文件；打开成功后才释放之前的适配器
        /// </summary>
        public IDatabaseAdapter Open(string path)
        {
            var adapter = new XlsAdapter();
            adapter.OpenDatabase(path);
            Dispose();
            _adapter = adapter;
            return adapter;
        }

        public void Dispose()
        {
            _adapter?.Dispose();
            _adapter = null;
        }
    }
}
