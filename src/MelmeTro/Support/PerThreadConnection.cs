using System;
using MelmeTro;

namespace MelmeTro.Support {
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	// This class represents a connection that is cached per thread.
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

	internal sealed class PerThreadConnection : CacheConnection {
		public PerThreadConnection(String location, String appRoot, String appBin)
            : base(location, appRoot, appBin)
        {
		}

		/// <summary>
		/// The state is cleared by releasing resources, so the cached instance is kept while what
		/// it holds is freed.
		/// </summary>
		protected internal override void ClearState() {
			this.ReleaseResources();
		}
	} // End of class PerThreadConnection.
} // End of namespace MelmeTro.Support.
