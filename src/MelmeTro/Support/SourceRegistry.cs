/*
 * Looks up sources by lowercased name; an unknown name reports not loaded, otherwise the entry's
 * Loaded flag.
 */
using System;

namespace MelmeTro.Support {
  class SourceRegistry {
    private CellKindMap<string, SourceEntry> sources = new CellKindMap<string, SourceEntry>();

    public bool IsLoaded(string name) {
      var entry = this.sources.Get(name.ToLower());
      if (entry != null) {
        return entry.Loaded;
        }
      return false;
      }
    }
}
