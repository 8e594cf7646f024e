/*
 * Runs a template or script in a child engine whose output goes to a memory buffer. It can compare
 * those bytes with an expected-output file and save them, and it reports "OK" or a message as a
 * single result item.
 */
using System;
using System.IO;
using MelmeTro.Support;

namespace MelmeTro.BeldeVio
{
	public class Test : MIRORELOperation
	{
		public string Info()
		{
			return @"
				<mirorel:info desc='Tests a template or a script.'>
                     "+ InfoHelper.NamespaceInfo +@"
                   <input name=file desc='The template or script file.' required=true/>
                   <input name=output desc='Optional file containing expected output.'/>
                   <input name=saveto desc='Optional file to save the output to.'/>
                   <output name=result desc='Test result: OK or an error message.' />
				</mirorel:info>";		
		}
		
		/// <summary>
		/// Exceptions raised inside the try become the result text instead of propagating.
		/// </summary>
		public void Exec(MIRORELContext ctx)
		{
			EngineState state = ((ContextAccess)ctx).GetEngineState();
	
			// A relative path is resolved against the process's current directory.
			string file = Path.GetFullPath(ctx.GetInput("file"));
			string expectedFile = ctx.GetInput("output");
			string toFile = ctx.GetInput("saveto");
			string result = "OK";

			MemoryStream ms = new MemoryStream();

			FileStream expectedStream = null, fs = null;
			
			try
			{	
				EngineState childState = state.CreateChild(new ExecutionOptions(null), null, ms);
				childState.RunScript(file, null, null, null, null);

				if ( expectedFile != null )
				{
					expectedStream = new FileStream(expectedFile, FileMode.Open);
					byte[] actual = ms.ToArray();
					bool match = true;
					int i;
					int b;
										
					// When the expected file is shorter, ReadByte returns -1, which never equals a
					// byte, so the match fails.
					for (i=0;i<actual.Length;i++)
					{
						b = expectedStream.ReadByte();
						if ( b != actual[i] )
						{
							match = false;
							break;
						}					
					}

					if ( match )
					{
						// After every byte matched, any extra byte means the expected file is
						// longer; output "ab" against "abc" fails here.
						if ( expectedStream.ReadByte() != -1 )
							match = false;
					}
					
					// Output is saved only when an expected file was given too.
					if ( toFile != null )
					{
						FileInfo saveFile = new FileInfo(toFile);

						if ( saveFile.Exists )
							saveFile.Delete();

						fs = new FileStream(toFile, FileMode.Create);
						fs.Write( actual, 0, actual.Length );
					}
					
					if ( !match )
					{
						result = "The output and the expected output do not match.";
					}
				}
			}
			catch (Exception exc)
			{
				result = exc.Message;
			}
			finally
			{
				if ( expectedStream != null )
					expectedStream.Close();
				if ( fs != null )
					fs.Close();
			}

			ctx.SetOutput( "result", result );
			ctx.PushItem();
		}
	}
}
