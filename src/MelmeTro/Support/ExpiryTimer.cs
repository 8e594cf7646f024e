using System.Threading;

namespace MelmeTro.Support {
  ///<summary>Represents the timer entity used to monitor the caching table. Will look for expired items.</summary>  
  internal class ExpiryTimer {
    QueryCache cache; 
    System.Threading.Timer timer = null;

    #region Constructors
    /// <summary>
    /// Creates a timer for the given cache.
    /// </summary>
    public ExpiryTimer(QueryCache owner) {
      this.cache = owner; 
      }

    #endregion

    #region Methods

    public void Start() {
      // Already started
      if (this.timer != null) {
        return;
        }
      // ok lets start it then
      this.timer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnTick), null, 0, 15000);
      }

    private void RemoveExpired() {
      string[] keys = this.cache.GetEntryNames(); 
      // This runs on a pool thread without the cache lock, so an entry can vanish between listing
      // and lookup; such an entry is skipped.
      for (int i=0; i<keys.Length; i++) {
        string itemName = keys[i];
        CacheEntry entry = this.cache.GetEntry(itemName);
        if (entry != null && entry.IsExpired()) {
          this.cache.Invalidate(itemName); 
          }
        }
      }

    public void Stop() {
      if (this.timer != null) {
        this.timer.Dispose(); 
        }
      this.timer = null; 
      }

    private void OnTick(object state) {
      this.RemoveExpired(); 
      }
    #endregion
    }
}
