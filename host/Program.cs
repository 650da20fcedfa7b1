using System;
using System.Linq;
using PELSANIA.RALSAVEL.Paczki.Core;

namespace PELSANIA.RALSAVEL.Paczki.Host
{
    /// <summary>
    /// Does the ERP's part: calls the ExportedFunc method named by the first argument with the
    /// other arguments as its strings, and prints what it returns.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var metoda = args.Length > 0 ? typeof(ExportedFunc).GetMethod(args[0]) : null;
            if (metoda == null || metoda.GetParameters().Length != args.Length - 1)
            {
                Console.Error.WriteLine("Użycie: Paczki.Host.exe <" + string.Join("|", typeof(ExportedFunc).GetMethods().Where(m => m.DeclaringType == typeof(ExportedFunc)).Select(m => m.Name)) + "> <argumenty...>");
                return 2;
            }
            Console.WriteLine(metoda.Invoke(null, args.Skip(1).ToArray<object>()));
            return 0;
        }
    }
}
