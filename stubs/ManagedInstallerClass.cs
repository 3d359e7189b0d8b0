// Stand-in for the .NET Framework's ManagedInstallerClass, which Mono leaves unimplemented; compiled only
// where $(OS) is not Windows_NT. It runs the assembly's installers through AssemblyInstaller. There is no
// Windows service manager here: Mono's ServiceInstaller registers nothing.
namespace System.Configuration.Install
{
    using System.Collections;

    public static class ManagedInstallerClass
    {
        /// <summary>
        /// Install, then Commit, the installers of the assembly at the last argument; Uninstall where the first argument is "/u"
        /// </summary>
        public static void InstallHelper(string[] args)
        {
            var installer = new AssemblyInstaller(args[args.Length - 1], null) { UseNewContext = true };
            var state = new Hashtable();
            if (args[0] == "/u")
            {
                installer.Uninstall(state);
                return;
            }
            installer.Install(state);
            installer.Commit(state);
        }
    }
}
