using System;
using System.Runtime.InteropServices;
using System.Security;

namespace com.sap.nw.nwbc.util {

  public static class SecureStringExtensions {
    /// <summary>
    /// Returns the plain text of a secure string. The unmanaged copy is zeroed and freed again.
    /// </summary>
    public static string AsString(this SecureString secureString) {
      var ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
      try {
        return Marshal.PtrToStringUni(ptr);
      } finally {
        Marshal.ZeroFreeGlobalAllocUnicode(ptr);
      }
    }
  }
}
