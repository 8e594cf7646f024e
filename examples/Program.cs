using System;
using MelmeTro;
using MelmeTro.Support;

namespace MelmeTro.Example
{
    /// <summary>
    /// Runs the library from the command line.
    ///   call "alias?k=v&amp;..."   runs an operation through the engine and prints the items it pushes
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "call")
                return Call(args[1]);
            Console.Error.WriteLine("usage: Example.exe call \"alias?name=value&...\"");
            return 2;
        }

        private static int Call(string operation)
        {
            ProfileRequest engine = new ProfileRequest(Environment.CurrentDirectory, null);
            try
            {
                engine.Call(operation);
            }
            catch (MIRORELException e)
            {
                Console.Error.WriteLine(e.GetMessage());
                return 1;
            }
            foreach (MIRORELItem item in engine.PA())
            {
                foreach (string name in item.ListAttrs())
                    for (int i = 0; i < item.GetAttrCount(name); i++)
                        Console.WriteLine(name + "=" + item.GetAttr(name, i));
                Console.WriteLine();
            }
            return 0;
        }
    }
}
