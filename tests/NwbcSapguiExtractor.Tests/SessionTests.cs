/*
 * Covers attaching and finding sessions: Init looks up a scripting engine registered in the
 * running object table, FindSession searches that attached engine by main-window handle, and Exit
 * drops the engine again. This attach state is static, so both the constructor and Dispose call
 * Exit, and Dispose also revokes both registration names so no engine outlives its test.
 * GetSessions and FindSessionEx take an engine directly and are checked on hosts that are never
 * registered.
 */
using System;
using System.Linq;
using System.Security;
using com.sap.nw.nwbc.sapgui_com.api;
using Interop.SAPFEWSELib;
using Interop.SapROTWr;
using Xunit;

namespace NwbcSapguiExtractor.Tests {

  /// <summary>
  /// Attach and detach, list the sessions, find the session of a main window.
  /// </summary>
  public class SessionTests : IDisposable {
    /// <summary>
    /// The registration name a host with a one-time key uses; the same name is passed to Init to
    /// ask for that engine.
    /// </summary>
    private const string SecureRotName = "SECURE_ROT_4711";

    public SessionTests() {
      // Clears any attachment left behind by an earlier test before this one registers its own
      // hosts.
      SapguiExtractor.Exit();
    }

    public void Dispose() {
      SapguiExtractor.Exit();
      // Without these revokes, a later Init or GetScriptingEngine could still find this test's
      // hosts.
      CSapROTWrapperClass.Revoke("SAPGUISERVER");
      CSapROTWrapperClass.Revoke(SecureRotName);
    }

    /// <summary>
    /// Init takes its key as a SecureString, so the plain text is copied into one a character at a
    /// time.
    /// </summary>
    private static SecureString Secure(string text) {
      var secure = new SecureString();
      foreach (var c in text)
        secure.AppendChar(c);
      return secure;
    }

    [Fact]
    public void InitAttachesToTheServerEngineAndExitLetsALaterInitAttachAgain() {
      var first = new Host(handle: 0x10).Register("SAPGUISERVER");
      // Asking for "SAPGUI" returns the application registered under "SAPGUISERVER".
      Assert.Same(first._app, SapguiExtractor.GetScriptingEngine("SAPGUI"));

      // With no name and no key, Init attaches to the engine registered as SAPGUISERVER.
      SapguiExtractor.Init(null, null);
      Assert.Same(first._session, SapguiExtractor.FindSession(new IntPtr(0x10)));

      SapguiExtractor.Exit();
      // Once detached, FindSession returns null instead of throwing.
      Assert.Null(SapguiExtractor.FindSession(new IntPtr(0x10)));

      var second = new Host(handle: 0x20).Register("SAPGUISERVER");
      // The second host registers under the same name, and a fresh Init attaches to it, not to the
      // first one.
      SapguiExtractor.Init(null, null);
      Assert.Same(second._session, SapguiExtractor.FindSession(new IntPtr(0x20)));
    }

    [Fact]
    public void InitWithRotNameAndMatchingKeyTakesTheSecureEngine() {
      new Host(handle: 0x10).Register("SAPGUISERVER");
      var secure = new Host(handle: 0x20, oneTimeKey: "key-1").Register(SecureRotName);

      // Both engines are registered, but the name together with the matching key selects the
      // secure one, so the other host's window 0x10 is not found.
      SapguiExtractor.Init(SecureRotName, Secure("key-1"));

      Assert.Same(secure._session, SapguiExtractor.FindSession(new IntPtr(0x20)));
      Assert.Null(SapguiExtractor.FindSession(new IntPtr(0x10)));
    }

    [Fact]
    public void InitWithoutHostOrWithARefusedKeyOnlyWarnsAndLeavesTheLibraryUnattached() {
      using (var trace = new TraceLines()) {
        // With nothing registered, Init only writes a warning and returns, yet GetScriptingEngine
        // does throw SapguiNotStartedException.
        SapguiExtractor.Init(null, null);
        Assert.Contains(trace._lines, l => l.StartsWith("Warning: ") && l.Contains("SAPGUI is not started"));
        Assert.Null(SapguiExtractor.FindSession(new IntPtr(0x100)));
        Assert.Throws<SapguiExtractor.SapguiNotStartedException>(() => SapguiExtractor.GetScriptingEngine("SAPGUISERVER"));

        new Host(oneTimeKey: "key-1").Register(SecureRotName);
        trace._lines.Clear();
        // A key that does not match also ends in a warning, asking for a SAPGUI update, and the
        // library stays unattached.
        SapguiExtractor.Init(SecureRotName, Secure("wrong"));
        Assert.Contains(trace._lines, l => l.StartsWith("Warning: ") && l.Contains("Please update SAPGUI."));
        Assert.Null(SapguiExtractor.FindSession(new IntPtr(0x100)));
      }
    }

