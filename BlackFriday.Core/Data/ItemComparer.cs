/*
 * Treats two items as equal when their Id values match, and derives hash codes from Id so that
 * hashed collections group items consistently.
 */
using BlackFriday.Core.Entities;
using System.Collections.Generic;

namespace BlackFriday.Core.Data
{
    public class ItemComparer : IEqualityComparer<Item>
    {
        public bool Equals(Item x, Item y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Item obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
