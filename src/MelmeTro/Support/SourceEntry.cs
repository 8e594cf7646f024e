namespace MelmeTro.Support {
  /// <summary>
  /// A named source that SourceRegistry keeps; Loaded tells whether it is loaded.
  /// </summary>
  class SourceEntry {
    internal bool Loaded;
    }
}
