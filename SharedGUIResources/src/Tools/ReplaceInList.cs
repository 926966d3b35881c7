using System.Collections.Generic;

namespace SharedGUIResources.Tools
{
    public static class ReplaceInList
    {
        /// <summary>
        /// Returns the item of the list that the comparer finds equal to the given item. If there is
        /// none, the given item is added to the end of the list and returned.
        /// </summary>
        public static T AddOrRetrieve<T>(this IList<T> list, IEqualityComparer<T> comparer, T item)
        {
            foreach (T existing in list)
            {
                if (comparer.Equals(existing, item))
                {
                    return existing;
                }
            }
            list.Add(item);
            return item;
        }
    }
}
