/*
 * Holds one change to a relation as two lists of tuples, those added and those removed. Static
 * helpers build the common cases: rows only added, rows only removed, or one row swapped for
 * another.
 */
using System.Collections.Generic;
using System.Linq;

namespace Relational2
{
    public class RelationChange
    {
        private readonly List<RTuple> itemsAdded = new List<RTuple>();
        private readonly List<RTuple> itemsRemoved = new List<RTuple>();

        public IEnumerable<RTuple> ItemsAdded { get { return itemsAdded; } }

        public IEnumerable<RTuple> ItemsRemoved
        {
            get { return itemsRemoved; }
        }

        /// <summary>
        /// Both sequences are copied into new lists, so later changes to the caller's collections
        /// don't reach this change.
        /// </summary>
        public RelationChange(IEnumerable<RTuple> itemsAdded, IEnumerable<RTuple> itemsRemoved)
        {
            this.itemsAdded = new List<RTuple>(itemsAdded);
            this.itemsRemoved = new List<RTuple>(itemsRemoved);
        }

        public static RelationChange AddedChange(params RTuple[] items)
        {
            return new RelationChange(items, Enumerable.Empty<RTuple>());
        }

        public static RelationChange RemovedChange(params RTuple[] items)
        {
            return new RelationChange(Enumerable.Empty<RTuple>(), items);
        }

        /// <summary>
        /// A replacement is one removal of oldItem paired with one addition of newItem; the
        /// constructor takes the added items first, so newItem is passed first.
        /// </summary>
        public static RelationChange ReplaceChange(dynamic oldItem, dynamic newItem)
        {
            return new RelationChange(Enumerable.Repeat(newItem, 1), Enumerable.Repeat(oldItem, 1));
        }
    }
}
