using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using SLHook;
using Xunit;

// the stand-in keeps one page and one focus
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLHook.Tests {
    /* requests sent over the channel to the example page, as a client sends them */
    public class HookTests {
        const string Channel = "{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}";
        static readonly long Pid = Environment.ProcessId;

        /// <summary>
        /// Runs once for all tests, so every test shares this page and its focus, check state,
        /// selection and id references.
        /// </summary>
        static HookTests() {
            var app = new Application();
            long pid = Environment.ProcessId;
            OnUiThread(() => {
                app.RootVisual = Example.Page.Build();
                SLHookLoader.Inject(pid, new Parameters());
            });
        }

        /// <summary>
        /// Blocks until the action has run on the dispatcher thread, and Task.Wait rethrows its
        /// failure. Called from that thread, it would wait forever.
        /// </summary>
        static void OnUiThread(Action action) {
            var done = new TaskCompletionSource();
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                try {
                    action();
                    done.SetResult();
                }
                catch (Exception ex) {
                    done.SetException(ex);
                }
            });
            done.Task.Wait();
        }

        static string Send(string request, long pid = -1) {
            // The pipe name is the channel with the target pid appended, so a hook for another pid
            // answers on a pipe of its own.
            using (var pipe = new NamedPipeClientStream(".", Channel + (pid == -1 ? Pid : pid), PipeDirection.InOut)) {
                pipe.Connect(10000);
                // The writer is not disposed, because disposing it would close the pipe before the
                // answer is read. AutoFlush sends the line at once.
                new StreamWriter(pipe) { AutoFlush = true }.WriteLine(request);
                return new StreamReader(pipe).ReadLine();
            }
        }

        static string Field(string answer, int index) {
            return JsonNode.Parse(answer)[index].ToString();
        }

        // the id of the n-th element found from the root and the open popups
        static string Id(string type, string name, string text, int n = 1) {
            return Field(Send($"""[0,9,0,"","{type}","{name}","{text}",{n},true]"""), 3);
        }

        static string Id(string name) {
            return Id("", name, "");
        }

        [Fact]
        public void PingAnswersOwnPidElseZero() {
            // When the pid sent matches, the hook answers with its own pid, else with 0.
            Assert.Equal($"[1,{Pid}]", Send($"[1,0,{Pid}]"));
            Assert.Equal("[2,0]", Send("[2,0,1]"));
        }

        [Fact]
        public void ElementFromPointFindsControlInPageAndPopup() {
            // 20,90 lies inside SubmitButton, which spans 10..110 by 80..110; the answer is the
            // button, not its content TextBlock.
            Assert.Equal($"""[1,0,"{Id("SubmitButton")}"]""", Send("[1,1,0,0,20,90]"));
            Assert.Equal($"""[2,0,"{Id("OkButton")}"]""", Send("[2,1,0,0,265,165]"));
            // no control there: the smallest element
            Assert.Equal($"""[3,0,"{Id("Status")}"]""", Send("[3,1,0,0,15,15]"));
        }

        [Fact]
        public void RectangleIsRelativeToRootVisual() {
            // NameBox at left 10, top 40, plus 200 x 24, gives right 210 and bottom 64.
            Assert.Equal("[1,0,10,40,210,64]", Send($"""[1,2,0,"{Id("NameBox")}"]"""));
            // OK at Tip's 250,150 plus its own 10,10, with 60 x 30 more for the far corner.
            Assert.Equal("[2,0,260,160,320,190]", Send($"""[2,2,0,"{Id("OkButton")}"]"""));
        }

        [Fact]
        public void ReleaseDropsIdAfterLastReference() {
            string id = Id("CodeBox");
            // Lookups in this and other tests each hold a reference, so release repeats until it
            // stops answering true. One more release still answers false.
            Assert.Equal("[1,0,true]", Send($"""[1,3,0,"{id}"]"""));
            while (Send($"""[1,3,0,"{id}"]""") == "[1,0,true]") {
            }
            Assert.Equal("[2,0,false]", Send($"""[2,3,0,"{id}"]"""));
            // A released id is unknown, so the rectangle request gets an empty line and a new
            // lookup hands out a fresh id.
            Assert.Equal("", Send($"""[3,2,0,"{id}"]"""));
            Assert.NotEqual(id, Id("CodeBox"));
        }

        [Fact]
        public void ParentOfElementAndOfRoot() {
            Assert.Equal($"""[1,0,"{Id("Tip")}"]""", Send($"""[1,6,0,"{Id("OkButton")}"]"""));
            Assert.Equal("""[2,0,""]""", Send($"""[2,6,0,"{Id("LayoutRoot")}"]"""));
        }

        [Fact]
        public void SelectorInfoWithAndWithoutIndex() {
            // The third request field 1 asks for an index, given only where name and text leave a
            // tie: 0 for the named button, 1 and 2 for the Help buttons. With 0 in that field, the
            // index is always 0.
            Assert.Equal("""[1,0,"Button","SubmitButton","",0]""", Send($"""[1,7,0,"{Id("SubmitButton")}","",1]"""));
            Assert.Equal("""[2,0,"Button","","Help",1]""", Send($"""[2,7,0,"{Id("Button", "", "Help")}","",1]"""));
            string secondHelp = Id("Button", "", "Help", 2);
            Assert.Equal("""[3,0,"Button","","Help",2]""", Send($"""[3,7,0,"{secondHelp}","",1]"""));
            Assert.Equal("""[4,0,"Button","","Help",0]""", Send($"""[4,7,0,"{secondHelp}","",0]"""));
        }

        [Fact]
        public void ParentHierarchyGivesNamedParentAndPopup() {
            string popup = Field(Send($"""[0,6,0,"{Id("Tip")}"]"""), 2);
            // The answer for OK is the Popup, not Tip, its named parent; for a Help button it is
            // LayoutRoot.
            Assert.Equal($"""[1,0,1,"{popup}"]""", Send($"""[1,8,0,"{Id("OkButton")}"]"""));
            Assert.Equal($"""[2,0,1,"{Id("LayoutRoot")}"]""", Send($"""[2,8,0,"{Id("Button", "", "Help")}"]"""));
        }

        [Fact]
        public void AncestryListsParentsAndFirstNamedOne() {
            string text = Id("TextBlock", "", "Submit");
            Assert.Equal($"""[1,0,2,"{Id("SubmitButton")}","{Id("LayoutRoot")}",1,0]""", Send($"""[1,18,0,"{text}"]"""));
        }

        [Fact]
        public void FindElementsByTypeNameAndIndex() {
            Assert.Equal("4", Field(Send("""[1,9,0,"","Button","","",-1,true]"""), 2));
            Assert.Equal($"""[2,0,1,"{Id("SubmitButton")}",10,80,110,110]""", Send("""[2,9,0,"","","SubmitButton","",0,true]"""));
            // n 3 picks the third Button in the order Submit, Help, Help: the second Help, at
            // 310,80 to 390,110.
            Assert.Equal($"""[3,0,1,"{Id("Button", "", "Help", 2)}",310,80,390,110]""", Send("""[3,9,0,"","Button","","",3,true]"""));
            // not recursive: the children of LayoutRoot only, or without a begin the root and the popups' children
            Assert.Equal("3", Field(Send($"""[4,9,0,"{Id("LayoutRoot")}","Button","","",-1,false]"""), 2));
            Assert.Equal("[5,0,0]", Send("""[5,9,0,"","Button","","",-1,false]"""));
            Assert.Equal("1", Field(Send($"""[6,9,0,"{Id("Tip")}","Button","","",-1,true]"""), 2));
        }

        [Fact]
        public void TextMatchesWildcards() {
            string submit = Id("SubmitButton");
            Assert.Equal(submit, Id("Button", "", "Sub*"));
            Assert.Equal(submit, Id("Button", "", "Submit"));
            Assert.Equal("2", Field(Send("""[1,9,0,"","Button","","H?lp",-1,true]"""), 2));
            Assert.Equal("[2,0,0]", Send("""[2,9,0,"","Button","","submit",-1,true]"""));
            // the whole text must fit
            Assert.Equal("[3,0,0]", Send("""[3,9,0,"","Button","","ub*",-1,true]"""));
            Assert.Equal("[4,0,0]", Send("""[4,9,0,"","Button","","Su?",-1,true]"""));

            string colors = Id("ColorList");
            Assert.Equal("[5,0]", Send($"""[5,17,0,"{colors}","Gr*"]"""));
            Assert.Equal("""[6,0,1,"Green"]""", Send($"""[6,16,0,"{colors}",true]"""));
        }

        [Fact]
        public void AttributesOfElements() {
            string agree = Id("AgreeBox");
            // The page is shared, so the check box is cleared and focus is moved away first.
            Send($"""[0,15,0,"{agree}",false]""");
            Send($"""[0,13,0,"{Id("NameBox")}"]""");
            Assert.Equal("""[1,0,"CheckBox"]""", Send($"""[1,10,0,"{agree}","role"]"""));
            Assert.Equal("""[2,0,"AgreeBox"]""", Send($"""[2,10,0,"{agree}","Name"]"""));
            Assert.Equal("""[3,0,"I agree"]""", Send($"""[3,10,0,"{agree}","text"]"""));
            Assert.Equal("""[4,0,"A-17"]""", Send($"""[4,10,0,"{Id("CodeBox")}","text"]"""));
            Assert.Equal("""[5,0,"0"]""", Send($"""[5,10,0,"{agree}","hasfocus"]"""));
            Assert.Equal("""[6,0,"0"]""", Send($"""[6,10,0,"{agree}","checked"]"""));
            Assert.Equal("""[7,0,"unchecked,visible,enabled"]""", Send($"""[7,10,0,"{agree}","aastate"]"""));
            Assert.Equal("""[8,0,"readonly,visible,enabled"]""", Send($"""[8,10,0,"{Id("CodeBox")}","aastate"]"""));
        }

        [Fact]
        public void ClickRaisesButtonClick() {
            Send($"""[0,12,0,"{Id("NameBox")}","World"]""");
            Assert.Equal("[1,0]", Send($"""[1,11,0,"{Id("SubmitButton")}"]"""));
            Assert.Equal("""[2,0,"Hello World"]""", Send($"""[2,10,0,"{Id("Status")}","text"]"""));
        }

        [Fact]
        public void SetTextChangesTextBox() {
            string nameBox = Id("NameBox");
            Assert.Equal("[1,0]", Send($"""[1,12,0,"{nameBox}","Ann"]"""));
            Assert.Equal("""[2,0,"Ann"]""", Send($"""[2,10,0,"{nameBox}","text"]"""));
        }

        [Fact]
        public void CheckAndUncheck() {
            string agree = Id("AgreeBox");
            Assert.Equal("[1,0]", Send($"""[1,15,0,"{agree}",true]"""));
            // Checking twice keeps it checked, because the request sets the state rather than
            // toggling it.
            Assert.Equal("[2,0]", Send($"""[2,15,0,"{agree}",true]"""));
            Assert.Equal("""[3,0,"1"]""", Send($"""[3,10,0,"{agree}","checked"]"""));
            Assert.Equal("[4,0]", Send($"""[4,15,0,"{agree}",false]"""));
            Assert.Equal("""[5,0,"0"]""", Send($"""[5,10,0,"{agree}","checked"]"""));
        }

        [Fact]
        public void SetFocusAndGetFocused() {
            string nameBox = Id("NameBox");
            Assert.Equal("[1,0]", Send($"""[1,13,0,"{nameBox}"]"""));
            Assert.Equal($"""[2,0,"{nameBox}"]""", Send("[2,14]"));
            Assert.Equal("""[3,0,"1"]""", Send($"""[3,10,0,"{nameBox}","hasfocus"]"""));
        }

        [Fact]
        public void ListAllAndSelectedItems() {
            string colors = Id("ColorList");
            string empty = Id("EmptyList");
            Assert.Equal("""[1,0,3,"Red","Green","Blue"]""", Send($"""[1,16,0,"{colors}",false]"""));
            Assert.Equal("[2,0]", Send($"""[2,17,0,"{colors}","Blue"]"""));
            Assert.Equal("""[3,0,1,"Blue"]""", Send($"""[3,16,0,"{colors}",true]"""));
            // no item matches, or the list has none
            Assert.Equal("[4,-14]", Send($"""[4,17,0,"{colors}","Purple"]"""));
            Assert.Equal("[5,0,0]", Send($"""[5,16,0,"{empty}",false]"""));
            Assert.Equal("[6,-14]", Send($"""[6,17,0,"{empty}","Red"]"""));
        }

        [Fact]
        public void BadRequestsAnswerEmptyLine() {
            // Bad requests get an empty line, unlike the -14 of an unsupported operation. Examples
            // are an unknown id, text that is not a JSON array, an unknown attribute, and checked
            // asked of a TextBlock.
            Assert.Equal("", Send("""[1,2,0,"999999"]"""));
            Assert.Equal("", Send("""[2,4,0,"1"]"""));
            Assert.Equal("", Send("not json"));
            Assert.Equal("", Send("{}"));
            Assert.Equal("", Send($"""[3,10,0,"{Id("Status")}","color"]"""));
            Assert.Equal("", Send($"""[4,10,0,"{Id("Status")}","checked"]"""));
        }

        [Fact]
        public void UnsupportedOperationsAnswerNotSupported() {
            // A read-only box refuses text, a Button has no check, a TextBlock takes no click or
            // focus, and a TextBox has no items.
            Assert.Equal("[1,-14]", Send($"""[1,12,0,"{Id("CodeBox")}","x"]"""));
            Assert.Equal("[2,-14]", Send($"""[2,15,0,"{Id("SubmitButton")}",true]"""));
            Assert.Equal("[3,-14]", Send($"""[3,11,0,"{Id("Status")}"]"""));
            Assert.Equal("[4,-14]", Send($"""[4,13,0,"{Id("Status")}"]"""));
            Assert.Equal("[5,-14]", Send($"""[5,16,0,"{Id("NameBox")}",false]"""));
        }

        [Fact]
        public void ConsoleLoggingAndSecondStart() {
            TextWriter saved = Console.Error;
            var error = new StringWriter();
            Console.SetError(error);
            try {
                // A second hook for Pid + 1 listens on its own pipe and logs to Console.Error.
                OnUiThread(() => SLHookLoader.Inject(Pid + 1, new Parameters { EnableConsoleLogging = true }));
                Assert.Equal("[1,0]", Send($"[1,0,{Pid}]", Pid + 1));
                Assert.Contains($"SLHook: Info: : MessageReceived - message: [1,0,{Pid}]", error.ToString());

                // a channel already listening: its message is shown, and the first start still answers
                OnUiThread(() => SLHookLoader.Inject(Pid, new Parameters()));
                Assert.Contains("ListenFailedException", error.ToString());
                Assert.Equal($"[2,{Pid}]", Send($"[2,0,{Pid}]"));
            }
            finally {
                Console.SetError(saved);
            }
        }
    }
}
