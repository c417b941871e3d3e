#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Interop.SapROTWr;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using Interop.SAPFEWSELib;

#endregion

namespace com.sap.nw.nwbc.sapgui_com.api
{
    /// <summary>
    ///   This class is the central point for Sapgui extraction. It allows to connect to the sapgui to get certain sapgui objects
    ///   and to read information from the extracted sapgui objects.
    /// </summary>
    public static partial class SapguiExtractor
    {
        /// <summary>
        /// Cached scripting engine for this process; null means not connected. Init only connects
        /// when it is null and Exit only clears the reference.
        /// </summary>
        private static GuiApplication _sapguiApp;

        /// <summary>
        ///   Connects to the sapgui if not already done, otherwise does nothing. You must call Exit after sapgui is not needed anymore.
        /// </summary>
        /// <param name="rotName"></param>
        /// <param name="oneTimeKey"></param>
        public static void Init(string rotName, SecureString oneTimeKey)
        {
            // Init is idempotent: once an engine is held, a second call with different arguments
            // leaves the existing connection in place.
            if (_sapguiApp != null)
                return;

            using (new Footprint<Extraction>())
                try
                {
                    // The secure lookup comes first; it returns null when either the ROT name or
                    // the key is missing, which then triggers the plain lookup under the fixed
                    // prefix.
                    _sapguiApp = GetScriptingEngine(rotName, oneTimeKey);
                    if (_sapguiApp == null)
                        _sapguiApp = GetScriptingEngine("SAPGUISERVER");
                }
                catch (SapguiNotStartedException e)
                {
                    Log.Warn(e.Message);
                }
                catch (SapguiSettingsException e)
                {
                    Log.Warn(e.Message);
                }
                catch (UnauthorizedAccessException)
                {
                    Log.Warn("To support SAPGUI inside NWBC you need to install at least SAPGUI 7.20 patchlevel 4.\r\n" +
                             "Please update or run against SapLogon instead.");
                }
        }

        /// <summary>
        ///   Disconnect from the sapgui
        /// </summary>
        public static void Exit()
        {
            if (_sapguiApp == null)
                return;

            // Exit only drops the managed reference; no disconnect call is made on the engine.
            using (new Footprint<Extraction>())
                _sapguiApp = null;
        }

        /// <summary>
        ///   Returns the sapgui running object for the SAP GUI client with the specified ROT name.
        /// </summary>
        /// <param name="rotName"></param>
        /// <param name="oneTimeKey"> from NWBC to connect to sapgui </param>
        /// <returns> </returns>
        private static GuiApplication GetScriptingEngine(string rotName, SecureString oneTimeKey)
        {
            // Missing name or key is not an error here; the null return makes Init try the plain
            // lookup instead.
            if (rotName == null || oneTimeKey == null)
                return null;

            // we are called shortly after Sapgui was started. Maybe it is not ready yet. So retry several times.
            int tries = 0;
            object ROTEntry;
            // Up to 10 ROT lookups are made, half a second apart, so the GUI has time to register.
            do
            {
                // A new wrapper is created on every try; the loop ends as soon as an entry is
                // found or after the tenth attempt.
                ISapROTWrapper SapROTWrapper = new CSapROTWrapperClass();
                ROTEntry = SapROTWrapper.GetROTEntry(rotName);
                tries++;
                if (ROTEntry == null && tries < 10)
                    Thread.Sleep(500);
            } while (ROTEntry == null && tries < 10);

            if (ROTEntry == null)
                throw new SapguiNotStartedException("SAPGUI is not started");

            // The ROT entry is a late-bound COM object, so the engine method is called by name
            // through reflection rather than through a typed interface.
            Type scriptType = ROTEntry.GetType();

            object scriptObject;
            try
            {
                // The one-time key is turned into a plain string to pass it as the only argument;
                // from this point it sits in managed memory as an ordinary string.
                scriptObject = scriptType.InvokeMember(
                    name: "GetScriptingEngineSecure",
                    invokeAttr: BindingFlags.InvokeMethod,
                    binder: null,
                    target: ROTEntry,
                    args: new object[] { oneTimeKey.AsString() });
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps errors from the called method in TargetInvocationException;
                // only the inner exception says why the call failed.
                if (e.InnerException is UnauthorizedAccessException)
                    throw new SapguiSettingsException("Please update SAPGUI.");

                // Any other inner failure is rethrown with its message only, so the original stack
                // trace is lost.
                throw new SapguiExtractorException(e.InnerException.Message);
            }

            // If the returned object is not a GuiApplication, the result is null and no exception
            // is raised.
            return scriptObject as GuiApplication;
        }

        /// <summary>
        ///   Get the sapgui scripting engine via the com running object table.
        /// </summary>
        /// <returns> the scripting object engine </returns>
        /// <param name="rotPrefix"> prefix for the ROT </param>
        public static GuiApplication GetScriptingEngine(string rotPrefix)
        {
            // we are called shortly after Sapgui was started. Maybe it is not ready yet. So retry several times.
            int tries = 0;
            object ROTEntry;
            // Same retry as the secure overload: at most 10 attempts, half a second apart, before
            // reporting that the GUI is not started.
            do
            {
                ISapROTWrapper SapROTWrapper = new CSapROTWrapperClass();
                ROTEntry = SapROTWrapper.GetROTEntry(rotPrefix);
                tries++;
                if (ROTEntry == null && tries < 10)
                    Thread.Sleep(500);
            } while (ROTEntry == null && tries < 10);

            if (ROTEntry == null)
                throw new SapguiNotStartedException("SAPGUI is not started");

            Type scriptType = ROTEntry.GetType();

            object scriptObject;
            try
            {
                // The engine method is called without arguments; this is the path used when no
                // one-time key is given.
                scriptObject = scriptType.InvokeMember(
                    name: "GetScriptingEngine",
                    invokeAttr:
                        BindingFlags.InvokeMethod, binder: null, target: ROTEntry, args: new object[0]);
            }
            catch (TargetInvocationException e)
            {
                // Here an access denial is reported as a client scripting setting: the user
                // cancelled or blocked the warning that appears when a script attaches.
                if (e.InnerException is UnauthorizedAccessException)
                    throw new SapguiSettingsException(
                        "In SAPGUI options dialog under scripting settings, please switch off notification when a script attaches to SAPGUI or do NOT press CANCEL in the warning dialog.");

                throw new SapguiExtractorException(e.InnerException.Message);
            }

            return scriptObject as GuiApplication;
        }

        /// <summary>
        ///   Returns the current business and technical session of all connections.
        /// </summary>
        /// <param name="scriptEngineObj"> the scripting engine </param>
        /// <returns> a list of sessions, the GuiSession in SessionData can be null (only applicable for SapGUI 770) </returns>
        public static List<SessionData> GetSessions(Object scriptEngineObj)
        {
            // Both checks throw, unlike FindSessionEx, which returns null for a null application.
            if (scriptEngineObj == null)
                throw new ArgumentNullException("scriptEngineObj");

            GuiApplication sapguiApp = scriptEngineObj as GuiApplication;
            if (sapguiApp == null)
                throw new ArgumentException("Parameter is not of type GuiApplication", "scriptEngineObj");

            List<SessionData> sessions = new List<SessionData>();

            // Each connection yields either one placeholder entry, when the server disables
            // scripting, or one entry per session.
            for (int i = 0; i < sapguiApp.Children.Count; i++)
            {
                GuiConnection connection = (GuiConnection) sapguiApp.Children.ElementAt(i);
                // DisabledByServer is a COM flag; IsTrue maps a nonzero value to true whatever its
                // width.
                if (IsTrue(connection.DisabledByServer))
                {
                    // A placeholder with Session null tells callers that this connection exists
                    // but cannot be scripted.
                    SessionData s = new SessionData
                    {
                        Session = null,
                        ConnectionDescription = connection.Description,
                        DisabledByServer = true
                    };
                    sessions.Add(s);
                }
                else
                {
                    // either the GUI is too old and does not provide ChildrenForNWBC or
                    // the syntax of ChildrenForNWBC is wrong or
                    // you use a GUI version below 770 that does NOT support ChildrenForNWBC (unexpected)
                    try
                    {
                        // using ChildrenForNWBC returns the 2 root nodes only
                        for (int j = 0; j < connection.ChildrenForNWBC.Count; j++)
                        {
                            GuiSession session = (GuiSession) connection.ChildrenForNWBC.ElementAt(j);
                            string title = null;

                            // If a session has more than one main window, the last one's text
                            // becomes the title; the title stays null when there is no main
                            // window.
                            for (int k = 0; k < session.Children.Count; k++)
                            {
                                GuiFrameWindow frameWindow = (GuiFrameWindow) session.Children.ElementAt(k);
                                GuiMainWindow mainWindow = frameWindow as GuiMainWindow;
                                if (mainWindow != null)
                                    title = mainWindow.Text;
                            }

                            SessionData s = new SessionData
                            {
                                Session = session,
                                Title = title,
                                ConnectionDescription = connection.Description,
                                DisabledByServer = false
                            };
                            sessions.Add(s);
                        }
                    }
                    catch (Exception)
                    {
                        // just to prevent a regression
                        for (int j = 0; j < connection.Children.Count; j++)
                        {
                            GuiSession session = (GuiSession) connection.Children.ElementAt(j);
                            string title = null;

                            for (int k = 0; k < session.Children.Count; k++)
                            {
                                GuiFrameWindow frameWindow = (GuiFrameWindow) session.Children.ElementAt(k);
                                GuiMainWindow mainWindow = frameWindow as GuiMainWindow;
                                if (mainWindow != null)
                                    title = mainWindow.Text;
                            }

                            SessionData s = new SessionData
                            {
                                Session = session,
                                Title = title,
                                ConnectionDescription = connection.Description,
                                DisabledByServer = false
                            };
                            sessions.Add(s);
                        }
                    }
                }
            }

            return sessions;
        }

