/*
 * Holds the one SQLite connection that all table access classes share, opened lazily at
 * DatabasePath, plus the lock that serializes its use.
 */
using SQLite;

namespace brireria.Core.Device.DAL.DbAccess;

/// <summary>
/// 所有表共用的本地 SQLite 数据库连接，首次使用时打开。
/// </summary>
public static class DeviceDatabase
{
    private static SQLiteConnection _connection;

    /// <summary>
    /// 数据库文件路径，须在首次使用前设置。
    /// </summary>
    public static string DatabasePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "device.db");

    internal static object Lock { get; } = new object();

    internal static SQLiteConnection Connection
    {
        get
        {
            lock (Lock)
            {
                // After this first open, changing DatabasePath no longer affects the connection.
                return _connection ??= new SQLiteConnection(DatabasePath);
            }
        }
    }
}
