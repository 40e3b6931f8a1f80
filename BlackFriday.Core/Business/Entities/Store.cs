/*
 * LINQ to SQL row for a store, keyed by Name, that owns the items whose StoreName matches it. The
 * constructor creates the item set so that Items is never null on new instances. HasSavedItems
 * checks whether any of those items is marked favorite.
 */
using System;
using System.Linq;
using System.Data.Linq.Mapping;
using System.Data.Linq;
using BlackFriday.Core.Entities;

namespace BlackFriday.Core.Business.Entities
{
    [Table]
    public class Store : IResult
    {

        private EntitySet<Item> _items;
        public Store()
        {
            _items = new EntitySet<Item>();
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = false)]
        public string Name { get; set; }
        
        [Column]
        public string Url { get; set; }
        
        [Column]
        public string Image { get; set; }

        /// <summary>
        /// False when Items is null or no item has IsFavorite set.
        /// </summary>
        public bool HasSavedItems {
            get
            {
                if (Items == null)
                {
                    return false;
                }

                return Items.Any(x => x.IsFavorite);
            }
        }

        [Column]
        public DateTime UpdatedAt { get; set; }

        [Column]
        public DateTime? ItemsUpdatedAt { get; set; }

        [Association(Storage = "_items", OtherKey = "StoreName", ThisKey = "Name")]
        public EntitySet<Item> Items
        {
            get { return _items; }
            // Assign replaces the contents of the existing set instead of swapping the instance,
            // so LINQ to SQL keeps tracking it.
            set { this._items.Assign(value); }
        }

    }
}
