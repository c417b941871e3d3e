// Stand-in for the scripting host's running object table (ROT) interop. The real one is a COM
// wrapper around the Windows ROT; this one keeps the entries of this process in a table, which
// the host's side fills with Register and empties with Revoke.
using System.Collections.Generic;
using System.Linq;

namespace Interop.SapROTWr {

  public interface ISapROTWrapper {
    object GetROTEntry(string name);
  }

  public class CSapROTWrapperClass : ISapROTWrapper {
    private static readonly Dictionary<string, object> Entries = new Dictionary<string, object>();

    public static void Register(string name, object entry) {
      lock (Entries)
        Entries[name] = entry;
    }

    public static void Revoke(string name) {
      lock (Entries)
        Entries.Remove(name);
    }

    /// <summary>
    /// The entry registered under a name that starts with <paramref name="name"/>, else null.
    /// </summary>
    public object GetROTEntry(string name) {
      lock (Entries)
        return Entries.Where(e => e.Key.StartsWith(name)).Select(e => e.Value).FirstOrDefault();
    }
  }
}