        /// <summary>
        ///   Returns the Gui session for which the passed window handle is the handle of the window corresponding to its GuiMainWindow.
        /// </summary>
        /// <param name="hWndMainFrame"> handle of the window corresponding to a GUiMainWindow. Its text is the global title. </param>
        /// <returns> GuiSession object. Returns null when no communicating session was found. </returns>
        public static object FindSession(IntPtr hWndMainFrame)
        {
            // Looks up the session in the engine cached by Init; the result is null when Init has
            // not connected.
            GuiSession session = FindSessionEx(_sapguiApp, hWndMainFrame);
            return session;
        }

        /// <summary>
        ///   Returns the Gui session for which the passed window handle is the handle of the window corresponding to its GuiMainWindow.
        /// </summary>
        /// <param name="hWndMainFrame"> handle of the window corresponding to a GUiMainWindow. Its text is the global title. </param>
        /// <returns> GuiSession object. Returns null when no communicating session was found. </returns>
        public static GuiSession FindSessionEx(GuiApplication sapguiApp, IntPtr hWndMainFrame)
        {
            // Counts the connections skipped because the server disabled scripting; this decides
            // between returning null and throwing at the end.
            int disabledConnections = 0;

            if (sapguiApp == null)
                return null;

            for (int i = 0; i < sapguiApp.Children.Count; i++)
            {
                GuiConnection connection = (GuiConnection) sapguiApp.Children.ElementAt(i);
                if (IsTrue(connection.DisabledByServer))
                {
                    disabledConnections++;
                    continue;
                }

                try
                {
                    for (int j = 0; j < connection.ChildrenForNWBC.Count; j++)
                    {
                        GuiSession session = (GuiSession) connection.ChildrenForNWBC.ElementAt(j);
                        for (int k = 0; k < session.Children.Count; k++)
                        {
                            GuiFrameWindow frameWindow = (GuiFrameWindow) session.Children.ElementAt(k);
                            GuiMainWindow mainWindow = frameWindow as GuiMainWindow;
                            // Handle is a 32-bit value, so the IntPtr is narrowed with ToInt32
                            // before comparing. On a 64-bit process, a handle value outside the
                            // 32-bit range makes ToInt32 throw OverflowException.
                            if (mainWindow != null && mainWindow.Handle == hWndMainFrame.ToInt32())
                                return session;
                        }
                    }
                }
                catch (Exception)
                {
                    // just to prevent a regression
                    for (int j = 0; j < connection.Children.Count; j++)
                    {
                        GuiSession session = (GuiSession) connection.Children.ElementAt(j);
                        for (int k = 0; k < session.Children.Count; k++)
                        {
                            GuiFrameWindow frameWindow = (GuiFrameWindow) session.Children.ElementAt(k);
                            GuiMainWindow mainWindow = frameWindow as GuiMainWindow;
                            if (mainWindow != null && mainWindow.Handle == hWndMainFrame.ToInt32())
                                return session;
                        }
                    }
                }
            }

            // This point is reached only when no match was found. If any connection had scripting
            // disabled, the window is taken to belong to it, so the method throws instead of
            // returning null.
            if (disabledConnections > 0)
                throw new ServerSettingsException(
                    "Most likely SAPGUI scripting is not enabled on the server. Please read the NWBC documentation.");

            return null;
        }

