// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout.LayoutGroup), written from this repo's callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AvalonDock.Layout
{
    /// <summary>
    /// A node with an ordered list of children. Its XML element carries the node's own attributes
    /// and one child element per child, in order.
    /// </summary>
    public abstract class LayoutGroup<T> : LayoutElement, ILayoutContainer, IXmlSerializable where T : class, ILayoutElement
    {
        private readonly LayoutElementCollection<T> _children = new();

        protected LayoutGroup()
        {
            _children.CollectionChanged += (s, e) => AdoptChildren(e);
        }

        public ObservableCollection<T> Children => _children;

        IEnumerable<ILayoutElement> ILayoutContainer.Children => _children;

        public int ChildrenCount => _children.Count;

        public void RemoveChild(ILayoutElement element)
        {
            // An element that is not a T is skipped in this stub, unlike AvalonDock, which casts
            // it to T and so throws an InvalidCastException.
            if (element is T child)
                _children.Remove(child);
        }

        public XmlSchema GetSchema() => null;

        public virtual void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            ReadAttributes(reader);
            foreach (var child in LayoutXml.ReadChildElements(reader))
                _children.Add((T)child);
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            WriteAttributes(writer);
            foreach (var child in _children)
                LayoutXml.WriteElement(writer, child);
        }

        protected virtual void ReadAttributes(XmlReader reader)
        {
        }

        protected virtual void WriteAttributes(XmlWriter writer)
        {
        }
    }

    /// <summary>A group whose children sit side by side (Horizontal) or one above the other.</summary>
    public abstract class LayoutOrientableGroup<T> : LayoutGroup<T>, ILayoutOrientableGroup where T : class, ILayoutElement
    {
        private Orientation _orientation;

        public Orientation Orientation
        {
            get => _orientation;
            set
            {
                if (_orientation == value)
                    return;
                RaisePropertyChanging(nameof(Orientation));
                _orientation = value;
                RaisePropertyChanged(nameof(Orientation));
            }
        }

        protected override void ReadAttributes(XmlReader reader)
        {
            if (reader.MoveToAttribute(nameof(Orientation)))
                Orientation = (Orientation)Enum.Parse(typeof(Orientation), reader.Value, true);
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString(nameof(Orientation), Orientation.ToString());
        }
    }
}
