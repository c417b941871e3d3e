/*
 * Attaches to a running GUI scripting engine through a Running Object Table entry and reads field
 * values from its sessions for callers that address fields by prefixed IDs. Init stores the engine
 * in a static field that FindSession reads, while the other readers take a session object
 * directly. A field ID is a "lid:" path, a "sid:" typed short name or a "value:" literal.
 * FindGuiComponent resolves the first two to a component, and ReadProperty then reads the default
 * property, a selection property computed here, or any COM property by late binding. Table column
 * maps are cached in one static slot keyed by program, screen and table ID.
 */
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using Interop.SAPFEWSELib;
using Interop.SapROTWr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Runtime.InteropServices;
using System.Threading;
using Trace = System.Diagnostics.Trace;

namespace com.sap.nw.nwbc.sapgui_com.api {

  /// <summary>
  /// New version of SAP GUI for Windows 7.20: Support for GUI scripting layer  
  /// </summary>
  public static partial class SapguiExtractor {
    /// <summary>
    /// Serves only as the type argument of Footprint in Init, Exit and GetColumnIndexesAndNames; it
    /// adds no members to Ambit.
    /// </summary>
    public class Extraction : Ambit {}

    /// <summary>
    /// Root of the extractor's exceptions. GetScriptingEngine also throws it directly, carrying the
    /// inner exception's message, when the engine call fails for a reason other than access denial.
    /// </summary>
    public class SapguiExtractorException : Exception {
      public SapguiExtractorException(string description)
        : base(description) {}
    }

    /// <summary>
    /// Thrown by both GetScriptingEngine overloads when the ROT entry is still missing after ten
    /// lookups; Init logs it as a warning instead of passing it on.
    /// </summary>
    public class SapguiNotStartedException : SapguiExtractorException {
      public SapguiNotStartedException(string description) : base(description) { }
    }

    /// <summary>
    /// Thrown when the engine call fails with UnauthorizedAccessException; the message differs
    /// between the secure-key overload and the prefix overload.
    /// </summary>
    public class SapguiSettingsException : SapguiExtractorException {
      public SapguiSettingsException(string description) : base(description) {
      }
    }

    /// <summary>
    /// Thrown only by FindSessionEx, when no session matched and at least one connection had been
    /// skipped because the server disabled it.
    /// </summary>
    public class ServerSettingsException : SapguiExtractorException {
      public ServerSettingsException(string description) : base(description) {
      }
    }

    /// <summary>
    /// Set by Init and cleared by Exit; FindSession reads it. While it is non-null Init returns at
    /// once, so attaching again requires Exit first.
    /// </summary>
    private static GuiApplication _sapguiApp;
    /// <summary>
    /// Busy value of an idle session. FindSessionEx and ReadFieldValues skip or refuse any session
    /// whose Busy value is not equal to it.
    /// </summary>
    private const sbyte IsNotBusy = 0;
    /// <summary>
    /// Members number from 0 in declaration order, and ReadTreeCellValue casts the integer from
    /// GetItemType straight to this enum, so the order must match the numbers GetItemType returns.
    /// </summary>
    private enum SapguiTreeItemType {
      TrvTreeStructureHierarchy,
      TrvTreeStructureImage,
      TrvTreeStructureText,
      TrvTreeStructureBool,
      TrvTreeStructureButton,
      TrvTreeStructureLink
    } ;

    /// <summary>
    /// Cast from GetTreeType in the tree overload of GetSelectedRowsData; only ListTree takes the
    /// per-node item branch there, so the member order decides which integer counts as a list tree.
    /// </summary>
    private enum SapguiTreeType {
      SimpleTree,
      ListTree,
      ColumnTree
    } ;

    /// <summary>
    /// One entry of the GetSessions result. For a connection the server disabled, Session and Title
    /// stay null and only ConnectionDescription and DisabledByServer are set.
    /// </summary>
    public class SessionData {
      public GuiSession Session { get; internal set; }
      public string Title { get; internal set; }
      public string ConnectionDescription { get; internal set; }
      public bool DisabledByServer { get; internal set; }
    }

    /// <summary>
    /// Entry of the list built by GetPropertyList. Enhanced entries carry a Description; reflected
    /// entries carry only name, type and the value read at listing time.
    /// </summary>
    public class PropertyData {
      public string Type { get; internal set; }

      public static string EmptyProperty {
        get { return ""; }
      }

      /// <summary>
      /// True for an empty name, the same marker ReadProperty treats as a request for the
      /// component's default property.
      /// </summary>
      public bool IsDefaultProperty {
        get { return Name == EmptyProperty; }
      }

      /// <summary>
      /// Only a null Name marks a separator, which ToString renders as a dashed line; an empty name
      /// is the default property, not a separator.
      /// </summary>
      private bool IsSeparator {
        get { return Name == null; }
      }

      public string Value { get; internal set; }
      public string Description { get; internal set; }
      public string Name { get; internal set; }

      /// <summary>
      /// String and Int32 types print as "Name= Value"; any other non-null type is shown in
      /// parentheses, e.g. Name "Selected", Type "Bool", Value "X" gives "Selected (Bool)= X".
      /// </summary>
      public override string ToString() {
        if (IsSeparator)
          return "---------------------------------------------------------";

        if (Type != null && Type != "String" && Type != "Int32")
          return Name + " (" + Type + ")= " + Value;

        return Name + "= " + Value;
      }
    }

    /// <summary>
    /// Returns an ExtractedValue from SAP GUI Extraction in a type-safe manner
    /// </summary>
    public class ExtractedValue : ICloneable {
      /// <summary>
      /// Holds either a string or a DataArray, chosen by the constructor. The Is and As members
      /// test the runtime type, so a null value of either kind reports false for both IsString and
      /// IsDataArray.
      /// </summary>
      private readonly object _data;
      private readonly string _propertyName;

      public ExtractedValue(string propertyName, string value) {
        _data = value;
        _propertyName = propertyName;
      }

      public ExtractedValue(string propertyName, DataArray value) {
        _data = value;
        _propertyName = propertyName;
      }

      /// <summary>
      /// Null data yields an empty string; a DataArray renders through DataArray.ToString as index
      /// expressions with their values.
      /// </summary>
      public override string ToString() {
        return _data == null ? string.Empty : _data.ToString();
      }

      public bool IsString {
        get { return _data is string; }
      }

      public string AsString {
        get { return _data as string; }
      }

      public bool IsDataArray {
        get { return _data is DataArray; }
      }

      public DataArray AsDataArray {
        get { return _data as DataArray; }
      }

      public string PropertyName {
        get { return _propertyName; }
      }

      /// <summary>
      /// A null value is not IsString, so it reaches the second branch and, not being a DataArray
      /// either, counts as empty. A DataArray is empty only when it has no entries.
      /// </summary>
      public bool IsEmpty {
        get {
          return IsString
                   ? string.IsNullOrEmpty(AsString)
                   : !IsDataArray || AsDataArray == null || AsDataArray.Count == 0;
        }
      }

      /// <summary>
      /// Values of different kinds, or two null values, are unequal because neither branch matches.
      /// Strings compare ordinally; DataArray equality is entry by entry in order.
      /// </summary>
      private bool Equals(ExtractedValue other) {
        if (_data is string && other._data is string)
          return AsString.Equals(other.AsString);

        return _data is DataArray && other._data is DataArray && AsDataArray.Equals(other.AsDataArray);
      }

      /// <summary>
      /// The exact type must match, so an instance of a subclass is never equal to an
      /// ExtractedValue.
      /// </summary>
      public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj))
          return false;

        if (ReferenceEquals(this, obj))
          return true;

        if (obj.GetType() != typeof (ExtractedValue))
          return false;

