// Stand-in for Dirkster.AvalonDock (AvalonDock.Layout.LayoutContent, LayoutDocument, LayoutAnchorable), written from this repo's callers.
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace AvalonDock.Layout
{
    /// <summary>
    /// A document or anchorable: a title and a piece of content shown as one tab. IsSelected is
    /// the tab shown in its pane; the one content of the whole layout that has the focus is
    /// LayoutRoot.ActiveContent. Only the descriptive fields go to XML; Content does not.
    /// </summary>
    public abstract class LayoutContent : LayoutElement, IXmlSerializable
    {
        private string _title;
        private object _toolTip;
        private object _content;
        private string _contentId;
        private bool _isSelected;
        private bool _canClose = true;
        private string _description;
        private DateTime? _lastActivationTimeStamp;

        public string Title
        {
            get => _title;
            set => Set(ref _title, value, nameof(Title));
        }

        public object ToolTip
        {
            get => _toolTip;
            set => Set(ref _toolTip, value, nameof(ToolTip));
        }

        public object Content
        {
            get => _content;
            set => Set(ref _content, value, nameof(Content));
        }

        public string ContentId
        {
            get => _contentId;
            set => Set(ref _contentId, value, nameof(ContentId));
        }

        public string Description
        {
            get => _description;
            set => Set(ref _description, value, nameof(Description));
        }

        public bool CanClose
        {
            get => _canClose;
            set => Set(ref _canClose, value, nameof(CanClose));
        }

        public DateTime? LastActivationTimeStamp
        {
            get => _lastActivationTimeStamp;
            set => Set(ref _lastActivationTimeStamp, value, nameof(LastActivationTimeStamp));
        }

        /// <summary>Selecting a content unselects the other contents of its pane.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;
                RaisePropertyChanging(nameof(IsSelected));
                _isSelected = value;
                if (value && Parent != null)
                {
                    foreach (var sibling in Parent.Children)
                    {
                        if (sibling != this && sibling is LayoutContent other)
                            other.IsSelected = false;
                    }
                }
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>Takes the content out of the layout.</summary>
        public void Close()
        {
            Parent?.RemoveChild(this);
        }

        public XmlSchema GetSchema() => null;

        /// <summary>
        /// Writes only attributes, so a derived class can add its own after calling this.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer)
        {
            if (!string.IsNullOrEmpty(Title))
                writer.WriteAttributeString(nameof(Title), Title);
            if (ToolTip is string toolTip)
                writer.WriteAttributeString(nameof(ToolTip), toolTip);
            if (!string.IsNullOrEmpty(ContentId))
                writer.WriteAttributeString(nameof(ContentId), ContentId);
            if (Description != null)
                writer.WriteAttributeString(nameof(Description), Description);
            if (IsSelected)
                writer.WriteAttributeString(nameof(IsSelected), "true");
            if (!CanClose)
                writer.WriteAttributeString(nameof(CanClose), "false");
            if (LastActivationTimeStamp is DateTime stamp)
                writer.WriteAttributeString(nameof(LastActivationTimeStamp), stamp.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the attributes wherever the reader stands on this element (a derived class may
        /// have moved it onto one of its own attributes) and consumes the whole element.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            if (reader.MoveToAttribute(nameof(Title)))
                Title = reader.Value;
            if (reader.MoveToAttribute(nameof(ToolTip)))
                ToolTip = reader.Value;
            if (reader.MoveToAttribute(nameof(ContentId)))
                ContentId = reader.Value;
            if (reader.MoveToAttribute(nameof(Description)))
                Description = reader.Value;
            if (reader.MoveToAttribute(nameof(IsSelected)))
                IsSelected = bool.Parse(reader.Value);
            if (reader.MoveToAttribute(nameof(CanClose)))
                CanClose = bool.Parse(reader.Value);
            if (reader.MoveToAttribute(nameof(LastActivationTimeStamp)))
                LastActivationTimeStamp = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            reader.MoveToElement();
            reader.Skip();
        }

        private void Set<TValue>(ref TValue field, TValue value, string propertyName)
        {
            if (Equals(field, value))
                return;
            RaisePropertyChanging(propertyName);
            field = value;
            RaisePropertyChanged(propertyName);
        }
    }

    public class LayoutDocument : LayoutContent
    {
    }

    public class LayoutAnchorable : LayoutContent
    {
    }
}
