using System;
using System.IO;
using System.Reflection;
using MelmeTro;

namespace MelmeTro.Support {
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	/// <summary> This class manages the connections to the various backend data sources. This function is specific
	/// 		to each application provider.
	///</summary>
	//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

	public class EngineProxy {
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		// This flag determines whether the engine is called through reflection.
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		bool isExternal = true;
		
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		// The engine object and its type, used to call the engine methods.
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		Type engineType = null;	
		object engine = null;		
		string appRoot = null;
		string appBin = null;

		public EngineProxy(ProfileRequest engine) {
			this.engine = engine;
			this.isExternal = false;
		}
		
		public EngineProxy(string root, string binPath) {
			this.appRoot = root;
			this.appBin = binPath;
			this.isExternal = true;

			Assembly assembly = null;
			try {
				// The engine assembly is loaded from binPath. If loading, finding the type or
				// constructing it fails, the failure is swallowed and the code falls back to
				// ProfileRequest.
				assembly = Assembly.LoadFrom(Path.Combine(binPath, "MelmeTro.Engine.dll"));
				this.engineType = assembly.GetType("MelmeTro.MIRORELEngine");
				if (this.engineType != null) {
					// The engine constructor is called with (root, binPath), so the engine must
					// have a public constructor taking those two arguments.
					this.engine = this.engineType.InvokeMember("", (BindingFlags.Instance | BindingFlags.CreateInstance | BindingFlags.Public), null, null, new object[] {root, binPath});
				}
			}
			catch (Exception) { }
			
			if( this.engine == null ) {
			  this.engine = new ProfileRequest(root, binPath);
			  // With the fallback, isExternal is still true, so later calls still go through
			  // reflection on ProfileRequest; the method names used must therefore exist on that
			  // type.
			  this.engineType = typeof(ProfileRequest);
			}
		}

		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>This method creates a new item object of the type expected by the attached engine.</summary>
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		public MIRORELItem CreateItem() {
			MIRORELItem item;
			// Direct calls are made only when the proxy was built with an existing ProfileRequest.
			// Every other case uses reflection by member name.
			if( this.isExternal || !(this.engine is ProfileRequest) )
				item = (MIRORELItem)this.engineType.InvokeMember("CreateItem", (BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public), null, this.engine, null);
			else
				item = ( (ProfileRequest)this.engine).CreateItem();
			return item;
		}

		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>This method gets a new context.</summary>
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		public MIRORELContext GetContext() {
			MIRORELContext context;
			if( this.isExternal || !(this.engine is ProfileRequest) ) {
				context = (MIRORELContext)this.engineType.InvokeMember("GetContext", (BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public), null, this.engine, null);
			} else {
				context = ( (ProfileRequest)this.engine).GetContext();
			}

			return context;
		}

		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>This method tells the provider to begin a end-to-end operation.</summary>
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		public void Call(string operation) {
			if( this.isExternal || !(this.engine is ProfileRequest) ) {
				object[] args = new object[] { operation };
				// Any exception the engine throws here comes back wrapped in a
				// TargetInvocationException.
				this.engineType.InvokeMember("Call", (BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public), null, this.engine, args);
			} else {
				( (ProfileRequest)this.engine).Call(operation);
			}
		}

		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>This method sets the provider's input for an operation.</summary>
		//////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		public void SetInput(MIRORELItem input) {
			if( this.isExternal || !(this.engine is ProfileRequest) ) {
				object[] args = new object[] { input };
				this.engineType.InvokeMember("SetInput", (BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public), null, this.engine, args);
			} else {
				( (ProfileRequest)this.engine).SetInput(input);
			}
		}
	} // End of class EngineProxy.
} // End of namespace MelmeTro.Support.
