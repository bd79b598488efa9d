// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout.LayoutElement), written from this repo's callers.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace AvalonDock.Layout
{
    /// <summary>
    /// Base of every node: knows its parent, finds its root by walking up, and raises property
    /// change notices. Moving a node into or out of a tree under a LayoutRoot tells that root.
    /// </summary>
    public abstract class LayoutElement : ILayoutElement, INotifyPropertyChanged, INotifyPropertyChanging
    {
        private ILayoutContainer _parent;

        public event PropertyChangedEventHandler PropertyChanged;

        public event PropertyChangingEventHandler PropertyChanging;

        public ILayoutContainer Parent
        {
            get => _parent;
            internal set
            {
                if (_parent == value)
                    return;
                var oldRoot = Root;
                RaisePropertyChanging(nameof(Parent));
                _parent = value;
                RaisePropertyChanged(nameof(Parent));
                var newRoot = Root;
                if (oldRoot != newRoot)
                {
                    oldRoot?.OnElementRemoved();
                    newRoot?.OnElementAdded(this);
                }
                else
                {
                    newRoot?.OnLayoutUpdated();
                }
            }
        }

        public LayoutRoot Root
        {
            get
            {
                ILayoutElement element = this;
                while (element.Parent != null)
                    element = element.Parent;
                return element as LayoutRoot;
            }
        }

        protected virtual void RaisePropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected virtual void RaisePropertyChanging(string propertyName)
            => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));

        /// <summary>
        /// Sets a single-child slot (a root panel, a side, a floating window's panel): the old
        /// child is let go and the new one leaves its old parent first.
        /// </summary>
        internal void SetChild<TChild>(ref TChild field, TChild value, string propertyName) where TChild : LayoutElement
        {
            if (field == value)
                return;
            if (value != null && value.Parent != null && value.Parent != this)
                value.Parent.RemoveChild(value);
            RaisePropertyChanging(propertyName);
            var old = field;
            field = value;
            if (old != null && old.Parent == this)
                old.Parent = null;
            if (value != null)
                value.Parent = (ILayoutContainer)this;
            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Keeps the Parent of the items of a child collection in step with the collection.
        /// </summary>
        internal void AdoptChildren(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (LayoutElement old in e.OldItems)
                {
                    if (old.Parent == this)
                        old.Parent = null;
                }
            }
            if (e.NewItems != null)
            {
                foreach (LayoutElement item in e.NewItems)
                {
                    if (item.Parent != null && item.Parent != this)
                        item.Parent.RemoveChild(item);
                    item.Parent = (ILayoutContainer)this;
                }
            }
            if (e.Action == NotifyCollectionChangedAction.Move)
                Root?.OnLayoutUpdated();
        }
    }

    /// <summary>
    /// Child list of a layout node. Clear removes the items one by one, so each of them is let go
    /// by its parent like any other removal.
    /// </summary>
    internal sealed class LayoutElementCollection<T> : ObservableCollection<T>
    {
        protected override void ClearItems()
        {
            while (Count > 0)
                RemoveAt(Count - 1);
        }
    }

    public class LayoutElementEventArgs : EventArgs
    {
        public LayoutElementEventArgs(LayoutElement element)
        {
            Element = element;
        }

        public LayoutElement Element { get; }
    }
}
