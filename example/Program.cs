using System;
using System.Linq;
using System.Threading;
using System.Windows;
using SLHook;

namespace Example {
    /* does the host's part: shows the page, starts the hook in it and keeps running until stopped */
    static class Program {
        static void Main(string[] args) {
            var app = new Application();
            long pid = Environment.ProcessId;
            var parameters = new Parameters { EnableConsoleLogging = args.Contains("--console-logging") };
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                app.RootVisual = Page.Build();
                SLHookLoader.Inject(pid, parameters);
            });
            Console.WriteLine("pid: " + pid);
            Console.WriteLine("channel: {EB0F87BD-77C5-4050-9348-B4DEBEAA660B}" + pid);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
