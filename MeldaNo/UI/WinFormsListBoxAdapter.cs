/*
 * Lets the logger write to a WinForms ListBox through IListBoxAdapter. WinFormsListBoxAdapter
 * forwards item operations to the control and offers Invoke to run work on its UI thread.
 * LoggerWinFormsExtensions wrap a ListBox in a fresh adapter and pass it to TLogger.mInitialize
 * before each log or save call, so the logger always targets the list box used last.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;

namespace MeldaNo.UI
{
    /// <summary>
    /// Адаптер для System.Windows.Forms.ListBox.
    /// </summary>
    public sealed class WinFormsListBoxAdapter : IListBoxAdapter
    {
        private readonly ListBox _listBox;

        public WinFormsListBoxAdapter(ListBox listBox)
        {
            _listBox = listBox;
        }
        public bool IsDisposed => _listBox.IsDisposed;
        public bool InvokeRequired => _listBox.InvokeRequired;

        /// <summary>
        /// Runs the action synchronously, through Control.Invoke when called from another thread
        /// and directly otherwise.
        /// </summary>
        public void Invoke(Action action)
        {
            if (_listBox.InvokeRequired)
            {
                _listBox.Invoke(action);
            }
            else
            {
                action();
            }
        }

        public void Save(string filePath)
        {
            // With no list box, nothing is written and no file is created.
            if (_listBox == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < _listBox.Items.Count; i++)
            {
                object item = _listBox.Items[i];

                // Null items are skipped; the others are written one per line using ToString.
                if (item != null)
                {
                    sb.AppendLine(item.ToString());
                }
            }

            // WriteAllText creates the file or overwrites an existing one.
            System.IO.File.WriteAllText(filePath, sb.ToString());
        }

        public void AddItem(object item)
        {
            _listBox.Items.Add(item);
        }

        public int ItemCount => _listBox.Items.Count;
        /// <summary>
        /// Reports the same number as ItemCount.
        /// </summary>
        public int Count => _listBox.Items.Count;
        public void RemoveAt(int index)
        {
            _listBox.Items.RemoveAt(index);
        }

        public void SetTopIndex(int index)
        {
            // Scrolls so the item at index becomes the first visible row.
            _listBox.TopIndex = index;
        }

        public void Clear()
        {
            _listBox.Items.Clear();
        }

        public void Add(object item)
        {
            _listBox.Items.Add(item);
        }

        public void AddRange(IEnumerable items)
        {
            // A null sequence adds nothing; otherwise items are added one at a time, in order.
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                _listBox.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Вспомогательные методы для интеграции TLogger с WinForms.
    /// </summary>
    public static class LoggerWinFormsExtensions
    {
        /// <summary>
        /// Инициализирует TLogger с конкретной ListBox.
        /// </summary>
        public static void mInitialize(this ListBox listBox)
        {
            MeldaNo.Logger.TLogger.mInitialize(new WinFormsListBoxAdapter(listBox));
        }

        /// <summary>
        /// Инициализирует TLogger с этой ListBox и записывает в неё сообщение.
        /// </summary>
        public static void mLog(this ListBox listBox, string message)
        {
            // Re-initialises the logger with this list box on every call, replacing whatever
            // target it had before.
            Logger.TLogger.mInitialize(new WinFormsListBoxAdapter(listBox));
            Logger.TLogger.mLog(message);
        }

        /// <summary>
        /// Инициализирует TLogger с этой ListBox и сохраняет лог в текстовый файл.
        /// </summary>
        public static void mSaveLog(this ListBox listBox, string filePath)
        {
            Logger.TLogger.mInitialize(new WinFormsListBoxAdapter(listBox));
            Logger.TLogger.mSaveLog(filePath);
        }
    }
}