        /// <summary>
        ///   Returns all properties with values of the current component.
        /// </summary>
        /// <param name="session"> the session object </param>
        /// <param name="fieldId"> the SAP field ID </param>
        /// <param name="addEnhancedProperties"> whether to include enhanced properties, e.g. not part of original SAP control, but provided by NWBC </param>
        /// <param name="defPropName"> is set to the default property </param>
        /// <returns> array of PropertyObject, each of which represent a property containing the property's name, its value and its type </returns>
        public static List<PropertyData> GetPropertyList(GuiSession session, string fieldId, bool addEnhancedProperties,
                                                         out string defPropName)
        {
            // defPropName is only set when enhanced properties are requested and the control type
            // has a default property; otherwise it stays null.
            defPropName = null;
            if (session == null)
                throw new ArgumentNullException("session");
            if (fieldId == null)
                throw new ArgumentNullException("fieldId");

            List<PropertyData> propList = new List<PropertyData>();

            // Any failure while reading the component makes the whole method return null, not a
            // partial list.
            try
            {
                SapguiComponentInfo compInfo = new SapguiComponentInfo(session);
                compInfo._comp = FindGuiComponent(fieldId, session);
                if (compInfo._comp != null)
                {
                    if (addEnhancedProperties)
                    {
                        // first the default property of the control
                        ReadDefaultProperty(compInfo._comp, out defPropName);

                        // next all enhanced properties
                        List<PropertyData> enhancedPropertiesList = GetEnhancedProperties(compInfo._comp);
                        if (enhancedPropertiesList != null)
                            foreach (PropertyData p in enhancedPropertiesList)
                            {
                                ExtractedValue enhancedValue;
                                // Enhanced properties that cannot be read are left out of the list
                                // instead of being listed with a null value.
                                if (ReadEnhancedProperty(compInfo, p.Name, out enhancedValue))
                                    propList.Add(new PropertyData
                                        {
                                            Name = p.Name,
                                            Type = p.Type,
                                            Value = enhancedValue != null ? enhancedValue.ToString() : null,
                                            Description = p.Description
                                        });
                            }
                    }

                    // all known properties of the control
                    GuiComponent comp = compInfo._comp;
                    // Properties are listed from the interop class type matching the control's
                    // Type string. When no class matches, only the enhanced properties are
                    // returned.
                    Type sapType = GetSapType(comp);
                    // Values are read through the live COM object's runtime type, while the
                    // property list comes from the interop class.
                    Type compType = comp.GetType();
                    if (sapType != null)
                    {
                        PropertyInfo[] propInfo = sapType.GetProperties();
                        foreach (PropertyInfo prop in propInfo)
                        {
                            MemberTypes memberType = prop.MemberType;
                            switch (memberType.ToString())
                            {
                                case "Property":
                                    string val;
                                    string type = prop.PropertyType.Name;
                                    try
                                    {
                                        object o = compType.InvokeMember(
                                            name: prop.Name,
                                            invokeAttr: BindingFlags.GetProperty, binder: null, target: comp,
                                            args: new object[0]);
                                        // Booleans are labelled with the local type name, and
                                        // MarshalObjectToString turns them into "X" or an empty
                                        // string.
                                        if (o is bool)
                                            type = BooleanTypeName;
                                        val = MarshalObjectToString(o);
                                    }
                                    catch (Exception)
                                    {
                                        // some props are not available due to GUI version budget. Simply ignore these properties.
                                        val = null;
                                    }

                                    propList.Add(new PropertyData
                                    {
                                        Name = prop.Name,
                                        Type = type,
                                        Value = val
                                    });
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return propList;
        }

        /// <summary>
        ///   Build a combined field id with optional property attached
        /// </summary>
        /// <param name="fieldId"> </param>
        /// <param name="propertyName"> must not contain any field separator ('.', '/' or ':') </param>
        /// <returns> </returns>
        public static string CombineFieldIdAndProperty(string fieldId, string propertyName)
        {
            // A null or empty property name returns the field ID unchanged, so splitting it again
            // gives no property.
            if (!string.IsNullOrEmpty(propertyName))
                return fieldId + "." + propertyName;
            return fieldId;
        }

        /// <summary>
        ///   Split a combined field ID into field ID and optional property.
        /// </summary>
        /// <param name="combinedFieldId"> </param>
        /// <param name="fieldId"> path of the field without the property </param>
        /// <param name="propertyName"> part of combinedFieldId behind last field separator (usually '.') </param>
        public static void SplitFieldIdAndProperty(string combinedFieldId, out string fieldId, out string propertyName)
        {
            if (string.IsNullOrEmpty(combinedFieldId))
            {
                fieldId = null;
                propertyName = null;
                return;
            }

            // Only the last path segment is searched for a property dot, because earlier segments
            // may contain dots. A '/' separator takes precedence; ':' is used only when there is
            // no '/'.
            int posSep = combinedFieldId.LastIndexOf('/');
            if (posSep < 0)
                posSep = combinedFieldId.LastIndexOf(':');

            // When there is no separator, posSep is -1 and the whole string is searched, e.g.
            // "sid:txtF.Text" becomes field "sid:txtF" and property "Text".
            string end = combinedFieldId.Substring(posSep + 1);
            int posPoint = end.LastIndexOf('.');

            if (posPoint < 0)
            {
                fieldId = combinedFieldId;
                propertyName = null;
            }
            else
            {
                // Both the field ID and the property are split at the last dot. For "a/b.c.d" this
                // gives field "a/b.c" and property "d".
                fieldId = combinedFieldId.Substring(0, combinedFieldId.LastIndexOf('.')); // don't use posPoint, because the SAP field id is not necessarily absolute
                propertyName = end.Substring(posPoint + 1);
            }
        }

        /// <summary>
        ///   Returns the scalar or vector values of all properties of a field's control
        ///   REM: The vectorValues will have the property value as fieldID, the row's cellvalue as entry and the columns name for which such a property was found
        ///   REM: e.g. properties of grid "Mygrid"  are "mybool" and "myint". Then retrieveFieldValue("Mygrid", "mybool;myint") might return [["mybool","X","MyCol1"],["myint","5","MyCol2"]]
        /// </summary>
        /// <param name="oSession"> the session object </param>
        /// <param name="fieldId"> the field's ID </param>
        /// <param name="propertyNames"> </param>
        /// <returns> </returns>
        public static List<ExtractedValue> ReadFieldValues(Object oSession, string fieldId, List<string> propertyNames)
        {
            if (string.IsNullOrEmpty(fieldId))
                return null;

            List<ExtractedValue> values = new List<ExtractedValue>();

            // A value ID carries a literal value, so it yields one value and the property names
            // are ignored.
            if (IsValueId(fieldId))
            {
                ExtractedValue valueProperty = ReadFieldValue(oSession, fieldId);
                if (valueProperty != null)
                    values.Add(valueProperty);

                // Callers get null, never an empty list, when nothing was read.
                return values.Count > 0 ? values : null;
            }

            GuiSession session = oSession as GuiSession;
            if (session == null)
                return null;

            // got our session ... collect the properties
            try
            {
                SapguiComponentInfo compInfo = new SapguiComponentInfo(session);
                // The component is looked up once and reused for every property name in the list.
                compInfo._comp = FindGuiComponent(fieldId, session);

                foreach (string propertyName in propertyNames)
                {
                    if (compInfo._comp != null)
                    {
                        ExtractedValue value = ReadProperty(compInfo, propertyName);
                        if (value != null)
                            values.Add(value);
                    }
                    else if (propertyName == PropertyIsOnScreen)
                        // we should NOT do this. NWBC NEEDS the property value nevertheless
                        values.Add(new ExtractedValue(propertyName, ValueFalse));
                }
            }
            catch (Exception e)
            {
                Log.Warn(e);
            }

            return values.Count > 0 ? values : null;
        }


        /// <summary>
        ///   Returns a single scalar value of a named property
        /// </summary>
        /// <param name="oSession"> the session object </param>
        /// <param name="combinedFieldId"> the field's ID </param>
        /// <returns> </returns>
        public static ExtractedValue ReadFieldValue(Object oSession, string combinedFieldId)
        {
            string fieldId;
            string propertyName;
            SplitFieldIdAndProperty(combinedFieldId, out fieldId, out propertyName);

            if (string.IsNullOrEmpty(fieldId))
                return null;

            // A value ID returns the text after the prefix as the value. Replace removes every
            // occurrence of the prefix, not only the leading one.
            if (IsValueId(fieldId))
                return new ExtractedValue(null, combinedFieldId.Replace(ValueIdPrefix, ""));

            GuiSession session = oSession as GuiSession;
            if (session == null)
                return null;

            // got our session ... collect the properties
            try
            {
                SapguiComponentInfo compInfo = new SapguiComponentInfo(session);
                compInfo._comp = FindGuiComponent(fieldId, session);

                ExtractedValue value = null;
                if (compInfo._comp != null)
                    value = ReadProperty(compInfo, propertyName);
                else if (propertyName == PropertyIsOnScreen)
                    return new ExtractedValue(propertyName, ValueFalse);
                return value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string AbsoluteToRelativeId(string absoluteId, ISapComponentTarget objRelativeTo)
        {
            // This is a plain prefix test with no path-boundary check, e.g. base "wnd[0]/usr" also
            // cuts "wnd[0]/usr2/x" to "2/x".
            if (absoluteId.StartsWith(objRelativeTo.Id))
                return absoluteId.Substring(objRelativeTo.Id.Length);
            return absoluteId;
        }

        public static string LongToShortId(string longFieldId)
        {
            if (IsShortId(longFieldId))
                return longFieldId;

            // Strings that are neither short nor long IDs give null.
            if (!longFieldId.StartsWith(LongIdPrefix))
                return null;

            // REM: incomplete recording. Session writes always absolute paths. ABAP is only able to interpret relative paths. That is because full path often is longer than 255 chars (=ABAP length)
            // REM: guess the relative path by returning just the last element of longFieldId

            bool startsWithShell;
            int idx = longFieldId.Length;
            string name;
            // Walks back one '/' segment at a time while the current tail starts with "shell". The
            // loop ends on the first tail that does not, e.g.
            // "lid:wnd[0]/usr/cntlX/shellcont/shell" gives "sid:cntlX/shellcont/shell".
            do
            {
                // If there is no '/', idx becomes -1 and the whole string, prefix included,
                // becomes the name.
                idx = longFieldId.LastIndexOf('/', idx - 1);
                name = longFieldId.Substring(idx + 1);
                startsWithShell = !name.StartsWith("shell");
            } while (idx > 0 && !startsWithShell); // append entries with 'shell'-substring until a sap name is the last one

            return ShortIdPrefix + name;
        }

        public static string StripIdPrefix(string fieldId)
        {
            // Every occurrence of each prefix is removed, not just a leading one.
            fieldId = fieldId.Replace(LongIdPrefix, "");
            fieldId = fieldId.Replace(ShortIdPrefix, "");
            return fieldId.Replace(ValueIdPrefix, "");
        }

        public static string AddLongId(string fieldId)
        {
            // An ID that already carries any of the three prefixes is returned as is, so the call
            // can be repeated safely.
            if (IsShortId(fieldId) || IsLongId(fieldId) || IsValueId(fieldId))
                return fieldId;
            return LongIdPrefix + fieldId;
        }

        public static bool IsLongId(string fieldId)
        {
            return fieldId.StartsWith(LongIdPrefix);
        }

        public static string AddShortId(string fieldId)
        {
            if (IsShortId(fieldId) || IsLongId(fieldId) || IsValueId(fieldId))
                return fieldId;
            return ShortIdPrefix + fieldId;
        }

        public static bool IsShortId(string fieldId)
        {
            return fieldId.StartsWith(ShortIdPrefix);
        }

        public static bool IsValueId(string fieldId)
        {
            return fieldId.StartsWith(ValueIdPrefix);
        }

        /// <summary>
        ///   Find the control object for a given SAP field ID.
        /// </summary>
        /// <param name="fieldId"> the field id </param>
        /// <param name="session"> session object </param>
        /// <returns> found control object or null. May raise an application error ApplicationBusyException is scripting is disabled in the server. This needs to be handled from the caller. </returns>
        public static GuiComponent FindGuiComponent(string fieldId, ISapSessionTarget session)
        {
            // Null or empty IDs give null before any COM call.
            if (string.IsNullOrEmpty(fieldId))
                return null;

            if (IsLongId(fieldId))
            {
                // strip of the leading "lid:"
                fieldId = fieldId.Replace(LongIdPrefix, "");

                // Recorded long IDs may start with "/wnd"; the leading slash is removed so
                // FindById gets a session-relative path. Only the check fieldId[0] guards against
                // an empty path after the prefix is removed, and an empty path throws
                // IndexOutOfRangeException.
                if (fieldId[0] == '/' &&
                    fieldId.StartsWith("/wnd")) // special hack to work with the recorded long IDs that still work in ABAP
                    fieldId = fieldId.Substring(1); // remove the leading '/'

                // COM errors from this long-ID lookup are not caught here and reach the caller.
                return session.FindById(fieldId, false);
            }

            string name;
            string childPath;
            // Short IDs are a type tag plus a control name. The name is searched in the active
            // window only, so fields in other windows are not found.
            GuiComponentType @type = ParseShortId(fieldId, out name, out childPath);

            try
            {
                // An unknown tag gives a null name with GuiUnknown as the type; the COM call
                // decides the outcome.
                GuiComponent comp = session.ActiveWindow.FindByNameEx(name, (int) type);
                if (comp != null && !string.IsNullOrEmpty(childPath))
                {
                    // Custom controls may have a child path after '/', e.g.
                    // "cntlX/shellcont/shell"; it is resolved inside the control's first child
                    // container.
                    GuiComponent custInnerControl = FindInnerCustomContainer(comp as ISapCustomControlTarget,
                                                                            childPath);
                    // When the inner path cannot be resolved, the outer custom control is returned
                    // instead of null.
                    if (custInnerControl != null)
                        comp = custInnerControl;
                }
                return comp;
            }
            catch (COMException) // Something went wrong when finding the GUI component
            {
                return null;
            }
        }

        private static GuiComponent FindInnerCustomContainer(ISapCustomControlTarget customControl, string childpath)
        {
            if (customControl == null)
                return null;

            GuiComponent innerControl = null;

            GuiComponentCollection customChildren = customControl.Children;
            // Only the first child is searched; more children are just logged.
            if (customChildren.Count > 1)
                Log.Error("Example with more than 1 child found: ", customControl.Id, ", ", childpath);
            GuiComponent child = customChildren.Count > 0 ? customChildren.ElementAt(0) : null;
            if (child != null)
            {
                ISapCustomContainerTarget childTree = child as ISapCustomContainerTarget;
                innerControl = childTree != null ? childTree.FindById(childpath, false) : null;
            }
            return innerControl;
        }

        private static GuiComponentType ParseShortId(string id, out string name, out string childPath)
        {
            GuiComponentType controlType = GuiComponentType.GuiUnknown;
            childPath = null;
            id = id.Replace(ShortIdPrefix, "");

            // Four-letter tags are tried first so "ctxt" is not taken for "cnt" or "col". The
            // length must be greater than the tag length, so a tag with no name is rejected.
            if (id.Length > 4)
            {
                switch (id.Substring(0, 4))
                {
                    case "ctxt":
                        controlType = GuiComponentType.GuiCTextField;
                        break;
                    case "vcmp":
                        controlType = GuiComponentType.GuiVComponent;
                        break;
                    case "tcol":
                        controlType = GuiComponentType.GuiTableColumn;
                        break;
                    case "trow":
                        controlType = GuiComponentType.GuiTableRow;
                        break;
                    case "tabs":
                        controlType = GuiComponentType.GuiTabStrip;
                        break;
                    case "tabp":
                        controlType = GuiComponentType.GuiTab;
                        break;
                    case "scrb":
                        controlType = GuiComponentType.GuiScrollbar;
                        break;
                    case "tbar":
                        controlType = GuiComponentType.GuiToolbar;
                        break;
                    case "titl":
                        controlType = GuiComponentType.GuiTitlebar;
                        break;
                    case "sbar":
                        controlType = GuiComponentType.GuiStatusbar;
                        break;
                    case "pane":
                        controlType = GuiComponentType.GuiStatusPane;
                        break;
                    case "splc":
                        controlType = GuiComponentType.GuiSplitterContainer;
                        break;
                    case "sesi":
                        controlType = GuiComponentType.GuiSessionInfo;
                        break;
                    case "mbar":
                        controlType = GuiComponentType.GuiMenubar;
                        break;
                    case "ssub":
                        controlType = GuiComponentType.GuiScrollContainer;
                        break;
                    case "okcd":
                        controlType = GuiComponentType.GuiOkCodeField;
                        break;
                    case "cntl":
                        controlType = GuiComponentType.GuiCustomControl;
                        break;
                    case "vcnt":
                        controlType = GuiComponentType.GuiVContainer;
                        break;
                    case "lcnt":
                        controlType = GuiComponentType.GuiListContainer;
                        break;
                }

                if (controlType != GuiComponentType.GuiUnknown)
                {
                    // The name may be empty only in theory; the length check above makes sure at
                    // least one character follows the tag.
                    name = id.Substring(4);

                    /*
                     * SPECIAL LOGIC for WD4A: interpret and remove the child path at the end of the name, because it is not recognizeable by Sapgui
                     * REM: SEE ALSO: use SAP 'Spy' to access inner parts of custom controls. GetParent() and GetChildren() Ids of parts reveal what is inside the custom control.
                     * REM: Names of Inner Parts of custom controls can always be read. LOOK FOR inner parts in WD ABAP for all custom controls e.g. WDCC* or GRAVITE (e.g. WDCCHTMLB)
                     * Example: Id: shell, Name :"wd1", ContainerType ="wd1/main_app_root_uiVUxXWMJCRLak0W2x8FpdHw/PRIMARY_VIEW_CONTAINER/SHELL_CONTAINER/SHELL_SIGNON_CONT/MY_SAPLOGON_CHOICE_CHOICE/CHOICE_SELECT/SAPLOGON_TREE_CONTAINTER"
                     * id: name: PRIMARY_VIEW_CONTAINER/    /SAPLOGON_TREE_CONTAINTER/shellcont/shell
                     * Session.FindById("shellcont/shell") and other messages like Session.ActiveWindow.FindByNameEx("wd1/SAPLOGON_TREE_CONTAINTER/  /shellcont/shell", GuiComponentType.GuiCustomControl) fail
                     */
                    if (controlType == GuiComponentType.GuiCustomControl)
                    {
                        // Only custom controls get a child path split off at the first '/'. Other
                        // types keep any '/' as part of the name.
                        int posChildPath = name.IndexOf('/');
                        if (posChildPath >= 0)
                        {
                            childPath = name.Substring(posChildPath + 1);
                            name = name.Substring(0, posChildPath);
                        }
                    }
                    return controlType;
                }
            }

            // Three-letter tags; IDs that match neither table give a null name and GuiUnknown.
            if (id.Length > 3)
            {
                switch (id.Substring(0, 3))
                {
                    case "cmp":
                        controlType = GuiComponentType.GuiComponent;
                        break;
                    case "app":
                        controlType = GuiComponentType.GuiApplication;
                        break;
                    case "con":
                        controlType = GuiComponentType.GuiConnection;
                        break;
                    case "ses":
                        controlType = GuiComponentType.GuiSession;
                        break;
                    case "wnd":
                        controlType = GuiComponentType.GuiMainWindow;
                        break;
                    case "lbl":
                        controlType = GuiComponentType.GuiLabel;
                        break;
                    case "txt":
                        controlType = GuiComponentType.GuiTextField;
                        break;
                    case "pwd":
                        controlType = GuiComponentType.GuiPasswordField;
                        break;
                    case "cmb":
                        controlType = GuiComponentType.GuiComboBox;
                        break;
                    case "btn":
                        controlType = GuiComponentType.GuiButton;
                        break;
                    case "rad":
                        controlType = GuiComponentType.GuiRadioButton;
                        break;
                    case "chk":
                        controlType = GuiComponentType.GuiCheckBox;
                        break;
                    case "box":
                        controlType = GuiComponentType.GuiBox;
                        break;
                    case "cnt":
                        controlType = GuiComponentType.GuiContainer;
                        break;
                    case "sub":
                        controlType = GuiComponentType.GuiSimpleContainer;
                        break;
                    case "usr":
                        controlType = GuiComponentType.GuiUserArea;
                        break;
                    case "tbl":
                        controlType = GuiComponentType.GuiTableControl;
                        break;
                    case "mnu":
                        controlType = GuiComponentType.GuiMenu;
                        break;
                    case "col":
                        controlType = GuiComponentType.GuiCollection;
                        break;
                }

                if (controlType != GuiComponentType.GuiUnknown)
                {
                    name = id.Substring(3);
                    return controlType;
                }
            }

            name = null;
            return GuiComponentType.GuiUnknown;
        }


        /// <summary>
        ///   Read a property of a sapgui comp. Only properties for known comp type are considered.
        /// </summary>
        /// <returns> value of property. Is null if value can't be determined. </returns>
        private static ExtractedValue ReadProperty(SapguiComponentInfo compInfo, string propertyName)
        {
            ISapComponentTarget comp = compInfo._comp;

            string strip1;
            string strip2;

            // 1. maybe a default property. Must be evaluated for hierarchical chips since they are addressed by their ID
            if (string.IsNullOrEmpty(propertyName) || propertyName == PropertyData.EmptyProperty)
            {
                string val = ReadDefaultProperty(comp, out strip2);
                return new ExtractedValue(propertyName, val);
            }

            // 2. maybe an enhanced property for which additional evaluantion logic is required
            ExtractedValue prop;
            // An enhanced property that cannot be read falls through to the plain lookup, which
            // will usually raise the unknown-name error.
            if (IsEnhancedProperty(propertyName, out strip1, out strip2) && ReadEnhancedProperty(compInfo, propertyName, out prop))
                return prop;

            // 3. a normal sap property. Just lookup the value via name
            try
            {
                Type sapType = comp.GetType();

                object o = sapType.InvokeMember(
                    name: propertyName,
                    invokeAttr: BindingFlags.GetProperty,
                    binder: null, target: comp, args: new object[0]);

                // Strings are returned as they are, even empty ones. Other values go through
                // MarshalObjectToString, where null gives a null result.
                if (o is string)
                    return new ExtractedValue(propertyName, o as string);

                string stringRep = MarshalObjectToString(o);
                return stringRep != null ? new ExtractedValue(propertyName, stringRep) : null;
            }
            catch (COMException e)
            {
                // DISP_E_UNKNOWNNAME is rethrown so callers can tell a misspelled property from
                // one that exists but failed.
                if (e.ErrorCode == unchecked((int) 0x80020006))
                    throw; // rethrow unknown name error
                return null;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }


        /// <summary>
        /// Scripting booleans come as sbyte flags here; any nonzero value counts as true.
        /// </summary>
        public static bool IsTrue(sbyte val)
        {
            return val != 0;
        }

        public static bool IsTrue(bool val)
        {
            return val;
        }

        private static List<PropertyData> GetEnhancedProperties(ISapComponentTarget comp)
        {
            List<PropertyData> propList = new List<PropertyData>();

            // IsOnScreen is offered for every control; the selection properties below depend on
            // the control type.
            propList.Add(new PropertyData
            {
                Name = PropertyIsOnScreen,
                Type = BooleanTypeName,
                Description = "Value is '" + ValueTrue +
                              "' when field is currently visible on screen; value is empty when field is not on screen"
            });

            // Trees, grids and table controls support selected-rows data. The text is a format
            // string, so literal braces are doubled.
            if (comp is GuiGridView || comp is GuiTableControl || comp is GuiTree)
            {
                // CHIPS doesn't look at value after '[' so we don't define it
                string syntaxDescription =
                    @"SYNTAX: {0}[indexExpression] with indexExpression='[' columnIndex {{ ','columnIndex }}  ']'
Property without index expression returns the complete data of every selected row.
A property with a non-empty index expresssion only returns the data of every selected row for n >= 1 specified columns.
" + (comp is GuiTableControl ? @"The value of columnIndex is the name of the first dynpro element in the column.
" : "") +
                    @"
EXAMPLES:
fieldId.{0} returns the selected data in all columns and all selected rows (2-dimsensional)
fieldId.{0}[CARRID] returns the selected data in column CARRID in all selected rows (1-dimsensional)
fieldId.{0}[CARRID,SEATSOCC] returns the selected data in column CARRID and SEATSOCC in all selected rows (2-dimsensional)

NOTE: only 1-dimensional properties with exactly 1 columnIndex are supported by Web Dynpro ABAP CHIPS, e.g. fieldId.{0}[CARRID]";

                propList.Add(new PropertyData
                {
                    Name = PropertySelectedRowsData,
                    Type = DataArrayType,
                    Description = string.Format(syntaxDescription, PropertySelectedRowsData)
                });
            }

            // Selected-columns data is offered only for grids and table controls, not trees.
            if (comp is GuiGridView || comp is GuiTableControl)
            {
                // CHIPS doesn't look at value after '[' so we don't define it
                string syntaxDescription =
                    @"SYNTAX: {0}[indexExpression] with indexExpression='[' columnIndex {{ ','columnIndex }}  ']'
Property without index expression returns the complete data of every selected column. Indexes of rows are not supported.
A property with a non-empty index expresssion only returns the data of every selected column which is in the index expression.
" + (comp is GuiTableControl ? @"The value of columnIndex is the name of the first dynpro element in the column.
" : "") +
                    @"
EXAMPLES:
fieldId.{0} returns the data of all selected columns (2-dimsensional)
fieldId.{0}[CARRID] returns the data of column CARRID if at least this column is selected (1-dimsensional)
fieldId.{0}[CARRID,SEATSOCC] returns the data of both columns if both are selected. If only one is selected only its data is returned (2-dimsensional)

NOTE: only 1-dimensional properties with exactly 1 columnIndex are supported by Web Dynpro ABAP CHIPS, e.g. fieldId.{0}[CARRID]";

                propList.Add(new PropertyData
                {
                    Name = PropertySelectedColumnsData,
                    Type = DataArrayType,
                    Description = string.Format(syntaxDescription, PropertySelectedColumnsData)
                });
            }

            // Selected-cells data is only offered for grid views.
            if (comp is GuiGridView)
            {
                // CHIPS doesn't look at value after '[' so we don't define it
                const string syntaxDescription =
                    @"SYNTAX: {0}[indexExpression] with indexExpression='[' columnIndex {{ ','columnIndex }}  ']'
Property without index expression returns data of all selected cells.
This property only works if grid.SelectionMode=""Free""
A property with a non-empty index expresssion only returns the data of every selected cell filtered by n >= 1 specified columns.

EXAMPLES:
fieldId.{0} returns the data of all selected cells (2-dimsensional)
fieldId.{0}[CARRID] returns the selected cell data only for column CARRID (1-dimsensional)
fieldId.{0}[CARRID,SEATSOCC] returns the selected cell data only for colums CARRID and SEATSOCC (2-dimsensional)

NOTE: only 1-dimensional properties with exactly 1 columnIndex are supported by Web Dynpro ABAP CHIPS, e.g. fieldId.{0}[CARRID]";


                propList.Add(new PropertyData
                {
                    Name = PropertySelectedCellsData,
                    Type = DataArrayType,
                    Description = string.Format(syntaxDescription, PropertySelectedCellsData)
                });
            }

            return propList;
        }

        private static bool IsEnhancedProperty(string property, out string propertyWithoutIndex, out string indexExpression)
        {
            propertyWithoutIndex = ParseProperty(property, out indexExpression);
            // "Test" counts as enhanced too, but GetEnhancedProperties never lists it.
            return (propertyWithoutIndex == PropertyIsOnScreen) ||
                   (propertyWithoutIndex == PropertySelectedRowsData) ||
                   (propertyWithoutIndex == PropertySelectedColumnsData) ||
                   (propertyWithoutIndex == PropertySelectedCellsData) ||
                   (propertyWithoutIndex == "Test");
        }

        private static string[] ParsePropertyIndex(string expression)
        {
            List<string> indexList = new List<string>();

            // do NOT use a list with empty strings. Don't use ToArray and then filter these entries out. It confuses Sapgui Add()-method.
            string[] indexes = expression.Split(',');
            foreach (string index in indexes)
                indexList.Add(index.Trim());

            return indexList.ToArray();
        }

        private static string ParseProperty(string property, out string indexExpression)
        {
            // Only the first '[' and the first ']' after it are used, so "P[A,B]" gives "P" and
            // "A,B". A missing ']' makes IndexOf return -1, and the negative length then makes
            // Substring throw.
            int posStart = property.IndexOf('[');
            if (posStart < 0)
            {
                indexExpression = null;
                return property;
            }

            string propertyWithoutIndex = property.Substring(0, posStart);
            int posEnd = property.IndexOf(']', (posStart + 1));
            indexExpression = property.Substring(posStart + 1, (posEnd - posStart - 1));
            return propertyWithoutIndex;
        }

        private static DataArray GetSelectedRowsData(ISapTreeTarget tree, SapguiComponentInfo compInfo,
                                                     ICollection<string> columnIds)
        {
            DataArray data = new DataArray();

            if (tree == null)
                return null;

            // Selected node keys are cached in compInfo, so reading several properties of one
            // field needs only one query.
            if (compInfo._selectedRowIds == null)
            {
                // REM: Scripting in global trace throws an exception, but not in local trace (but value is null anyway).
                //Note: The GuiTree::SelectedNodes property is not supported on global tracing. Use the local tracing to record action for this property.

                compInfo._selectedRowIds = GuiCollectionToList(tree.GetSelectedNodes() as GuiCollection);
                // When nothing is selected, the focused node counts as the selection.
                if (compInfo._selectedRowIds.Count == 0)
                {
                    string focusedNodeKey = tree.GetFocusedNodeKey();
                    if (!string.IsNullOrEmpty(focusedNodeKey))
                        compInfo._selectedRowIds.Add(focusedNodeKey);
                }
            }

            if (compInfo._selectedRowIds.Count == 0)
                return data;

            SapguiTreeType simpleTreeType = (SapguiTreeType) tree.GetTreeType();

            // Column-wise reading is used for simple and column trees, or whenever columns are
            // requested. A list tree read without columns uses numbered items per node instead.
            if (simpleTreeType != SapguiTreeType.ListTree || (columnIds != null && columnIds.Count > 0))
            {
                // not a (list-)tree with full width cell contents

                /* REM: Adding columns drastically slows down all operations that take all columns, even if we have scripted for all of them.
                 * REM: Because of cost we don't verify whether columnIds exist and are visible. All proper columns will be fetched regardless of visibility. */
                if (columnIds == null || columnIds.Count == 0)
                    columnIds = GuiCollectionToList(tree.GetColumnNames() as GuiCollection);

                // NOTE: we do not build the custom containers for each cell because SAWPGUI does not support all interfaces for the customcontainer. It does up to Interface GuiColumnTree,
                //       so we will not be able to access all columns.

                bool isDataProvider1D = columnIds.Count <= 1;
                // The output is column-major: all selected rows for the first column, then for the
                // next.
                foreach (string col in columnIds)
                    foreach (string row in compInfo._selectedRowIds)
                    {
                        string val = ReadTreeCellVal(tree, row, col);
                        // Hierarchy and button cells give null and are left out of the result.
                        if (val != null)
                            data.Add(isDataProvider1D ? new DataArrayIndexes(val, row) : new DataArrayIndexes(val, row, col));
                    }
            }
            else
            {
                // a full width cell list tree
                // issue the same AbapGetAttribute action as CHIPS in NWBC ABAP
                foreach (string row in compInfo._selectedRowIds)
                {
                    columnIds = new List<string>();
                    // List-tree items are numbered from 1, and each node may have its own item
                    // count. So whether a row's entries are 1-D depends on that row alone.
                    for (int i = 1; i <= tree.GetListTreeNodeItemCount(row); i++)
                        columnIds.Add(i.ToString());

                    bool isDataProvider1D = (columnIds.Count <= 1);
                    foreach (string col in columnIds)
                    {
                        string val = ReadTreeCellVal(tree, row, col);
                        if (val != null)
                            data.Add(isDataProvider1D
                                         ? new DataArrayIndexes(val, row)
                                         : new DataArrayIndexes(val, row, col));
                    }
                }
            }

            return data;
        }

        private static string ReadTreeCellVal(ISapTreeTarget tree, string rowId, string columnId)
        {
            // scripting in global trace throws an exception, but not in local trace
            SapguiTreeItemType val = (SapguiTreeItemType) tree.GetItemType(rowId, columnId);
            string ret = null;
            switch (val)
            {
                case SapguiTreeItemType.TrvTreeStructureText:
                case SapguiTreeItemType.TrvTreeStructureLink:
                    ret = tree.GetItemText(rowId, columnId);
                    if (string.IsNullOrEmpty(ret))
                        ret = tree.GetAbapImage(rowId, columnId); // CHIPS hack to return icon names where cell data is NULL (only works if cell type is textvalue as for certain standard ABAP trees)
                    break;
                case SapguiTreeItemType.TrvTreeStructureBool:
                    ret = MarshalObjectToString(tree.GetCheckBoxState(rowId, columnId));
                    break;
                case SapguiTreeItemType.TrvTreeStructureImage:
                    ret = tree.GetAbapImage(rowId, columnId);
                    break;
                case SapguiTreeItemType.TrvTreeStructureHierarchy:
                case SapguiTreeItemType.TrvTreeStructureButton:
                    break;
                default:
                    // An item type not in SapguiTreeItemType aborts the whole tree read with an
                    // exception.
                    throw new ArgumentOutOfRangeException();
            }
            return ret;
        }

        private static List<string> GuiCollectionToList(GuiCollection coll)
        {
            List<string> list = new List<string>();
            // A null collection gives an empty list, never null.
            if (coll != null)
                foreach (string value in coll)
                    list.Add(value);
            return list;
        }

        private static DataArray GetSelectedCellsData(ISapGridViewTarget grid, ICollection<string> indexes)
        {
            DataArray data = new DataArray();

            GuiCollection cells = null;
            // In "Free" mode the selected cells are read as given. In any other mode only the
            // current cell is used, as a single "row,col" entry.
            string selMode = grid.SelectionMode;
            // REM: SelectedCells does not work for other SelecionModes than "Free"
            if (selMode == "Free")
                cells = grid.SelectedCells as GuiCollection;
            else
            {
                // REM: that must be sapguibug. Although CurrentCellRowIndex and CurrentCellColumnId are valid, they are not in SelectedCells() and thus never will be considered as a value ... do it yourself
                int row = grid.CurrentCellRow;
                string col = grid.CurrentCellColumn;
                // A negative row or empty column means there is no current cell; the result is
                // then an empty array.
                if (row >= 0 && !string.IsNullOrEmpty(col))
                {
                    GuiCollection collCell = new GuiCollectionClass();
                    collCell.Add(row + "," + col);
                    cells = collCell;
                }
            }

            if (cells != null)
            {
                if (indexes == null)
                    indexes = new string[0];
                // Results are 1-D only when exactly one column filter is given; no filter gives
                // entries indexed by row and column.
                bool isDataProvider1D = (indexes.Count == 1);

                for (int i = 0; i < cells.Count; i++)
                {
                    string cell = cells.ElementAt(i) as string;
                    if (cell != null)
                    {
                        // Cells are "row,column" strings. A column name containing a comma would
                        // be cut at the first one.
                        string[] rc = cell.Split(',');
                        int row = int.Parse(rc[0]);
                        string col = rc[1];

                        if (indexes.Count == 0 || indexes.Contains(col))
                        {
                            try
                            {
                                string val = grid.GetCellValue(row, col);
                                data.Add(isDataProvider1D
                                             ? new DataArrayIndexes(val, row)
                                             : new DataArrayIndexes(val, row, col));
                            }
                            catch (Exception e)
                            {
                                Log.Debug("GetCellValue(", row.ToString(), ",", col, ") failed: ", e);
                            }
                        }
                    }
                }
            }
            return data;
        }

        private static DataArray GetSelectedColumnsData(ISapGridViewTarget grid, ICollection<string> columnIndexes)
        {
            DataArray data = new DataArray();

            GuiCollection cols = grid.SelectedColumns as GuiCollection;
            if (cols != null)
            {
                // One filter column gives 1-D entries indexed by row; a null filter means every
                // selected column.
                bool isDataProvider1D = columnIndexes != null && columnIndexes.Count == 1;
                for (int i = 0; i < cols.Count; i++)
                {
                    string col = (string) cols.ElementAt(i);
                    if (columnIndexes == null || columnIndexes.Contains(col))
                    {
                        // Only the visible rows are read, from FirstVisibleRow through
                        // FirstVisibleRow + VisibleRowCount - 1, not the whole column.
                        for (int line = grid.FirstVisibleRow; line < (grid.FirstVisibleRow + grid.VisibleRowCount); line++)
                        {
                            try
                            {
                                string cellValue = grid.GetCellValue(line, col);
                                data.Add(isDataProvider1D
                                             ? new DataArrayIndexes(cellValue, line)
                                             : new DataArrayIndexes(cellValue, line, col));
                                        // REM: call to this GUIAPI can fail with "Exception (0x800401e4) !!! Server grid: 'No visible cell at 1, ''.'"
                            }
                            catch (Exception e)
                            {
                                Log.Debug("GetCellValue(", line.ToString(), ",", col, ") failed: ", e);
                            }
                        }
                    }
                }
            }
            return data;
        }

        private static DataArray GetSelectedRowsData(ISapGridViewTarget grid, ICollection<string> columnIndexes)
        {
            // REM: It is NOT possible to get the ColumnOrder of the data source of the grid, but only all columns. The returned IDs are column names NOT column IDs.
            GuiCollection cols;
            // Without requested columns the grid's current column order is used; otherwise the
            // requested names are used in the given order.
            if (columnIndexes == null || columnIndexes.Count == 0)
                cols = grid.ColumnOrder as GuiCollection; // NOTE: remembers artifically build subsets of columnIds
            else
            {
                cols = new GuiCollectionClass();
                foreach (string id in columnIndexes)
                    cols.Add(id);
            }

            if (cols == null)
                return null;

            DataArray data = new DataArray();

            // SelectedRows is a comma list of single rows and "from-to" ranges, e.g. "1,3-5" gives
            // rows 1, 3, 4 and 5.
            string rows = grid.SelectedRows;
            if (!string.IsNullOrEmpty(rows))
            {
                string[] rowRanges = rows.Split(',');
                foreach (string range in rowRanges)
                {
                    int from;
                    int to;
                    if (!range.Contains("-")) // NOTE: contains is faster than regex
                    {
                        from = int.Parse(range);
                        to = from;
                    }
                    else
                    {
                        string[] rr = range.Split('-');
                        from = int.Parse(rr[0]);
                        to = int.Parse(rr[1]);
                    }

                    // One column gives entries indexed by row only.
                    bool isDataProvider1D = cols.Count <= 1;
                    for (int row = from; row <= to; row++)
                        for (int i = 0; i < cols.Count; i++)
                        {
                            string col = (string) cols.ElementAt(i);
                            try
                            {
                                string cellValue = grid.GetCellValue(row, col);
                                data.Add(isDataProvider1D
                                             ? new DataArrayIndexes(cellValue, row)
                                             : new DataArrayIndexes(cellValue, row, col));
                                        // REM: call to this GUIAPI can fail with "Exception (0x800401e4) !!! Server grid: 'No visible cell at 1, ''.'"
                            }
                            catch (Exception e)
                            {
                                Log.Debug("GetCellValue(", row.ToString(), ",", col, ") failed: ", e);
                            }
                        }
                }
            }

            return data;
        }

        private static DataArray GetSelectedColumnsData(ISapTableControlTarget table, SapguiComponentInfo compInfo, ICollection<string> columnIds)
        {
            DataArray data = new DataArray();

            GuiCollection tabColumns = table.Columns;

            // Only known columns take part; requested columns whose position no longer matches the
            // cache are dropped.
            ColumnIdToIndexDict colIndexAndNames = GetColumnIndexesAndNames(table, compInfo, columnIds);
            bool isDataProvider1D = colIndexAndNames.Count <= 1;

            foreach (KeyValuePair<string, ColInfo> item in colIndexAndNames)
            {
                // Columns scrolled out of view are skipped, because their cells are not reachable.
                if (!item.Value._visible) // this column is currently not on screen because of current scrolling
                    continue;

                // The column is addressed by its absolute index among all columns.
                GuiTableColumn col = (GuiTableColumn) tabColumns.ElementAt(item.Value._index);
                if (col == null) // NOTE: this should not happen
                    break;

                if (IsTrue(col.Selected)) // a cell in this column has been selected
                {
                    // Every loaded line of a selected column is read, so line numbers count from
                    // the first shown row, not from row 0 of the data.
                    for (int line = 0; line < col.Count; line++)
                    {
                        GuiComponent comp = col.ElementAt(line);
                        string strip;
                        string cellVal = ReadDefaultProperty(comp, out strip); // datavalue is returned via default property
                        data.Add(isDataProvider1D ? new DataArrayIndexes(cellVal, line) : new DataArrayIndexes(cellVal, line, item.Key));
                    }
                }
            }

            return data;
        }

        private static List<int> GetSelectedRows(ISapTableControlTarget table)
        {
            GuiCollection tabRows = table.Rows;

            List<int> selectedRows = new List<int>();
            for (int i = 0; i < tabRows.Count; i++)
            {
                GuiTableRow row = (GuiTableRow) tabRows.ElementAt(i);
                // A null row ends the scan, and rows after it are never checked.
                if (row == null)
                    break;
                if (IsTrue(row.Selected))
                    selectedRows.Add(i);
            }

            return selectedRows;
        }

        private static DataArray GetSelectedRowsData(ISapTableControlTarget table, SapguiComponentInfo compInfo, ICollection<string> columnIds)
        {
            DataArray data = new DataArray();

            // Selected row indexes are cached in compInfo and reused for later properties of the
            // same field.
            if (compInfo._selectedRows == null)
                compInfo._selectedRows = GetSelectedRows(table);

            if (compInfo._selectedRows.Count == 0)
                return data;

            ColumnIdToIndexDict colIndexAndNames = GetColumnIndexesAndNames(table, compInfo, columnIds);

            GuiCollection tabRows = table.Rows;
            foreach (int index in compInfo._selectedRows)
            {
                GuiTableRow row = (GuiTableRow) tabRows.ElementAt(index);
                // A null row stops output for all later selected rows, not just this one.
                if (row == null)
                    break;

                bool isDataProvider1D = colIndexAndNames.Count <= 1;
                foreach (KeyValuePair<string, ColInfo> item in colIndexAndNames)
                {
                    if (!item.Value._visible) // this column is currently not on screen because of current scrolling
                        continue;

                    // REM: SAPGUI Bug: the index is based on the IDs of the shown columns and thus not the correct one in all situations.
                    // e.g. the column MyHiddenCol is placed in between other visible columns and is not visible. If the 2nd visible column should be fetched, the index will be 2, because ElementAt(2) counts all row elements including MyHiddenCol.
                    // Even worse: the index returned is correct regardless of the visibility of columns.
                    // Therefore we try to use the column names to determine whether the correct column is returned.
                    GuiComponent comp = row.ElementAt(item.Value._visibleIndex);
                    if (comp != null && comp.Name != null && !comp.Name.Equals(item.Key))
                    {
                        for (int i = 0; i < row.Length; i++)
                            if (row.ElementAt(i).Name != null && row.ElementAt(i).Name.Equals(item.Key)) // the column name looked for is neither visible nor has been found by name
                            {
                                comp = row.ElementAt(i);
                                break;
                            }
                    }

                    string strip;
                    // The cell value is read through the default property, so cell types without
                    // one give a null value.
                    string cellVal = ReadDefaultProperty(comp, out strip); // datavalue is returned via default property
                    data.Add(isDataProvider1D ? new DataArrayIndexes(cellVal, index) : new DataArrayIndexes(cellVal, index, item.Key));
                }
            }

            return data;
        }

        private static string CalcCacheKey(SapguiComponentInfo compInfo, ISapTableControlTarget table)
        {
            // The cache key is program, screen number and table ID, so a different screen or table
            // rebuilds the index map.
            return compInfo._program + "#" + compInfo._screenNumber + "#" + table.Id;
        }

        private static ColumnIdToIndexDict GetColumnIndexesAndNames(ISapTableControlTarget table,
                                                                    SapguiComponentInfo compInfo,
                                                                    ICollection<string> columnIds)
        {
            using (new Footprint<Extraction>())
            {
                ColumnIdToIndexDict colIdToIndexResult = new ColumnIdToIndexDict();

                if (table == null)
                    return colIdToIndexResult;

                // There are two cache levels: one per call in compInfo, and one static entry
                // holding the most recent table.
                if (compInfo._cachedColIdToIndex == null)
                {
                    string cacheKey = CalcCacheKey(compInfo, table);
                    // The static cache holds one entry only; reading another table replaces it. It
                    // is not synchronized.
                    if (_cachedColumnIndexAndNames.Key == cacheKey)
                        compInfo._cachedColIdToIndex = _cachedColumnIndexAndNames.Value;
                    else
                    {
                        GuiCollection tabColumns = table.Columns;
                        ColumnIdToIndexDict colIdToIndex = new ColumnIdToIndexDict();

                        // Example: colIndex for shown columns might be full, [0,1,2,4] for 5 columns in a scrolled control

                        int i;
                        int visibleIndex = 0;
                        // visibleIndex counts only visible columns, e.g. with column 3 hidden
                        // among five the visible indexes are 0, 1, 2, 2, 3.
                        for (i = 0; i < tabColumns.Count; i++)
                        {
                            bool visible;
                            string id = GetCellName(table, tabColumns, i, out visible);
                            if (id != null)
                            {
                                // Add throws when two columns share a name, and that aborts the
                                // whole read.
                                colIdToIndex.Add(id, new ColInfo(i, visibleIndex, visible));
                                if (visible)
                                    visibleIndex++;
                            }
                        }

                        compInfo._cachedColIdToIndex = colIdToIndex;
                        _cachedColumnIndexAndNames = new KeyValuePair<string, ColumnIdToIndexDict>(cacheKey, colIdToIndex);
                    }
                }

                if (columnIds != null && columnIds.Count > 0)
                {
                    foreach (string colId in columnIds)
                    {
                        ColumnIdToIndexDict colIdToIndex = compInfo._cachedColIdToIndex;
                        ColInfo colInfo;
                        if (colIdToIndex.TryGetValue(colId, out colInfo))
                        {
                            bool isVisible;
                            // Each requested column is checked again against the live table, so a
                            // scrolled or reordered column is dropped instead of returning the
                            // wrong data.
                            string idCheck = GetCellName(table, null, colInfo._index, out isVisible);
                            // NOTE: when the column order has changed or some colums have become invisible due to scrolling, the column is dropped
                            if (idCheck == colId)
                                colIdToIndexResult.Add(idCheck, colInfo);
                        }
                    }
                    return colIdToIndexResult;
                }
                else
                {
                    // Without a filter the cached dictionary itself is returned, so callers share
                    // one instance with the cache.
                    return compInfo._cachedColIdToIndex;
                }
            }
        }

        private static string GetCellName(ISapTableControlTarget table, ISapGenericCollection columns, int nCol,
                                          out bool visible)
        {
            string name;
            try
            {
                // REM: Using [0] would lead to scrolling the grid to the bottom, because it resolves the first visible row. Grid rows are scrolled like this: 0,1 .. y; y-1,y .. 2y-1; 2y-1,2y .. 2(2y-1)
                GuiVComponent comp = table.GetCell(0, nCol);
                name = comp.Name;
                visible = true;
            }
            catch (COMException)
            {
                if (columns == null)
                    columns = table.Columns;

                ISapTableColumnTarget iCol = (ISapTableColumnTarget) columns.ElementAt(nCol);
                visible = false;

                // REM: will scroll the grid to the bottom of the screen, so either get the grid.Columns().ElementAt(nCol) or remember that visible row has value = 0 on the client side between several getcolumnidbyindex calls
                if (iCol.Count > 0)
                {
                    GuiVComponent vComp = (GuiVComponent) iCol.ElementAt(0);
                    name = vComp.Name;
                }
                else
                    name = "_emptyCol+" + nCol; // we MUST use proper column IDs, because later data is retrieved using them for tables
            }

            return name;
        }

        /// <summary>
        ///   Convert any known sapgui value type to a String.
        /// </summary>
        /// <param name="obj"> data object to marshal </param>
        /// <returns> string representation of data content </returns>
        private static String MarshalObjectToString(Object obj)
        {
            if (obj == null)
                return null;
            if (obj is bool)
                return (bool) obj ? "X" : "";
            if (obj is GuiCollection)
                return MarshalCollectionToString(obj as GuiCollection);

            return obj.ToString();
        }

        /// <summary>
        ///   Convert SAP GuiCollection to a comma seperated list of values
        /// </summary>
        /// <param name="coll"> SAP GuiCollection to marshal </param>
        /// <returns> comma seperated list of strings, null if coll is null or contains unsupported objects. </returns>
        private static String MarshalCollectionToString(ISapGenericCollection coll)
        {
            string ret = null;
            for (int i = 0; i < coll.Count; i++)
            {
                Object o = coll.ElementAt(i);
                // If any element is not a string, the whole collection gives null.
                if (!(o is string))
                    return null; // invalid type, should always be string
                // Gives quoted entries joined by commas, e.g. ["a","b"] becomes "\"a\",\"b\"". An
                // empty collection gives null.
                ret = AppendToCSVList(ret, null, o as string);
            }
            return ret;
        }

        private static string AppendToCSVList(string result, string colId, string val)
        {
            // Null values are skipped without a separator being added.
            if (val == null)
                return result;
            if (result != null)
                result += ",";
            else
                result = "";

            if (colId != null)
                result += colId + "=";

            result += "\"" + EscapeCSV(val) + "\"";
            return result;
        }

        private static string EscapeCSV(string str)
        {
            char[] escapeInsideChars = {'"'};
            if (str.IndexOfAny(escapeInsideChars) < 0)
                return str;

            // Only double quotes are escaped, with a backslash. Commas and existing backslashes
            // stay as they are.
            str = str.Replace("\"", "\\\"");
            return str;
        }

        /// <summary>
        ///   Returns the property name and value that defines the default property of a SAP control
        /// </summary>
        /// <param name="comp"> the SAP control's COM object </param>
        /// <param name="propertyName"> the property's name </param>
        /// <returns> value as string or null if no value or unknown control </returns>
        private static string ReadDefaultProperty(ISapComponentTarget comp, out string propertyName)
        {
            string val = null;

            // The switch is on the COM Type string. Unknown types set propertyName to null and
            // return null.
            switch (comp.Type)
            {
                case "GuiTextField":
                    propertyName = "Text";
                    GuiTextField textField = comp as GuiTextField;
                    if (textField != null) val = textField.Text;
                    break;

                case "GuiCTextField":
                    propertyName = "Text";
                    GuiCTextField cTextField = comp as GuiCTextField;
                    if (cTextField != null) val = cTextField.Text;
                    break;

                case "GuiLabel":
                    propertyName = "Text";
                    GuiLabel label = comp as GuiLabel;
                    if (label != null) val = label.Text;
                    break;

                case "GuiButton":
                    propertyName = "Text";
                    GuiButton button = comp as GuiButton;
                    if (button != null) val = button.Text;
                    break;

                case "GuiTableControl":
                    propertyName = "Text";
                    GuiTableControl tableControl = comp as GuiTableControl;
                    if (tableControl != null) val = tableControl.Text;
                    break;

                case "GuiTab":
                    propertyName = "Text";
                    GuiTab tab = comp as GuiTab;
                    if (tab != null) val = tab.Text;
                    break;

                case "GuiShell":
                    propertyName = "Text";
                    GuiShell shell = comp as GuiShell;
                    if (shell != null) val = shell.Text;
                    break;

                case "GuiBox":
                    propertyName = "Text";
                    GuiBox box = comp as GuiBox;
                    if (box != null) val = box.Text;
                    break;

                case "GuiTitlebar":
                    propertyName = "Text";
                    GuiTitlebar titleBar = comp as GuiTitlebar;
                    if (titleBar != null) val = titleBar.Text;
                    break;

                case "GuiStatusPane":
                    propertyName = "Text";
                    GuiStatusPane statusPane = comp as GuiStatusPane;
                    if (statusPane != null) val = statusPane.Text;
                    break;

                case "GuiComboBox":
                    propertyName = "Key";
                    GuiComboBox comboBox = comp as GuiComboBox;
                    if (comboBox != null) val = comboBox.Key;
                    break;

                case "GuiCheckBox":
                    propertyName = "Selected";
                    GuiCheckBox checkBox = comp as GuiCheckBox;
                    // Checkboxes and radio buttons give ValueTrue or ValueFalse, never null, as
                    // long as the cast works.
                    if (checkBox != null) val = IsTrue(checkBox.Selected) ? ValueTrue : ValueFalse;
                    break;

                case "GuiRadioButton":
                    propertyName = "Selected";
                    GuiRadioButton radioButton = comp as GuiRadioButton;
                    if (radioButton != null) val = IsTrue(radioButton.Selected) ? ValueTrue : ValueFalse;
                    break;

                default:
                    propertyName = null;
                    break;
            }
            return val;
        }

        /// <summary>
        ///   Returns the SAP COM type of a given Gui Object.
        /// </summary>
        /// <param name="comp"> the COM object </param>
        /// <returns> the GUI type, e.g. GuiComponent or GuiCTextField. For unknown COM objects GuiComponent is returned. </returns>
        private static Type GetSapType(GuiComponent comp)
        {
            string type = comp.Type;

            switch (type)
            {
                // Type names are mapped to interop class names, e.g. a GuiShell of subtype
                // GridView maps to GuiGridViewClass. A name with no matching class gives null.
                case "GuiSplitterShell":
                    type = "GuiSplit";
                    break;
                case "GuiShell":
                    type = "Gui" + ((GuiShell) comp).SubType;
                    break;
            }

            // The interop assembly is loaded by name on every call.
            Assembly assembly = Assembly.Load("Interop.SAPFEWSELib");
            Type t = assembly.GetType("Interop.SAPFEWSELib." + type + "Class");
            return t;
        }

        public static bool IsOnScreenProperty(string combinedFieldId)
        {
            string fieldId;
            string propertyName;
            SplitFieldIdAndProperty(combinedFieldId, out fieldId, out propertyName);
            // This is true only when the last-segment property is exactly IsOnScreen, without an
            // index expression.
            return (propertyName == PropertyIsOnScreen);
        }

        #region Nested type: Extraction

        /// <summary>
        ///   Used for tracing large methods of this class.
        /// </summary>
        public class Extraction : Ambit
        {
        }

        #endregion

        #region Nested type: SapguiExtractorException

        public class SapguiExtractorException : Exception
        {
            public SapguiExtractorException(string description)
                : base(description)
            {
            }
        }

        #endregion

        #region Nested type: SapguiNotStartedException

        public class SapguiNotStartedException : SapguiExtractorException
        {
            public SapguiNotStartedException(string description)
                : base(description)
            {
            }
        }

        #endregion

        #region Nested type: SapguiSettingsException

        public class SapguiSettingsException : SapguiExtractorException
        {
            public SapguiSettingsException(string description)
                : base(description)
            {
            }
        }

        #endregion

        #region Nested type: ServerSettingsException

        public class ServerSettingsException : SapguiExtractorException
        {
            public ServerSettingsException(string description)
                : base(description)
            {
            }
        }

        #endregion

        #region Nested type: SessionData

        public class SessionData
        {
            /// <summary>
            /// Session is null for connections where the server disabled scripting.
            /// </summary>
            public GuiSession Session { get; internal set; }
            public string Title { get; internal set; }
            public string ConnectionDescription { get; internal set; }
            public bool DisabledByServer { get; internal set; }
        }

        #endregion

        #region Nested type: PropertyData

        public class PropertyData
        {
            /// <summary>
            ///   The property has no name and value. It must be fetched to get the default value of a control, e.g. nodeKey for hierarchies and TEXT property for elements.
            /// </summary>
            public static string EmptyProperty
            {
                // EmptyProperty is the empty string, so a null Name counts as a separator, not as
                // the default property.
                get { return ""; }
            }

            public string Type { get; internal set; }
            public string Value { get; internal set; }
            public string Description { get; internal set; }

            public string Name { get; internal set; }

            public bool IsDefaultProperty
            {
                get { return Name == EmptyProperty; }
            }

            private bool IsSeparator
            {
                get { return Name == null; }
            }

            public override string ToString()
            {
                if (IsSeparator)
                    return "---------------------------------------------------------";

                // The type is shown for everything except String and Int32.
                if (Type != null && Type != "String" && Type != "Int32")
                    return Name + " (" + Type + ")= " + Value;

                return Name + "= " + Value;
            }
        }

        #endregion

        #region Nested type: ExtractedValue

        public class ExtractedValue : ICloneable
        {
            private readonly object _data;
            private readonly string _propertyName;

            public ExtractedValue(string propertyName, string value)
            {
                _data = value;
                _propertyName = propertyName;
            }

            public ExtractedValue(string propertyName, DataArray value)
            {
                _data = value;
                _propertyName = propertyName;
            }


            public override string ToString()
            {
                if (_data == null)
                    return null;
                return _data.ToString();
            }

            public bool IsString
            {
                get { return _data is string; }
            }

            public string AsString
            {
                get { return (_data as string); }
            }

            public bool IsDataArray
            {
                get { return _data is DataArray; }
            }

            public DataArray AsDataArray
            {
                get { return (_data as DataArray); }
            }

            public string PropertyName
            {
                get { return _propertyName; }
            }

            public bool IsEmpty
            {
                get
                {
                    if (IsString)
                        return string.IsNullOrEmpty(AsString);
                    // A value that is neither a string nor a DataArray counts as empty.
                    return !IsDataArray || AsDataArray == null || AsDataArray.Count == 0;
                }
            }


            /// <summary>
            /// Property names are not compared; only the data is. Null data on either side compares
            /// unequal.
            /// </summary>
            private bool Equals(ExtractedValue other)
            {
                if (_data is string && other._data is string)
                    return AsString.Equals(other.AsString);

                if (_data is DataArray && other._data is DataArray)
                    return AsDataArray.Equals(other.AsDataArray);

                return false;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                if (obj.GetType() != typeof (ExtractedValue))
                    return false;
                return Equals((ExtractedValue) obj);
            }

            public override int GetHashCode()
            {
                // Hash codes are not supported; putting these in hash-based collections trips the
                // assert and makes every value collide.
                Trace.Assert(false); // implement if needed
                return 0;
            }

            public object Clone()
            {
                if (IsString)
                    return new ExtractedValue(_propertyName, AsString);
                return new ExtractedValue(_propertyName, AsDataArray != null ? AsDataArray.Clone() as DataArray : null);
            }

            public static bool operator ==(ExtractedValue left, ExtractedValue right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(ExtractedValue left, ExtractedValue right)
            {
                return !Equals(left, right);
            }
        }

        #endregion

        #region Nested type: SapguiComponentInfo

        /// <summary>
        /// Per-call state for one field: program and screen info for the cache key, plus the cached
        /// columns and selection.
        /// </summary>
        private class SapguiComponentInfo
        {
            public GuiComponent _comp;
            public string _program;
            public int _screenNumber;

            public ColumnIdToIndexDict _cachedColIdToIndex;
            public List<int> _selectedRows;
            public List<string> _selectedRowIds;

            public SapguiComponentInfo(ISapSessionTarget session)
            {
                _program = session.Info.Program;
                _screenNumber = session.Info.ScreenNumber;
            }
        }

        #endregion

        #region Nested type: DataArrayIndexes

        public class DataArrayIndexes : ICloneable
        {
            private readonly string[] _indexes;

            /// <summary>
            /// The order of the indexes is row first, then column; equality compares them position
            /// by position and compares Value.
            /// </summary>
            private DataArrayIndexes(string value, string[] indexes)
            {
                Value = value;
                _indexes = indexes;
            }

            public DataArrayIndexes(string value, int row, int col)
                : this(value, new[] {row.ToString(), col.ToString()})
            {
            }

            public DataArrayIndexes(string value, int row, string col)
                : this(value, new[] {row.ToString(), col})
            {
            }

            public DataArrayIndexes(string value, int row)
                : this(value, new[] {row.ToString()})
            {
            }

            public DataArrayIndexes(string value, string rowId, string col)
                : this(value, new[] {rowId, col})
            {
            }

            public DataArrayIndexes(string value, string rowId)
                : this(value, new[] {rowId})
            {
            }

            public string Value { get; set; }

            public string IndexExpression
            {
                get
                {
                    string expression = "";
                    foreach (string value in Indexes)
                    {
                        // Gives "[r]" or "[r,c]", e.g. row 3, column CARRID gives "[3,CARRID]".
                        expression += expression.Length > 0 ? "," : "[";
                        expression += value;
                    }
                    expression += "]";
                    return expression;
                }
            }

            public override string ToString()
            {
                return IndexExpression + "='" + Value + "'";
            }

            private string[] Indexes
            {
                get { return _indexes; }
            }


            public object Clone()
            {
                // A shallow copy, so the index array is shared with the original; this holds
                // because it is never changed after construction.
                return MemberwiseClone();
            }

            private bool Equals(DataArrayIndexes other)
            {
                if (Value != other.Value || _indexes.Length != other._indexes.Length)
                    return false;

                for (int i = 0; i < _indexes.Length; i++)
                    if (_indexes[i] != other._indexes[i])
                        return false;

                return true;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                if (obj.GetType() != typeof (DataArrayIndexes))
                    return false;
                return Equals((DataArrayIndexes) obj);
            }

            public override int GetHashCode()
            {
                Trace.Assert(false); // implement if needed
                return 0;
            }

            public static bool operator ==(DataArrayIndexes left, DataArrayIndexes right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(DataArrayIndexes left, DataArrayIndexes right)
            {
                return !Equals(left, right);
            }
        }

        #endregion

        #region Nested type: DataArray

        public class DataArray : List<DataArrayIndexes>, ICloneable
        {
            public override string ToString()
            {
                string result = "";
                foreach (DataArrayIndexes val in this)
                {
                    if (result.Length > 0)
                        result += ",";
                    result += val.IndexExpression;
                    result += "=";
                    // Null values are written as "<null>", e.g. "[1]=a,[2]=<null>".
                    result += (val.Value ?? "<null>");
                }

                return result;
            }

            public object Clone()
            {
                DataArray clone = new DataArray();
                foreach (DataArrayIndexes val in this)
                    clone.Add(val.Clone() as DataArrayIndexes);
                return clone;
            }

            /// <summary>
            /// Equality is by order; the same entries in a different order compare unequal.
            /// </summary>
            private bool Equals(IList<DataArrayIndexes> other)
            {
                if (Count != other.Count)
                    return false;

                for (int i = 0; i < Count; i++)
                    if (!(this[i].Equals(other[i])))
                        return false;

                return true;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (ReferenceEquals(this, obj))
                    return true;
                if (!(obj is DataArray))
                    return false;
                return Equals(obj as DataArray);
            }

            public override int GetHashCode()
            {
                Trace.Assert(false); // implement if needed
                return 0;
            }
        }

        #endregion


        #region Nested type: ColInfo

        /// <summary>
        ///   Some value vector information
        /// </summary>
        private class ColInfo
        {
            public readonly int _index;
            public readonly bool _visible;
            public readonly int _visibleIndex;

            /// <summary>
            /// _index is the position among all columns; _visibleIndex is the position among the
            /// visible ones.
            /// </summary>
            public ColInfo(int index, int visibleIndex, bool visible)
            {
                _index = index;
                _visible = visible;
                _visibleIndex = visibleIndex;
            }
        }

        #endregion

        #region Nested type: ColumnIdToIndexDict

        /// <summary>
        ///   Maps a column ID to a ColInfo, a hash optimization
        /// </summary>
        private class ColumnIdToIndexDict : Dictionary<string, ColInfo>
        {
        }

        #endregion

        #region Nested type: SapguiTreeItemType

        private enum SapguiTreeItemType
        {
            TrvTreeStructureHierarchy = 0,
            TrvTreeStructureImage = 1,
            TrvTreeStructureText = 2,
            TrvTreeStructureBool = 3,
            TrvTreeStructureButton = 4,
            TrvTreeStructureLink = 5
        }

        #endregion

        #region Nested type: SapguiTreeType

        // Do not change the numeric order. They match IDs in the CHIPS Editor.
        private enum SapguiTreeType
        {
            SimpleTree = 0,
            ListTree = 1,
            ColumnTree = 2,
        }

        #endregion


        #region Local and Internal Methods

        /// <summary>
        /// Starts with an empty key and a null map, so no real cache key matches it before the
        /// first build.
        /// </summary>
        private static KeyValuePair<string, ColumnIdToIndexDict> _cachedColumnIndexAndNames =
            new KeyValuePair<string, ColumnIdToIndexDict>("", null);

        /// <summary>
        /// Both values come from the boolean marshalling, giving "X" and an empty string.
        /// </summary>
        private static readonly string ValueTrue = MarshalObjectToString(true);
        public static readonly string ValueFalse = MarshalObjectToString(false);

        private const string ShortIdPrefix = "sid:";
        private const string LongIdPrefix = "lid:";
        private const string ValueIdPrefix = "value:";

        private const string PropertyIsOnScreen = "IsOnScreen";
        private const string PropertySelectedRowsData = "SelectedRowsData";
        private const string PropertySelectedColumnsData = "SelectedColumnsData";
        private const string PropertySelectedCellsData = "SelectedCellsData";

        private const string BooleanTypeName = "Bool";
        private const string DataArrayType = "DataArray";

        #endregion
    }
}
