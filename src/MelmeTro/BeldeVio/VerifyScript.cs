/*
 * Checks the signature of a script. It takes the script text from the data input or, when that is
 * absent, reads it from the named file. It loads the text into a ScriptLoader and asks the loader
 * to verify it against the certificate input. An exception thrown during verification becomes a
 * FAILURE result with a formatted reason. In both cases result and reason are set and one item is
 * pushed.
 */
using System;

namespace MelmeTro.BeldeVio {

	public class VerifyScript : MIRORELOperation {

	  /// <summary>
	  /// These are filled from the inputs on each Exec call, and data may then be replaced by the
	  /// file's contents.
	  /// </summary>
	  string data, file;
	  MIRORELContext ctx = null;
	
	  public string Info() {
		return "<mirorel:info desc='Verifies a digital signature of an MIRORELScript.' treatas='list'>" +
	  MelmeTro.Support.InfoHelper.NamespaceInfo +
		"<input name=certificate desc='The file containing the certificate to be used for the verification.'/>" +
		"<input name=file desc='The filename of the script. If data is specified the filename is ignored.'/>" +
		"<input name=data desc='The data to be verified.'/>" +
		"<output name=other desc='Other data (like time stamp etc.) included in the signature.'/>" +
		"<output name=result desc='Returns SUCCESS if the signature could be matched or returns FAILURE.'/>" +
		"<output name=hash desc='The computed hash of the script.'/>" +
		"<output name=reason desc='The reason that caused the verification to fail. On success this attribute has no relevance and should be ignored.'/>" +
		"</mirorel:info>";
	  }

	  public void Exec(MIRORELContext ctx) {
		this.ctx = ctx;
		// This stays SUCCESS unless Verify throws.
		string result = "SUCCESS";
		string reason = "";
		data = ctx.GetInput("data");
		file = ctx.GetInput("file");
		string cert = ctx.GetInput("certificate");

		// Only null is rejected here, so an empty string counts as a given input.
		if (data == null && file == null) {
			throw new MIRORELException("mirorelVerifyScript", "Either data or file must be specified to verify a script.");
		}

		// When both inputs are given, data wins and the file is never read.
		if (data == null && file != null) {
			data = MelmeTro.Support.FeedHelper.ReadFile(ctx, file);
		}

		MelmeTro.Support.ScriptLoader loader = new MelmeTro.Support.ScriptLoader(null);
		// Loading sits outside the try, so an exception here reaches the caller instead of
		// becoming a FAILURE result.
		loader.Load(null, null, data, null, null);

		try {
			// Verify returns the extra signed data, and 'other' is set only when Verify does not
			// throw.
			string other = loader.Verify(cert, null);
			ctx.SetOutput("other", other);
		} catch (Exception e) {
			result = "FAILURE";
			reason = MelmeTro.Support.ErrorFormatter.GetMessage(e);
		}
		ctx.SetOutput("result", result);
		ctx.SetOutput("reason", reason);

		// This is called after all outputs are set, once per execution.
		ctx.PushItem();
	  }
	}
}
