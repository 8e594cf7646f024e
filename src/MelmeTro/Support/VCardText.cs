/*
 * Null-tolerant text helpers in which whitespace-only counts as blank and null converts to empty
 * text.
 */
namespace MelmeTro.Support {

	internal sealed class VCardText {
	
	  public static bool IsBlank(string s) {
		return s == null || s.Trim().Equals("");
	  }
 
	  public static string ToText(object s) { 
		return s == null ? "" : s.ToString();
	  }
	}
}
