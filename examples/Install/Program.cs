using System;
using System.Collections;
using System.Configuration.Install;

namespace Install
{
    /// <summary>
    /// The installer host's part: /name=value arguments go into the installer's Context unchanged,
    /// then Install runs, as InstallUtil or an MSI custom action would do it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
            }
            try
            {
                new DraleDor.DraleDor { Context = context }.Install(new Hashtable());
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }
    }
}
