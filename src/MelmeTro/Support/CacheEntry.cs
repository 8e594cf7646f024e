namespace MelmeTro.Support {
  ///<summary>Represents the item in memory version of our caching table.</summary>
  internal class CacheEntry {
    long created;
    int lifetime; 

    #region Constructors

    ///<summary>Our only constructor, takes in the value of lifetime.</summary> 
    public CacheEntry(int lifetimeInSecs) {
      // Clock values are compared in milliseconds, so lifetimes in seconds are scaled by 1000.
      this.created = Clock.GetMilliseconds();
      this.lifetime = lifetimeInSecs;
      }

    #endregion

    #region Methods

    public bool IsExpired() {
      var now = Clock.GetMilliseconds();
      // Expired only strictly after the lifetime: a 60 s entry is still fresh at exactly 60000 ms.
      if ((now - this.created) > (this.lifetime * 1000)) {
        return true;
        }
      return false;
      }

    public bool IsExpiredAfter(int spanInSecs) {
      var now = Clock.GetMilliseconds();
      if ((now - this.created) > (spanInSecs * 1000)) {
        return true;
        }
      return false;
      }
    #endregion
    }
}
