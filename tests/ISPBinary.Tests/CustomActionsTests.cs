/*
 * Runs CustomActionInfo, CleanUp and Validate against fresh folders. Each test gets a new root
 * holding a package folder, which becomes the current directory and holds a copy of
 * CustomActionInfo.xml, and an "app" path that serves as INSTALLDIR. Sessions carry two XmlConfig
 * rows, and a File row for InstallationSetInstance.xml only when they model an install. CleanUp
 * and Validate tests first call CustomActionInfo on the same session. Dispose restores the
 * directory and removes the root, the kept copy under common application data, and its parents
 * once they are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using Record = Microsoft.Deployment.WindowsInstaller.Record;

// The custom actions keep their session and folders in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torneTec.PatchCreator.ISPBinary.Tests
{
    /// <summary>
    /// Runs the custom actions as the installer does: in a fresh folder holding the shipped CustomActionInfo.xml.
    /// </summary>
    public class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// The install test expects a kept copy of CustomActionInfo.xml in KeptFolder, and the
        /// CleanUp test expects PatchInstallerTempFolder to be gone afterwards.
        /// </summary>
        private static readonly string TorneTecFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec");
        private static readonly string PatchInstallerTempFolder = Path.Combine(TorneTecFolder, "PatchInstaller_Temp");
        private static readonly string KeptFolder = Path.Combine(PatchInstallerTempFolder, "IspBinary");

        /// <summary>
        /// Field initializers run before the constructor body, so the start folder is captured
        /// before the constructor changes directory. xUnit creates one instance per test, so every
        /// test gets its own root.
        /// </summary>
        private readonly string _startFolder = Directory.GetCurrentDirectory();
        private readonly string _root = Directory.CreateTempSubdirectory("IspTests").FullName;
        private readonly string _installDir;

        public CustomActionsTests()
        {
            // Only a path here; WriteInstance creates it, with its parents, when a test needs an
            // instance file.
            _installDir = Path.Combine(_root, "app");
            string packageFolder = Directory.CreateDirectory(Path.Combine(_root, "package")).FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CustomActionInfo.xml"), Path.Combine(packageFolder, "CustomActionInfo.xml"));
            Directory.SetCurrentDirectory(packageFolder);
        }

        public void Dispose()
        {
            // The directory is restored first because the current directory lies inside _root.
            Directory.SetCurrentDirectory(_startFolder);
            Directory.Delete(_root, true);
            // The two parent folders are deleted only when empty, so other entries under the
            // torneTec folder survive.
            if (Directory.Exists(KeptFolder))
            {
                Directory.Delete(KeptFolder, true);
            }
            foreach (string folder in new[] { PatchInstallerTempFolder, TorneTecFolder })
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
        }

        private Session NewSession(bool install)
        {
            Session session = new Session();
            session["INSTALLDIR"] = _installDir;
            // These paths use formatted-text escapes: Format turns [\[] into "[" and [\]] into
            // "]", so this ElementPath resolves to
            // //Product[@UniqueName='Alpha']/ProductExtensions.
            session.Database.AddRow("XmlConfig", Row("ElementPath", @"//Product[\[]@UniqueName='Alpha'[\]]/ProductExtensions",
                "VerifyPath", @"ProductExtension[\[]@Version='2.1'[\]]"));
            session.Database.AddRow("XmlConfig", Row("ElementPath", @"//Product[\[]@UniqueName='Gamma'[\]]",
                "VerifyPath", @"Feature[\[]@Version='9.9'[\]]"));
            // The values take the short|long name form. Only installs add the
            // InstallationSetInstance.xml row, and the tests expect execute="yes" with it and "no"
            // without it.
            session.Database.AddRow("File", Row("FileName", "ISPBIN~1.DLL|ISPBinary.dll"));
            if (install)
            {
                session.Database.AddRow("File", Row("FileName", "INSTAL~1.XML|InstallationSetInstance.xml"));
            }
            return session;
        }

        /// <summary>
        /// Arguments alternate column and value; Row("A", "1", "B", "2") yields A="1" and B="2". A
        /// repeated column keeps its last value, and an odd count throws at the final i + 1.
        /// </summary>
        private static Record Row(params string[] columnsAndValues)
        {
            var fields = new Dictionary<string, object>();
            for (int i = 0; i < columnsAndValues.Length; i += 2)
            {
                fields[columnsAndValues[i]] = columnsAndValues[i + 1];
            }
            return new Record(fields);
        }

        /// <summary>Writes InstallationSetInstance.xml where the code looks for it: "[INSTALLDIR]\InstallationSet\Info\".</summary>
        private string WriteInstance(string xml)
        {
            // The concatenated path ends in a separator, and CreateDirectory creates "app" and
            // every missing parent, or returns the folder if it already exists.
            string folder = Directory.CreateDirectory(_installDir + @"\InstallationSet\Info\").FullName;
            string path = Path.Combine(folder, "InstallationSetInstance.xml");
            File.WriteAllText(path, xml);
            return path;
        }

        private static XElement Product(XDocument doc, string uniqueName)
        {
            // Single throws when no product, or more than one, has this UniqueName.
            return doc.Root.Elements("Product").Single(p => (string)p.Attribute("UniqueName") == uniqueName);
        }

        private static IEnumerable<string> ExtensionVersions(XElement product)
        {
            // Descendants excludes the product itself, so its own Version is not counted. This
            // covers both schema 1.0, where Version sits on ProductExtensions, and schema 2.0,
            // where it sits on ProductExtension.
            return product.Descendants().Attributes("Version").Select(a => a.Value);
        }

        [Fact]
        public void CustomActionInfo_OnInstall_WritesPathConfirmedExtensionAndKeepsCopy()
        {
            // No instance file exists in this test, yet the action succeeds, and only the Alpha
            // row becomes a confirmed extension.
            Assert.Equal(ActionResult.Success, CustomActions.CustomActionInfo(NewSession(install: true)));

            XDocument written = XDocument.Load("CustomActionInfo.xml");
            Assert.Equal(_installDir, written.Root.Element("Path").Value);
            XElement confirmed = written.Root.Element("ConfirmedProductExtensions");
            Assert.Equal("yes", (string)confirmed.Attribute("execute"));
            XElement extension = Assert.Single(confirmed.Elements("ProductExtension"));
            Assert.Equal("Alpha", (string)extension.Attribute("Product"));
            Assert.Equal("2.1", (string)extension.Attribute("Version"));
            XDocument kept = XDocument.Load(Path.Combine(KeptFolder, "CustomActionInfo.xml"));
            Assert.Equal(written.ToString(), kept.ToString());
        }

        [Fact]
        public void CustomActionInfo_OnUninstall_WritesExecuteNo_AndFailsOnEmptyPath()
        {
            Assert.Equal(ActionResult.Success, CustomActions.CustomActionInfo(NewSession(install: false)));
            XElement confirmed = XDocument.Load("CustomActionInfo.xml").Root.Element("ConfirmedProductExtensions");
            Assert.Equal("no", (string)confirmed.Attribute("execute"));

            // Overwriting the file with an empty Path makes the next call fail, even for an
            // install.
            File.WriteAllText("CustomActionInfo.xml", "<CustomActionInfo><Path /><ConfirmedProductExtensions /></CustomActionInfo>");
            Assert.Equal(ActionResult.Failure, CustomActions.CustomActionInfo(NewSession(install: true)));
        }

        [Fact]
        public void CleanUp_AfterInstall_RemovesUnconfirmedExtensionsCorrectsVersionsAndDeletesKeptFile()
        {
            // Alpha's 2.1 matches its confirmed extension and stays, while 1.9 goes; Alpha's
            // Version 2.0H1 becomes 2.1. Beta has no confirmed extension, so 1.0 goes and 3.6.8p2
            // becomes 3.6.8.
            string instance = WriteInstance(@"<InstallationSetInstance SchemaVersion=""2.0"">
  <Product UniqueName=""Alpha"" Version=""2.0H1""><ProductExtensions><ProductExtension Version=""2.1"" /><ProductExtension Version=""1.9"" /></ProductExtensions></Product>
  <Product UniqueName=""Beta"" Version=""3.6.8p2""><ProductExtensions><ProductExtension Version=""1.0"" /></ProductExtensions></Product>
</InstallationSetInstance>");
            Session session = NewSession(install: true);
            CustomActions.CustomActionInfo(session);

            Assert.Equal(ActionResult.Success, CustomActions.CleanUp(session));

            XDocument doc = XDocument.Load(instance);
            Assert.Equal("2.1", (string)Product(doc, "Alpha").Attribute("Version"));
            Assert.Equal(new[] { "2.1" }, ExtensionVersions(Product(doc, "Alpha")));
            Assert.Equal("3.6.8", (string)Product(doc, "Beta").Attribute("Version"));
            Assert.Empty(ExtensionVersions(Product(doc, "Beta")));
            // Removing the kept copy must also remove the now-empty PatchInstallerTempFolder.
            Assert.False(Directory.Exists(PatchInstallerTempFolder));
        }

        [Fact]
        public void CleanUp_AfterUninstall_LeavesInstallationSetInstanceAsItWas()
        {
            const string xml = @"<InstallationSetInstance SchemaVersion=""2.0""><Product UniqueName=""Alpha"" Version=""2.0H1""><ProductExtensions><ProductExtension Version=""1.9"" /></ProductExtensions></Product></InstallationSetInstance>";
            string instance = WriteInstance(xml);
            Session session = NewSession(install: false);
            CustomActions.CustomActionInfo(session);

            Assert.Equal(ActionResult.Success, CustomActions.CleanUp(session));

            // The file is compared as raw text, so even its formatting must be unchanged.
            Assert.Equal(xml, File.ReadAllText(instance));
        }

        [Fact]
        public void CleanUp_OnSchemaVersion1_RemovesUnconfirmedProductExtensionsElements()
        {
            string instance = WriteInstance(@"<InstallationSetInstance SchemaVersion=""1.0"">
  <Product UniqueName=""Alpha"" Version=""2.0""><ProductExtensions Version=""2.1"" /><ProductExtensions Version=""1.9"" /></Product>
</InstallationSetInstance>");
            Session session = NewSession(install: true);
            CustomActions.CustomActionInfo(session);

            Assert.Equal(ActionResult.Success, CustomActions.CleanUp(session));

            Assert.Equal(new[] { "2.1" }, ExtensionVersions(Product(XDocument.Load(instance), "Alpha")));
        }

        /// <summary>
        /// The cases cover schema 1.0 and schema 2.0 extensions, which succeed, and a product with
        /// no UniqueName or extensions, which fails.
        /// </summary>
        [Theory]
        [InlineData(@"<InstallationSetInstance SchemaVersion=""1.0""><Product UniqueName=""Alpha"" Version=""2.0""><ProductExtensions Version=""2.1"" /></Product></InstallationSetInstance>", ActionResult.Success)]
        [InlineData(@"<InstallationSetInstance SchemaVersion=""2.0""><Product UniqueName=""Alpha"" Version=""2.0""><ProductExtensions><ProductExtension Version=""2.1"" /></ProductExtensions></Product></InstallationSetInstance>", ActionResult.Success)]
        [InlineData(@"<InstallationSetInstance SchemaVersion=""2.0""><Product Version=""2.0"" /></InstallationSetInstance>", ActionResult.Failure)]
        public void Validate_AfterInstall_AcceptsOldSchemaElseNewSchemaElseFails(string xml, ActionResult expected)
        {
            WriteInstance(xml);
            Session session = NewSession(install: true);
            CustomActions.CustomActionInfo(session);

            Assert.Equal(expected, CustomActions.Validate(session));
        }
    }
}
