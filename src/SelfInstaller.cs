/*
 * Runs the installers held by ProjectInstaller straight from code, without an install tool.
 * InstallMe calls Install on each child in collection order. UninstallMe calls Uninstall on each
 * child from last to first. Each call builds a new ProjectInstaller whose InstallContext has no
 * log file and a single argument, /assemblypath, set to this assembly's file.
 */
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace SSLGateNet
{
    public static class SelfInstaller
    {
        public static void InstallMe()
        {
            // A single dictionary is handed to every child's Install, so anything one installer
            // stores in it can be read by the installers after it.
            IDictionary state = new Hashtable();
            foreach (Installer installer in CreateInstaller().Installers)
            {
                installer.Install(state);
            }
        }

        public static void UninstallMe()
        {
            InstallerCollection installers = CreateInstaller().Installers;
            // Going from the last child to the first undoes the installs in reverse order. A null
            // saved state is passed, so nothing recorded during the install is used here.
            for (int i = installers.Count - 1; i >= 0; i--)
            {
                installers[i].Uninstall(null);
            }
        }

        private static Installer CreateInstaller()
        {
            string assemblyPath = "/assemblypath=" + Assembly.GetExecutingAssembly().Location;
            return new ProjectInstaller { Context = new InstallContext(null, new[] { assemblyPath }) };
        }
    }
}
