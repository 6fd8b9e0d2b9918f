// Stand-in for the host application's bindable base classes (Zenlelio.Micro): property change
// notification, a weakly held variant of it, and a collection that reports its items' changes.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Zenlelio.Micro
{
    public class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Tells listeners of a property's change when it gets a new value.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                this.OnPropertyChanged(propertyName);
            }
        }
    }

    /// <summary>
    /// Also raises its changes to handlers whose targets it holds weakly; a collected target is
    /// dropped.
    /// </summary>
    public class BindableBase : BindableObject
    {
        private readonly List<KeyValuePair<System.WeakReference, MethodInfo>> weakHandlers =
            new List<KeyValuePair<System.WeakReference, MethodInfo>>();

        public event PropertyChangedEventHandler WeakPropertyChanged
        {
            add => this.weakHandlers.Add(new KeyValuePair<System.WeakReference, MethodInfo>(new System.WeakReference(value.Target), value.Method));
            remove => this.weakHandlers.RemoveAll(h => h.Key.Target == value.Target && h.Value == value.Method);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            this.weakHandlers.RemoveAll(h => !h.Key.IsAlive);
            foreach (var handler in this.weakHandlers.ToArray())
            {
                handler.Value.Invoke(handler.Key.Target, new object[] { this, e });
            }
        }
    }

    /// <summary>
    /// Raises CollectionItemPropertyChanged when an item in it changes a property.
    /// </summary>
    public class BindableObjectCollection<T> : ObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler CollectionItemPropertyChanged;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            item.PropertyChanged += this.Item_PropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            this[index].PropertyChanged -= this.Item_PropertyChanged;
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            this[index].PropertyChanged -= this.Item_PropertyChanged;
            base.SetItem(index, item);
            item.PropertyChanged += this.Item_PropertyChanged;
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.PropertyChanged -= this.Item_PropertyChanged;
            }

            base.ClearItems();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.CollectionItemPropertyChanged?.Invoke(sender, e);
        }
    }
}
