using System.Collections.Generic;
using ACS_Parking.DAL;

namespace ACS_Parking.BLL
{
    /// <summary>
    /// Table access shared by the BLL classes; each class makes public only what its callers use.
    /// </summary>
    public abstract class BllBase<T> where T : new()
    {
        protected readonly string Table;
        protected readonly string Key;

        protected BllBase(string table, string key)
        {
            Table = table;
            Key = key;
        }

        /// <summary>
        /// Rows matching a where-string given by the caller (appended as it is).
        /// </summary>
        protected List<T> Where(string strWhere)
        {
            return DbHelper.Query<T>("select * from " + Table + (string.IsNullOrWhiteSpace(strWhere) ? "" : " where " + strWhere));
        }

        /// <summary>
        /// The first row of a parameterised condition, or null.
        /// </summary>
        protected T First(string condition, params object[] args)
        {
            var list = DbHelper.Query<T>("select * from " + Table + " where " + condition + " limit 1", args);
            return list.Count > 0 ? list[0] : default(T);
        }

        protected T ByKey(object id)
        {
            return First("`" + Key + "`=@p0", id);
        }

        protected bool Exists(string condition, params object[] args)
        {
            return DbHelper.Scalar("select 1 from " + Table + " where " + condition + " limit 1", args) != null;
        }

        protected int Insert(T model)
        {
            return (int)DbHelper.Insert(Table, model, Key);
        }

        protected bool UpdateRow(T model)
        {
            return DbHelper.Update(Table, model, Key) > 0;
        }

        protected bool DeleteRow(object id)
        {
            return DbHelper.Execute("delete from " + Table + " where `" + Key + "`=@p0", id) > 0;
        }
    }
}
