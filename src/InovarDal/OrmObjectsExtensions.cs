using System.Data;
using ServiceStack.OrmLite;

namespace InovarDal
{
    public static class OrmObjectsExtensions
    {
        /// <summary>Inserts or updates the entity, stamping the audit columns with user.</summary>
        public static void Save<T>(IDbConnection db, T entity, string user) => db.Save(entity, user);
    }
}
