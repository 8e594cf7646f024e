/*
 * A mutable occurrence counter that starts at 1.
 */
namespace MelmeTro.Support {

	internal sealed class PropertyCounter {

		public int Index = 1;

		public void Increment() {
		Index++;
		}
	}
}
