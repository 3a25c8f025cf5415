using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Messaging;
using System.Windows.Threading;
using UiPathSLHook;

namespace SLHook {
    internal class SLHookHandler {
        Parameters _parameters;

        private LocalMessageReceiver messageReceiver;
        delegate JsonArray RequestHandler(JsonArray arr);
        delegate bool CheckElement(UIElement e);

        const int PING_SLHOOK_MSG = 0;
        const int ELEM_FROM_POINT_MSG = 1;
        const int GET_ELEM_RECT_MSG = 2;
        const int RELEASE_OBJ_MSG = 3;
        const int GET_ELEM_VALUE_MSG = 4;
        const int GET_ELEM_IN_CONTAINER_MSG = 5;
        const int GET_PARENT_ELEM_MSG = 6;
        const int GET_ID_INFO_MSG = 7;
        const int GET_PARENT_HIERARCHY_ID = 8;
        const int FIND_ELEM_COLLECTION = 9;
        const int GET_ATTRIBUTE_MSG = 10;
        const int CLICK_ELEM_MSG = 11;
        const int SET_VALUE_MSG = 12;
        const int SET_FOCUS_MSG = 13;
        const int GET_FOCUSED_MSG = 14;
        const int CHECK_ELEM_MSG = 15;
        const int GET_ITEMS_MSG = 16;
        const int SELECT_ITEM_MSG = 17;
        const int GET_ANCESTRY_INFO_MSG = 18;
        const int SLB_NOERR = 0;
        const int SLB_OP_NOT_SUPPORTED = -14;

        int pid = -1;

        /// <summary>
        /// IDs start at 1 and grow by one per new element. Being static, they are unique across all
        /// handler instances, while the maps belong to each instance.
        /// </summary>
        static int lastElemID = 1;

        /// <summary>
        /// refCount counts IDs handed out and not yet released. It starts at 1 for the first
        /// handout.
        /// </summary>
        class IDRefCount {
            public IDRefCount(long newId) {
                id = newId;
                refCount = 1;
            }

            public long id;
            public long refCount;
        }

        /// <summary>
        /// This map is filled in the constructor. PING_SLHOOK_MSG is answered before the lookup,
        /// and message IDs without an entry, such as GET_ELEM_VALUE_MSG, get an empty reply.
        /// </summary>
        Dictionary<int, RequestHandler> handlersMap = new Dictionary<int, RequestHandler>();
        Dictionary<UIElement, IDRefCount> elemToIdMap = new Dictionary<UIElement, IDRefCount>();
        Dictionary<long, UIElement> idToElemMap = new Dictionary<long, UIElement>();

        /* hold some high level controls that we need to surface */
        private static string[] uiControlsSet = new string[] {
            "System.Windows.Controls.Button",
            "System.Windows.Controls.CheckBox",
            "System.Windows.Controls.ComboBox",
            "System.Windows.Controls.HyperlinkButton",
            "System.Windows.Controls.ListBoxItem",
            "System.Windows.Controls.PasswordBox",
            "System.Windows.Controls.RadioButton",
            "System.Windows.Controls.RichTextBox",
            "System.Windows.Controls.TextBox",
            "System.Windows.Controls.TextSearch",
            "System.Windows.Controls.Primitives.DatePickerTextBox",
        };

        public SLHookHandler(Parameters _parameters) {
            this._parameters = _parameters;
            if (_parameters.EnableConsoleLogging) {
                logMessagesToBrowserConsole = true;
            }

            handlersMap.Add(ELEM_FROM_POINT_MSG, OnElemFromPoint);
            handlersMap.Add(GET_ELEM_RECT_MSG, OnGetRectangle);
            handlersMap.Add(RELEASE_OBJ_MSG, OnReleaseObj);
            handlersMap.Add(GET_PARENT_ELEM_MSG, OnGetParent);
            handlersMap.Add(GET_ID_INFO_MSG, OnGetIdInfo);
            handlersMap.Add(GET_PARENT_HIERARCHY_ID, OnGetParentHierarchyForSelector);
            handlersMap.Add(FIND_ELEM_COLLECTION, OnFindCollection);
            handlersMap.Add(GET_ATTRIBUTE_MSG, OnGetAttribute);
            handlersMap.Add(CLICK_ELEM_MSG, OnClickElem);
            handlersMap.Add(SET_VALUE_MSG, OnSetValue);
            handlersMap.Add(SET_FOCUS_MSG, OnSetFocus);
            handlersMap.Add(GET_FOCUSED_MSG, OnGetFocus);
            handlersMap.Add(CHECK_ELEM_MSG, OnCheckElement);
            handlersMap.Add(GET_ITEMS_MSG, OnGetItems);
            handlersMap.Add(SELECT_ITEM_MSG, OnSelectItem);
            handlersMap.Add(GET_ANCESTRY_INFO_MSG, OnGetAncestryInfo);
        }

