// Stand-in for the Windows SDK's MsiDb.exe, with only what BrandingCustomAction's ExtractDrivers uses:
// `MsiDb -d DATABASE -f FOLDER -x STREAM` writes the package's stream to FOLDER/STREAM through Debian's
// msiinfo. It runs alone, from the folder that ExtractMsiDBexe writes it to.
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;

static class MsiDb
{
    static int Main(string[] args)
    {
        string database = null, folder = null, stream = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "-d": database = args[i + 1]; break;
                case "-f": folder = args[i + 1]; break;
                case "-x": stream = args[i + 1]; break;
            }
        }
        if (database == null || folder == null || stream == null)
        {
            Console.Error.WriteLine("Usage: MsiDb -d DATABASE -f FOLDER -x STREAM");
            return 1;
        }
        try
        {
            using (FileStream file = File.Create(Path.Combine(folder, stream)))
            {
                Tool.Run("msiinfo", file, "extract", database, stream);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }
}
