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
            EngineState cx = ((ContextAccess)ctx).PU();
            int type = OperationDescriptor.l;
            OperationEntry op = null;
            string name = ctx.GetInput("name");
            string type1 = ctx.GetInput("type");
            string assembly = ctx.GetInput("assembly");
            string mask2 = name;
            string info_xml = ctx.GetInput("info_xml");
            string info_file = ctx.MapPath(ctx.GetInput("info_file"));
            if (type1.ToLower().Equals("input"))
            {
                type = OperationDescriptor.P;
            }
            else if (type1.ToLower().Equals("output"))
            {
                type = OperationDescriptor.B;
            }
            else if (type1.ToLower().Equals("namespace"))
            {
                type = OperationDescriptor.f;
            }
            // is this a resource
            bool isResource = false;
            Boolean.TryParse(ctx.GetInput("isresource"), out isResource);
            if (isResource)
            {
                Assembly jar = Assembly.GetExecutingAssembly();
                try
                {
                    StreamReader rdr = new StreamReader(jar.GetManifestResourceStream(name));
                    if (rdr == null)
                    {
                        throw new MIRORELException( "getinfo:invalid_resource", "The resource '" + name + "' was not found or it has syntactical errors." );
                    }
                    string rsdLines = rdr.ReadToEnd();
                    rdr.Close();
                    ScriptLoader so = new ScriptLoader(null);
                    so.Load(null, name, rsdLines, null, null);
                    OperationDescriptor rsdi = so.ang.GetOperation();
                    rsdi.aof = ctx.GetInput("mask");
                    rsdi.Px(cx);
                }
                catch (Exception)
                {
                    throw new MIRORELException( "getinfo:invalid_resource", "The resource '" + name + "' was not found or it has syntactical errors." );
                }
            }
            else
            {
                string cacheDir = cx.apc.R;
                if (info_xml == null || ((info_xml == "")))
                {
                    OpCache opc = null;
                    if (assembly == null)
                    {
                        if (info_file != null && ((info_file != "")))
                        {
                            opc = new OpCache();
                            opc.updateFromFile(info_file);
                        }
                        else
                        {
                            opc = new OpCache(null, cx.PR(), cx.apn, cacheDir);
                            if (!opc.updateFromMem())
                            {
                                opc.generateCache();
                                opc.cacheToMem();
                            }
                        }
                        //it might be an alias, check if it is.
                        string mask = InfoHelper.Px( name );
                        if (mask != null)
                        {
                            name = mask;
                        }
                        op = ( OperationEntry )opc.olist[ "MelmeTro." + name ];
                        if (op == null)
                        {
                            op = ( OperationEntry )opc.olist[ name ];
                        }
                    }
                    else
                    {
                        string dir = System.IO.Path.GetDirectoryName(assembly);
                        ConnectorCatalog jsc = new ConnectorCatalog(dir, cx.apn);
                        OperationMatch mjo = jsc.PW( name, 1 );
                        if (mjo != null)
                        {
                            if (mjo.l != null)
                            {
                                op = new OperationEntry();
                                op.f = mjo.l.FullName;
                                op.M = InfoHelper.Pn(mjo.l.FullName, 1);
                                // get the info expected
                                Object o1 = Activator.CreateInstance(mjo.l);
                                op.l = (string)mjo.l.GetMethod( "Info" ).Invoke( o1, null );
                                op.P = System.IO.Path.GetFileName(mjo.l.Assembly.Location).ToLower();
                            }
                            else if (mjo.P != null && mjo.arg != null)
                            {
                                op = new OperationEntry();
                                ScriptOperation sao = new ScriptOperation(mjo.P, mjo.arg);
                                string fileName = System.IO.Path.GetFileName(mjo.P);
                                op.f = fileName.Substring(0, fileName.Length - 4) + "." + mjo.arg;
                                op.M = InfoHelper.Pn(op.f, 1);
                                op.l = sao.Info();
                                op.P = fileName;
                            }
                        }
                    }
                    if (op == null)
                    {
                        ScriptLoader fc = null;
                        try
                        {
                            fc = new ScriptLoader(ctx.MapPath(name));
                            fc.Parse();
                        }
                        catch (Exception e1)
                        {
                            throw new MIRORELException("mirorel:getinfo", "Could not get the Info for the script '" + name + "' because of the following error. " + e1.Message);
                        }
                        if (fc != null && fc.ang != null)
                        {
                            OperationDescriptor rsdi = fc.ang.GetOperation();
                            if (rsdi == null)
                            {
                                rsdi = new OperationDescriptor(Path.GetFileNameWithoutExtension(ctx.MapPath(name)));
                                rsdi.aot = true;
                            }
                            rsdi.aor = type;
                            rsdi.aof = ctx.GetInput("mask");
                            rsdi.Px(cx);
                            return;
                        }
                        else
                        {
                            throw new MIRORELException( "getinfo:invalid_script", "The script '" + name + "' was not found or it has syntactical errors." );
                        }
                    }
                    else
                    {
                        info_xml = op.l;
                        mask2 = op.P;
                    }
                }
                OperationDescriptor rsdi2 = new OperationDescriptor(mask2);
                rsdi2.aor = type;
                rsdi2.aof = ctx.GetInput("mask");
                rsdi2.PB(info_xml);
                rsdi2.Px(cx);
            }
        }
		public string Info()
		{
			string r = @"
				<mirorel:info desc='Gets the usage information for an operation.' treatas='list'>" + InfoHelper.M + @"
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
			return r;
		}
	}
}