        public void Inject(long pidParam) {
            pid = (int)pidParam;

            DTInfo("Inject(pid " + pid  + ") started");

            // The channel name is this base followed by the decimal pid, so a sender must know the
            // target pid to reach it.
            const string SLHOOK_CHANNEL_BASENAME = "{EB0F87BD-77C5-4050-9348-B4DEBEAA660B}";
            string uid = SLHOOK_CHANNEL_BASENAME + pid;
            DTInfo("Using SLHook channel: " + uid);

            messageReceiver = new LocalMessageReceiver(uid, ReceiverNameScope.Global, LocalMessageReceiver.AnyDomain);
            messageReceiver.DisableSenderTrustCheck = true;
            messageReceiver.MessageReceived +=
                new EventHandler<MessageReceivedEventArgs>(receiver_MessageReceived);

            // Only ListenFailedException is absorbed: it is logged and shown, and Inject then
            // returns without a listening receiver. Every other exception is logged and rethrown.
            try {
                // Listen for incoming messages.
                DTInfo("Start listening");
                messageReceiver.Listen();
            }
            catch (ListenFailedException lfex) {
                DTError("Inject thrown ListenFailedException: " + lfex.Message);
                MessageBox.Show(lfex.Message);
            }
            catch (ObjectDisposedException odex) {
                // Called Listen on a disposed object.
                DTError("Inject thrown ObjectDisposedException: " + odex.Message + ". Rethrow");
                throw;
            }
            catch (InvalidOperationException ioex) {
                // Called Listen when already listening.
                DTError("Inject thrown InvalidOperationException: " + ioex.Message + ". Rethrow");
                throw;
            }
            catch (Exception ex) {
                // This shouldn't happen.
                DTError("Inject thrown unknown exception: " + ex.Message + ". Rethrow");
                throw;
            }

            DTInfo("Inject(pid " + pid + ") ended");
        }

        void receiver_MessageReceived(object sender, MessageReceivedEventArgs e) {
            DTInfo("MessageReceived - message: " + e.Message);

            // Any exception, unknown message ID or null handler result leaves this empty string as
            // the reply. A found element that lacks the requested operation gets a status of
            // SLB_OP_NOT_SUPPORTED instead.
            e.Response = "";
            try {
                object jsonObject = null;
                if (!UiPathSLHook.SimpleJson.TryDeserializeObject(e.Message, out jsonObject)) {
                    throw new Exception("MessageReceived: Cannot parse Json: " + e.Message);
                }
                JsonArray jsonArray = (JsonArray)jsonObject;
                int taskId = ((int)(long)jsonArray[0]);
                int msgId = ((int)(long)jsonArray[1]);
                // special case for qualification, add new parameter to return param
                if (msgId == PING_SLHOOK_MSG) {
                    long pidToCheck = (long)jsonArray[2];
                    // A matching pid is echoed back and any other value answers 0. For example,
                    // task 5 on pid 1234 gives "[5,1234]", and a mismatch gives "[5,0]".
                    e.Response = string.Format("[{0},{1}]", taskId, pidToCheck == pid ? pid : 0);
                    return;
                }

                // After this removal msgId sits at arr[0], and handlers read their own fields from
                // arr[2] on. The ping branch above still sees the original layout, so its pid is
                // at index 2.
                jsonArray.RemoveAt(0);
                RequestHandler handler = null;
                if (handlersMap.TryGetValue(msgId, out handler)) {
                    JsonArray results = handler(jsonArray);
                    if (results != null) {
                        // Every handler reply goes out as [taskId, status, handler fields...].
                        results.Insert(0, taskId);
                        e.Response = results.ToString();
                    }
                    else {
                        DTError("MessageReceived - Null result for request ID: " + msgId);
                    }
                }
                else {
                    DTError("MessageReceived - Invalid request ID: " + msgId);
                }
            }
            catch (Exception ex) {
                DTError("MessageReceived: Exception: " + ex.Message);
            }
        }

        private JsonArray OnElemFromPoint(JsonArray arr) {
            // The coordinates are at arr[3] and arr[4].
            int xCoord = (int)(long)(arr[3]);
            int yCoord = (int)(long)(arr[4]);
            Point pt = new Point(xCoord, yCoord);
            // Open popups are hit-tested before the root tree, so a popup element is returned over
            // anything in the root tree under the same point. With no hit at all the root visual
            // itself is used.
            UIElement elem = HitTestPopupElem(pt);
            UIElement root = Application.Current.RootVisual;
            if (elem == null) {
                elem = HitTest(root, pt);
            }
            if (elem == null) {
                DTInfo("OnElemFromPoint: elem not found use root");
                elem = root;
            }
            string resultElemId = GetElemID(elem).ToString();
            DTInfo("OnElemFromPoint: result id=" + resultElemId);

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            results.Add(resultElemId);
            return results;
        }

        private JsonArray OnGetParent(JsonArray arr) {
            // Element IDs arrive as decimal strings. A non-numeric one makes Convert.ToInt32
            // throw, and the request gets an empty reply.
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnGetParent request: id=" + elemId);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            var parent = VisualTreeHelper.GetParent(elem) as UIElement;
            // An empty string means the visual parent is missing or is not a UIElement. Otherwise
            // the returned ID takes a reference.
            if (parent == null) {
                results.Add("");
            }
            else {
                string resultElemId = GetElemID(parent).ToString();
                results.Add(resultElemId);
                DTInfo("OnGetParent: result id=" + resultElemId);
            }
            return results;
        }

        private bool IsElementInterestingForSelector(UIElement elem) {
            return !string.IsNullOrWhiteSpace((elem.GetValue(FrameworkElement.NameProperty) as string));
        }

