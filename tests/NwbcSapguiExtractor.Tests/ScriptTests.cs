/*
 * Checks the extractor's script runner, its compressed JSON object tree and the assembly's
 * patch-level attribute against a host of one connection, one session and one main window.
 * Failures are checked in two steps: the expected exception must come out, and a TraceLines
 * listener must have caught the error line written to Trace before it was rethrown.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.sapgui_com.api;
using Interop.SAPFEWSELib;
using NwbcSapguiExtractor.Attributes;
using Xunit;

namespace NwbcSapguiExtractor.Tests {

  /// <summary>
  /// Guided scripts, the compressed object tree and the assembly's patch level.
  /// </summary>
  public class ScriptTests {
    /// <summary>
    /// xUnit builds a new instance of the class for each fact, so every test gets a host of its own
    /// and objects added in one test never show up in another.
    /// </summary>
    private readonly Host _host = new Host();

    [Fact]
    public void RunScriptHandsTextFlagsAndParametersToTheSessionAndReturnsItsResult() {
      object executionInfo;
      // The two flags land on ScriptPromptUser (false) and ScriptExecuteAsFunction (true), and the
      // session's reply to "return parameters;" is the "LH" passed in, which comes back as the
      // result and also appears in executionInfo as "parameters=LH".
      var result = SapguiExtractor.RunScript(_host._session, "return parameters;", out executionInfo, false, true, "LH");

      Assert.Equal("LH", result);
      Assert.Equal("return parameters;", _host._session.ScriptText);
      Assert.False(_host._session.ScriptPromptUser);
      Assert.True(_host._session.ScriptExecuteAsFunction);
      Assert.Equal("LH", _host._session.ScriptParameters);
      Assert.Contains("parameters=LH", (string) executionInfo);

      // Called with the text alone, the defaults turn prompting on and clear the parameters, so
      // nothing from the first call carries over.
      SapguiExtractor.RunScript(_host._session, "other", out executionInfo);
      Assert.True(_host._session.ScriptPromptUser);
      Assert.Null(_host._session.ScriptParameters);
    }

    [Fact]
    public void RunScriptLogsAndRethrowsAFailure() {
      using (var trace = new TraceLines()) {
        object executionInfo;
        // The application object is passed where a session is expected; the call fails with
        // NullReferenceException, and the error line must be traced before that same exception
        // reaches the caller.
        Assert.Throws<NullReferenceException>(() => SapguiExtractor.RunScript(_host._app, "text", out executionInfo));
        Assert.Contains(trace._lines, l => l.StartsWith("Error: Failed to RunGuidedScript"));
      }
    }

    [Fact]
    public void GetObjectTreeCompressedGivesTheTreeUnderTheRootWithDefaultsFilledIn() {
      // The toolbar sits beside the user area under the window, so the default call, which is
      // rooted at the user area, must leave it and its button out.
      _host._window.Add(new GuiContainerClass("GuiToolbar", "tbar[0]", "tbar")).Add(new GuiButtonClass("SAVE", "Save"));
      _host._userArea.Add(new GuiTextFieldClass("NAME", "Smith"));
      _host._userArea.Add(new GuiCheckBoxClass("VIP", true));

      // With no root given the tree starts at the user area, and a property a node lacks is left
      // out rather than written as null: the checkbox has no Text, and the text field has no
      // Selected.
      Assert.Equal("{\"Id\":\"/app/con[0]/ses[0]/wnd[0]/usr\",\"Type\":\"GuiUserArea\",\"children\":["
                   + "{\"Id\":\"/app/con[0]/ses[0]/wnd[0]/usr/txtNAME\",\"Text\":\"Smith\",\"Type\":\"GuiTextField\"},"
                   + "{\"Id\":\"/app/con[0]/ses[0]/wnd[0]/usr/chkVIP\",\"Selected\":true,\"Type\":\"GuiCheckBox\"}]}",
                   SapguiExtractor.GetObjectTreeCompressed(_host._session));
      // Rooted at wnd[0] with only Type requested, excluding GuiToolbar drops the toolbar together
      // with its button, and excluding GuiCheckBox leaves the text field as the only child of the
      // user area.
      Assert.Equal("{\"Type\":\"GuiMainWindow\",\"children\":[{\"Type\":\"GuiUserArea\",\"children\":[{\"Type\":\"GuiTextField\"}]}]}",
                   SapguiExtractor.GetObjectTreeCompressed(_host._session, "wnd[0]", new[] {"Type"}, new[] {"GuiToolbar", "GuiCheckBox"}));
      // A null property list falls back to the default properties, so the button's Text comes back
      // while the excluded user area is gone.
      Assert.Contains("\"Text\":\"Save\"", SapguiExtractor.GetObjectTreeCompressed(_host._session, "wnd[0]", null, new[] {"GuiUserArea"}));
      // Given the application instead of a session, the call returns null rather than throwing.
      Assert.Null(SapguiExtractor.GetObjectTreeCompressed(_host._app));
    }

    [Fact]
    public void GetObjectTreeCompressedLogsAndRethrowsAnUnknownRoot() {
      using (var trace = new TraceLines()) {
        // Only wnd[0] exists, so looking up wnd[1] as the root throws COMException, which is
        // logged and then rethrown.
        Assert.Throws<COMException>(() => SapguiExtractor.GetObjectTreeCompressed(_host._session, "wnd[1]"));
        Assert.Contains(trace._lines, l => l.StartsWith("Error: Failed to execute GetObjectTreeCompressed"));
      }
    }

    [Fact]
    public void TheAssemblyCarriesItsPatchLevel() {
      var attribute = typeof(SapguiExtractor).Assembly.GetCustomAttribute<AssemblyPatchLevelAttribute>();

      Assert.Equal("0", attribute.PatchLevel);
    }
  }
}
