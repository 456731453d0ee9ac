// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Collections.ObservableKeyedList.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Pelco.Phoenix.Common.Collections
{
    /// <summary>
    /// An observable list that holds at most one item per key; an item whose key is already
    /// there is not added.
    /// </summary>
    public class ObservableKeyedList<TKey, TItem> : ObservableCollection<TItem>
    {
        private readonly Func<TItem, TKey> _keySelector;

        public ObservableKeyedList(Func<TItem, TKey> keySelector)
        {
            _keySelector = keySelector;
        }

        public void AddRange(IEnumerable<TItem> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        protected override void InsertItem(int index, TItem item)
        {
            var key = _keySelector(item);
            if (this.Any(existing => EqualityComparer<TKey>.Default.Equals(_keySelector(existing), key)))
            {
                return;
            }

            base.InsertItem(index, item);
        }
    }
}
