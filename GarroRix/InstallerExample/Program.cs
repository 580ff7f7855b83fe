using System.Collections;
using System.Configuration.Install;

namespace GarroRix
{
    /// <summary>
    /// Does the installer host's part, as installutil or the setup program would: puts the
    /// Name=Value arguments into the install context's parameters and runs ProjectInstaller,
    /// which writes DalvorixSettings.ini.
    /// </summary>
    public class InstallerExample
    {
        public static void Main(string[] args)
        {
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                context.Parameters[arg.Substring(0, equals)] = arg.Substring(equals + 1);
            }

            ProjectInstaller installer = new ProjectInstaller();
            installer.Context = context;
            installer.Install(new Hashtable());
        }
    }
}
