using System;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.util.trace {

  /// <summary>
  /// Traces a region: a verbose line on entry, and one on leaving with the elapsed time.
  /// Use as <c>using (new Footprint&lt;MyAmbit&gt;()) { ... }</c>.
  /// </summary>
  public sealed class Footprint<T> : IDisposable where T : Ambit {
    private readonly Stopwatch _watch = Stopwatch.StartNew();

    public Footprint() {
      Log<T>.Verbose("enter");
    }

    public void Dispose() {
      Log<T>.Verbose("leave after " + _watch.ElapsedMilliseconds + " ms");
    }
  }
}