        /// <summary>
        /// Returns the highest UIElement ancestor of elem, never elem itself, and null when elem
        /// has no UIElement parent.
        /// </summary>
        private UIElement GetTopParent(UIElement elem) {
            UIElement parent = VisualTreeHelper.GetParent(elem) as UIElement;
            elem = null;
            while (parent != null) {
                elem = parent;
                parent = VisualTreeHelper.GetParent(elem) as UIElement;
            }

            return elem;
        }

        private JsonArray OnGetParentHierarchyForSelector(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("OnGetParentHierarchyForSelector: cannot find UIElement for id=" + elemId);
                return null;
            }

            List<string> hierarchyElemIDs = new List<string>();
            if (!IsElementInterestingForSelector(elem)) {
                //find parent with a Name
                UIElement parent;
                while ((parent = VisualTreeHelper.GetParent(elem) as UIElement) != null) {
                    if (IsElementInterestingForSelector(parent)) {
                        string resultElemId = GetElemID(parent).ToString();
                        hierarchyElemIDs.Add(resultElemId);
                        break;
                    }
                    elem = parent;
                }
            }

            // With popups open, an element whose topmost UIElement ancestor is not the root visual
            // belongs to another tree, and that top ancestor is added as an extra entry. The reply
            // therefore lists 0, 1 or 2 IDs after the count.
            var openPopups = VisualTreeHelper.GetOpenPopups();
            if (openPopups.Count() != 0) {
                UIElement root = Application.Current.RootVisual;
                // Here elem is the node the loop above stopped on, or the original element when it
                // has a name. GetTopParent never returns its argument and gives null when there is
                // no UIElement parent.
                UIElement topParent = GetTopParent(elem);
                if (topParent != null && topParent != root) {
                    string topParentResultElemId = GetElemID(topParent).ToString();
                    if (!hierarchyElemIDs.Contains(topParentResultElemId)) {
                        hierarchyElemIDs.Add(topParentResultElemId);
                    }
                    else {
                        // GetElemID above already added a reference for an ID that will not be
                        // sent twice, so it is taken back here to keep exactly one reference per
                        // returned ID.
                        elemToIdMap[topParent].refCount--;
                    }
                }
            }

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            results.Add(hierarchyElemIDs.Count);
            foreach(var hierarchyElemId in hierarchyElemIDs) {
                results.Add(hierarchyElemId);
            }

            return results;
        }

        private JsonArray OnFindCollection(JsonArray arr) {
            UIElement begin = null;

            String beginElem = (String)arr[2];
            if (!String.IsNullOrEmpty(beginElem)) {
                long elemId = Convert.ToInt32(beginElem);
                begin = GetElementByID(elemId);

                if (begin == null) {
                    DTError("OnFindCollection: cannot find UIElement for id=" + elemId);
                    return null;
                }
            }


            string elemType = (string)arr[3];
            string elemName = (string)arr[4];
            string elemWildcardTxt = (string)arr[5];
            long elemMatchNumber = (long)arr[6];
            bool recursive = (bool)arr[7];

            // A negative match number returns all matches and 0 is treated as 1. A value n > 0
            // returns only the n-th match in pre-order; for example, 3 passes two matches and
            // stops the walk at the third.
            bool bFindAllMatches = elemMatchNumber < 0;
            if (elemMatchNumber == 0) {
                elemMatchNumber = 1;
            }

            CheckElement ce = delegate (UIElement e) {
                if (!String.IsNullOrEmpty(elemType)) {
                    if (!GetElemType(e).Equals(elemType)) {
                        return false;
                    }
                }

                if (!String.IsNullOrEmpty(elemName)) {
                    string name = (e.GetValue(FrameworkElement.NameProperty) as string);
                    if (!elemName.Equals(name)) {
                        return false;
                    }
                }

                if (!String.IsNullOrEmpty(elemWildcardTxt)) {
                    if (!Wildcard.equalsOrMatch(GetTextContent(e, false), elemWildcardTxt)) {
                        return false;
                    }
                }

                return true;
            };

            var results = new List<UIElement>(bFindAllMatches ? 128 : 1);
            // skipFirst drops the begin element itself, which BrowseHierarchy visits first. The
            // other paths clear it because the root, popup children and direct children are all
            // candidates.
            var skipFirst = true;
            VisitElement ve = delegate (DependencyObject dpElem) {
                if (skipFirst) {
                    skipFirst = false;
                    return true;
                }

                UIElement e = dpElem as UIElement;
                if (e == null) {
                    return true;
                }

                if (ce(e)) {
                    if (bFindAllMatches) {
                        results.Add(e);
                    }
                    else {
                        elemMatchNumber--;
                        if (elemMatchNumber == 0) {
                            results.Add(e);
                            return false;
                        }
                    }
                }

                return true;
            };

            if (recursive) {
                if (begin == null) {
                    skipFirst = false;
                    BrowseHierarchy(Application.Current.RootVisual, ve);
                    // Open popups are searched after the root tree only when nothing was found yet
                    // or all matches are wanted.
                    if (results.Count == 0 || bFindAllMatches) {
                        var popups = VisualTreeHelper.GetOpenPopups();
                        foreach (Popup p in popups) {
                            skipFirst = false;
                            BrowseHierarchy(p.Child, ve);
                            if (results.Count != 0 && !bFindAllMatches) {
                                break;
                            }
                        }
                    }
                }
                else {
                    BrowseHierarchy(begin, ve);
                }
            }
            else {
                skipFirst = false;
                // With no begin element this visits only the root visual and each popup's child,
                // not their descendants.
                BrowseChildren(begin, ve);
            }

            JsonArray resultsArray = new JsonArray();
            resultsArray.Add(SLB_NOERR);  // status field
            resultsArray.Add(results.Count);
            // Each match adds five entries: its ID, then x1, y1, x2, y2 relative to the root
            // visual.
            foreach (UIElement item in results) {
                string resultElemId = GetElemID(item).ToString();
                resultsArray.Add(resultElemId);

                // take into account Page shifting inside browser when item is retrieved (hit) (rather than when item is opened in browser!)
                Point ptTopLeft = item.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 0));
                int rectX1 = (int)ptTopLeft.X;
                int rectY1 = (int)ptTopLeft.Y;

