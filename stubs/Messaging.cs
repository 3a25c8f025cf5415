// A plain stand-in for the Silverlight runtime (System.Windows.Messaging): a receiver serves a named pipe named
// after it (on Linux the Unix socket /tmp/CoreFxPipe_<name>), one client after another. Each line a client
// writes is one message, raised on the UI thread; the line written back is its response.
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace System.Windows.Messaging {
    public enum ReceiverNameScope { Domain, Global }

    public class ListenFailedException : Exception {
        public ListenFailedException(string message) : base(message) {
        }
    }

    public class MessageReceivedEventArgs : EventArgs {
        internal MessageReceivedEventArgs(string message) {
            Message = message;
        }

        public string Message { get; }
        public string Response { get; set; }
    }

    public class LocalMessageReceiver {
        public static readonly IEnumerable<string> AnyDomain = new[] { "*" };

        private NamedPipeServerStream pipe;

        public LocalMessageReceiver(string receiverName, ReceiverNameScope nameScope, IEnumerable<string> allowedSenderDomains) {
            ReceiverName = receiverName;
        }

        public string ReceiverName { get; }
        public bool DisableSenderTrustCheck { get; set; }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public void Listen() {
            if (pipe != null) {
                throw new InvalidOperationException("Already listening on " + ReceiverName);
            }
            try {
                // a server in another process would be replaced on Linux, so ask first whether one answers
                using (var probe = new NamedPipeClientStream(".", ReceiverName)) {
                    probe.Connect(0);
                }
                throw new ListenFailedException("Another receiver already listens on " + ReceiverName);
            }
            catch (TimeoutException) {
                // nobody answers: the name is free
            }
            pipe = new NamedPipeServerStream(ReceiverName, PipeDirection.InOut, 1);
            var thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve() {
            while (true) {
                pipe.WaitForConnection();
                try {
                    var reader = new StreamReader(pipe);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        writer.WriteLine(Receive(line));
                    }
                }
                catch (IOException) {
                    // the client went away
                }
                pipe.Disconnect();
            }
        }

        // raises MessageReceived on the UI thread and waits for its response
        private string Receive(string message) {
            var e = new MessageReceivedEventArgs(message);
            using (var done = new ManualResetEventSlim()) {
                Deployment.Current.Dispatcher.BeginInvoke(() => {
                    try {
                        MessageReceived?.Invoke(this, e);
                    }
                    finally {
                        done.Set();
                    }
                });
                done.Wait();
            }
            return e.Response ?? "";
        }
    }
}
