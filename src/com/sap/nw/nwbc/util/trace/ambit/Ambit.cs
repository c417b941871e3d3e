namespace com.sap.nw.nwbc.util.trace.ambit {

  /// <summary>
  /// An area of the program that trace lines are named by, e.g. Log&lt;Ambits.SapGui&gt;.
  /// </summary>
  public abstract class Ambit {}

  public static class Ambits {
    public class SapGui : Ambit {}
  }
}
