/*
 * Groups GenericItem records by their Fecha date into groups sorted by ascending date. The generic
 * helper accepts any DateTime key selector, and each resulting Group holds the items that share a
 * key, with that key kept as its Title.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteNix.Entities
{
    public class GenericItemKeyGroup<T> : List<T>
    {
        public static IEnumerable<GenericItem> GetGenericItemList(List<GenericItem> items)
        {
            return items;
        }

        public static List<Group<GenericItem>> GetGenericItemGroupsByKey(List<GenericItem> items)
        {
            return GetItemGroups<GenericItem>(GetGenericItemList(items), c => c.Fecha);
        }

        /// <summary>
        /// Keys must match exactly, time of day included, so items at 10:00 and 11:00 on one day
        /// form two groups.
        /// </summary>
        public static List<Group<T>> GetItemGroups<T>(IEnumerable<T> itemList, Func<T, DateTime> getKeyFunc)
        {
            return (from item in itemList
                    group item by getKeyFunc(item) into g
                    orderby g.Key
                    select new Group<T>(g.Key, g)).ToList();
        }

    }


    public class Group<T> : List<T>
    {
        /// <summary>
        /// The Group copies the grouped items into itself when it is built.
        /// </summary>
        public Group(DateTime name, IEnumerable<T> items)
            : base(items)
        {
            this.Title = name;
        }

        public DateTime Title { get; set; }
    }




}
