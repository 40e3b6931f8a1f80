/*
 * LINQ to SQL context for the local database holding the store, category and item tables. The base
 * DataContext fills in the table fields.
 */
using System.Data.Linq;
using BlackFriday.Core.Business.Entities;
using BlackFriday.Core.Entities;

namespace BlackFriday.Core.Data
{
    public class SqlDataContext : DataContext
    {
        /// <summary>
        /// Points at a Main.sdf database file in isolated storage.
        /// </summary>
        public static string MainDbConnectionString = "Data Source=isostore:/Main.sdf";

        public Table<Store> Stores;
        public Table<Category> Categories;
        public Table<Item> Items;

        public SqlDataContext(string connectionString) : base(connectionString)
        {
        }
    }
}
