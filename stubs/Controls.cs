// A plain stand-in for the Silverlight runtime (System.Windows.Controls, .Primitives): the controls that the
// example page is made of; each offers the automation provider that its peer gives to the hook.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls {
    // children that take their owner as visual parent
    public class UIElementCollection : Collection<UIElement> {
        private UIElement owner;

        internal UIElementCollection(UIElement owner) {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item) {
            // Sets the parent even for an item already in another tree; Silverlight throws for an
            // element that is already another element's child.
            item.VisualParent = owner;
            base.InsertItem(index, item);
        }
    }

    public class Canvas : FrameworkElement {
        public static readonly DependencyProperty LeftProperty = new DependencyProperty(0.0);
        public static readonly DependencyProperty TopProperty = new DependencyProperty(0.0);

        public Canvas() {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
        internal override IList<UIElement> VisualChildren { get { return Children; } }

        public static double GetLeft(UIElement element) {
            return (double)element.GetValue(LeftProperty);
        }

        public static void SetLeft(UIElement element, double length) {
            element.SetValue(LeftProperty, length);
        }

        public static double GetTop(UIElement element) {
            return (double)element.GetValue(TopProperty);
        }

        public static void SetTop(UIElement element, double length) {
            element.SetValue(TopProperty, length);
        }
    }

    public class TextBlock : FrameworkElement {
        public string Text { get; set; } = "";
    }

    public class Control : FrameworkElement {
        public bool IsEnabled { get; set; } = true;

        public bool Focus() {
            if (!IsEnabled || Visibility != Visibility.Visible) {
                return false;
            }
            FocusManager.FocusedElement = this;
            return true;
        }
    }

    public class ContentControl : Control {
        private object content;
        private IList<UIElement> contentElement = NoChildren;

        // string content is shown by a TextBlock, as a template would
        public object Content {
            get { return content; }
            set {
                content = value;
                contentElement = AdoptChild(value is string ? new TextBlock { Text = (string)value } : value as UIElement);
            }
        }

        internal override IList<UIElement> VisualChildren { get { return contentElement; } }
    }

    public class Button : ContentControl, IInvokeProvider {
        public event RoutedEventHandler Click;

        void IInvokeProvider.Invoke() {
            if (Click != null) {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class CheckBox : ContentControl, IToggleProvider {
        public bool? IsChecked { get; set; } = false;

        ToggleState IToggleProvider.ToggleState {
            get { return IsChecked == null ? ToggleState.Indeterminate : IsChecked.Value ? ToggleState.On : ToggleState.Off; }
        }

        void IToggleProvider.Toggle() {
            IsChecked = IsChecked != true;
        }
    }

    public class TextBox : Control, IValueProvider {
        public string Text { get; set; } = "";
        public bool IsReadOnly { get; set; }

        string IValueProvider.Value { get { return Text; } }

        void IValueProvider.SetValue(string value) {
            Text = value;
        }
    }

    public class ListBox : Control, ISelectionProvider {
        public ListBox() {
            Items = new UIElementCollection(this);
        }

        /// <summary>
        /// Items holds only elements here; Silverlight's ListBox also takes plain data such as
        /// strings.
        /// </summary>
        public UIElementCollection Items { get; }
        internal override IList<UIElement> VisualChildren { get { return Items; } }
    }

    public class ListBoxItem : ContentControl, ISelectionItemProvider {
        public bool IsSelected { get; set; }

        // selects this item alone in its ListBox
        void ISelectionItemProvider.Select() {
            foreach (ListBoxItem item in VisualParent.VisualChildren) {
                item.IsSelected = item == this;
            }
        }
    }
}

namespace System.Windows.Controls.Primitives {
    public class Popup : FrameworkElement {
        private IList<UIElement> child = NoChildren;

        public Popup() {
            VisualTreeHelper.AddPopup(this);
        }

        public bool IsOpen { get; set; }

        public UIElement Child {
            get { return child.Count != 0 ? child[0] : null; }
            set {
                child = AdoptChild(value);
            }
        }

        internal override IList<UIElement> VisualChildren { get { return child; } }
    }
}
