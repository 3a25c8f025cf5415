// A plain stand-in for the Silverlight runtime (System.Windows.Automation, .Peers, .Provider): a peer gives the
// provider that its owner offers, and answers focus, enabled, offscreen, name and children from the owner.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace System.Windows.Automation {
    public enum ToggleState { Off, On, Indeterminate }
}

namespace System.Windows.Automation.Provider {
    public interface IInvokeProvider {
        void Invoke();
    }

    public interface IValueProvider {
        string Value { get; }
        bool IsReadOnly { get; }
        void SetValue(string value);
    }

    public interface IToggleProvider {
        ToggleState ToggleState { get; }
        void Toggle();
    }

    public interface ISelectionProvider {
    }

    public interface ISelectionItemProvider {
        bool IsSelected { get; }
        void Select();
    }
}

namespace System.Windows.Automation.Peers {
    public enum PatternInterface { Invoke, Selection, Value, Toggle, SelectionItem }

    public abstract class AutomationPeer {
        public abstract object GetPattern(PatternInterface patternInterface);
        public abstract bool HasKeyboardFocus();
        public abstract bool IsEnabled();
        public abstract bool IsOffscreen();
        public abstract string GetName();
        public abstract List<AutomationPeer> GetChildren();
    }

    public class FrameworkElementAutomationPeer : AutomationPeer {
        private static Dictionary<PatternInterface, Type> providers = new Dictionary<PatternInterface, Type> {
            { PatternInterface.Invoke, typeof(IInvokeProvider) },
            { PatternInterface.Selection, typeof(ISelectionProvider) },
            { PatternInterface.Value, typeof(IValueProvider) },
            { PatternInterface.Toggle, typeof(IToggleProvider) },
            { PatternInterface.SelectionItem, typeof(ISelectionItemProvider) },
        };

        private FrameworkElementAutomationPeer(UIElement owner) {
            Owner = owner;
        }

        public UIElement Owner { get; }

        public static AutomationPeer CreatePeerForElement(UIElement element) {
            return new FrameworkElementAutomationPeer(element);
        }

        public override object GetPattern(PatternInterface patternInterface) {
            // Any pattern the owner's class implements is answered with the owner itself. In
            // Silverlight a control's own peer answers with itself, and this base peer gives null.
            return providers[patternInterface].IsInstanceOfType(Owner) ? Owner : null;
        }

        public override bool HasKeyboardFocus() {
            return FocusManager.GetFocusedElement() == Owner;
        }

        public override bool IsEnabled() {
            Control control = Owner as Control;
            return control == null || control.IsEnabled;
        }

        public override bool IsOffscreen() {
            for (UIElement elem = Owner; elem != null; elem = elem.VisualParent) {
                if (elem.Visibility != Visibility.Visible) {
                    return true;
                }
            }
            return false;
        }

        public override string GetName() {
            ContentControl control = Owner as ContentControl;
            return control != null && control.Content is string ? (string)control.Content : "";
        }

        // null when the owner has no children, as the runtime answers
        public override List<AutomationPeer> GetChildren() {
            return Owner.VisualChildren.Count == 0 ? null : Owner.VisualChildren.Select(CreatePeerForElement).ToList();
        }
    }
}