        return Equals((ExtractedValue) obj);
      }

      public override int GetHashCode() {
        Trace.Assert(false);
        return 0;
      }

      /// <summary>
      /// A DataArray is deep-copied because DataArray.Clone clones every entry, while a string is
      /// shared since it cannot change. A null value of either kind takes the DataArray path and
      /// clones to a null DataArray.
      /// </summary>
      public object Clone() {
        return IsString ? new ExtractedValue(_propertyName, AsString) : new ExtractedValue(_propertyName, (AsDataArray != null) ? AsDataArray.Clone() as DataArray : null);
      }

      /// <summary>
      /// Calls the static object.Equals, which deals with nulls and then dispatches to the Equals
      /// override; two null operands compare equal there.
      /// </summary>
      public static bool operator ==(ExtractedValue left, ExtractedValue right) {
        return Equals(left, right);
      }

      public static bool operator !=(ExtractedValue left, ExtractedValue right) {
        return !Equals(left, right);
      }
    }

    /// <summary>
    /// Context for reading one component. Besides the component it holds lazily filled caches
    /// (column map, selected table rows, selected tree node keys), so several enhanced properties
    /// read through one instance query the control only once. Program and screen number feed
    /// CalcCacheKey.
    /// </summary>
    private class SapguiComponentInfo {
      public GuiComponent _comp;
      public string _program;
      public int _screenNumber;
      public ColumnIdToIndexDict _cachedColIdToIndex;
      public List<int> _selectedRows;
      public List<string> _selectedRowIds;

      /// <summary>
      /// Captures program and screen number when created; callers assign _comp afterwards.
      /// </summary>
      public SapguiComponentInfo(ISapSessionTarget session) {
        _program = session.Info.Program;
        _screenNumber = session.Info.ScreenNumber;
      }
    }

    /// <summary>
    /// Tries the secure attach first and falls back to the "SAPGUISERVER" ROT entry only when that
    /// returns null, which happens when rotName or oneTimeKey is null or the engine object is not a
    /// GuiApplication. An exception from the first call skips the fallback: the three caught kinds
    /// are logged and leave _sapguiApp null, any other exception propagates.
    /// </summary>
    public static void Init(string rotName, SecureString oneTimeKey) {
      if (_sapguiApp != null)
        return;

      using (new Footprint<Extraction>()) {
        try {
          _sapguiApp = GetScriptingEngine(rotName, oneTimeKey);
          if (_sapguiApp == null) {
            _sapguiApp = GetScriptingEngine("SAPGUISERVER");
          }
        } catch (SapguiNotStartedException ex) {
          Log.Warn(ex.Message);
        } catch (SapguiSettingsException ex) {
          Log.Warn(ex.Message);
        } catch (UnauthorizedAccessException) {
          Log.Warn("To support SAPGUI inside NWBC you need to install at least SAPGUI 7.20 patchlevel 4.\r\n"
                   + "Please update or run against SapLogon instead.");
        }
      }
    }

    /// <summary>
    /// Only drops the reference; afterwards Init can attach again and FindSession returns null.
    /// </summary>
    public static void Exit() {
      if (_sapguiApp == null)
        return;

      using (new Footprint<Extraction>()) {
        _sapguiApp = null;
      }
    }

    /// <summary>
    /// Polls the ROT, then invokes GetScriptingEngineSecure by late binding with the key converted
    /// through AsString. When either argument is null it returns null at once without polling.
    /// </summary>
    private static GuiApplication GetScriptingEngine(string rotName, SecureString oneTimeKey) {
      if (rotName == null || oneTimeKey == null)
        return null;

      var nRetry = 0;
      object objRot;
      // The ROT entry is looked up up to 10 times, half a second apart. After that,
      // SapguiNotStartedException is raised.
      do {
        ISapROTWrapper sapROTWr = new CSapROTWrapperClass();
        objRot = sapROTWr.GetROTEntry(rotName);
        nRetry++;
        if (objRot == null && nRetry < 10)
          Thread.Sleep(500);
      } while (objRot == null && nRetry < 10);
      if (objRot == null)
        throw new SapguiNotStartedException("SAPGUI is not started");

      var typeRot = objRot.GetType();
      object app;
      try {
        // The ROT entry comes back as a plain object, so the method is invoked by name through
        // reflection; any failure inside the call arrives wrapped in TargetInvocationException,
        // which is why its InnerException is inspected.
        app = typeRot.InvokeMember("GetScriptingEngineSecure", BindingFlags.InvokeMethod, null, objRot,
                                   new object[] {oneTimeKey.AsString()});
      } catch (TargetInvocationException ex) {
        if (ex.InnerException is UnauthorizedAccessException) {
          throw new SapguiSettingsException("Please update SAPGUI.");
        }
        throw new SapguiExtractorException(ex.InnerException.Message);
      }

      // A result that is not a GuiApplication becomes null here, which makes Init try the fallback
      // entry.
      return app as GuiApplication;
    }

    /// <summary>
    /// Same ten-try polling at half-second intervals as the secure overload, but it calls the
    /// parameterless GetScriptingEngine, and access denial is reported with advice about the
    /// scripting notification dialog.
    /// </summary>
    public static GuiApplication GetScriptingEngine(string rotPrefix) {
      var nRetry = 0;
      object objRot;
      do {
        ISapROTWrapper sapROTWr = new CSapROTWrapperClass();
        objRot = sapROTWr.GetROTEntry(rotPrefix);
        nRetry++;
        if (objRot == null && nRetry < 10)
          Thread.Sleep(500);
      } while (objRot == null && nRetry < 10);
      if (objRot == null)
        throw new SapguiNotStartedException("SAPGUI is not started");

      var typeRot = objRot.GetType();
      object app;
      try {
        app = typeRot.InvokeMember("GetScriptingEngine", BindingFlags.InvokeMethod, null, objRot, new object[] { });
      } catch (TargetInvocationException ex) {
        if (ex.InnerException is UnauthorizedAccessException) {
          throw new SapguiSettingsException("In SAPGUI options dialog under scripting settings, please switch off notification when a script attaches to SAPGUI"
                                       + " or do NOT press CANCEL in the warning dialog.");
        }
        throw new SapguiExtractorException(ex.InnerException.Message);
      }

      return app as GuiApplication;
    }

    /// <summary>
    /// Builds one SessionData per session of every connection, plus one placeholder per connection
    /// the server disabled. For an enabled connection it first walks ChildrenForNWBC; if anything
    /// in that walk throws, the catch walks the plain Children collection instead. Throws only for
    /// a null argument or one that is not a GuiApplication.
    /// </summary>
    public static List<SessionData> GetSessions(object scriptEngineObj) {
      if (scriptEngineObj == null)
        throw new ArgumentNullException("scriptEngineObj");

      var scriptEngine = scriptEngineObj as GuiApplication;
      if (scriptEngine == null)
        throw new ArgumentException("Parameter is not of type GuiApplication", "scriptEngineObj");

      var list = new List<SessionData>();
      for (var i = 0; i < scriptEngine.Children.Count; i++) {
        var con = (GuiConnection) scriptEngine.Children.ElementAt(i);
        // A disabled connection still yields an entry, without a session, so callers can show its
        // description.
        if (IsTrue(con.DisabledByServer)) {
          var item = new SessionData { Session = null, ConnectionDescription = con.Description, DisabledByServer = true };
          list.Add(item);
        } else {
          try {
            // checking accessibility of ChildrenForNWBC throws an exception if the connection is disallowed by Application server
            for (var j = 0; j < con.ChildrenForNWBC.Count; j++) {
              var session = (GuiSession) con.ChildrenForNWBC.ElementAt(j);

              // the alternative to this loop would be to scan all connection children to find this session
              // and then take the first GuiMainWindow from children. This loop is more efficient.
              string title = null;
              // When a session has several main windows the last one's Text wins, since the loop
              // keeps overwriting title; a session without a main window keeps a null Title.
              for (var k = 0; k < session.Children.Count; k++) {
                var win = (GuiFrameWindow) session.Children.ElementAt(k);
                if (win as GuiMainWindow != null)
                  title = (win as GuiMainWindow).Text;
              }

              var item = new SessionData {Session = session, Title = title, ConnectionDescription = con.Description, DisabledByServer = false};
              list.Add(item);
            }
          } catch (Exception) {
            // Same enumeration over the connection's full Children collection, used when
            // ChildrenForNWBC cannot be read.
            for (var j = 0; j < con.Children.Count; j++) {
              var session = (GuiSession)con.Children.ElementAt(j);

              // the alternative to this loop would be to scan all connection children to find this session
              // and then take the first GuiMainWindow from children. This loop is more efficient.
              string title = null;
              for (var k = 0; k < session.Children.Count; k++) {
                var win = (GuiFrameWindow)session.Children.ElementAt(k);
                if (win as GuiMainWindow != null)
                  title = (win as GuiMainWindow).Text;
              }

              var item = new SessionData { Session = session, Title = title, ConnectionDescription = con.Description, DisabledByServer = false };
              list.Add(item);
            }
          }
        }
      }

      return list;
    }

    /// <summary>
    /// Finds a SAP GUI session object by the main frame handle (ex, hWndMainFrame)
    /// </summary>
    /// <param name="hWndMainFrame">local handle of the main frame</param>
    /// <returns>SAP GUI session or null if not found</returns>
    /// <remarks>The current implementation is inefficient because it actually enumerates
    /// all existing sessions. However this seems to be necessary to detect updated window
    /// handles when navigating inside a transaction.</remarks>
    public static object FindSession(IntPtr hWndMainFrame) {
      return FindSessionEx(_sapguiApp, hWndMainFrame);
    }

    /// <summary>
    /// Compares the main window handles of each idle session with hWndMainFrame and returns the
    /// first match. Busy sessions are skipped rather than waited for. A null engine gives null; the
    /// handle is compared as a 32-bit integer.
    /// </summary>
    public static GuiSession FindSessionEx(GuiApplication sapguiApp, IntPtr hWndMainFrame) {
      // Counts disabled connections, not sessions; any non-zero count turns a failed search into
      // ServerSettingsException instead of null.
      var countNotAvailableSession = 0;
      if (sapguiApp == null)
        return null;

      Log.Verbose("sapguiApp.Children is called for app : " + sapguiApp.Name);
      for (var i = 0; i < sapguiApp.Children.Count; i++) {
        var con = (GuiConnection) sapguiApp.Children.ElementAt(i);
        Log.Verbose("gui connection found : " + con);
        if(IsTrue(con.DisabledByServer))
        {
          countNotAvailableSession++;
          continue;
        }
        try {
          // checking accessibility of ChildrenForNWBC throws an exception if the connection is disallowed by Application server
          Log.Verbose("gui connection ChildrenForNWBC.Count called ");
          for (var j = 0; j < con.ChildrenForNWBC.Count; j++) {
            var session = (GuiSession) con.ChildrenForNWBC.ElementAt(j);
            Log.Verbose("Gui Session found with state : " + session.Busy.ToString());
            if(!session.Busy.Equals(IsNotBusy))
            {
              Log.Verbose("Gui Session is busy and can not be used, continue searching session");
              continue;
            }
            for (var k = 0; k < session.Children.Count; k++) {
              var win = (GuiFrameWindow) session.Children.ElementAt(k);
              if (win as GuiMainWindow == null) continue;
              var mainWindow = win as GuiMainWindow;
              if (mainWindow.Handle == hWndMainFrame.ToInt32())
                return session;
            }
          }
        } catch (Exception) {
          // Repeats the search over Children; sessions the try block had already checked before it
          // threw are examined again here.
          for (var j = 0; j < con.Children.Count; j++) {
            var session = (GuiSession)con.Children.ElementAt(j);
            Log.Verbose("Gui Session found with state : " + session.Busy.ToString());
            if (!session.Busy.Equals(IsNotBusy))
            {
              Log.Verbose("Gui Session is busy and can not be used, continue searching session");
              continue;
            }
            for (var k = 0; k < session.Children.Count; k++) {
              var win = (GuiFrameWindow)session.Children.ElementAt(k);
              if (win as GuiMainWindow == null) continue;
              var mainWindow = win as GuiMainWindow;
              if (mainWindow.Handle == hWndMainFrame.ToInt32())
                return session;
            }
          }
        }
      }

      // Raised only after the whole scan failed, so a match on an enabled connection still wins
      // over any disabled connection.
      if(countNotAvailableSession > 0)
        throw new ServerSettingsException("Most likely SAPGUI scripting is not enabled on the server. Please read the NWBC documentation.");

      return null;
    }

    /// <summary>
    /// Lists the enhanced properties first when requested, then every property that reflection
    /// finds on the interop class for the component's type, reading each by late binding. A
    /// property that cannot be read is kept with a null value. A field that is not found gives an
    /// empty list, while any other exception gives null.
    /// </summary>
    public static List<PropertyData> GetPropertyList(GuiSession session, string fieldId, bool addEnhancedProperties, out string defPropName) {
      defPropName = null;

      if (session == null)
        throw new ArgumentNullException("session");

      if (fieldId == null)
        throw new ArgumentNullException("fieldId");

      var listProps = new List<PropertyData>();
      try {
        // One info object for the whole listing, so enhanced reads share its selection and column
        // caches.
        var compInfo = new SapguiComponentInfo(session);
        compInfo._comp = FindGuiComponent(fieldId, session);
        if (compInfo._comp != null) {
          if (addEnhancedProperties) {
            // Only here is defPropName filled; without enhanced properties it stays null even for
            // components that have a default property.
            ReadDefaultProperty(compInfo._comp, out defPropName);
            var additionalProps = GetEnhancedProperties(compInfo._comp);
            if (additionalProps != null) {
              foreach (var ap in additionalProps) {
                ExtractedValue val;
                // An entry is added only when ReadEnhancedProperty succeeds, and its Value is the
                // string form of the ExtractedValue, e.g. the "[row,col]=value" pairs of a
                // DataArray.
                if (ReadEnhancedProperty(compInfo, ap.Name, out val))
                  listProps.Add(new PropertyData { Name = ap.Name, Type = ap.Type, Value = (val != null) ? val.ToString() : null, Description = ap.Description });
              }
            }
          }

          // use introspection for some simple standard types, e.g. GuiTextField or GuiLabel
          var comp = compInfo._comp;
          // Null when no matching interop class exists, in which case only the enhanced properties
          // are listed.
          var type = GetSapType(comp);
          var typeClass = comp.GetType();
          if (type != null) {
            var props = type.GetProperties();
            foreach (var pinfo in props) {
              switch (pinfo.MemberType.ToString()) {
                case "Property":
                  string value;
                  var typeName = pinfo.PropertyType.Name;
                  try {
                    // The value is read from the component's runtime type; the interop class from
                    // GetSapType only supplies the names and declared types.
                    var obj = typeClass.InvokeMember(pinfo.Name, BindingFlags.GetProperty, null, comp, new object[] {});
                    // Booleans report the type "Bool", and MarshalObjectToString turns their value
                    // into "X" or an empty string.
                    if (obj is bool) {
                      typeName = BooleanTypeName;
                    }
                    value = MarshalObjectToString(obj);
                  } catch (Exception) {
                    value = null;
                  }
                  listProps.Add(new PropertyData {Name = pinfo.Name, Type = typeName, Value = value});
                  break;
              }
            }
          }
        }
      } catch (Exception) {
        return null;
      }
      return listProps;
    }

    /// <summary>
    /// Inverse of SplitFieldIdAndProperty: "sid:txtA" with "Text" gives "sid:txtA.Text"; a null or
    /// empty property returns the ID unchanged.
    /// </summary>
    public static string CombineFieldIdAndProperty(string fieldId, string propertyName) {
      return !string.IsNullOrEmpty(propertyName) ? fieldId + "." + propertyName : fieldId;
    }

    /// <summary>
    /// Searches for the dot only after the last '/' or, lacking one, the last ':', so dots in
    /// earlier path segments are not taken as separators. For example "lid:wnd[0]/usr/txtA" has no
    /// dot after its last slash and is returned whole with a null property.
    /// </summary>
    public static void SplitFieldIdAndProperty(string combinedFieldId, out string fieldId, out string propertyName) {
      if (string.IsNullOrEmpty(combinedFieldId)) {
        fieldId = null;
        propertyName = null;
        return;
      }

      var idxSlash = combinedFieldId.LastIndexOf('/');
      if (idxSlash < 0)
        idxSlash = combinedFieldId.LastIndexOf(':');

      var restFieldId = combinedFieldId.Substring(idxSlash + 1);
      var idxLastDot = restFieldId.LastIndexOf('.');
      if (idxLastDot < 0) {
        fieldId = combinedFieldId;
        propertyName = null;
        return;
      }

      // Both parts are split at the last dot. For example, "sid:txtA.Text" splits into "sid:txtA"
      // and "Text".
      fieldId = combinedFieldId.Substring(0, combinedFieldId.LastIndexOf('.'));
      propertyName = restFieldId.Substring(idxLastDot + 1);
    }

    /// <summary>
    /// Reads several properties of one field in one pass, sharing one SapguiComponentInfo so table
    /// and tree selection caches are filled once. Returns null rather than an empty list when
    /// nothing was read, when the session is missing or busy, or when fieldId is empty; exceptions
    /// are logged and whatever was read before them is kept.
    /// </summary>
    public static List<ExtractedValue> ReadFieldValues(object oSession, string fieldId, List<string> propertyNames) {
      if (string.IsNullOrEmpty(fieldId))
        return null;
      
      var session = oSession as GuiSession;
      if (session == null)
      {
        Log.Verbose("Gui Session not found, return");
        return null;
      }

      Log.Verbose("Busy state of the session is equal : " + session.Busy);
      if(!session.Busy.Equals(IsNotBusy))
      {
        Log.Verbose("Session is busy, break reading value ");
        return null;
      }

      var list = new List<ExtractedValue>();
      // A "value:" ID names a literal, not a component, so propertyNames is ignored and
      // ReadFieldValue strips the prefix.
      if (IsValueId(fieldId)) {
        var val = ReadFieldValue(oSession, fieldId);
        if (val != null)
          list.Add(val);
        return (list.Count > 0) ? list : null;
      }

      try {
        var compInfo = new SapguiComponentInfo(session);
        compInfo._comp = FindGuiComponent(fieldId, session);
        // A null propertyNames throws inside the try; the exception is logged and the empty list
        // makes the result null.
        foreach (var propertyName in propertyNames) {
          if (compInfo._comp != null) {
            var val = ReadProperty(compInfo, propertyName);
            if (val != null)
              list.Add(val);
          } else if (propertyName == PropertyIsOnScreen) {
            list.Add(new ExtractedValue(propertyName, ValueFalse));
          }
        }
      } catch (Exception ex) {
        Log.Warn(ex);
      }

      return (list.Count > 0) ? list : null;
    }

    /// <summary>
    /// Splits the combined ID and reads one property. Unlike ReadFieldValues it does not check
    /// whether the session is busy. Lookup or read failures give null, except that IsOnScreen of a
    /// missing component gives ValueFalse.
    /// </summary>
    public static ExtractedValue ReadFieldValue(object oSession, string combinedFieldId) {
      string fieldId, propertyName;
      SplitFieldIdAndProperty(combinedFieldId, out fieldId, out propertyName);
      if (string.IsNullOrEmpty(fieldId))
        return null;

      // The literal is taken from the whole combined ID, so a dot inside it survives: "value:1.5"
      // splits into "value:1" and "5" for the test, but the result is "1.5", with a null
      // PropertyName.
      if (IsValueId(fieldId))
        return new ExtractedValue(null, combinedFieldId.Replace(ValueIdPrefix, ""));
      
      var session = oSession as GuiSession;
      if (session == null)
        return null;

      try {
        var compInfo = new SapguiComponentInfo(session);
        compInfo._comp = FindGuiComponent(fieldId, session);
        ExtractedValue val = null;
        if (compInfo._comp != null) {
          val = ReadProperty(compInfo, propertyName);
        } else if (propertyName == PropertyIsOnScreen) {
          return new ExtractedValue(propertyName, ValueFalse);
        }
        return val;
      } catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// Hands the script to the session's RunGuidedScript and returns its result. Any failure,
    /// including a null session when oSession is not a GuiSession, is logged and rethrown.
    /// </summary>
    public static object RunScript(object oSession, string text, out object executionInfo,
        bool bPromptUser = true, bool bExecuteAsFunction = true, object parameters = null) {
      try {
        var session = oSession as GuiSession;
        Log<Ambits.SapGui>.Verbose("SapGuiExtractor.RunGuidedScript: text=" + text + "; executeAsFunction=" + bExecuteAsFunction
                         + "; bPromptUser=" + bPromptUser + "; parameters=" + (parameters != null ? parameters.ToString() : null));
        return session.RunGuidedScript(text, out executionInfo, bPromptUser, bExecuteAsFunction, parameters);
      } catch (Exception ex) {
        Log.LogException(ex, "Failed to RunGuidedScript");
        throw;
      }
    }

    /// <summary>
    /// Null or empty arguments are replaced by defaults: root "wnd[0]/usr", DefaultPropList and
    /// DefaultExcludedComponentList. Returns null only when oSession is not a GuiSession; engine
    /// errors are logged and rethrown.
    /// </summary>
    public static string GetObjectTreeCompressed(object oSession, string rootElementId = null,
                                                 string[] includedProperties = null,
                                                 string[] excludedElementTypes = null) {
      var session = oSession as GuiSession;
      if (session == null)
        return null;

      try {
        if (string.IsNullOrEmpty(rootElementId))
          rootElementId = "wnd[0]/usr";

        if (includedProperties == null || includedProperties.Length == 0)
          includedProperties = DefaultPropList;

        if (excludedElementTypes == null || excludedElementTypes.Length == 0)
          excludedElementTypes = DefaultExcludedComponentList;

        Log<Ambits.SapGui>.Verbose("SapguiExtractor.GetObjectTreeCompressed: startId=" + rootElementId + "; propList=" +
                    includedProperties + "; excludedComponentList=" + excludedElementTypes +";");

        return session.GetObjectTreeCompressed(rootElementId, includedProperties, excludedElementTypes);
      } catch (Exception ex) {
        Log.LogException(ex, "Failed to execute GetObjectTreeCompressed");
        throw;
      }
    }

    /// <summary>
    /// When absoluteId starts with the target's Id, that prefix is cut off and the rest keeps any
    /// leading separator; otherwise the ID is returned whole.
    /// </summary>
    public static string AbsoluteToRelativeId(string absoluteId, ISapComponentTarget objRelativeTo) {
      return absoluteId.StartsWith(objRelativeTo.Id)
        ? absoluteId.Substring(objRelativeTo.Id.Length)
        : absoluteId;
    }

    /// <summary>
    /// Walks back over '/' positions from the end and takes everything after the first one whose
    /// remainder does not start with "shell". "lid:wnd[0]/usr/txtA" gives "sid:txtA", and
    /// "lid:wnd[0]/usr/cntlC1/shellcont/shell" gives "sid:cntlC1/shellcont/shell", whose tail
    /// ParseShortId later treats as a child path. An ID without the long prefix gives null.
    /// </summary>
    public static string LongToShortId(string longFieldId) {
      if (IsShortId(longFieldId))
        return longFieldId;

      if (!longFieldId.StartsWith(LongIdPrefix))
        return null;

      bool isShellComponent;
      var idx = longFieldId.Length;
      string name;
      // ignore IDs like cmp...shell/shellcont[0]/shell[0]/shell
      do {
        idx = longFieldId.LastIndexOf('/', idx - 1);
        name = longFieldId.Substring(idx + 1);
        isShellComponent = name.StartsWith("shell");
      } while (idx > 0 && isShellComponent);

      return ShortIdPrefix + name;
    }

    /// <summary>
    /// Removes every occurrence of the three prefixes anywhere in the ID, not only at its start.
    /// </summary>
    public static string StripIdPrefix(string fieldId) {
      fieldId = fieldId.Replace(LongIdPrefix, "");
      fieldId = fieldId.Replace(ShortIdPrefix, "");
      return fieldId.Replace(ValueIdPrefix, "");
    }

    /// <summary>
    /// IDs that already carry any of the three prefixes come back unchanged, so repeated calls add
    /// the prefix only once.
    /// </summary>
    public static string AddLongId(string fieldId) {
      if (IsShortId(fieldId) || IsLongId(fieldId) || IsValueId(fieldId))
        return fieldId;

      return LongIdPrefix + fieldId;
    }

    public static bool IsLongId(string fieldId) {
      return fieldId.StartsWith(LongIdPrefix);
    }

    public static string AddShortId(string fieldId) {
      if (IsShortId(fieldId) || IsLongId(fieldId) || IsValueId(fieldId))
        return fieldId;

      return ShortIdPrefix + fieldId;
    }

    public static bool IsShortId(string fieldId) {
      return fieldId.StartsWith(ShortIdPrefix);
    }

    public static bool IsValueId(string fieldId) {
      return fieldId.StartsWith(ValueIdPrefix);
    }

    /// <summary>
    /// Long IDs are resolved as paths through session.FindById; short IDs by name and component
    /// type in the active window, then into the inner custom container when the short ID carries a
    /// child path. COM errors in the short-ID lookup give null, while those from FindById reach the
    /// caller.
    /// </summary>
    public static GuiComponent FindGuiComponent(string fieldId, ISapSessionTarget session) {
      if (string.IsNullOrEmpty(fieldId))
        return null;

      if (IsLongId(fieldId)) {
        fieldId = fieldId.Replace(LongIdPrefix, "");
        // Strips one leading slash only when it precedes "wnd", e.g. "lid:/wnd[0]/usr/txtA"
        // becomes "wnd[0]/usr/txtA".
        if (fieldId[0] == '/' && fieldId.StartsWith("/wnd"))
          fieldId = fieldId.Substring(1);

        return session.FindById(fieldId, false); // no lock
      }

      string name, childpath;
      var type = ParseShortId(fieldId, out name, out childpath);
      try {
        // The type taken from the prefix is passed along with the name; an unrecognized prefix
        // gives GuiUnknown and a null name.
        var res = session.ActiveWindow.FindByNameEx(name, (int) type);
        if ((res != null) && (!string.IsNullOrEmpty(childpath))) {
          var customControl = res as ISapCustomControlTarget;
          // If the inner container is not found, the outer custom control itself is returned.
          var other = FindInnerCustomContainer(customControl, childpath);
          if (other != null)
            res = other;
        }
        return res;
      } catch (COMException) {
        return null;
      }
    }

    /// <summary>
    /// ClassicWD-style containers (ex, JavaClient=TRUE) render the container twice: Once as a custom GUI "shell" of type "shell"
    /// and once as custom container itself, e.g. a CL_GUI_SIMPLE_TREE. The HTML definition of the custom GUI shell includes
    /// an iFrame which refers to the custom container, by name. (Sorry for the mixture of "GUI shell", custom control, and container;
    /// that's the language of the SAPFEWSE COM object.)
    /// 
    /// In this code we fix the mapping of WDClient fields to its SAPFEWSE names. By default, the WDClient (here fieldId) refers
    /// to the custom control (ex, CL_GUI_SIMPLE_TREE = "GuiShell/shell)). In order for WDClient to live in a MVC dynamic UI style, it does
    /// not need to know it refers to an iFrame (HTML) internally. For this reason, though, the WDClient extractors don't find
    /// the property they defined for their element. In reality though, it refers to the custom container. So the logic is,
    /// when investigating the WDClient name (GuiShell/shell) and finding out it's a custom control, find the ID of the IFrame and
    /// use that one. To find the iFrame, drill in 2 levels: first find the shell container by name, then find the iFrame
    /// by its ID.
    /// An example for this scenario are the Gantt Chart, and the tree.
    /// </summary>
    /// <param name="customControl">The custom control from SAPFEWSE, e.g. GuiShell</param>
    /// <param name="childpath">The child ID for iFrame of the custom container (ex, CL_GUI_SIMPLE_TREE)</param>
    /// <returns>The iFrame or null if not found</returns>
    private static GuiComponent FindInnerCustomContainer(ISapCustomControlTarget customControl, string childpath) {
      if (customControl == null)
        return null;

      GuiComponent res = null;

      // Only the first child is searched; extra children are logged as errors and otherwise
      // ignored.
      var children = customControl.Children;
      if (children.Count > 1) {
        // should never happen, but who knows
        Log.Error("Example with more than 1 child found: ", customControl.Id, ", ", childpath);
      }

      var child = children.Count > 0 ? children.ElementAt(0) : null;
      if (child != null) {
        var container = child as ISapCustomContainerTarget;
        res = (container != null) ? container.FindById(childpath, false) : null;
      }

      return res;
    }

    /// <summary>
    /// Four-letter prefixes are tried before three-letter ones, so "cntlC1" is a GuiCustomControl
    /// named "C1" rather than a GuiContainer named "lC1". An ID must be longer than its prefix:
    /// "sid:txtA" is too short for the four-letter table and becomes GuiTextField "A". Unrecognized
    /// IDs give GuiUnknown with a null name and child path.
    /// </summary>
    private static GuiComponentType ParseShortId(string id, out string name, out string childPath) {
      var type = GuiComponentType.GuiUnknown;
      childPath = null;

      // Removes the prefix wherever it occurs, so an ID without "sid:" is parsed the same way.
      id = id.Replace(ShortIdPrefix, "");
      if (id.Length > 4) {
        var prefix = id.Substring(0, 4);
        switch (prefix) {
          case "ctxt":
            type = GuiComponentType.GuiCTextField;
            break;
          case "vcmp":
            type = GuiComponentType.GuiVComponent;
            break;
          case "tcol":
            type = GuiComponentType.GuiTableColumn;
            break;
          case "trow":
            type = GuiComponentType.GuiTableRow;
            break;
          case "tabs":
            type = GuiComponentType.GuiTabStrip;
            break;
          case "tabp":
            type = GuiComponentType.GuiTab;
            break;
          case "scrb":
            type = GuiComponentType.GuiScrollbar;
            break;
          case "tbar":
            type = GuiComponentType.GuiToolbar;
            break;
          case "titl":
            type = GuiComponentType.GuiTitlebar;
            break;
          case "sbar":
            type = GuiComponentType.GuiStatusbar;
            break;
          case "pane":
            type = GuiComponentType.GuiStatusPane;
            break;
          case "splc":
            type = GuiComponentType.GuiSplitterContainer;
            break;
          case "sesi":
            type = GuiComponentType.GuiSessionInfo;
            break;
          case "mbar":
            type = GuiComponentType.GuiMenubar;
            break;
          case "ssub":
            type = GuiComponentType.GuiScrollContainer;
            break;
          case "okcd":
            type = GuiComponentType.GuiOkCodeField;
            break;
          case "cntl":
            type = GuiComponentType.GuiCustomControl;
            break;
          case "vcnt":
            type = GuiComponentType.GuiVContainer;
            break;
          case "lcnt":
            type = GuiComponentType.GuiListContainer;
            break;
        }
        if (type != GuiComponentType.GuiUnknown) {
          name = id.Substring(4);
          if (type == GuiComponentType.GuiCustomControl) {
            // ex, shellcont1/CL_GUI_SIMPLE_TREE/SAPLWD_ITS_RFC_TRANSPORT:CL_WD_SIMPLE_TREE:100/iFrame[0]
            var idx = name.IndexOf('/');
            // Only custom controls get a child path: "cntlC1/iFrame[0]" gives name "C1" and child
            // path "iFrame[0]"; for other types any slash stays in the name.
            if (idx >= 0) {
              childPath = name.Substring(idx + 1);
              name = name.Substring(0, idx);
            }
          }
          return type;
        }
      }

      if (id.Length > 3) {
        var prefix = id.Substring(0, 3);
        switch (prefix) {
          case "cmp":
            type = GuiComponentType.GuiComponent;
            break;
          case "app":
            type = GuiComponentType.GuiApplication;
            break;
          case "con":
            type = GuiComponentType.GuiConnection;
            break;
          case "ses":
            type = GuiComponentType.GuiSession;
            break;
          case "wnd":
            type = GuiComponentType.GuiMainWindow;
            break;
          case "lbl":
            type = GuiComponentType.GuiLabel;
            break;
          case "txt":
            type = GuiComponentType.GuiTextField;
            break;
          case "pwd":
            type = GuiComponentType.GuiPasswordField;
            break;
          case "cmb":
            type = GuiComponentType.GuiComboBox;
            break;
          case "btn":
            type = GuiComponentType.GuiButton;
            break;
          case "rad":
            type = GuiComponentType.GuiRadioButton;
            break;
          case "chk":
            type = GuiComponentType.GuiCheckBox;
            break;
          case "box":
            type = GuiComponentType.GuiBox;
            break;
          case "cnt":
            type = GuiComponentType.GuiContainer;
            break;
          case "sub":
            type = GuiComponentType.GuiSimpleContainer;
            break;
          case "usr":
            type = GuiComponentType.GuiUserArea;
            break;
          case "tbl":
            type = GuiComponentType.GuiTableControl;
            break;
          case "mnu":
            type = GuiComponentType.GuiMenu;
            break;
          case "col":
            type = GuiComponentType.GuiCollection;
            break;
        }
        if (type != GuiComponentType.GuiUnknown) {
          name = id.Substring(3);
          return type;
        }
      }

      name = null;
      return GuiComponentType.GuiUnknown;
    }


    /// <summary>
    /// Resolution order: an empty name reads the default property, an enhanced name goes to
    /// ReadEnhancedProperty, and everything else is read by late binding on the COM object. An
    /// enhanced name the control cannot serve, such as SelectedCellsData on a table control, falls
    /// through to the late-bound read.
    /// </summary>
    private static ExtractedValue ReadProperty(SapguiComponentInfo compInfo, string propertyName) {
      var comp = compInfo._comp;
      string indexExpression;

      if (string.IsNullOrEmpty(propertyName) || propertyName == SapguiExtractor.PropertyData.EmptyProperty) {
        string defaultPropertyName;
        var defaultVal = ReadDefaultProperty(comp, out defaultPropertyName);
        // The result keeps the requested null or empty name, not the resolved default property
        // name; an unsupported component type gives a null value.
        return new ExtractedValue(propertyName, defaultVal );
      }

      string propertyWithoutIndex;
      ExtractedValue res;
      // The name "Test" passes this check, but ReadEnhancedProperty returns false for it, so it is
      // read like any other property. ReadEnhancedProperty receives the full name with its index
      // expression and parses it again.
      if (IsEnhancedProperty(propertyName, out propertyWithoutIndex, out indexExpression))
        if (ReadEnhancedProperty(compInfo, propertyName, out res))
          return res;

      try {
        var typeClass = comp.GetType();
        var unknownDynamicComponentPropertyResult = typeClass.InvokeMember(propertyName, BindingFlags.GetProperty,
                                                                           null, comp, new object[] {});

        // Strings pass through untouched; other results go through MarshalObjectToString, so
        // booleans become "X" or empty and string collections become a quoted CSV list.
        if (unknownDynamicComponentPropertyResult is string)
          return new ExtractedValue(propertyName, unknownDynamicComponentPropertyResult as string);

        var val = MarshalObjectToString(unknownDynamicComponentPropertyResult);
        return (val != null) ? new ExtractedValue(propertyName, val) : null;
      } catch (COMException ex) {
        // Only this one COM error code is rethrown; any other COM error falls through to a null
        // result.
        if (ex.ErrorCode == unchecked((int) 0x80020006)) {
          throw;
        }
      } catch (TargetInvocationException) {
        return null;
      }

      return null;
    }


    /// <summary>
    /// Any non-zero value counts as true, e.g. -1 as well as 1.
    /// </summary>
    public static bool IsTrue(sbyte val) {
      return val != 0;
    }

    public static bool IsTrue(bool val) {
      return val;
    }


    /// <summary>
    /// Property Name, and Description to be displayed to user
    /// </summary>
    /// <param name="comp">The GUI component for which to add properties</param>
    /// <returns>A list of property values, with descriptions for the developer</returns>
    private static List<PropertyData> GetEnhancedProperties(ISapComponentTarget comp) {
      // The entries offered depend on the interface the component implements: IsOnScreen always,
      // SelectedRowsData for grid views, table controls and trees, SelectedColumnsData for grids
      // and tables, and SelectedCellsData for grids only. These are exactly the combinations
      // ReadEnhancedProperty can serve.
      var list = new List<PropertyData>();

      // The extra syntax line is added only for table controls, whose column index is the name of
      // a screen element.
      var indexSyntaxAndCount = comp is GuiTableControl ? "The value of columnIndex is the name of the first dynpro element in the column.\r\n" : "";
      
      list.Add(new PropertyData {Name = PropertyIsOnScreen, Type = BooleanTypeName, Description = "Value is '" + ValueTrue + "' when field is currently visible on screen; value is empty when field is not on screen"});
      if (comp is GuiGridView || comp is GuiTableControl || comp is GuiTree)
        list.Add(
          new PropertyData {
                             Name = PropertySelectedRowsData,
                             Type = DataArrayType,
                             Description =
                               String.Format("SYNTAX: {0}[indexExpression] with indexExpression='[' columnIndex {{ ','columnIndex }} ']'\r\n"
                                             + "Property without index expression returns the complete data of every selected row.\r\n"
                                             + "A property with a non-empty index expresssion only returns the data of every selected row for n >= 1 specified columns.\r\n"
                                             + indexSyntaxAndCount
                                             + "\r\n"
                                             + "EXAMPLES:\r\n"
                                             + "fieldId.{0} returns the selected data in all columns and all selected rows (2-dimsensional)\r\n"
                                             + "fieldId.{0}[CARRID] returns the selected data in column CARRID in all selected rows (1-dimsensional)\r\n"
                                             + "fieldId.{0}[CARRID,SEATSOCC] returns the selected data in column CARRID and SEATSOCC in all selected rows (2-dimsensional)\r\n"
                                             + "\r\n"
                                             + "NOTE: only 1-dimensional properties with exactly 1 columnIndex are supported by Web Dynpro ABAP CHIPS, e.g. fieldId.{0}[CARRID]"
                                             , PropertySelectedRowsData)
                           }
          );
      if (comp is GuiGridView || comp is GuiTableControl)
        list.Add(
            new PropertyData {
                               Name = PropertySelectedColumnsData,
                               Type = DataArrayType,
                               Description =
                                 String.Format("SYNTAX: {0}[indexExpression] with indexExpression='[' columnIndex {{ ','columnIndex }} ']'\r\n"
                                               + "Property without index expression returns the complete data of every selected column. Indexes of rows are not supported.\r\n"
                                               + "A property with a non-empty index expresssion only returns the data of every selected column which is in the index expression.\r\n"
                                               + indexSyntaxAndCount 
                                               + "\r\n"
                                               + "EXAMPLES:\r\n"
                                               + "fieldId.{0} returns the data of all selected columns (2-dimsensional)\r\n"
                                               + "fieldId.{0}[CARRID] returns the data of column CARRID if at least this column is selected (1-dimsensional)\r\n"
                                               + "fieldId.{0}[CARRID,SEATSOCC] returns the data of both columns if both are selected. If only one is selected only its data is returned (2-dimsensional)\r\n"
                                               + "\r\n"
                                               + "NOTE: only 1-dimensional properties with exactly 1 columnIndex are supported by Web Dynpro ABAP CHIPS, e.g. fieldId.{0}[CARRID]"
                                               , PropertySelectedColumnsData)
                             }
            );
      if (comp is GuiGridView)
        list.Add(
          new PropertyData {
                             Name = PropertySelectedCellsData,
                             Type = DataArrayType,
                             Description =
                               String.Format("SYNTAX: {0}[indexExpression] with indexExpression='[' columnIndex {{ ','columnIndex }} ']'\r\n"
                                             + "Property without index expression returns data of all selected cells.\r\n"
                                             + "This property only works if grid.SelectionMode=\"Free\"\r\n"
                                             + "A property with a non-empty index expresssion only returns the data of every selected cell filtered by n >= 1 specified columns.\r\n"
                                             +"\r\n"
                                             +"EXAMPLES:\r\n"
                                             +"fieldId.{0} returns the data of all selected cells (2-dimsensional)\r\n"
                                             +"fieldId.{0}[CARRID] returns the selected cell data only for column CARRID (1-dimsensional)\r\n"
                                             +"fieldId.{0}[CARRID,SEATSOCC] returns the selected cell data only for colums CARRID and SEATSOCC (2-dimsensional)\r\n"
                                             +"\r\n"
                                             +"NOTE: only 1-dimensional properties with exactly 1 columnIndex are supported by Web Dynpro ABAP CHIPS, e.g. fieldId.{0}[CARRID]"
                                             ,
                                             PropertySelectedCellsData)
                           }
        );
      return list;
    }

    /// <summary>
    /// Strips any index expression before comparing, so "SelectedRowsData[CARRID]" counts as
    /// enhanced.
    /// </summary>
    private static bool IsEnhancedProperty(string property, out string propertyWithoutIndex, out string indexExpression) {
      propertyWithoutIndex = ParseProperty(property, out indexExpression);
      return propertyWithoutIndex == PropertyIsOnScreen ||
             propertyWithoutIndex == PropertySelectedRowsData || propertyWithoutIndex == PropertySelectedColumnsData || propertyWithoutIndex == PropertySelectedCellsData 
             || propertyWithoutIndex == "Test";
    }

    /// <summary>
    /// Reads IsOnScreen and the selection data of grid views, table controls and trees. Returns false
    /// for any other property or control type, so the caller reads the plain property instead.
    /// </summary>
    private static bool ReadEnhancedProperty(SapguiComponentInfo compInfo, string propertyName, out ExtractedValue value) {
      value = null;
      string indexExpression;
      var property = ParseProperty(propertyName, out indexExpression);
      // "SelectedRowsData[CARRID, SEATSOCC]" gives property "SelectedRowsData" and columns
      // "CARRID" and "SEATSOCC". Without brackets columnIds is null, which every reader treats as
      // all columns.
      var columnIds = string.IsNullOrEmpty(indexExpression) ? null : ParsePropertyIndex(indexExpression);
      var grid = compInfo._comp as GuiGridView;
      var table = compInfo._comp as GuiTableControl;
      var tree = compInfo._comp as GuiTree;

      // Answered as ValueTrue without asking the control, since every caller passes only
      // components that were found; callers report ValueFalse themselves when the lookup fails.
      if (property == PropertyIsOnScreen) {
        value = new ExtractedValue(propertyName, ValueTrue);
        return true;
      }

      DataArray data;
      if (property == PropertySelectedRowsData && grid != null)
        data = GetSelectedRowsData(grid, columnIds);
      else if (property == PropertySelectedRowsData && table != null)
        data = GetSelectedRowsData(table, compInfo, columnIds);
      else if (property == PropertySelectedRowsData && tree != null)
        data = GetSelectedRowsData(tree, compInfo, columnIds);
      else if (property == PropertySelectedColumnsData && grid != null)
        data = GetSelectedColumnsData(grid, columnIds);
      else if (property == PropertySelectedColumnsData && table != null)
        data = GetSelectedColumnsData(table, compInfo, columnIds);
      else if (property == PropertySelectedCellsData && grid != null)
        data = GetSelectedCellsData(grid, columnIds);
      else
        return false;

      // A null DataArray, e.g. from a grid without ColumnOrder, is still wrapped and reported as
      // success.
      value = new ExtractedValue(propertyName, data);
      return true;
    }
    
    /// <summary>
    /// data array property format: [col1[, col2..]]
    /// </summary>
    private static string[] ParsePropertyIndex(string expression) {
      var list = new List<string>();
      // Column ids are split on ',' and the spaces around them are trimmed.
      var vals = expression.Split(',');
      foreach (var v in vals)
        list.Add(v.Trim());
      return list.ToArray();
    }

    /// <summary>
    /// Splits "Name[expr]" at the first '['; the text up to the next ']' is the index expression
    /// and anything after it is dropped. "SelectedRowsData[CARRID]" gives "SelectedRowsData" and
    /// "CARRID".
    /// </summary>
    private static string ParseProperty(string property, out string indexExpression) {
      var idx = property.IndexOf('[');
      if (idx < 0) {
        indexExpression = null;
        return property;
      }
      var pureProp = property.Substring(0, idx);
      var idxClose = property.IndexOf(']', idx + 1);
      indexExpression = property.Substring(idx + 1, idxClose - idx - 1);
      return pureProp;
    }

    /// <summary>
    /// Node keys act as row IDs. For simple and column trees, and for list trees when columns were
    /// named, it reads each requested column of each selected node; a list tree without named
    /// columns reads items 1 to GetListTreeNodeItemCount of every node. Entries carry only the node
    /// key when at most one column is read, otherwise key and column.
    /// </summary>
    private static DataArray GetSelectedRowsData(ISapTreeTarget tree, SapguiComponentInfo compInfo, ICollection<string> columnIds) {
      var arr = new DataArray();

      if (tree == null)
        return null;

      // The selected node keys are cached on compInfo, so several properties read through one info
      // object see the same selection.
      if (compInfo._selectedRowIds == null) {
        compInfo._selectedRowIds = GuiCollectionToList(tree.GetSelectedNodes() as GuiCollection);
        if (compInfo._selectedRowIds.Count == 0) {
          // above does not return the focused row if there is no selected one
          var key = tree.GetFocusedNodeKey();
          if(!string.IsNullOrEmpty(key)) 
            compInfo._selectedRowIds.Add(key);
        }
      }

      if (compInfo._selectedRowIds.Count == 0)
        return arr;

      var treeType = (SapguiTreeType) tree.GetTreeType();
      if (treeType != SapguiTreeType.ListTree || (columnIds != null && columnIds.Count > 0)) {
        if (columnIds == null || columnIds.Count == 0)
          columnIds = GuiCollectionToList(tree.GetColumnNames() as GuiCollection);
        var onlyOneCol = columnIds.Count <= 1;
        // Columns form the outer loop, so all selected nodes of the first column come before those
        // of the next column.
        foreach (var colId in columnIds) {
          foreach (var rowId in compInfo._selectedRowIds) {
            var val = ReadTreeCellValue(tree, rowId, colId);
            if (val != null)
              arr.Add(onlyOneCol
                        ? new DataArrayIndexes(val, rowId)
                        : new DataArrayIndexes(val, rowId, colId));
          }
        }
      } else {
        // All values are retrieved from selected row.
        foreach (var rowId in compInfo._selectedRowIds) {
          columnIds = new List<string>();
          // List tree items are addressed by 1-based position strings, so a node with three items
          // is read at columns "1", "2" and "3".
          for (var i = 1; i <= tree.GetListTreeNodeItemCount(rowId); i++)
            columnIds.Add(i.ToString());
          var onlyOneCol = columnIds.Count <= 1;
          foreach (var colId in columnIds) {
            var val = ReadTreeCellValue(tree, rowId, colId);
            if (val != null)
              arr.Add(onlyOneCol
                        ? new DataArrayIndexes(val, rowId)
                        : new DataArrayIndexes(val, rowId, colId));
          }
        }
      }

      return arr;
    }

    /// <summary>
    /// Reads the value of a tree control for the specified separate row and column
    /// </summary>
    private static string ReadTreeCellValue(ISapTreeTarget tree, string rowId, string columnId) {
      // Text and link items fall back to the image when their text is empty; hierarchy and button
      // items give null, which callers skip. An item type outside the enum throws
      // ArgumentOutOfRangeException.
      var type = (SapguiTreeItemType) tree.GetItemType(rowId, columnId);
      string val = null;
      switch (type) {
        case SapguiTreeItemType.TrvTreeStructureText:
        case SapguiTreeItemType.TrvTreeStructureLink:
          val = tree.GetItemText(rowId, columnId);
          if (!string.IsNullOrEmpty(val)) {
            break;
          }
          val = tree.GetAbapImage(rowId, columnId);
          break;
        case SapguiTreeItemType.TrvTreeStructureBool:
          // A boolean state becomes "X" or an empty string through MarshalObjectToString.
          val = MarshalObjectToString(tree.GetCheckBoxState(rowId, columnId));
          break;
        case SapguiTreeItemType.TrvTreeStructureImage:
          val = tree.GetAbapImage(rowId, columnId);
          break;
        case SapguiTreeItemType.TrvTreeStructureHierarchy:
        case SapguiTreeItemType.TrvTreeStructureButton:
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      return val;
    }

    /// <summary>
    /// A null collection gives an empty list; foreach casts each element to string, so a non-string
    /// element throws InvalidCastException.
    /// </summary>
    private static List<string> GuiCollectionToList(GuiCollection coll) {
      var list = new List<string>();
      if (coll != null) {
        foreach (string rowId in coll) {
          list.Add(rowId);
        }
      }
      return list;
    }

    /// <summary>
    /// In "Free" selection mode it reads SelectedCells; in any other mode only the current cell, if
    /// one is set. Each cell is a "row,column" string, e.g. "3,CARRID" is read by GetCellValue(3,
    /// "CARRID"). Cells whose column is not in a non-empty filter are skipped, and failed reads are
    /// logged at debug level and left out.
    /// </summary>
    private static DataArray GetSelectedCellsData(ISapGridViewTarget grid, ICollection<string> indexes) {
      var arr = new DataArray();

      var list = new List<string>();
      GuiCollection selectedCells = null;
      var selectionMode = grid.SelectionMode;
      if (selectionMode == "Free")
        selectedCells = grid.SelectedCells as GuiCollection;
      else {
        var row = grid.CurrentCellRow;
        var col = grid.CurrentCellColumn;
        // A negative row or an empty column means there is no current cell, so the list stays
        // empty and so does the result.
        if (row >= 0 && !string.IsNullOrEmpty(col))
          list = new List<string>() {row + "," + col};
      }

      if (selectedCells != null && selectedCells.Count > 0) {
        for (var i = 0; i < selectedCells.Count; i++) {
          var cell = selectedCells.ElementAt(i) as string;
          list.Add(cell);
        }
      }

      if (list.Count > 0) {
        if (indexes == null)
          indexes = new string[] {};
        // Here an empty filter counts as several columns, so unfiltered results carry both row and
        // column, whereas the tree and table readers use a count of at most one.
        var onlyOneCol = indexes.Count == 1;
        for (var i = 0; i < list.Count; i++) {
          var cell = list.ElementAt(i);
          if (cell == null)
            continue;
          var rowAndColumn = cell.Split(',');
          var row = int.Parse(rowAndColumn[0]);
          var colId = rowAndColumn[1];
          if (indexes.Count == 0 || indexes.Contains(colId)) {
            try {
              var cellValue = grid.GetCellValue(row, colId);
              arr.Add(onlyOneCol
                        ? new DataArrayIndexes(cellValue, row)
                        : new DataArrayIndexes(cellValue, row, colId));
            } catch (Exception ex) {
              Log.Debug("GetCellValue(",row, ",", colId, ") failed: ",ex);
            }
          }
        }
      }

      return arr;
    }

    /// <summary>
    /// For each selected column that passes the filter, reads only the rows currently visible:
    /// first row 10 with a count of 5 reads rows 10 to 14. A null filter keeps every selected
    /// column, and then entries carry row and column.
    /// </summary>
    private static DataArray GetSelectedColumnsData(ISapGridViewTarget grid, ICollection<string> columnIndexes) {
      var arr = new DataArray();
      var columns = grid.SelectedColumns as GuiCollection;
      if (columns == null)
        return arr;

      var onlyOneCol = columnIndexes != null && columnIndexes.Count == 1;
      for (var i = 0; i < columns.Count; i++) {
        var colIndex = (string) columns.ElementAt(i);
        if (columnIndexes != null && !columnIndexes.Contains(colIndex))
          continue;
        // Rows scrolled out of view are not read, so the result depends on the grid's scroll
        // position.
        for (var j = grid.FirstVisibleRow; j < grid.FirstVisibleRow + grid.VisibleRowCount; j++) {
          try {
            var val = grid.GetCellValue(j, colIndex);
            arr.Add(onlyOneCol
                          ? new DataArrayIndexes(val, j)
                          : new DataArrayIndexes(val, j, colIndex));
          } catch (Exception ex) {
            Log.Debug("GetCellValue(",j, ",", colIndex, ") failed: ",ex);
          }
        }
      }
      return arr;
    }
    /// <summary>
    /// Without a column filter the columns are taken in ColumnOrder, and when the grid gives no
    /// order the result is null. SelectedRows is a comma-separated list of row numbers and ranges,
    /// so "1,4-6" reads rows 1, 4, 5 and 6, each across all chosen columns in order.
    /// </summary>
    private static DataArray GetSelectedRowsData(ISapGridViewTarget grid, ICollection<string> columnIndexes) {
      ICollection<string> indexes = null;
      if (columnIndexes == null || columnIndexes.Count == 0) {
        var order = grid.ColumnOrder as GuiCollection;
        if (order != null) {
          indexes = new List<string>();
          for (var j = 0; j < order.Count; j++) {
            indexes.Add((string)order.ElementAt(j));
          }
        }
      } else
        indexes = columnIndexes;

      if (indexes == null)
        return null;

      var arr = new DataArray();
      var selected = grid.SelectedRows;
      if (!string.IsNullOrEmpty(selected)) {
        var seg = selected.Split(',');
        foreach (var s in seg) {
          int from, to;
          if (!s.Contains("-")) {
            from = int.Parse(s);
            to = from;
          } else {
            var i = s.Split('-');
            from = int.Parse(i[0]);
            to = int.Parse(i[1]);
          }
          // A single column stores only the row number; more columns store row and column.
          var onlyOneCol = indexes.Count <= 1;
          for (var j = from; j <= to; j++) {
            foreach (var colIndex in indexes) {
              try {
                var val = grid.GetCellValue(j, colIndex);
                arr.Add(onlyOneCol
                          ? new DataArrayIndexes(val, j)
                          : new DataArrayIndexes(val, j, colIndex));
              } catch (Exception ex) {
                Log.Debug("GetCellValue(",j, ",", colIndex, ") failed: ",ex);
              }
            }
          }
        }
      }

      return arr;
    }

    /// <summary>
    /// Uses the cached column map and reads, through the default property, every cell of each
    /// visible mapped column whose Selected flag is set, numbering rows by position in the column.
    /// Hidden columns are skipped, and a null column entry ends the scan of the remaining columns.
    /// </summary>
    private static DataArray GetSelectedColumnsData(ISapTableControlTarget table, SapguiComponentInfo compInfo, ICollection<string> columnIds) {
      var arr = new DataArray();
      var columns = table.Columns;
      var indexesAndNames = GetColumnIndexesAndNames(table, compInfo, columnIds);
      var onlyOneCol = indexesAndNames.Count <= 1;
      foreach (var kv in indexesAndNames) {
        if (!kv.Value._visible)
          continue;
        var col = (GuiTableColumn) columns.ElementAt(kv.Value._index);
        if (col == null)
          break;
        if (IsTrue(col.Selected)) {
          for (var k = 0; k < col.Count; k++) {
            var comp = col.ElementAt(k);
            string pname;
            var value = ReadDefaultProperty(comp, out pname);
            arr.Add(onlyOneCol
                          ? new DataArrayIndexes(value, k)
                          : new DataArrayIndexes(value, k, kv.Key));
          }
        }
      }

      return arr;
    }

    /// <summary>
    /// Returns positions in table.Rows of the rows whose Selected flag is set; scanning stops at
    /// the first null row.
    /// </summary>
    private static List<int> GetSelectedRows(ISapTableControlTarget table) {
      var rows = table.Rows;
      var list = new List<int>();

      for (var i = 0; i < rows.Count; i++) {
        var row = (GuiTableRow) rows.ElementAt(i);
        if (row == null)
          break;
        if (IsTrue(row.Selected))
          list.Add(i);
      }
      return list;
    }

    /// <summary>
    /// Retrieves the selected rows ("selected" flag is set) for the table.
    /// </summary>
    /// <param name="columnIds">The selected column IDs, or all if none are selected</param>
    private static DataArray GetSelectedRowsData(ISapTableControlTarget table, SapguiComponentInfo compInfo, ICollection<string> columnIds) {
      // The selected row positions are cached on compInfo. Each selected row is read for every
      // visible mapped column through the default property of the matching cell; entries carry the
      // row position, plus the column ID when more than one column is mapped.
      var arr = new DataArray();
      if (compInfo._selectedRows == null)
        compInfo._selectedRows = GetSelectedRows(table);
      if (compInfo._selectedRows.Count == 0)
        return arr;

      // Attention: For CSS level A, SAPGUI sets the table Selection property 
      // to 3 which is an unknown enum value (1 or 2 is expected). 
      // Therefore we cannot use Table.Selection capability.

      // no columns selected: include all of the columns
      var indexesAndNames = GetColumnIndexesAndNames(table, compInfo, columnIds);

      var rows = table.Rows;
      foreach (var i in compInfo._selectedRows) {
        var row = (GuiTableRow) rows.ElementAt(i);
        if (row == null)
          break;
        var onlyOneCol = indexesAndNames.Count <= 1;
        foreach (var kv in indexesAndNames) {
          if (!kv.Value._visible)
            continue;
          // A row's cells are addressed by visible index, since its scripting children cover only
          // visible columns. If the cell there carries a different name than the column ID, the
          // whole row is searched for a cell of that name.
          var comp = row.ElementAt(kv.Value._visibleIndex);
          if (comp != null && comp.Name != null && ! comp.Name.Equals(kv.Key))
          {
            // If no cell matches, the cell at the visible index is kept and read anyway.
            for (int pos = 0; pos < row.Length; pos++)
            {
              var elem = row.ElementAt(pos);
              if (elem.Name != null && elem.Name.Equals(kv.Key))
              {
                comp = elem;
                break;
              }
            }
          }
          string pname;
          var value = ReadDefaultProperty(comp, out pname);
          arr.Add(onlyOneCol
                        ? new DataArrayIndexes(value, i)
                        : new DataArrayIndexes(value, i, kv.Key));
        }
      }

      return arr;
    }

    /// <summary>
    /// Program, screen number and table Id joined by '#': program "P", screen 100 and Id "X" give
    /// "P#100#X", so the same table on another screen gets a new key.
    /// </summary>
    private static string CalcCacheKey(SapguiComponentInfo compInfo, ISapTableControlTarget table) {
      return compInfo._program + "#" + compInfo._screenNumber + "#" + table.Id;
    }

    /// <summary>
    /// As long as the tables are generated by applications the column names are comparable when accessing the columns by index.
    /// If in future scenarios are supported where the app does not generate static column names, this routine should be simplified.
    /// 
    /// AS OF CSS LEVEL A visible and hidden columns are handled equally; there is no additional code to make the visible columns 
    /// be ordered left to right in the table UI (ex, sorted properly). Application load order dictates parameter sorting order.
    /// </summary>
    private static ColumnIdToIndexDict GetColumnIndexesAndNames(ISapTableControlTarget table, SapguiComponentInfo compInfo, ICollection<string> columnIds) {
      // Maps column ID to absolute index, visible index and visibility. The map is built once per
      // key and held in a single static slot, so only the most recent table's map is kept. With a
      // filter, it returns the requested IDs that still have that name at their cached index;
      // without one, it returns the cached map itself, which is shared and therefore must not be
      // changed by callers.
      using (new Footprint<Extraction>()) {
        var dict = new ColumnIdToIndexDict();
        if (table == null)
          return dict;

        // cache column ID <-> column indexes mapping
        if (compInfo._cachedColIdToIndex == null) {
          var key = CalcCacheKey(compInfo, table);
          // A hit reuses the map an earlier request built for the same program, screen and table.
          if (_cachedColumnIndexAndNames.Key == key) {
            // cached for another component, e.g. fieldId
            compInfo._cachedColIdToIndex = _cachedColumnIndexAndNames.Value;
          } else {
            // calculate and cache
            var tmp = new ColumnIdToIndexDict();

            var columns = table.Columns;
            int i;
            int visibleIndex;
            // Columns 0 and 2 visible with column 1 hidden give (0,0,visible), (1,1,hidden) and
            // (2,1,visible): a hidden column shares the visible index of the next visible one. Two
            // columns reporting the same name make Add throw.
            for (i = 0, visibleIndex = 0; i < columns.Count; i++) {
              bool visible;
              var cn = GetCellName(table, columns, i, out visible);
              if (cn != null) {
                tmp.Add(cn, new ColInfo(i, visibleIndex, visible));
                if (visible)
                  visibleIndex++;  // the next scripting index reflects the subset of the visible columns
              }
            }
            compInfo._cachedColIdToIndex = tmp;
            _cachedColumnIndexAndNames = new KeyValuePair<string, ColumnIdToIndexDict>(key, tmp);
          }
        }

        if (columnIds != null && columnIds.Count > 0) {
          foreach (var c in columnIds) {
            var cached = compInfo._cachedColIdToIndex;
            ColInfo index;
            if (cached.TryGetValue(c, out index)) {
              bool visible;
              // The name is read again at the cached index to confirm it still matches; requested
              // IDs missing from the map, or whose name has changed, are dropped. Passing null
              // lets GetCellName fetch table.Columns only when needed.
              var cn = GetCellName(table, null, index._index, out visible);
              if (cn == c) {
                // make sure initially hidden columns also show up with the data when explicitly requested
                dict.Add(cn, index);
              }
            }
          }
        } else
          return compInfo._cachedColIdToIndex;

        return dict;
      }
    }

    /// <summary>
    /// Find out IDs of visible and invisible columns, including for CSS level A tables.
    /// 
    /// The logic is based SAPGUI scripting for tables behavior: the scripting is built upon the set of visible columns.
    /// So when a column is set to 'invisible' in APO, its element ID can still be navigated to because the column cells
    /// in the set of visible show up at the original location where the visible one was replaced. So the implementation
    /// also covers the scenario where multiple consecutive columns are set to invisible; the have the same scripting column
    /// index (and other scripting properties, alas) because their 'invisible' version walks through/replaces the "holes"
    /// in the visible space of columns.
    /// </summary>
    /// <param name="table"></param>
    /// <param name="columns">To avoid second call to table.Columns in callers explicitly provide the results</param>
    /// <param name="nCol">The inex of the column to look up</param>
    /// <param name="visible">out: Set to false if the column is hidden</param>
    /// <returns>Column ID (ex, Col0014)</returns>
    private static string GetCellName(ISapTableControlTarget table, ISapGenericCollection columns, int nCol, out bool visible) {
      // Reads the name of the cell in row 0; if GetCell throws a COMException, the column is
      // treated as hidden and its name comes from the first element of the column object, or is
      // "_emptyCol+" plus the index for a column without elements, e.g. "_emptyCol+3".
      string val;
      try {
        // in CSS level A, column ID is determined by the property of the 1st visible row,
        // because the table class does not have direct access to the column objects
        var cell = table.GetCell(0, nCol);
        val = cell.Name;  // ex, Col0001
        visible = true;
      } catch (COMException) {
        // hidden column
        if (columns == null)
          columns = table.Columns;
        var col = (ISapTableColumnTarget) columns.ElementAt(nCol);
        // in CSS level A, SAPGUI allows to set columns to visible = false
        // in this case we need to find some property of any of the rows of the column
        visible = false;
        if (col.Count > 0) {
          var comp = (GuiVComponent) col.ElementAt(0);
          val = comp.Name;
        } else {
          // workaround for a special case where a table is defined with columns but no extra rows
          val = "_emptyCol+" + nCol;
        }
      }
      return val;
    }

    /// <summary>
    /// Marshal an object array to a CSV string which reads like the object enumeration usually written
    /// by programmatic code. Use this code if you need some quick (human readable) output for debugging.
    /// </summary>
    private static string MarshalObjectToString(object obj) {
      // Null stays null, true becomes "X" and false an empty string; a GuiCollection becomes a
      // quoted CSV list, or null if any element is not a string, and anything else uses ToString.
      // ValueTrue and ValueFalse come from this method too, so they always match these texts.
      if (obj == null) 
        return null;

      if (obj is bool)
          return (bool)obj ? "X" : "";

      var coll = obj as GuiCollection;
      return (coll != null) 
        ? MarshalCollectionToString(coll) 
        : obj.ToString();
    }

    /// <summary>
    /// Returns the the specified collection (or array) out as a comma separated value string list.
    /// Returns null if any element is not a string.
    /// </summary>
    private static string MarshalCollectionToString(ISapGenericCollection coll) {
      // An empty collection returns null, not an empty string. The elements a and b give "a","b",
      // each quoted.
      string result = null;
      for (var i = 0; i < coll.Count; i++) {
        var val = coll.ElementAt(i);
        if (!(val is string))
          return null;
        result = AppendToCSVList(result, null, val as string);
      }

      return result;
    }

    /// <summary>
    /// Easy to use serialization helpers
    /// </summary>
    /// <param name="result">initial call: null; subsequent calls: result string from previous call</param>
    /// <param name="colId">Optional column ID for tables</param>
    /// <param name="val">the string value to append</param>
    /// <returns>The string representing the CSV-string for all the strings in 'val'</returns>
    private static string AppendToCSVList(string result, string colId, string val) {
      // A null value leaves result unchanged and adds no comma. With a column ID the entry reads
      // colId="value".
      if (val == null)
        return result;

      if (result != null)
        result += ",";
      else
        result = "";

      if (colId != null)
        result = result + colId + "=";
      result = result + "\"" + EscapeCSV(val) + "\"";

      return result;
    }

    /// <summary>
    /// Only double quotes are escaped, with a backslash, so a"b becomes a\"b; commas and
    /// backslashes are left as they are.
    /// </summary>
    private static string EscapeCSV(string str) {
      char[] charsToBeEscaped = {'\"'};

      if ((str.IndexOfAny(charsToBeEscaped)) < 0)
        return str;

      str = str.Replace("\"", "\\\"");

      return str;
    }

    /// <summary>
    /// Picks the property by the component's Type string: Text for text-like components, Key for
    /// combo boxes, and Selected for check boxes and radio buttons, reported as ValueTrue or
    /// ValueFalse. If the object does not implement the matching interface, propertyName is still
    /// set and the value stays null; any other type gives null for both.
    /// </summary>
    private static string ReadDefaultProperty(ISapComponentTarget comp, out string propertyName) {
      string value = null;
      var type = comp.Type;

      switch (type) {
        case "GuiTextField":
          propertyName = "Text";
          if ((comp as GuiTextField) != null)
            value = (comp as GuiTextField).Text;
          break;
        case "GuiCTextField":
          propertyName = "Text";
          if ((comp as GuiCTextField) != null)
            value = (comp as GuiCTextField).Text;
          break;
        case "GuiLabel":
          propertyName = "Text";
          if ((comp as GuiLabel) != null)
            value = (comp as GuiLabel).Text;
          break;
        case "GuiButton":
          propertyName = "Text";
          if ((comp as GuiButton) != null)
            value = (comp as GuiButton).Text;
          break;
        case "GuiTableControl":
          propertyName = "Text";
          if ((comp as GuiTableControl) != null)
            value = (comp as GuiTableControl).Text;
          break;
        case "GuiTab":
          propertyName = "Text";
          if ((comp as GuiTab) != null)
            value = (comp as GuiTab).Text;
          break;
        case "GuiShell":
          propertyName = "Text";
          if ((comp as GuiShell) != null)
            value = (comp as GuiShell).Text;
          break;
        case "GuiBox":
          propertyName = "Text";
          if ((comp as GuiBox) != null)
            value = (comp as GuiBox).Text;
          break;
        case "GuiTitlebar":
          propertyName = "Text";
          if ((comp as GuiTitlebar) != null)
            value = (comp as GuiTitlebar).Text;
          break;
        case "GuiStatusPane":
          propertyName = "Text";
          if ((comp as GuiStatusPane) != null)
            value = (comp as GuiStatusPane).Text;
          break;
        case "GuiComboBox":
          propertyName = "Key";
          if ((comp as GuiComboBox) != null)
            value = (comp as GuiComboBox).Key;
          break;
        case "GuiCheckBox":
          propertyName = "Selected";
          if ((comp as GuiCheckBox) != null)
            value = IsTrue((comp as GuiCheckBox).Selected) ? ValueTrue : ValueFalse;
          break;
        case "GuiRadioButton":
          propertyName = "Selected";
          if ((comp as GuiRadioButton) != null)
            value = IsTrue((comp as GuiRadioButton).Selected) ? ValueTrue : ValueFalse;
          break;
        default:
          propertyName = null;
          break;
      }

      return value;
    }

    /// <summary>
    /// Appends "Class" to the component's Type string and looks the name up in the
    /// Interop.SAPFEWSELib assembly. GuiSplitterShell maps to GuiSplit, and a GuiShell uses its
    /// SubType, so subtype "GridView" gives "GuiGridViewClass". Assembly.GetType returns null when
    /// no such class exists.
    /// </summary>
    private static System.Type GetSapType(GuiComponent comp) {
      var type = comp.Type;
      if (type == "GuiSplitterShell") {
        type = "GuiSplit";
      } else if (type == "GuiShell") {
        type = "Gui" + (comp as GuiShell).SubType;
      }
      var asm = System.Reflection.Assembly.Load("Interop.SAPFEWSELib");
      return asm.GetType("Interop.SAPFEWSELib." + type + "Class");
    }

    /// <summary>
    /// True only when the part after the last dot is exactly IsOnScreen, e.g.
    /// "sid:txtA.IsOnScreen".
    /// </summary>
    public static bool IsOnScreenProperty(string combinedFieldId) {
      string fieldId, propertyName;
      SplitFieldIdAndProperty(combinedFieldId, out fieldId, out propertyName);
      return propertyName == PropertyIsOnScreen;
    }

    /// <summary>
    /// The three ID kinds: "sid:" is a typed short name resolved in the active window, "lid:" a
    /// path resolved by FindById, and "value:" a literal returned as it is.
    /// </summary>
    private const string ShortIdPrefix = "sid:";
    private const string LongIdPrefix = "lid:";
    private const string ValueIdPrefix = "value:";

    private const string PropertyIsOnScreen = "IsOnScreen";
    private const string PropertySelectedRowsData = "SelectedRowsData";
    private const string PropertySelectedColumnsData = "SelectedColumnsData";
    private const string PropertySelectedCellsData = "SelectedCellsData";
    private const string BooleanTypeName = "Bool";
    private const string DataArrayType = "DataArray";

    /// <summary>
    /// One cell value with its index path of one or two parts, either row or row and column. The
    /// public constructors turn int rows and columns into strings for the private one.
    /// </summary>
    public class DataArrayIndexes : ICloneable {
      public string Value { get; set; }

      private readonly string[] _indexes;

      private DataArrayIndexes(string value, string[] indexes) {
        Value = value;
        _indexes = indexes;
      }

      public DataArrayIndexes(string value, int row, int col) : this(value, new[] {row.ToString(), col.ToString()}) {}

      public DataArrayIndexes(string value, int row, string col) : this(value, new[] {row.ToString(), col}) {}

      public DataArrayIndexes(string value, int row) : this(value, new[] {row.ToString()}) {}

      public DataArrayIndexes(string value, string rowId, string col) : this(value, new[] { rowId, col }) { }

      public DataArrayIndexes(string value, string rowId) : this(value, new[] { rowId }) { }

      /// <summary>
      /// Joins the indexes in brackets, so row 3 and column "CARRID" give "[3,CARRID]".
      /// </summary>
      public string IndexExpression {
        get {
          var val = "";
          foreach (var i in Indexes) {
            val += ((val.Length > 0) ? "," : "[");
            val += i;
          }
          val += "]";
          return val;
        }
      }

      /// <summary>
      /// Row 3, column "CARRID" and value "LH" give "[3,CARRID]='LH'".
      /// </summary>
      public override string ToString() {
        return IndexExpression + "='" + Value + "'";
      }

      private string[] Indexes {
        get { return _indexes; }
      }

      /// <summary>
      /// The copy shares the _indexes array, which is never written after construction, so a copy's
      /// Value can change without affecting the original.
      /// </summary>
      public object Clone() {
        return MemberwiseClone();
      }

      /// <summary>
      /// Equality compares the indexes and Value.
      /// </summary>
      private bool Equals(DataArrayIndexes other) {
        // Strings compare ordinally and the index count must match, so [3] differs from
        // [3,CARRID].
        if (Value != other.Value || _indexes.Length != other._indexes.Length)
          return false;
        for (int i = 0; i < _indexes.Length; i++)
          if (_indexes[i] != other._indexes[i])
            return false;
        return true;
      }

      public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj))
          return false;
        if (ReferenceEquals(this, obj))
          return true;
        if (obj.GetType() != typeof(DataArrayIndexes))
          return false;

        return Equals((DataArrayIndexes) obj);
      }

      public override int GetHashCode() {
        Trace.Assert(false);
        return 0;
      }

      public static bool operator ==(DataArrayIndexes left, DataArrayIndexes right) {
        return Equals(left, right);
      }

      public static bool operator !=(DataArrayIndexes left, DataArrayIndexes right) {
        return !Equals(left, right);
      }
    }

    /// <summary>
    /// List of indexed values produced by the selection readers. ToString joins "[row,col]=value"
    /// pairs with commas and prints "&lt;null&gt;" for a null value, without the quotes
    /// DataArrayIndexes.ToString adds.
    /// </summary>
    public class DataArray : List<DataArrayIndexes>, ICloneable {
      public override string ToString() {
        var str = "";
        foreach (var kv in this) {
          if (str.Length > 0)
            str += ",";
          str += kv.IndexExpression;
          str += "=";
          str += kv.Value ?? "<null>";
        }
        return str;
      }

      /// <summary>
      /// Clones every entry, so changing a Value in the copy leaves the original untouched.
      /// </summary>
      public object Clone() {
        var res = new DataArray();
        foreach (var kv in this)
          res.Add(kv.Clone() as DataArrayIndexes);
        return res;
      }

      /// <summary>
      /// Arrays are equal when their entries have equal indexes and values in the same order.
      /// </summary>
      private bool Equals(IList<DataArrayIndexes> other) {
        if (Count != other.Count)
          return false;
        for (int i = 0; i < Count; i++) {
          if (!(this[i].Equals(other[i])))
            return false;
        }
        return true;
      }

      /// <summary>
      /// Unlike ExtractedValue, instances of subclasses of DataArray pass this type check.
      /// </summary>
      public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj))
          return false;
        if (ReferenceEquals(this, obj))
          return true;
        if (!(obj is DataArray))
          return false;

        return Equals(obj as DataArray);
      }

      public override int GetHashCode() {
        Trace.Assert(false);
        return 0;
      }
    }

    /// <summary>
    /// _index is the position in table.Columns, _visibleIndex the position among a row's scripting
    /// cells, and _visible whether row 0 exposed a cell for the column.
    /// </summary>
    private class ColInfo {
      public readonly int _index;
      public readonly int _visibleIndex;
      public readonly bool _visible;

      public ColInfo(int index, int visibleIndex, bool visible) {
        _index = index;
        _visible = visible;
        _visibleIndex = visibleIndex;
      }
    }
    private class ColumnIdToIndexDict : Dictionary<string, ColInfo> {
    }
    /// <summary>
    /// Holds the column map of only the most recent table; a request for another program, screen or
    /// table replaces it.
    /// </summary>
    private static KeyValuePair<string, ColumnIdToIndexDict> _cachedColumnIndexAndNames = new KeyValuePair<string, ColumnIdToIndexDict>("",null);

    /// <summary>
    /// Produced by MarshalObjectToString, so ValueTrue is "X" and ValueFalse an empty string, the
    /// same texts booleans get everywhere else in this class.
    /// </summary>
    private static readonly string ValueTrue = MarshalObjectToString(true);
    public static readonly string ValueFalse = MarshalObjectToString(false);

    /// <summary>
    /// Used by GetObjectTreeCompressed when the caller gives no property list or no excluded types.
    /// </summary>
    private static readonly string[] DefaultPropList = new[] { "Id", "Text", "Selected", "Type", "Tooltip", "Changeable", "LeftLabel", "RightLabel" };
    private static readonly string[] DefaultExcludedComponentList = new[] { "GuiToolbar", "GuiMenubar" };
  }
}
