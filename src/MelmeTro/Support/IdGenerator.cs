using System;

namespace MelmeTro.Support {
  internal class IdGenerator {

    #region Methods

    //Generate a "random" string(Hash code)
    static public string NewId() {
      // Only a 32-bit hash of a GUID, as hex, so two ids can collide.
      return System.Guid.NewGuid().GetHashCode().ToString("x");
      }
    #endregion
    }
}
