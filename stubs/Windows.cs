// A plain stand-in for the Silverlight runtime (System.Windows, .Media, .Input, .Threading): only the
// members that the hook and its example page use, with no styles, templates, measuring or rendering.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace System.Windows {
    public struct Point {
        public Point(double x, double y) {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size {
        public Size(double width, double height) {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public enum Visibility { Visible, Collapsed }

    public sealed class DependencyProperty {
        internal DependencyProperty(object defaultValue) {
            DefaultValue = defaultValue;
        }

        internal object DefaultValue { get; }
    }

    public class DependencyObject {
        private Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp) {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value) {
            values[dp] = value;
        }
    }

    public class UIElement : DependencyObject {
        internal static readonly IList<UIElement> NoChildren = new UIElement[0];

        internal UIElement VisualParent { get; set; }
        internal virtual IList<UIElement> VisualChildren { get { return NoChildren; } }

        // the visual children of an element that holds one child, or none
        internal IList<UIElement> AdoptChild(UIElement child) {
            if (child == null) {
                return NoChildren;
            }
            child.VisualParent = this;
            return new[] { child };
        }

        public Visibility Visibility { get; set; }
        public bool IsHitTestVisible { get; set; } = true;

        // an element sits at its parent's position plus its Canvas.Left/Top
        internal Point Position {
            get {
                Point origin = VisualParent != null ? VisualParent.Position : new Point();
                return new Point(origin.X + Canvas.GetLeft(this), origin.Y + Canvas.GetTop(this));
            }
        }

        // its Width x Height, or its parent's size where it has none, as a template's TextBlock fills its button
        public Size RenderSize {
            get {
                FrameworkElement fe = this as FrameworkElement;
                Size parentSize = VisualParent != null ? VisualParent.RenderSize : new Size();
                return new Size(fe == null || double.IsNaN(fe.Width) ? parentSize.Width : fe.Width,
                                fe == null || double.IsNaN(fe.Height) ? parentSize.Height : fe.Height);
            }
        }

        public GeneralTransform TransformToVisual(UIElement visual) {
            Point from = Position;
            Point to = visual.Position;
            return new GeneralTransform(from.X - to.X, from.Y - to.Y);
        }
    }

    public class FrameworkElement : UIElement {
        public static readonly DependencyProperty NameProperty = new DependencyProperty("");

        public string Name {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
    }

    public class RoutedEventArgs : EventArgs {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class Application {
        public Application() {
            Current = this;
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        // the page runs in the browser
        public bool IsRunningOutOfBrowser { get { return false; } }
    }

    public class Deployment {
        public static Deployment Current { get; } = new Deployment();

        public System.Windows.Threading.Dispatcher Dispatcher { get; } = new System.Windows.Threading.Dispatcher();
    }

    public static class MessageBox {
        public static void Show(string messageBoxText) {
            // Writes to standard error and returns at once; Silverlight shows a modal dialog that
            // waits for the user.
            Console.Error.WriteLine(messageBoxText);
        }
    }
}

namespace System.Windows.Media {
    public class GeneralTransform {
        private double offsetX, offsetY;

        internal GeneralTransform(double offsetX, double offsetY) {
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        public Point Transform(Point point) {
            return new Point(point.X + offsetX, point.Y + offsetY);
        }
    }

    public static class VisualTreeHelper {
        private static List<Popup> popups = new List<Popup>();

        internal static void AddPopup(Popup popup) {
            popups.Add(popup);
        }

        public static DependencyObject GetParent(DependencyObject reference) {
            return ((UIElement)reference).VisualParent;
        }

        public static int GetChildrenCount(DependencyObject reference) {
            return ((UIElement)reference).VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) {
            return ((UIElement)reference).VisualChildren[childIndex];
        }

        public static IEnumerable<Popup> GetOpenPopups() {
            return popups.Where(p => p.IsOpen).ToList();
        }

        // the subtree's elements whose rectangle holds the point, topmost first
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree) {
            var hits = new List<UIElement>();
            AddHits(intersectingPoint, subtree, hits);
            hits.Reverse();
            return hits;
        }

        private static void AddHits(Point pt, UIElement elem, List<UIElement> hits) {
            Point topLeft = elem.Position;
            Size size = elem.RenderSize;
            // Only bounds are tested, so collapsed elements and those with IsHitTestVisible off
            // still count; Silverlight leaves both out.
            if (pt.X >= topLeft.X && pt.X < topLeft.X + size.Width && pt.Y >= topLeft.Y && pt.Y < topLeft.Y + size.Height) {
                hits.Add(elem);
            }
            foreach (UIElement child in elem.VisualChildren) {
                AddHits(pt, child, hits);
            }
        }
    }
}

namespace System.Windows.Input {
    public static class FocusManager {
        internal static object FocusedElement { get; set; }

        public static object GetFocusedElement() {
            return FocusedElement;
        }
    }
}

namespace System.Windows.Threading {
    // the UI thread: one thread that runs queued work in order
    public class Dispatcher {
        private BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private Thread thread;

        internal Dispatcher() {
            thread = new Thread(() => {
                foreach (Action work in queue.GetConsumingEnumerable()) {
                    work();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public bool CheckAccess() {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Delegate d, params object[] args) {
            // An exception from the work escapes the dispatcher thread and ends the process;
            // Silverlight raises Application.UnhandledException instead.
            queue.Add(() => d.DynamicInvoke(args));
        }
    }
}
