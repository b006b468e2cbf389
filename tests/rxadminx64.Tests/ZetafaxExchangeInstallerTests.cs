/*
 * Runs Program.Main against a fresh STUB_HOME folder, then checks the shares and exchange files
 * that the WMI and PowerShell stubs wrote there. Each case first seeds its inputs through Write:
 * the pickup folder under the registry/ tree, the domain, and the Exchange objects, one
 * tab-separated line each. The registry case instead writes value files under registry/ and checks
 * what RegKeyReaderX64 returns for them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZetafaxExchange.Examples;
using Xunit;

namespace ZetafaxExchange.Tests
{
    // Each case gets a STUB_HOME of its own. It is one variable for the whole process, so the cases stay in this one
    // class, which xunit runs one case at a time.
    public class ZetafaxExchangeInstallerTests : IDisposable
    {
        const string PickupKey = "registry/HKEY_LOCAL_MACHINE/Software/Microsoft/ExchangeServer/V12/Pickup/path";
        /// <summary>
        /// A GUID-named folder under the temp path keeps each case's files apart, and Dispose
        /// deletes it.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "zetafax-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The type and name of the connector line: the install case checks the fields that follow
        /// it, and the no-domain case checks it only as a prefix.
        /// </summary>
        readonly string connector = "ForeignConnector\tZetafax Exchange Connector " + SystemInformation.ComputerName;

        public ZetafaxExchangeInstallerTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("STUB_HOME", home);
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void InstallSharesTheFoldersAndSetsUpTheConnectorContactAndAddressBooks()
        {
            string pickup = Directory.CreateDirectory(Path.Combine(home, "pickup")).FullName;
            string drop = Directory.CreateDirectory(Path.Combine(home, "zetafax", "drop")).FullName;
            Write(PickupKey, pickup + "\n");
            Write("domain", "corp.example.com\n");
            // Neither book has an Updates field yet, so after one Update call on each, the stub
            // has written Updates=1 to both.
            Write("exchange", "OfflineAddressBook\tDefault\tIsDefault=True\nOfflineAddressBook\tSales\tIsDefault=False\n");

            Program.Main(new[] { "InstallDir=" + Path.Combine(home, "zetafax") });

            Assert.Equal(new[] { "pickup\t" + pickup + "\tZetafax Exchange Pickup Folder", "drop\t" + drop + "\tZetafax Exchange Drop Folder" }, Lines("shares"));
            Assert.Equal(new[] {
                "OfflineAddressBook\tDefault\tIsDefault=True\tUpdates=1",
                "OfflineAddressBook\tSales\tIsDefault=False\tUpdates=1",
                connector + "\tAddressSpaces=fax:*\tDropDirectory=\\\\" + SystemInformation.ComputerName + "\\drop\\\tDropDirectoryQuota=100MB",
                "MailContact\tZetafax\tExternalEmailAddress=FAX:*\tAlias=Zetafax\tOrganizationalUnit=corp.example.com/Users\tDisplayName=Zetafax\tFirstName=Zetafax" },
                Lines("exchange"));
        }

        [Fact]
        public void UninstallRemovesTheContactAndTheConnector()
        {
            // Only the connector and contact lines should go; the address book line shows that
            // Remove leaves the other objects as they were.
            Write("exchange", "OfflineAddressBook\tDefault\tIsDefault=True\n" + connector + "\tAddressSpaces=fax:*\nMailContact\tZetafax\tAlias=Zetafax\n");

            Program.Main(new[] { "/u" });

            Assert.Equal(new[] { "OfflineAddressBook\tDefault\tIsDefault=True" }, Lines("exchange"));
        }

        // Outside a domain, with no InstallDir and no pickup value: install falls back to the default folders, which do not
        // exist here, so nothing is shared; no contact is made, and the connector is still set up.
        [Fact]
        public void InstallWithoutDomainInstallDirOrPickupValueStillSetsUpTheConnector()
        {
            Program.Main(new string[0]);

            // The shares stub appends a line only when Create returns 0, so a missing file means
            // that no share was made.
            Assert.False(File.Exists(Path.Combine(home, "shares")));
            // No address books are seeded, so the connector must be the only object in the
            // organisation.
            Assert.StartsWith(connector + "\t", Lines("exchange").Single());
        }

        [Fact]
        public void DomainWithQuotesAndDollarsReachesTheContactsOrganizationalUnitIntact()
        {
            // The stub's parser takes both quote kinds as string ends and $x as a variable that
            // expands to nothing, so the value arrives intact only if the script the installer
            // builds keeps them from being read that way.
            Write("domain", "corp\"$x\u201D.example");

            Program.Main(new string[0]);

            Assert.Contains("OrganizationalUnit=corp\"$x\u201D.example/Users", Lines("exchange").Single(line => line.StartsWith("MailContact")));
        }

        [Fact]
        public void RegistryReadsReturnHklmAndHkcuValuesAndEmptyWhenMissing()
        {
            Write("registry/HKEY_LOCAL_MACHINE/Software/Zetafax/Setup/path", "/srv/zetafax\n");
            Write("registry/HKEY_CURRENT_USER/Software/Zetafax/User", "Fax Admin Zürich");

            Assert.Equal("/srv/zetafax", RegKeyReaderX64.GetHKLMKeyValue("Software\\Zetafax\\Setup", "path"));
            Assert.Equal("Fax Admin Zürich", RegKeyReaderX64.GetHKCUKeyValue("Software\\Zetafax", "User"));
            // A missing key or value must give an empty string, not null.
            Assert.Equal(string.Empty, RegKeyReaderX64.GetHKLMKeyValue("Software\\Zetafax\\Missing", "path"));
            Assert.Equal(string.Empty, RegKeyReaderX64.GetHKCUKeyValue("Software\\Zetafax", "Missing"));
        }

        void Write(string file, string text)
        {
            string path = Path.Combine(home, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        string[] Lines(string file)
        {
            return File.ReadAllLines(Path.Combine(home, file));
        }
    }
}
