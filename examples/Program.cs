/*
 * Command-line front end that picks one of two paths from its arguments. The call path hands an
 * operation string to a ProfileRequest rooted at the current directory and prints every pushed
 * item's attributes. The query path opens an ExcelConnection, reads the SQL's rows through an
 * ExcelCommand and prints each column. Both print name=value lines and end each record with a
 * blank line. The exit code is 0 on success, 1 on a caught failure and 2 for bad arguments.
 */
using System;
using System.Data.MelmeTro.Excel;
using MelmeTro;
using MelmeTro.Support;

namespace MelmeTro.Example
{
    /// <summary>
    /// Runs the library from the command line.
    ///   call "alias?k=v&amp;..."   runs an operation through the engine and prints the items it pushes
    ///   query "connection string" "sql"   runs the SQL on a connection and prints the rows it reads
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "call")
                return Call(args[1]);
            if (args.Length == 3 && args[0] == "query")
                return Query(args[1], args[2]);
            // Any other argument count or first word, including no arguments at all, ends here
            // with the usage text.
            Console.Error.WriteLine("usage: Example.exe call \"alias?name=value&...\" | query \"connection string\" \"sql\"");
            return 2;
        }

        private static int Query(string connectionString, string sql)
        {
            try
            {
                using (ExcelConnection connection = new ExcelConnection(connectionString))
                {
                    connection.Open();
                    // The reader is disposed before the connection, which is disposed when the
                    // outer using block ends.
                    using (ExcelDataReader reader = new ExcelCommand(sql, connection).ExecuteReader())
                        while (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                                Console.WriteLine(reader.GetName(i) + "=" + reader.GetValue(i));
                            Console.WriteLine();
                        }
                }
            }
            catch (Exception e)
            {
                // Any exception, from opening, parsing or reading, is reduced to its message and
                // exit code 1.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        private static int Call(string operation)
        {
            ProfileRequest engine = new ProfileRequest(Environment.CurrentDirectory, null);
            try
            {
                // Only MIRORELException is caught here; any other exception leaves Main unhandled.
                engine.Call(operation);
            }
            catch (MIRORELException e)
            {
                Console.Error.WriteLine(e.GetMessage());
                return 1;
            }
            // Items are read only after Call returns normally.
            foreach (MIRORELItem item in engine.GetItems())
            {
                // An attribute may hold several values, and each value gets its own name=value
                // line.
                foreach (string name in item.ListAttrs())
                    for (int i = 0; i < item.GetAttrCount(name); i++)
                        Console.WriteLine(name + "=" + item.GetAttr(name, i));
                Console.WriteLine();
            }
            return 0;
        }
    }
}
