/*
 * Reads a license file path, a family, a version and an optional hex instrument id from the
 * command line. It then prints each license set of the file in its file form, followed by the
 * result of checking that set against the current time, the entry assembly and those arguments.
 */
namespace Brimerel.Exactive.Licensing.Example
{
    using System;
    using System.Globalization;
    using System.Reflection;

    /// <summary>
    /// Opens a license file and checks each of its licenses for a family, a version and an
    /// instrument.
    /// </summary>
    internal static class Program
    {
        private static int Main(
            string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <license file> <family> <version> [<instrument id in hex>]");
                return 2;
            }
            // Stays null when there is no fourth argument; otherwise "1A" parses to 26, and text
            // that is not hex throws.
            long? instrument = null;
            if (args.Length > 3)
                instrument = long.Parse(args[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

            using (var file = new LicenseFile(args[0]))
            {
                if (null != file.LastReadError)
                    Console.WriteLine(file.LastReadError);
                foreach (var license in file.Licenses)
                {
                    Console.WriteLine(license.Get(LicenseSet.Decoration.ForFile));
                    Console.WriteLine("Check: " + license.Check(DateTime.Now, args[1], Version.Parse(args[2]), Assembly.GetEntryAssembly(), instrument));
                }
            }
            return 0;
        }
    }
}
