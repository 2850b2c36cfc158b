/*
 * What TLogger needs of a list box: WinFormsListBoxAdapter implements it for a WinForms ListBox.
 */
using System;
using System.Collections;

namespace MeldaNo.UI
{
    public interface IListBoxAdapter
    {
        bool IsDisposed { get; }
        bool InvokeRequired { get; }
        void Invoke(Action action);
        void Save(string filePath);
        void AddItem(object item);
        int ItemCount { get; }
        int Count { get; }
        void RemoveAt(int index);
        void SetTopIndex(int index);
        void Clear();
        void Add(object item);
        void AddRange(IEnumerable items);
    }
}
