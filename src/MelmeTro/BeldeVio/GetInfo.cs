/*
 * Produces a feed describing the inputs, outputs or namespaces of one operation. The operation's
 * info comes from an embedded script resource, the caller's info_xml input, an info file, the
 * engine's operation cache, a probed assembly or a script file on disk. Exec checks these sources
 * in that order. Every path ends by building an OperationDescriptor, setting its mask and calling
 * PushAttributes on the engine state, which emits the result. The script-file fallback returns
 * early. The cache, info-file and assembly paths pass their InfoXml and library name to the shared
 * descriptor step at the end of Exec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using MelmeTro.Support;

using MelmeTro;

namespace MelmeTro.BeldeVio
{
	/**
	 * Gets the usage info of an operation, a script or an embedded resource.
	 */
	public class GetInfo : MIRORELOperation
	{
        public void Exec(MIRORELContext ctx)
        {
            EngineState state = ((ContextAccess)ctx).GetEngineState();
            // Defaults to listing everything; the type input is matched case-insensitively against
            // input, output and namespace, and any other value keeps ListAll.
            int type = OperationDescriptor.ListAll;
            OperationEntry op = null;
            string name = ctx.GetInput("name");
            string typeInput = ctx.GetInput("type");
            string assembly = ctx.GetInput("assembly");
            string descriptorName = name;
            string info_xml = ctx.GetInput("info_xml");
            string info_file = ctx.MapPath(ctx.GetInput("info_file"));
            if (typeInput.ToLower().Equals("input"))
            {
                type = OperationDescriptor.ListInputs;
            }
            else if (typeInput.ToLower().Equals("output"))
            {
                type = OperationDescriptor.ListOutputs;
            }
            else if (typeInput.ToLower().Equals("namespace"))
            {
                type = OperationDescriptor.ListNamespaces;
            }
            // is this a resource
            bool isResource = false;
            // A missing or unparseable isresource input leaves isResource false, so the lookup
            // falls through to the non-resource branch.
            Boolean.TryParse(ctx.GetInput("isresource"), out isResource);
            if (isResource)
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                try
                {
                    // The name is looked up as a manifest resource of the executing assembly, not
                    // mapped to a file path.
                    StreamReader reader = new StreamReader(executingAssembly.GetManifestResourceStream(name));
                    if (reader == null)
                    {
                        throw new MIRORELException( "getinfo:invalid_resource", "The resource '" + name + "' was not found or it has syntactical errors." );
                    }
                    string scriptText = reader.ReadToEnd();
                    reader.Close();
                    // The resource text is parsed as a script with no file path, and only its
                    // header's operation descriptor is used.
                    ScriptLoader loader = new ScriptLoader(null);
                    loader.Load(null, name, scriptText, null, null);
                    OperationDescriptor descriptor = loader.header.GetOperation();
                    descriptor.Mask = ctx.GetInput("mask");
                    descriptor.PushAttributes(state);
                }
                catch (Exception)
                {
                    // Any failure inside the try, including a missing stream or a parse error, is
                    // reported with the same invalid_resource error, which replaces the original
                    // exception text.
                    throw new MIRORELException( "getinfo:invalid_resource", "The resource '" + name + "' was not found or it has syntactical errors." );
                }
            }
            else
            {
                string cacheDir = state.Config.BinDirectory;
                // A non-empty info_xml input skips every lookup and goes straight to the
                // descriptor step below, with the descriptor named after the raw name input.
                if (info_xml == null || ((info_xml == "")))
                {
                    OpCache cache = null;
                    if (assembly == null)
                    {
                        // When no assembly is given, an info file takes priority over the engine
                        // cache.
                        if (info_file != null && ((info_file != "")))
                        {
                            cache = new OpCache();
                            cache.updateFromFile(info_file);
                        }
                        else
                        {
                            // The engine cache is first refreshed from memory; when updateFromMem
                            // returns false, it is generated from the catalog and stored back with
                            // cacheToMem.
                            cache = new OpCache(null, state.GetCatalog(), state.ErrorSink, cacheDir);
                            if (!cache.updateFromMem())
                            {
                                cache.generateCache();
                                cache.cacheToMem();
                            }
                        }
                        //it might be an alias, check if it is.
                        string qualifiedName = InfoHelper.ResolveAlias( name );
                        if (qualifiedName != null)
                        {
                            name = qualifiedName;
                        }
                        // Keys are tried with the MelmeTro. prefix first, then as given: a name
                        // 'a.b' is looked up as 'MelmeTro.a.b' and, if that is absent, as 'a.b'.
                        op = ( OperationEntry )cache.operations[ "MelmeTro." + name ];
                        if (op == null)
                        {
                            op = ( OperationEntry )cache.operations[ name ];
                        }
                    }
                    else
                    {
                        // Only the directory of the assembly path is used. The catalog built over
                        // that directory is searched for the name, and a match may be a compiled
                        // type or a script operation.
                        string dir = System.IO.Path.GetDirectoryName(assembly);
                        ConnectorCatalog catalog = new ConnectorCatalog(dir, state.ErrorSink);
                        OperationMatch match = catalog.FindType( name, 1 );
                        if (match != null)
                        {
                            if (match.ImplementationType != null)
                            {
                                // For a compiled type, the info XML comes from creating an
                                // instance with Activator.CreateInstance, which needs a public
                                // parameterless constructor, and invoking its public Info method
                                // by reflection.
                                op = new OperationEntry();
                                op.FullName = match.ImplementationType.FullName;
                                op.ShortName = InfoHelper.GetShortName(match.ImplementationType.FullName, 1);
                                // get the info expected
                                Object instance = Activator.CreateInstance(match.ImplementationType);
                                op.InfoXml = (string)match.ImplementationType.GetMethod( "Info" ).Invoke( instance, null );
                                // Library holds the lower-cased file name of the assembly that
                                // defines the type.
                                op.Library = System.IO.Path.GetFileName(match.ImplementationType.Assembly.Location).ToLower();
                            }
                            else if (match.ScriptPath != null && match.OperationName != null)
                            {
                                op = new OperationEntry();
                                ScriptOperation scriptOperation = new ScriptOperation(match.ScriptPath, match.OperationName);
                                string fileName = System.IO.Path.GetFileName(match.ScriptPath);
                                // The last four characters of the script file name are cut off
                                // before the operation name is appended, so 'Sales.rsd' with
                                // operation 'List' gives 'Sales.List'.
                                op.FullName = fileName.Substring(0, fileName.Length - 4) + "." + match.OperationName;
                                op.ShortName = InfoHelper.GetShortName(op.FullName, 1);
                                op.InfoXml = scriptOperation.Info();
                                op.Library = fileName;
                            }
                        }
                    }
                    // When nothing was found in the cache, info file or assembly, the name is
                    // treated as a script path relative to the context and parsed directly; parse
                    // failures are rethrown with their message appended.
                    if (op == null)
                    {
                        ScriptLoader loader = null;
                        try
                        {
                            loader = new ScriptLoader(ctx.MapPath(name));
                            loader.Parse();
                        }
                        catch (Exception e1)
                        {
                            throw new MIRORELException("mirorel:getinfo", "Could not get the Info for the script '" + name + "' because of the following error. " + e1.Message);
                        }
                        if (loader != null && loader.header != null)
                        {
                            OperationDescriptor scriptDescriptor = loader.header.GetOperation();
                            // A script without an operation header still yields a descriptor,
                            // named after its file name without extension and flagged HasNoInfo.
                            if (scriptDescriptor == null)
                            {
                                scriptDescriptor = new OperationDescriptor(Path.GetFileNameWithoutExtension(ctx.MapPath(name)));
                                scriptDescriptor.HasNoInfo = true;
                            }
                            scriptDescriptor.ListType = type;
                            scriptDescriptor.Mask = ctx.GetInput("mask");
                            scriptDescriptor.PushAttributes(state);
                            // Returns early because this descriptor has already been pushed; the
                            // shared info_xml step below serves only cache, file and assembly
                            // results.
                            return;
                        }
                        else
                        {
                            throw new MIRORELException( "getinfo:invalid_script", "The script '" + name + "' was not found or it has syntactical errors." );
                        }
                    }
                    else
                    {
                        info_xml = op.InfoXml;
                        // The descriptor below is then named after the library holding the
                        // operation rather than after the operation itself.
                        descriptorName = op.Library;
                    }
                }
                OperationDescriptor descriptor = new OperationDescriptor(descriptorName);
                descriptor.ListType = type;
                descriptor.Mask = ctx.GetInput("mask");
                // ParseInfo fills the descriptor from info_xml, which at this point came either
                // from the caller or from the found OperationEntry.
                descriptor.ParseInfo(info_xml);
                descriptor.PushAttributes(state);
            }
        }
		/// <summary>
		/// Returns the info XML for this operation, declaring its inputs and the attribute columns
		/// of each row it pushes; treatas='list' marks the result as a list.
		/// </summary>
		public string Info()
		{
			return @"
				<mirorel:info desc='Gets the usage information for an operation.' treatas='list'>" + InfoHelper.NamespaceInfoAlias + @"
					<input name=name desc='Name of the operation.' required='true'/>
                    <input name=info_xml desc='If info_xml is specified the operation simply generates a feed out of it.' default='' style='multi-line'/>
                    <input name=info_file desc='If info_file (contains info of the entire connector) is specified the named operation is searched and its info is retrieved.'/>
                    <input name=type desc='The type of attributes to list.' default=all value='all, input, output, namespace'/>
                    <input name=mask desc='List only the attributes whose name matches to the specified mask.' default='*'/>
					      <input name=assembly desc='The name of the assembly to probe for the specified operation.'/>
                    <output name=name desc='The name of the input or output attribute.'/>
                    <output name=type desc='The type of the attribute - input or output.'/>
                    <output name=description desc='Brief text describing the attribute.'/>
                    <output name=source desc='An optional profile element from which the input value may be read.'/>
                    <output name=required desc='If the attribute is required or not - only for input attributes.'/>
                    <output name=default desc='The default for an input attribute if specified.'/>
                    <output name=group desc='The group to which an attribute belongs. Useful for grouping a set of input attributes.'/>
                    <output name=value# desc='The values that an attribute will accept. It is specified only for attributes that are an enumeration.'/>
                    <output name=style desc='The preferred display style for an input attribute. This is to help in designing forms based on inputs to the operation.'/>
                    <output name=ns desc='The namespace the output attribute belongs to.'/>
				</mirorel:info>";
		}
	}
}