    [Fact]
    public void GetSessionsListsEachSessionWithItsTitleAndConnection() {
      var host = new Host("Create Order");
      var second = host._connection.Add(new GuiSessionClass(1));
      second.Add(new GuiMainWindowClass(0, "Display Order", 0x200));

      // Produces one entry per session in connection order, and each title is taken from that
      // session's main window.
      var sessions = SapguiExtractor.GetSessions(host._app);

      Assert.Equal(new[] {"Create Order", "Display Order"}, sessions.Select(s => s.Title));
      Assert.Equal(new GuiSession[] {host._session, second}, sessions.Select(s => s.Session));
      Assert.All(sessions, s => Assert.Equal("Test system", s.ConnectionDescription));
      Assert.All(sessions, s => Assert.False(s.DisabledByServer));
    }

    [Fact]
    public void GetSessionsGivesAPlaceholderForAConnectionDisabledByItsServerAndRejectsOtherEngines() {
      var host = new Host();
      var disabled = host._app.Add(new GuiConnectionClass(1, "Locked system"));
      disabled.DisabledByServer = true;
      disabled.Add(new GuiSessionClass(0));

      // The disabled connection yields a single entry with a null session and its own description;
      // its session is not listed, so the count is 2.
      var sessions = SapguiExtractor.GetSessions(host._app);

      Assert.Equal(2, sessions.Count);
      Assert.Null(sessions[1].Session);
      Assert.True(sessions[1].DisabledByServer);
      Assert.Equal("Locked system", sessions[1].ConnectionDescription);
      // A null engine throws ArgumentNullException, while a session passed in place of an
      // application throws ArgumentException.
      Assert.Throws<ArgumentNullException>(() => SapguiExtractor.GetSessions(null));
      Assert.Throws<ArgumentException>(() => SapguiExtractor.GetSessions(host._session));
    }

    [Fact]
    public void FindSessionExReturnsTheSessionWhoseMainWindowHasTheHandle() {
      var host = new Host(handle: 0x100);
      var second = host._connection.Add(new GuiSessionClass(1));
      second.Add(new GuiMainWindowClass(0, "Second", 0x200));

      // The handle picks the session whose main window has it; an unknown handle or a null engine
      // gives null.
      Assert.Same(second, SapguiExtractor.FindSessionEx(host._app, new IntPtr(0x200)));
      Assert.Same(host._session, SapguiExtractor.FindSessionEx(host._app, new IntPtr(0x100)));
      Assert.Null(SapguiExtractor.FindSessionEx(host._app, new IntPtr(0x300)));
      Assert.Null(SapguiExtractor.FindSessionEx(null, new IntPtr(0x100)));
    }

    [Fact]
    public void FindSessionExPassesBusySessionsOver() {
      var host = new Host(handle: 0x100);
      // A nonzero Busy value makes the session be skipped, so even a matching handle finds
      // nothing.
      host._session.Busy = 1;

      Assert.Null(SapguiExtractor.FindSessionEx(host._app, new IntPtr(0x100)));
    }

    [Fact]
    public void FindSessionExThrowsWhenNothingMatchesWhileAConnectionIsDisabledByItsServer() {
      var host = new Host(handle: 0x100);
      host._app.Add(new GuiConnectionClass(1, "Locked system")).DisabledByServer = true;

      Assert.Same(host._session, SapguiExtractor.FindSessionEx(host._app, new IntPtr(0x100)));
      // A disabled connection changes only the case where nothing matches: instead of null,
      // ServerSettingsException is thrown.
      Assert.Throws<SapguiExtractor.ServerSettingsException>(() => SapguiExtractor.FindSessionEx(host._app, new IntPtr(0x300)));
    }
  }
}
