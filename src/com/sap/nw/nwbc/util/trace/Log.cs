/*
 * Sends each message to System.Diagnostics.Trace.WriteLine with the level as its category, so a
 * listener prints it as, say, "Warning: text". Debug and Error join their parts with
 * string.Concat, and the exception overloads use the exception's ToString, which includes the
 * stack trace. Log<T> puts the ambit type's name before the message and then goes through
 * Log.Verbose.
 */
using System;
using com.sap.nw.nwbc.util.trace.ambit;
using Trace = System.Diagnostics.Trace;

namespace com.sap.nw.nwbc.util.trace {

  /// <summary>
  /// Writes one line per call, with its level, to System.Diagnostics.Trace.
  /// </summary>
  public static class Log {
    public static void Verbose(string message) {
      Write("Verbose", message);
    }

    public static void Debug(params object[] parts) {
      Write("Debug", string.Concat(parts));
    }

    public static void Warn(string message) {
      Write("Warning", message);
    }

    public static void Warn(Exception ex) {
      Write("Warning", ex.ToString());
    }

    public static void Error(params object[] parts) {
      Write("Error", string.Concat(parts));
    }

    public static void LogException(Exception ex, string message) {
      Write("Error", message + ": " + ex);
    }

    private static void Write(string level, string message) {
      Trace.WriteLine(message, level);
    }
  }

  /// <summary>
  /// Log lines named by the ambit T.
  /// </summary>
  public static class Log<T> where T : Ambit {
    public static void Verbose(string message) {
      // typeof(T).Name has no namespace or declaring type, so Log<Ambits.SapGui>.Verbose("enter")
      // writes "SapGui: enter" at level Verbose.
      Log.Verbose(typeof(T).Name + ": " + message);
    }
  }
}
