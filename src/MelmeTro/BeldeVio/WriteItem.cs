/*
 * Writes the current item to a file in a format chosen from the context. It requires a non-empty
 * file input and stops when the file exists and overwrite is false. An ItemFormat built from the
 * context then writes through a UTF-8 StreamWriter over a SafeFileStream. Any exception while
 * opening or writing is replaced by a single MIRORELException with a fixed message. The writer and
 * stream are closed in a finally block that swallows its own errors.
 */
using System;

namespace MelmeTro.BeldeVio {

	public class WriteItem : MIRORELOperation {
	 
	  public string Info() {
		return "<mirorel:info desc='Reads an mirorel item from a file.'>" +
	  MelmeTro.Support.InfoHelper.NamespaceInfo +
		"<input name=file desc='The path of the file to write the item to.' required='true'/>" +
		"<input name=overwrite desc='Determines whether to overwrite the file if exists.' def='true' />" +
	    	"<input name=format desc='The format of the file to output.' values='XML,JSON,RSS,ATOM,VCARD' def='XML'/>" +
	    	"<input name=prefix desc='The prefix used to filter the attributes.' def='*'/>" +
	    	"<input name=cardpropertyonly desc='Indicates whether to output vCard pre-defined properties only.' def='false'/>" +
	    	"<output name=file desc='The path of the file.'/>" +
		"</mirorel:info>";
	  }

	  public void Exec(MIRORELContext ctx) {
		string file = ctx.GetInput("file");

		if (string.IsNullOrEmpty(file)) {
			throw new MIRORELException("mirorel:read", "The file name cannot be null.");
		}

		bool overwrite = MIRORELUtils.GetAsBool(ctx.GetInput("overwrite"));

		// check whether the file exists
		MelmeTro.Support.LocalFile localFile = new MelmeTro.Support.LocalFile(file);
		// The existence check runs before the stream is opened, so it alone decides whether an
		// existing file may be replaced.
		if (localFile.Exists() && !overwrite) {
			throw new MIRORELException("mirorel:write", "File exists and overwrite is set to false.");
		}

		// Get formatter
		MelmeTro.Support.ItemFormat format = MelmeTro.Support.ItemFormat.CreateFormat(ctx);

		// Both are declared outside the try so the finally block can close whichever of them was
		// created.
		MelmeTro.Support.SafeFileStream stream = null;
		System.IO.StreamWriter sw = null;
		try {
			// Open output file
			stream = new MelmeTro.Support.SafeFileStream(file, false);
			sw = new System.IO.StreamWriter(stream, System.Text.Encoding.UTF8);
			format.WriteTo(sw);
			// Flush moves buffered text into the stream before anything is closed.
			sw.Flush();
		} catch (Exception) {
					// The original exception is not passed on, so callers see only this message.
					throw new MIRORELException("mirorel:read", "Unable to open the file.");
		} finally {
		// Errors while closing are swallowed so they cannot replace an exception already thrown
		// from the catch.
		try {
		if (sw != null) {
		// The writer is closed before the stream it wraps.
		sw.Close();
		}
		 
		if (stream != null) {
			stream.CloseStream();
		}
		} catch (Exception) { }
		}
	  }
	}
}
