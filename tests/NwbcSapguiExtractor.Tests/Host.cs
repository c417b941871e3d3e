using System;
using System.Collections.Generic;
using System.Diagnostics;
using Interop.SAPFEWSELib;
using Interop.SapROTWr;
using Xunit;

// Init/Exit, the ROT and the column cache are static: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NwbcSapguiExtractor.Tests {

  /// <summary>
  /// Sets a screen up on the stand-in host: an application with one connection, one session and a
  /// main window with a user area, as the host program shows it.
  /// </summary>
  internal class Host {
    public readonly GuiApplicationClass _app;
    public readonly GuiConnectionClass _connection;
    public readonly GuiSessionClass _session;
    public readonly GuiMainWindowClass _window;
    public readonly GuiContainerClass _userArea;

    public Host(string title = "Main", int handle = 0x100, string oneTimeKey = null) {
      _app = new GuiApplicationClass(oneTimeKey);
      _connection = _app.Add(new GuiConnectionClass(0, "Test system"));
      _session = _connection.Add(new GuiSessionClass(0));
      _session.Info.Program = "SAPLTEST";
      _session.Info.ScreenNumber = 100;
      _window = _session.Add(new GuiMainWindowClass(0, title, handle));
      _userArea = _window.Add(new GuiContainerClass("GuiUserArea", "usr", "usr"));
    }

    public Host Register(string rotName) {
      CSapROTWrapperClass.Register(rotName, _app);
      return this;
    }
  }

  /// <summary>
  /// Collects the lines written to System.Diagnostics.Trace while it is open.
  /// </summary>
  internal sealed class TraceLines : TraceListener {
    public readonly List<string> _lines = new List<string>();

    public TraceLines() {
      Trace.Listeners.Add(this);
    }

    public override void Write(string message) {
      _lines.Add(message);
    }

    public override void WriteLine(string message) {
      _lines.Add(message);
    }

    protected override void Dispose(bool disposing) {
      Trace.Listeners.Remove(this);
      base.Dispose(disposing);
    }
  }
}
