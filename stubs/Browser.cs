// A plain stand-in for the Silverlight runtime (System.Windows.Browser): the page's script runs in one Jint
// engine whose global object is also `window` and whose console.log writes to standard error.
using Jint;
using Jint.Native;
using Jint.Native.Function;

namespace System.Windows.Browser {
    public class ScriptObject {
        private Engine engine;
        private JsValue function;

        internal ScriptObject(Engine engine, JsValue function) {
            this.engine = engine;
            this.function = function;
        }

        public object InvokeSelf(params object[] args) {
            return HtmlWindow.ToClr(engine, engine.Invoke(function, args));
        }
    }

    public class HtmlWindow {
        private Engine engine = new Engine();

        internal HtmlWindow() {
            engine.SetValue("console", new { log = new Action<object>(message => Console.Error.WriteLine(message)) });
            engine.Execute("var window = this;");
        }

        public object Eval(string code) {
            return ToClr(engine, engine.Evaluate(code));
        }

        internal static object ToClr(Engine engine, JsValue value) {
            return value is Function ? new ScriptObject(engine, value) : value.ToObject();
        }
    }

    public class HtmlElement {
        public void Focus() {
        }
    }

    public static class HtmlPage {
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlElement Plugin { get; } = new HtmlElement();
    }
}
