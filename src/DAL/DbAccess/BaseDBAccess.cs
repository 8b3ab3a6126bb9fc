/*
 * Generic base for per-table access singletons. Each subclass gets one static instance whose
 * constructor creates its table if it is missing. Every query and write goes through Run under the
 * single lock that all tables share.
 */
using System.Linq.Expressions;

namespace brireria.Core.Device.DAL.DbAccess;

/// <summary>
/// 单表访问基类：共用一个连接，所有调用加锁串行执行。
/// </summary>
public abstract class BaseDBAccess<TEntity, TAccess>
    where TEntity : new()
    where TAccess : BaseDBAccess<TEntity, TAccess>, new()
{
    /// <summary>
    /// A static member of each closed generic type, so every subclass has its own instance, built
    /// when that type is first used.
    /// </summary>
    public static TAccess Instance { get; } = new TAccess();

    protected BaseDBAccess()
    {
        Run(db => db.CreateTable<TEntity>());
    }

    public List<TEntity> Entities => Run(db => db.Table<TEntity>().ToList());

    public List<TEntity> Select(Expression<Func<TEntity, bool>> predicate)
    {
        return Run(db => db.Table<TEntity>().Where(predicate).ToList());
    }

    public bool AddOrUpdate(TEntity entity)
    {
        // sqlite-net returns the affected row count, so true means at least one row changed;
        // Update and UpdateIfExist return false when no matching rows exist.
        return Run(db => db.InsertOrReplace(entity)) > 0;
    }

    /// <summary>
    /// 只更新已存在的行。
    /// </summary>
    public bool Update(List<TEntity> entities)
    {
        return Run(db => db.UpdateAll(entities)) > 0;
    }

    public bool UpdateIfExist(TEntity entity)
    {
        return Run(db => db.Update(entity)) > 0;
    }

    public bool Delete(Expression<Func<TEntity, bool>> predicate)
    {
        return Run(db => db.Table<TEntity>().Delete(predicate)) > 0;
    }

    protected static T Run<T>(Func<SQLite.SQLiteConnection, T> action)
    {
        lock (DeviceDatabase.Lock)
        {
            return action(DeviceDatabase.Connection);
        }
    }
}
