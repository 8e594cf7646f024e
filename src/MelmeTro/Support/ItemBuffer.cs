/*
 * Plain field holder bundling a label, text, column data and a cached query item.
 */
namespace MelmeTro.Support {
  internal sealed class ItemBuffer {
    public string Label;
    public string Text;
    public ColumnSet Data;
    public CachedQueryItem Cache;
  }
}
