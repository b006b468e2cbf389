// Does InstallUtil's part for ZetafaxExchangeInstaller and no more: the installer's Context is built from the command line,
// then Install and Commit run with a new state, or Uninstall for /u. Parameters are written InstallDir=/srv/zetafax.
using System.Collections;
using System.Configuration.Install;
using System.Linq;

namespace ZetafaxExchange.Examples
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ZetafaxExchangeInstaller installer = new ZetafaxExchangeInstaller();
            // /u is taken out before the Context is built, so it only selects Uninstall and is
            // never read as a parameter; Uninstall gets no saved state.
            installer.Context = new InstallContext(null, args.Where(arg => arg != "/u").ToArray());
            if (args.Contains("/u"))
            {
                installer.Uninstall(null);
                return;
            }
            Hashtable state = new Hashtable();
            installer.Install(state);
            // Commit gets the same state Install filled in.
            installer.Commit(state);
        }
    }
}
