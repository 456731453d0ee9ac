// Stand-in for Phoenix.Common's selection collections (Pelco.Phoenix.Common.Extensions.CollectionExtensions).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Pelco.Phoenix.Common.ViewModel;

namespace Pelco.Phoenix.Common.Extensions.CollectionExtensions
{
    /// <summary>
    /// An element with a selection flag.
    /// </summary>
    public class SelectionItem<T> : SeObservableObject
    {
        private bool _isSelected;

        public SelectionItem(T element)
        {
            Element = element;
        }

        public T Element { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }
    }

    /// <summary>
    /// An observable list of selectable elements.
    /// </summary>
    public class SelectionObservableCollection<T> : ObservableCollection<SelectionItem<T>>
    {
        public bool IsAnySelected => this.Any(item => item.IsSelected);
    }

    public static class SelectionCollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
