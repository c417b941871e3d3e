using System;
using System.Collections.Generic;
using System.Diagnostics;
using com.sap.nw.nwbc.sapgui_com.api;
using Interop.SAPFEWSELib;
using Interop.SapROTWr;

namespace NwbcSapguiExtractor.Example {

  /// <summary>
  /// Does the host's part on the stand-in host (stubs/), then the caller's part through
  /// SapguiExtractor, printing each result.
  /// </summary>
  public static class Program {
    public static void Main() {
      Trace.Listeners.Add(new ConsoleTraceListener());

      // The host's part: one application in the ROT, with one connection, one session and a
      // main window holding a text field, a check box and a grid view with two selected rows.
      var app = new GuiApplicationClass();
      var session = app.Add(new GuiConnectionClass(0, "Example system")).Add(new GuiSessionClass(0));
      var usr = session.Add(new GuiMainWindowClass(0, "Flight Bookings", 0x1001)).Add(new GuiContainerClass("GuiUserArea", "usr", "usr"));
      usr.Add(new GuiTextFieldClass("CARRID", "LH"));
      usr.Add(new GuiCheckBoxClass("ONLYFREE", true));
      var grid = usr.Add(new GuiCustomControlClass("FLIGHTS")).Add(new GuiContainerShellClass()).Add(new GuiGridViewClass("CONNID", "FLDATE"));
      grid.AddRow("0400", "2026-12-20");
      grid.AddRow("0402", "2026-12-21");
      grid.AddRow("2402", "2026-12-22");
      grid.SelectedRows = "0,2";
      CSapROTWrapperClass.Register("SAPGUISERVER", app);

      // The caller's part.
      SapguiExtractor.Init(null, null);
      foreach (var data in SapguiExtractor.GetSessions(SapguiExtractor.GetScriptingEngine("SAPGUISERVER")))
        Console.WriteLine("GetSessions: " + data.Title + " (" + data.ConnectionDescription + ")");

      var found = SapguiExtractor.FindSession(new IntPtr(0x1001)) as GuiSession;
      Console.WriteLine("FindSession: " + (found != null ? found.Id : "none"));
      Console.WriteLine("ReadFieldValue sid:txtCARRID: " + SapguiExtractor.ReadFieldValue(found, "sid:txtCARRID"));
      var rows = SapguiExtractor.ReadFieldValues(found, "sid:cntlFLIGHTS/shell", new List<string> {"SelectedRowsData[CONNID]"});
      Console.WriteLine("ReadFieldValues SelectedRowsData[CONNID]: " + rows[0]);

      string defPropName;
      var props = SapguiExtractor.GetPropertyList(found, "sid:txtCARRID", true, out defPropName);
      Console.WriteLine("GetPropertyList sid:txtCARRID (default property " + defPropName + "):");
      foreach (var prop in props)
        Console.WriteLine("  " + prop);

      object executionInfo;
      var result = SapguiExtractor.RunScript(found, "return parameters;", out executionInfo, false, true, "LH 0400");
      Console.WriteLine("RunScript: " + result + " (" + executionInfo + ")");
      Console.WriteLine("GetObjectTreeCompressed: " + SapguiExtractor.GetObjectTreeCompressed(found));

      SapguiExtractor.Exit();
      CSapROTWrapperClass.Revoke("SAPGUISERVER");
    }
  }
}
