using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Example {
    /* the example page that hosts the hook; the tests build the same one */
    public static class Page {
        /// <summary>
        /// Tests look up these controls by name, text and place, so their expected answers follow
        /// the numbers set here.
        /// </summary>
        public static Canvas Build() {
            var root = new Canvas { Name = "LayoutRoot", Width = 400, Height = 300 };
            var status = Place(root, new TextBlock { Name = "Status", Text = "Ready" }, 10, 10, 200, 20);
            var nameBox = Place(root, new TextBox { Name = "NameBox" }, 10, 40, 200, 24);
            Place(root, new TextBox { Name = "CodeBox", IsReadOnly = true, Text = "A-17" }, 220, 40, 100, 24);
            var submit = Place(root, new Button { Name = "SubmitButton", Content = "Submit" }, 10, 80, 100, 30);
            submit.Click += (sender, e) => status.Text = "Hello " + nameBox.Text;
            Place(root, new CheckBox { Name = "AgreeBox", Content = "I agree" }, 10, 120, 150, 20);
            var colors = Place(root, new ListBox { Name = "ColorList" }, 10, 150, 150, 90);
            string[] colorNames = { "Red", "Green", "Blue" };
            for (int i = 0; i < colorNames.Length; i++) {
                var item = new ListBoxItem { Content = colorNames[i] };
                colors.Items.Add(item);
                // The items are already the list's children, so Place only sets each one's size
                // and its offset, 30 below the previous one.
                Place(null, item, 0, 30 * i, 150, 30);
            }
            Place(root, new ListBox { Name = "EmptyList" }, 170, 150, 60, 90);
            // Two unnamed buttons with equal text: only their index tells them apart.
            Place(root, new Button { Content = "Help" }, 220, 80, 80, 30);
            Place(root, new Button { Content = "Help" }, 310, 80, 80, 30);

            var tip = new Canvas { Name = "Tip" };
            Place(tip, new Button { Name = "OkButton", Content = "OK" }, 10, 10, 60, 30);
            // The popup is not added to LayoutRoot; tests expect OK at 260,160, which is Tip's
            // 250,150 plus OK's 10,10.
            new Popup { Child = Place(null, tip, 250, 150, 120, 60), IsOpen = true };
            return root;
        }

        static T Place<T>(Canvas parent, T elem, double left, double top, double width, double height) where T : FrameworkElement {
            Canvas.SetLeft(elem, left);
            Canvas.SetTop(elem, top);
            elem.Width = width;
            elem.Height = height;
            if (parent != null) {
                parent.Children.Add(elem);
            }
            return elem;
        }
    }
}