                int rectX2 = rectX1 + (int)item.RenderSize.Width;
                int rectY2 = rectY1 + (int)item.RenderSize.Height;

                resultsArray.Add(rectX1);
                resultsArray.Add(rectY1);
                resultsArray.Add(rectX2);
                resultsArray.Add(rectY2);
            }

            return resultsArray;
        }

        private JsonArray OnGetAttribute(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            string attrName = (string)arr[3];
            // Attribute names are case-insensitive. An unknown name returns null and so gives an
            // empty reply.
            attrName = attrName.ToLower();
            string attrValue;
            if (attrName == "role") {
                attrValue = GetElemType(elem);
            }
            else if (attrName == "name") {
                attrValue = (string)elem.GetValue(FrameworkElement.NameProperty);
            }
            else if (attrName == "text") {
                // GetValue returns null only when there is no value pattern, since it turns a null
                // value into "". So text content is the fallback only for elements without that
                // pattern.
                attrValue = GetValue(elem);
                if (attrValue == null) {
                    attrValue = GetTextContent(elem, false);
                }
            }
            else if (attrName == "hasfocus") {
                attrValue = HasFocus(elem) ? "1" : "0";
            }
            else if (attrName == "checked") {
                attrValue = IsChecked(elem) ? "1" : "0";
            }
            else if (attrName == "aastate") {
                attrValue = GetAAState(elem);
            }
            else {
                return null;
            }

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            results.Add(attrValue);
            return results;
        }

        private JsonArray OnGetIdInfo(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            UIElement parent = null;
            String beginElem = (String)arr[3];
            if (!String.IsNullOrWhiteSpace(beginElem)) {
                long parentElemId = Convert.ToInt32(beginElem);
                parent = GetElementByID(parentElemId);

                if (parent == null) {
                    DTError("Cannot find parent UIElement for id=" + elemId);
                    return null;
                }
            }

            int idx = 0;
            string elemType = GetElemType(elem);
            string elemName = (string)elem.GetValue(FrameworkElement.NameProperty);

            string elemTxt = "";
            // Named elements report empty text unless the index step below needs it.
            if (String.IsNullOrWhiteSpace(elemName)) {
                elemTxt = GetTextContent(elem, true);
            }

            // A positive value here asks for an index; otherwise idx stays 0.
            if (Convert.ToInt32(arr[4]) > 0) {
                idx = ComputeIndex(parent, elem, elemType, elemName, elemTxt);
            }

            // When the element is not unique and text was not read yet, the text is fetched and
            // the index recomputed with it as an extra filter.
            if (idx > 0 && String.IsNullOrWhiteSpace(elemTxt)) {
                elemTxt = GetTextContent(elem, true);
                if (!String.IsNullOrWhiteSpace(elemTxt)) {
                    idx = ComputeIndex(parent, elem, elemType, elemName, elemTxt);
                }
            }

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            results.Add(elemType);
            results.Add(elemName);
            results.Add(elemTxt);
            results.Add(idx);
            return results;
        }

        private JsonArray OnClickElem(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnClickElem request: id=" + elemId);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            var results = new JsonArray();
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null) {
                DTError("Cannot get automation peer");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            IInvokeProvider invokeProv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            if (invokeProv == null) {
                DTError("Cannot get invoke provider");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            // Drive the UI Automation client
            invokeProv.Invoke();
            results.Add(SLB_NOERR);  // status field
            return results;
        }

        private JsonArray OnSetValue(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            string value = (string)arr[3];

            DTInfo("OnWriteText request: id=" + elemId);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            var results = new JsonArray();
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null) {
                DTError("Cannot get automation peer");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            IValueProvider valueProv = peer.GetPattern(PatternInterface.Value) as IValueProvider;
            if (valueProv == null) {
                DTError("Cannot get invoke provider");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            if (valueProv.IsReadOnly) {
                DTError("Readonly object");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            // Drive the UI Automation client
            valueProv.SetValue(value);
            results.Add(SLB_NOERR);  // status field
            return results;
        }

        private JsonArray OnCheckElement(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnCheckElement request: id=" + elemId);
            bool checkState = (bool)(arr[3]);

            var results = new JsonArray();

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            // Bind to the peer
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null) {
                IToggleProvider toggleProv = peer.GetPattern(PatternInterface.Toggle) as IToggleProvider;
                if (toggleProv != null) {
                    if (checkState) {
                        // Toggle is called at most once, and only when the current state differs
                        // from the requested one.
                        if (toggleProv.ToggleState != ToggleState.On) {
                            toggleProv.Toggle();
                        }
                    }
                    else {
                        if (toggleProv.ToggleState != ToggleState.Off) {
                            toggleProv.Toggle();
                        }
                    }
                    results.Add(SLB_NOERR);  // status field
                    return results;
                }
            }

            DTError("Control not checkable");
            results.Add(SLB_OP_NOT_SUPPORTED);
            return results;
        }

        private JsonArray OnGetItems(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnGetItems request: id=" + elemId);
            bool selectedOnly = (bool)(arr[3]);

            var results = new JsonArray();

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            var pattern = peer != null ? peer.GetPattern(PatternInterface.Selection) : null;
            if (!(pattern is ISelectionProvider)) {
                DTError("Control not an items container");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            // retrieve items
            var items = new List<string>();
            foreach (AutomationPeer ap in peer.GetChildren() ?? new List<AutomationPeer>()) {
                ISelectionItemProvider selectionItem = ap.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                if (selectionItem != null) {
                    if (!selectedOnly || selectionItem.IsSelected) {
                        var txtContent = GetTextContent(ap, false);
                        // Items with empty text are skipped, so the count can be lower than the
                        // number of selectable children.
                        if (!String.IsNullOrEmpty(txtContent)) {
                            items.Add(txtContent);
                        }
                    }
                }
            }

            results.Add(SLB_NOERR);  // status field
            results.Add(items.Count);
            foreach (var s in items) {
                results.Add(s);
            }
            return results;
        }

        private JsonArray OnSelectItem(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnSelectItem request: id=" + elemId);
            string itemToSelect = ((string)arr[3]);

            var results = new JsonArray();

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            var pattern = peer != null ? peer.GetPattern(PatternInterface.Selection) : null;
            if (!(pattern is ISelectionProvider)) {
                DTError("Control not an items container");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            bool found = false;
            foreach (AutomationPeer ap in peer.GetChildren() ?? new List<AutomationPeer>()) {
                ISelectionItemProvider selectionItem = ap.GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;

                if (selectionItem != null) {
                    // The loop stops at the first item whose text matches, and an already selected
                    // item is left as it is. The status is SLB_OP_NOT_SUPPORTED only when no item
                    // matched.
                    if (Wildcard.equalsOrMatch(GetTextContent(ap, true), itemToSelect)) {
                        found = true;
                        if (selectionItem.IsSelected) {
                            break;
                        }
                        else {
                            selectionItem.Select();
                            break;
                        }
                    }
                }
            }

            results.Add(found ? SLB_NOERR : SLB_OP_NOT_SUPPORTED);  // status field
            return results;
        }

        private JsonArray OnGetAncestryInfo(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("OnGetAncestryInfo: cannot find UIElement for id=" + elemId);
                return null;
            }

            bool firstTime = true;
            if (IsElementInterestingForSelector(elem)) {
                firstTime = false;
            }

            // Parents run from nearest to farthest, and each takes one reference.
            // interestingIndexes holds at most one 0-based position in that list, the first named
            // ancestor. It stays empty when elem itself is named or no ancestor is.
            List<string> parents = new List<string>();
            List<long> interestingIndexes = new List<long>();

            //collect all parents, remembering the first one with a Name
            UIElement parent;
            while ((parent = VisualTreeHelper.GetParent(elem) as UIElement) != null) {
                string resultElemId = GetElemID(parent).ToString();
                parents.Add(resultElemId);
                if (firstTime && IsElementInterestingForSelector(parent)) {
                    interestingIndexes.Add(parents.Count - 1);
                    firstTime = false;
                }
                elem = parent;
            }

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            results.Add(parents.Count);
            foreach (var parentId in parents) {
                results.Add(parentId);
            }

            results.Add(interestingIndexes.Count);
            foreach (var interestingIndex in interestingIndexes) {
                results.Add(interestingIndex);
            }
            return results;
        }

        private JsonArray OnSetFocus(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnSetFocus request: id=" + elemId);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            var results = new JsonArray();
            // Only Control-derived elements are focused here; others get SLB_OP_NOT_SUPPORTED.
            System.Windows.Controls.Control ctrl = elem as System.Windows.Controls.Control;
            if (ctrl == null) {
                DTError("Not a control");
                results.Add(SLB_OP_NOT_SUPPORTED);
                return results;
            }

            // if running in plugin than focus plugin
            if (!Application.Current.IsRunningOutOfBrowser) {
                HtmlPage.Plugin.Focus();
            }

            ctrl.Focus();

            results.Add(SLB_NOERR);  // status field
            return results;
        }

        private JsonArray OnGetFocus(JsonArray arr) {
            UIElement focusedElem = FocusManager.GetFocusedElement() as UIElement;
            var results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            // An empty string means nothing has focus or the focused object is not a UIElement.
            if (focusedElem != null) {
                string resultElemId = GetElemID(focusedElem).ToString();
                DTInfo("OnGetFocus: result id=" + resultElemId);
                results.Add(resultElemId);
            }
            else {
                results.Add("");
            }
            return results;
        }

        private JsonArray OnGetRectangle(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnGetRectangle request: id=" + elemId);

            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                return null;
            }

            // Coordinates are relative to the root visual and cut toward zero. For example, a
            // top-left of (10.7, 20.2) with a size of 100.9 x 30 gives 10, 20, 110, 50.
            Point ptTopLeft = elem.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 0));
            int rectX1 = (int)ptTopLeft.X;
            int rectY1 = (int)ptTopLeft.Y;
            int rectX2 = rectX1 + (int)elem.RenderSize.Width;
            int rectY2 = rectY1 + (int)elem.RenderSize.Height;

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field
            results.Add(rectX1);
            results.Add(rectY1);
            results.Add(rectX2);
            results.Add(rectY2);
            return results;
        }

        private JsonArray OnReleaseObj(JsonArray arr) {
            long elemId = Convert.ToInt32((string)arr[2]);
            DTInfo("OnReleaseObj request: id=" + elemId);

            JsonArray results = new JsonArray();
            results.Add(SLB_NOERR);  // status field

            // An unknown ID still reports status SLB_NOERR, with false as the second field.
            UIElement elem = GetElementByID(elemId);
            if (elem == null) {
                DTError("Cannot find UIElement for id=" + elemId);
                results.Add(false);
            }
            else {
                IDRefCount elemRefID;
                if (!elemToIdMap.TryGetValue(elem, out elemRefID)) {
                    DTError("Cannot find elemRefID for id=" + elemId);
                    results.Add(false);
                    return results;
                }

                // The last reference removes both map entries, so the ID stops resolving. A later
                // GetElemID for the same element then issues a new, higher ID. Earlier releases
                // only lower the count.
                if (elemRefID.refCount == 1) {
                    elemToIdMap.Remove(elem);
                    idToElemMap.Remove(elemId);
                }
                else {
                    elemRefID.refCount--;
                }

                results.Add(true);
            }

            return results;
        }

        /// <summary>
        /// Empty filters are ignored. The name must match exactly and case-sensitively, and the
        /// text is compared with Wildcard.equalsOrMatch against the untruncated text. These are the
        /// same rules as the filter in OnFindCollection.
        /// </summary>
        private bool CheckElemAttributes(UIElement e, string elemType, string elemName, string elemWildcardTxt) {
            if (!String.IsNullOrEmpty(elemType)) {
                if (!GetElemType(e).Equals(elemType)) {
                    return false;
                }
            }

            if (!String.IsNullOrEmpty(elemName)) {
                string name = (e.GetValue(FrameworkElement.NameProperty) as string);
                if (!elemName.Equals(name)) {
                    return false;
                }
            }

            if (!String.IsNullOrEmpty(elemWildcardTxt)) {
                if (!Wildcard.equalsOrMatch(GetTextContent(e, false), elemWildcardTxt)) {
                    return false;
                }
            }

            return true;
        }

        /**
         * Compute the index of @a elem among the elements matching the given attributes, browsing @a parentElem.
         * Returns 0 if no other element matches, 1 if @a elem is the first of several matches,
         * otherwise its 1-based position among the matches.
         * 
         * @param parentElem if NULL browse entire root hierarchy and open popups, otherwise browse below this node
         * @target desired element
         * @elemType element type
         * @elemName element name
         */
        private int ComputeIndex(UIElement parentElem, UIElement elem, string elemType, string elemName, string elemWildcardTxt) {
            // A given parent is skipped itself, since BrowseHierarchy visits its start node. When
            // browsing from the root, the root visual is compared too.
            bool skipFirstElement = true;
            bool useRoot = false;
            if (parentElem == null) {
                parentElem = Application.Current.RootVisual;
                skipFirstElement = false;
                useRoot = true;
            }

            int matches = 0;
            bool found = false;
            bool unique = true;
            VisitElement ve = delegate (DependencyObject de) {
                if (skipFirstElement) {
                    skipFirstElement = false;
                    return true;
                }

                UIElement e = de as UIElement;
                if (e == null) {
                    return true;
                }

                // Once elem is met after earlier matches, its index is fixed and the walk stops. A
                // match found after elem only records that elem is not unique.
                if (e.Equals(elem)) {
                    found = true;
                    if (matches > 0) {
                        return false;
                    }
                }
                else if (CheckElemAttributes(e, elemType, elemName, elemWildcardTxt)) {
                    if (found) {
                        unique = false;
                        return false;
                    }
                    ++matches;
                }

                return true;
            };

            BrowseHierarchy(parentElem, ve);
            // Popups are searched only when browsing from the root and elem was not met in the
            // root tree.
            if (useRoot && !found) {
                var popups = VisualTreeHelper.GetOpenPopups();
                foreach (Popup p in popups) {
                    BrowseHierarchy(p.Child, ve);
                    if (found) {
                        break;
                    }
                }
            }

            // For example, two matches before elem give 3, elem first with a match after it gives
            // 1, and no other match gives 0.
            int idx = 0;
            if (matches == 0) {
                idx = unique ? 0 : 1;
            }
            else {
                idx = matches + 1;
            }

            return idx;
        }

        delegate bool VisitElement(DependencyObject crntElem);

        /// <summary>
        /// This walks the visual tree depth-first in pre-order. A false from the visitor aborts the
        /// whole walk and is passed up.
        /// </summary>
        private bool BrowseHierarchy(DependencyObject crntParent, VisitElement visit) {
            if (!visit(crntParent)) {
                return false;
            }

            int nrChildren = VisualTreeHelper.GetChildrenCount(crntParent);
            for (int i = 0; i < nrChildren; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(crntParent, i);
                if (!BrowseHierarchy(child, visit)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Visits only direct children. A null parent stands for the top level: the root visual and
        /// each open popup's child. That branch returns false even when every visit succeeded.
        /// </summary>
        private bool BrowseChildren(DependencyObject crntParent, VisitElement visit) {
            if (crntParent == null) {
                if (!visit(Application.Current.RootVisual)) {
                    return false;
                }
                var popups = VisualTreeHelper.GetOpenPopups();
                foreach (Popup p in popups) {
                    if (!visit(p.Child)) {
                        return false;
                    }
                }
                return false;
            }

            int nrChildren = VisualTreeHelper.GetChildrenCount(crntParent);
            for (int i = 0; i < nrChildren; i++) {
                DependencyObject child = VisualTreeHelper.GetChild(crntParent, i);
                if (!visit(child)) {
                    return false;
                }
            }

            return true;
        }

        private bool HasFocus(UIElement elem) {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null && peer.HasKeyboardFocus()) {
                return true;
            }
            return false;
        }

        private bool IsChecked(UIElement elem) {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null) {
                IToggleProvider toggleProv = peer.GetPattern(PatternInterface.Toggle) as IToggleProvider;
                if (toggleProv != null) {
                    return toggleProv.ToggleState == ToggleState.On;
                }
            }

            throw new Exception("Not a checkable element");
        }

        private bool IsEnabled(UIElement elem) {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            return peer != null && peer.IsEnabled();
        }

        private bool IsOffScreen(UIElement elem) {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null) {
                return peer.IsOffscreen();
            }

            return false;
        }

        private bool IsReadonly(UIElement elem) {
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer != null) {
                IValueProvider valueProv = peer.GetPattern(PatternInterface.Value) as IValueProvider;
                if (valueProv != null) {
                    return valueProv.IsReadOnly;
                }
            }

            return false;
        }


        /// <summary>
        /// Flags are comma-separated in a fixed order, and the last one has no trailing comma.
        /// checked/unchecked is left out for elements that cannot be checked, giving for example
        /// "focused,unchecked,visible,enabled".
        /// </summary>
        private string GetAAState(UIElement elem) {
            string aaState = "";
            if (HasFocus(elem)) {
                aaState += "focused,";
            }

            try {
                aaState += IsChecked(elem) ? "checked," : "unchecked,";
            }
            catch (Exception) {
                //not checkable.
            }

            if (IsReadonly(elem)) {
                aaState += "readonly,";
            }

            if (IsOffScreen(elem)) {
                aaState += "offscreen,";
            }

            aaState += elem.Visibility == Visibility.Visible ? "visible," : "hidden,";

            aaState += IsEnabled(elem) ? "enabled" : "disabled";

            return aaState;
        }

        private string GetValue(UIElement elem) {
            // Bind to the peer
            AutomationPeer peer = FrameworkElementAutomationPeer.CreatePeerForElement(elem);
            if (peer == null) {
                DTError("Cannot get automation peer");
                return null;
            }

            IValueProvider valueProv = peer.GetPattern(PatternInterface.Value) as IValueProvider;
            if (valueProv == null) {
                DTError("Cannot get value provider");
                return null;
            }

            string txtContent = valueProv.Value;
            if (txtContent == null) {
                txtContent = "";
            }

            return txtContent;
        }

        private string GetTextContent(AutomationPeer ap, bool truncate) {
            UIElement ownerElem = (ap as FrameworkElementAutomationPeer).Owner;
            // The owner's text is always read untruncated here. The peer's name is used only when
            // the owner has no TextBlock text.
            string txt = GetTextContent(ownerElem, false);

            if (String.IsNullOrEmpty(txt)) {
                txt = ap.GetName();
            }

            return txt;
        }

        /// <summary>
        /// Collects the text of every TextBlock in the subtree, elem included, in pre-order and
        /// joined by single spaces. Truncation keeps 64 characters: a 100-character text becomes
        /// its first 63 characters plus '*'.
        /// </summary>
        private string GetTextContent(UIElement elem, bool truncate) {
            string text = "";
            VisitElement ve = delegate (DependencyObject de) {
                var txtBlock = de as TextBlock;
                if (txtBlock != null && !String.IsNullOrEmpty(txtBlock.Text)) {
                    text += " ";
                    text += txtBlock.Text;
                }

                return true;
            };

            BrowseHierarchy(elem, ve);

            if (!String.IsNullOrEmpty(text)) {
                // trim initial whitespace
                text = text.Remove(0, 1);
            }

            text = text.Trim();

            if (truncate && text.Length > 64) {
                text = text.Substring(0, 63) + '*';
            }

            return text;
        }

        /// <summary>
        /// Every call hands out one reference. A new element gets the next ID with a count of 1,
        /// and a known element keeps its ID and gains one count. Each ID put into a reply must be
        /// matched by one RELEASE_OBJ_MSG, or the element stays in both maps.
        /// </summary>
        private long GetElemID(UIElement elem) {
            IDRefCount elRefID;
            if (elemToIdMap.TryGetValue(elem, out elRefID)) {
                elRefID.refCount++;
                return elRefID.id;
            }

            long elemIdToReturn = lastElemID;
            elemToIdMap.Add(elem, new IDRefCount(elemIdToReturn));
            idToElemMap.Add(elemIdToReturn, elem);
            lastElemID++;

            return elemIdToReturn;
        }

        private UIElement GetElementByID(long elemID) {
            UIElement elem;
            if (idToElemMap.TryGetValue(elemID, out elem)) {
                return elem;
            }

            return null;
        }

        private UIElement HitTestPopupElem(Point pt) {
            var popups = VisualTreeHelper.GetOpenPopups();
            foreach (Popup p in popups) {
                UIElement elem = HitTest(p, pt);
                if (elem != null) {
                    return elem;
                }
            }

            return null;
        }

        private UIElement HitTest(UIElement parent, Point pt) {
            IEnumerable<UIElement> elements = VisualTreeHelper.FindElementsInHostCoordinates(pt, parent);
            double minWidthHeight = 1e9;
            UIElement resultElem = null;

            //find smallest element under mouse (in terms of area) excluding controls.
            foreach (UIElement elem in elements) {
                // A visible, hit-test-visible element of a listed control type ends the search at
                // once. Otherwise the element with the smallest nonzero area wins.
                if (elem.IsHitTestVisible && elem.Visibility == Visibility.Visible) {
                    if (StopHitTest(elem)) {
                        resultElem = elem;
                        break;
                    }

                    double widthHeight = elem.RenderSize.Width * elem.RenderSize.Height;
                    if (widthHeight > 0 && minWidthHeight > widthHeight) {
                        minWidthHeight = widthHeight;
                        resultElem = elem;
                    }
                }
            }

            //select root if no parent found
            if (resultElem == null) {
                // This falls back to the first element in hit order, whatever its visibility or
                // size.
                IEnumerator<UIElement> it = elements.GetEnumerator();
                it.Reset();
                if (it.MoveNext()) {
                    resultElem = it.Current;
                }
            }

            return resultElem;
        }

        /// <summary>
        /// This matches the exact full type name, so classes derived from these controls do not
        /// stop the hit test.
        /// </summary>
        private bool StopHitTest(UIElement e) {
            string typeName = e.GetType().ToString();
            foreach (string uiName in uiControlsSet) {
                if (typeName.Equals(uiName)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For example, "System.Windows.Controls.Button" yields "Button".
        /// </summary>
        private string GetElemType(UIElement elem) {
            string typeName = elem.GetType().ToString();
            int lastChar = typeName.LastIndexOf('.');
            if (lastChar != -1) {
                typeName = typeName.Substring(lastChar + 1);
            }

            return typeName;
        }

        /// <summary>
        /// This flag is static, so once any handler is built with console logging enabled, logging
        /// stays on for all of them.
        /// </summary>
        private static bool logMessagesToBrowserConsole = false;

        /**
         * Output a message in Javascript debugger console
         * @param category string prefix
         * @param message first argument used by log function.
         */
        public static void WriteMessageToDebugConsole(string category, string message) {
            HtmlWindow window = HtmlPage.Window;
            // Defines a global sllog once, through execScript where available or else an indirect
            // eval, which runs in the global scope. Later calls can then fetch sllog by name.
            // Nothing is written when the page has no console.log.
            if ((bool)window.Eval("'undefined' != typeof(console)  &&  'undefined' != typeof(console.log)")) {
                if ((bool)window.Eval("'undefined' == typeof(sllog)")) {
                    string jsLogFunc = "function sllog(msg) { console.log(msg); }";
                    string executeJsScript = string.Format("if(window.execScript) {{ window.execScript('{0}'); }} " +
                                                           "else {{ eval.call(null, '{0}'); }}", jsLogFunc);
                    window.Eval(executeJsScript);
                }

                DateTime theDate = DateTime.Now;
                string output = String.Format("{0} {1}: {2}", theDate.ToString("u"), category, message);
                ScriptObject loggerFunc = window.Eval("sllog") as ScriptObject;

                if (loggerFunc != null) {
                    Dispatcher dispatcher = Deployment.Current.Dispatcher;
                    // If accessed from a non-UI thread, dispatch the console.log call 
                    // asynchronously back on the UI thread to avoid blocking it for the call duration
                    if (!dispatcher.CheckAccess()) {
                        dispatcher.BeginInvoke(() => loggerFunc.InvokeSelf(new object[] { output }));
                    }
                    else {
                        loggerFunc.InvokeSelf(new object[] { output });
                    }
                   
                }
            }
        }


        /// <summary>
        /// Always writes to an attached debugger's log, and to the browser console only when that
        /// is enabled.
        /// </summary>
        private static void DTInfo(String msg) {
            System.Diagnostics.Debugger.Log(0, "SLHook: Info: ", msg);
            if (logMessagesToBrowserConsole) {
                WriteMessageToDebugConsole("SLHook: Info: ", msg);
            }
        }

        private static void DTError(String msg) {
            System.Diagnostics.Debugger.Log(0, "SLHook: ***ERROR: ", msg);
            if (logMessagesToBrowserConsole) {
                WriteMessageToDebugConsole("SLHook: ***ERROR: ", msg);
            }
        }
    }
}
