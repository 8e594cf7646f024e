/*
 * Signs a script and emits it as one list item. The text comes from the data input or else from
 * the named file. It is loaded into a script loader and signed with the key, the signature type
 * and the optional extra data. The hash, its semantic and the signed text are then set as outputs.
 */
namespace MelmeTro.BeldeVio {

	public class SignScript : MIRORELOperation {

	  /// <summary>
	  /// Hold the inputs of the current Exec call and are overwritten on each run.
	  /// </summary>
	  string data, file;
	  MIRORELContext ctx = null;
	
	  public string Info() {
		return "<mirorel:info desc='Adds a digital signature to the MIRORELScript.' treatas='list'>" +
	  MelmeTro.Support.InfoHelper.NamespaceInfo +
	   "<input name=key desc='The key used to be used to sign.' req='true'/>" +
		"<input name=sigtype desc='The type of the signature.' def='hash-exact'/>" +
		"<input name=file desc='The filename of the script. If data is specified the filename is ignored.'/>" +
		"<input name=data desc='The data to be signed.'/>" +
		"<input name=other desc='Other data (like time stamp etc.) included in the signature.'/>" +
		"<output name=data desc='The signed script.'/>" +
		"<output name=hash desc='The hash computed for the script.'/>" +
		"</mirorel:info>";
	  }

	  public void Exec(MIRORELContext ctx) {
		this.ctx = ctx;
		string sigtype = ctx.GetInput("sigtype");
		data = ctx.GetInput("data");
		file = ctx.GetInput("file");
		string key = ctx.GetInput("key");
		string other = ctx.GetInput("other");

		// When data is given, file is ignored. Supplying neither is an error.
		if (data == null && file == null) {
			throw new MIRORELException("mirorelSignScript", "Either data or file must be specified to sign a script.");
		}

		if (data == null && file != null) {
			data = MelmeTro.Support.FeedHelper.ReadFile(ctx, file);
		}

		MelmeTro.Support.ScriptLoader loader = new MelmeTro.Support.ScriptLoader(null);
		// Loading must come before Sign. The hash and header are read only after Sign has run.
		loader.Load(null, null, data, null, null);
		string signedScript = loader.Sign(sigtype, key, other);
		// Each call pushes exactly one item, carrying hash, hashsemantic and the signed data.
		ctx.SetOutput("hash", loader.GetHash());
		ctx.SetOutput("hashsemantic", loader.header.GetHashSemantic());
		ctx.SetOutput("data", signedScript);
		ctx.PushItem();
	  }
	}
}
