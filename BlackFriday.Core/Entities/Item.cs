/*
 * LINQ to SQL row for a store item, keyed by Id, which is assigned outside the database. The item
 * links to its Store by matching StoreName against Store.Name. It flags door busters and
 * favorites, and exposes the price text as a number.
 */
using System;
using System.Xml.Serialization;
using System.Data.Linq.Mapping;
using BlackFriday.Core.Business.Entities;
using System.Data.Linq;
using System.Globalization;

namespace BlackFriday.Core.Entities
{
    [Table]
    public class Item : IResult
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = false, AutoSync = AutoSync.OnInsert)]
        public Int32 Id { get; set; }

        [Column]
        public String Name { get; set; }

        [Column]
        public String Price { get; set; }

        /// <summary>
        /// Parses Price as US currency, so "$1,299.99" gives 1299.99. If parsing fails, TryParse
        /// leaves 0, so this returns 0.
        /// </summary>
        public double? PriceAsDouble
        {
            get
            {
                double price;
                double.TryParse(Price, NumberStyles.Currency, new CultureInfo("en-us"), out price);
                return price;
            }
        }

        [Column]
        public String Url { get; set; }

        [Column]
        public String StoreName { get; set; }

        private EntityRef<Store> _store;

        /// <summary>
        /// The mirror of Store.Items: this key is StoreName, and the other key is Store.Name.
        /// </summary>
        [Association(Storage="_store", ThisKey="StoreName", OtherKey="Name")]
        public Store Store { 
            get { return _store.Entity; }
            set { _store.Entity = value; }
        }

        [Column]
        public bool IsDoorBuster { get; set; }

        [Column]
        public bool IsFavorite { get; set; }

        /// <summary>
        /// False when no Store row matches StoreName or none has been assigned.
        /// </summary>
        public bool HasStore {
            get
            {
                return Store != null;
            }
        }
    }
}
