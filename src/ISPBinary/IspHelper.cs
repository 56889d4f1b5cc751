/*
 * Records which product extensions an install confirmed, and later uses that record to prune and
 * schema-check InstallationSetInstance.xml files. SaveCustomActionInfo takes CustomActionInfo.xml
 * from the working directory, resolves its Path entries through installer properties, adds one
 * ProductExtension per valid XmlConfig product and marks it execute yes or no. It then copies the
 * file to a fixed folder under common application data. DeleteObsoleteProductExtensions and
 * Validate read that copy through GetInstallationSetInstancePaths, and ExistsProductExtension
 * rereads it for every extension it checks. Every member relies on the static session, so
 * SetSession has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Xml.Schema;
using System.Text.RegularExpressions;

namespace torneTec.PatchCreator.ISPBinary
{
    /// <summary>
    /// class for save CustomActionInfo
    /// </summary>
    internal static class IspHelper
    {
        /// <summary>
        /// All paths are built once, when the type is first used, under the machine-wide common
        /// application data folder. CustomActionInfoLocation lies inside PatchInstallerTempPath,
        /// which is why DeleteCustomActionInfo checks the inner folder before the outer one.
        /// </summary>
        internal static string ProgramDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        internal static string CustomActionInfoFileName = "CustomActionInfo.xml";
        internal static string PatchInstallerTempPath = Path.Combine(ProgramDataFolder, "torneTec", "PatchInstaller_Temp");
        internal static string CustomActionInfoLocation = Path.Combine(PatchInstallerTempPath , "IspBinary");

        /// <summary>
        /// Shared by every method here and by IsProduct for logging. It stays unset until
        /// SetSession receives a non-null session, and afterwards keeps the last one bound.
        /// </summary>
        internal static IspSession session;

        internal static void SetSession(Microsoft.Deployment.WindowsInstaller.Session sessionParam)
        {
            // A null argument is ignored, so the IspSession bound earlier (or none) stays in
            // place.
            if (sessionParam != null)
            {
                session = new IspSession(sessionParam);

                // Logs the file version of this assembly each time a session is bound, so each
                // custom action's log shows which binary ran.
                Assembly asm = Assembly.GetExecutingAssembly();
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);

                session.Log(Properties.Resources.ISP_FileInfo + fvi.FileVersion);
            }
        }

        /// <summary>
        /// Compare the schema version in File stream and version string.
        /// </summary>
        /// <param name="doc">XmlDocument</param>
        /// <param name="version">sechma version for compare</param>
        /// <returns>return true if schema version in XmlDocument is newer than version. return false if equal, older or on error</returns>
        internal static bool CompareSchemaVersion(XmlDocument doc, string version)
        {
            try
            {
                // Only the first InstallationSetInstance element is read. If there is none, the
                // indexer yields null and the dereference below throws into the catch, which
                // returns false.
                XmlNode installationSetInstanceNode = doc.GetElementsByTagName("InstallationSetInstance")[0];

                // Schema Version < parameter = return false
                //               == parameter = return false;
                //               >  parameter = return true;
                if (installationSetInstanceNode.Attributes != null)
                {
                    // A missing SchemaVersion attribute also throws here and ends in false.
                    var schemaVersion = installationSetInstanceNode.Attributes["SchemaVersion"].InnerText;

                    //Majorversion to Minorversion fix
                    if (short.TryParse(schemaVersion, out var schemaMajor))
                    {
                        // A bare major number such as "2" becomes "2.0", so both sides have a
                        // second part to compare below. A value like "1.5" fails the short parse
                        // and is kept as it is.
                        schemaVersion = schemaMajor + ".0";
                    }
                    // The caller's version gets the same treatment, so
                    // DeleteObsoleteProductExtensions' "1.0" passes through unchanged.
                    if (short.TryParse(version, out var versionMajor))
                    {
                        version = versionMajor + ".0";
                    }

                    // Only the first two dot-separated parts are compared. For example, "1.5.3"
                    // against "1.5" ties on 1 and on 5 and returns false.
                    string[] schemaVersionParts = schemaVersion.Split('.');
                    string[] versionParts = version.Split('.');

                    // Examples: schema "2.0" against "1.0" has major 2 > 1 and returns true at the
                    // second check. Schema "1.5" against "1.0" ties on the major, then 5 > 0
                    // returns true. Schema "1" becomes "1.0", ties on both parts and falls through
                    // to false.
                    if (Convert.ToInt16(schemaVersionParts[0]) < Convert.ToInt16(versionParts[0]))
                    {
                        return false;
                    }

                    if (Convert.ToInt16(schemaVersionParts[0]) > Convert.ToInt16(versionParts[0]))
                    {
                        return true;
                    }

                    if (Convert.ToInt16(schemaVersionParts[1]) < Convert.ToInt16(versionParts[1]))
                    {
                        return false;
                    }

                    if (Convert.ToInt16(schemaVersionParts[1]) > Convert.ToInt16(versionParts[1]))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // A non-numeric part, a part outside the short range, or a version with no minor
                // part after the normalization above all throw and end here as false.
                return false;
            }
            // Equal versions and a node without attributes both reach this final false.
            return false;
        }

        /// <summary>
        /// The action save all installed product (product elementpath and verifypath) within an XmlDocument to the temp directory of current produkt.
        /// </summary>
        internal static void SaveCustomActionInfo()
        {
            try
            {
                // The source file is looked for only at the top level of the process's current
                // working directory. If it is absent there, the loop body never runs and nothing
                // is saved or copied.
                DirectoryInfo di = new DirectoryInfo(Directory.GetCurrentDirectory());
                if (di.Exists)
                {
                    FileInfo[] customActionInfoFiles = di.GetFiles(CustomActionInfoFileName, SearchOption.TopDirectoryOnly);
                    foreach (FileInfo customActionInfoFile in customActionInfoFiles)
                    {
                        if (customActionInfoFile.Exists)
                        {
                            // Read-only is cleared so the file can be overwritten in place once it
                            // has been updated.
                            customActionInfoFile.IsReadOnly = false;
                            XmlDocument doc = new XmlDocument();
                            XmlReaderSettings settings = new XmlReaderSettings();
                            // CloseInput releases the file handle after loading, which the later
                            // overwrite and copy of the same file depend on.
                            settings.CloseInput = true;
                            using (XmlReader reader = XmlReader.Create(customActionInfoFile.FullName, settings))
                            {
                                doc.Load(reader);
                                reader.Close();
                            }

                            foreach (XmlNode node in doc.GetElementsByTagName("Path"))
                            {
                                if (!String.IsNullOrEmpty(node.InnerText))
                                {
                                    // Each Path is expected to start with a bracketed property
                                    // name. For "[ABC]\Data", IndexOf(']') is 4, so Substring(1,
                                    // 3) gives "ABC", and "[ABC]" is replaced by the session value
                                    // of ABC. A Path without ']' makes Substring throw, which is
                                    // logged and rethrown.
                                    var parameter = node.InnerText.Substring(
                                        1, node.InnerText.IndexOf(']') - 1);
                                    node.InnerText = node.InnerText.Replace("[" + parameter + "]", session[parameter]);
                                }
                                else
                                {
                                    // An empty Path element aborts the whole action rather than
                                    // being skipped.
                                    throw new Exception("Inner text of path element is empty.");
                                }
                            }

                            // Item(0) is null when the element is missing. Products are then not
                            // appended, and both execute branches below throw.
                            XmlNode productsNode = doc.GetElementsByTagName("ConfirmedProductExtensions").Item(0);

                            // Each XmlConfig product whose VerifyPath mentions ProductExtension
                            // adds one ProductExtension child. These children are what
                            // ExistsProductExtension matches against during cleanup.
                            foreach (IsProduct isProduct in session.GetProducts())
                            {
                                if (isProduct.Valid && productsNode != null)
                                {
                                    productsNode.AppendChild(isProduct.GetProductExtensionXml(doc));
                                }
                            }

                            // A File table entry ending in InstallationSetInstance.xml selects
                            // execute="yes". With "yes", GetInstallationSetInstancePaths returns
                            // the Path list later; with "no", it returns an empty list, so cleanup
                            // and validation skip every instance.
                            if (session.HasInstallationSetInstance())
                            {
                                // product/installationsetinstance available, seems to be a install
                                if (productsNode != null && productsNode.Attributes != null && doc.DocumentElement != null)
                                {
                                    // The attribute is created without a prefix, in the root
                                    // element's namespace, and appended to
                                    // ConfirmedProductExtensions.
                                    XmlAttribute att = doc.CreateAttribute(default, "execute", doc.DocumentElement.NamespaceURI);
                                    att.Value = "yes";
                                    productsNode.Attributes.Append(att);

                                    session.Log(Properties.Resources.ISP_ExecutionConfirmed);
                                }
                                else
                                {
                                    throw new Exception("ConfirmedProductExtensions element not set.");
                                }
                            }
                            else
                            {
                                // no product/installationsetinstance, seems to be an un-install
                                if (productsNode != null && productsNode.Attributes != null && doc.DocumentElement != null)
                                {
                                    // Same attribute as in the install branch, but with "no",
                                    // which later makes GetInstallationSetInstancePaths return
                                    // nothing.
                                    XmlAttribute att = doc.CreateAttribute(default, "execute", doc.DocumentElement.NamespaceURI);
                                    att.Value = "no";
                                    productsNode.Attributes.Append(att);

                                    session.Log(Properties.Resources.ISP_ExecutionAborted);
                                }
                                else
                                {
                                    throw new Exception("ConfirmedProductExtensions element not set.");
                                }
                            }

                            // The updated document first overwrites the file in the working
                            // directory. The writer is closed before the copy below so that the
                            // copied file is complete.
                            XmlTextWriter writer = new XmlTextWriter(customActionInfoFile.FullName, Encoding.UTF8);
                            writer.Formatting = Formatting.Indented;

                            doc.Save(writer);
                            writer.Close();

                            // Removes any earlier saved copy, and possibly the emptied temp
                            // folders with it. That is why the folder existence check has to
                            // follow this call.
                            DeleteCustomActionInfo();

                            if (!Directory.Exists(CustomActionInfoLocation))
                            {
                                Directory.CreateDirectory(CustomActionInfoLocation);
                            }

                            string targetFileName = Path.Combine(CustomActionInfoLocation, CustomActionInfoFileName);
                            // Overwrite is allowed, so a leftover file at the target does not stop
                            // the copy.
                            customActionInfoFile.CopyTo(targetFileName, true);
                            session.Log("CustomActionInfoLocation (SaveCustomActionInfo): " + targetFileName);

                            session.Log(Properties.Resources.ISP_BlankComment + CustomActionInfoFileName + " written!");
                        }
                        else
                        {
                            throw new FileNotFoundException(CustomActionInfoFileName + " not within native binary!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logged here and rethrown, so the calling custom action turns it into a Failure
                // result.
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.SaveCustomActionInfo): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Removes residual files off a previous installation.
        /// </summary>
        internal static void DeleteCustomActionInfo()
        {
            try
            {
                // Only CustomActionInfo.xml at the top of CustomActionInfoLocation is removed;
                // other files there are left alone.
                DirectoryInfo di = new DirectoryInfo(CustomActionInfoLocation);
                session.Log("CustomActionInfoLocation (DeleteCustomActionInfo): " + di.FullName);

                if (di.Exists)
                {
                    FileInfo[] files = di.GetFiles(CustomActionInfoFileName, SearchOption.TopDirectoryOnly);
                    foreach (FileInfo file in files)
                    {
                        if (file.Exists)
                        {
                            // Read-only is cleared first because deleting a read-only file throws.
                            file.IsReadOnly = false;
                            file.Delete();
                            session.Log(Properties.Resources.ISP_BlankComment + CustomActionInfoFileName + " deleted!");
                        }
                    }

                    // The ISPBinary folder is removed only when no file remains anywhere beneath
                    // it.
                    if (!Directory.EnumerateFiles(CustomActionInfoLocation, "*", SearchOption.AllDirectories).Any())
                    {
                        session.Log("Deleting ISPBinary temporary folder because it is empty...");
                        di.Delete();
                    }

                    // The outer temp folder follows the same rule. It is checked only when the
                    // inner folder existed at the start of this call.
                    if (Directory.Exists(PatchInstallerTempPath) && !Directory.EnumerateFiles(PatchInstallerTempPath, "*", SearchOption.AllDirectories).Any())
                    {
                        session.Log("Deleting PatchInstaller temporary folder because it is empty...");
                        DirectoryInfo patchInstallerTempDirectory = new DirectoryInfo(PatchInstallerTempPath);
                        patchInstallerTempDirectory.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.DeleteCustomActionInfo): " + e.Message);
                throw;
            }
        }


        /// <summary>
        /// This action delete all products within installationsetinstance.xml which are not installed now. To fix the issue when uninstall is complete but not validated.
        /// </summary>
        internal static void DeleteObsoleteProductExtensions()
        {
            try
            {
                // The paths come from the saved CustomActionInfo.xml. When that file or its folder
                // is missing, or it is marked with an execute value other than "yes", the list is
                // empty and no instance file is touched.
                IList<string> installationSetInstancePaths = GetInstallationSetInstancePaths();
                session.Log(Properties.Resources.ISP_BlankComment + "Amount of InstallationSetInstances to process (delete productextensions): " + installationSetInstancePaths.Count.ToString());
                foreach (var installationSetInstancePath in installationSetInstancePaths)
                {
                    // Each instance file is looked for in the InstallationSet\Info folder below
                    // the path resolved by SaveCustomActionInfo.
                    DirectoryInfo di = new DirectoryInfo(installationSetInstancePath + @"\InstallationSet\Info\");

                    if (di.Exists)
                    {
                        FileInfo[] installationSetInstanceFiles = di.GetFiles("InstallationSetInstance.xml");
                        foreach (FileInfo installationSetInstanceFile in installationSetInstanceFiles)
                        {
                            if (installationSetInstanceFile.Exists)
                            {
                                session.Log(Properties.Resources.ISP_BlankComment + "Reading ... " + installationSetInstanceFile.FullName);
                                // Read-only is cleared because the document is written back to the
                                // same file at the end.
                                installationSetInstanceFile.IsReadOnly = false;

                                XmlDocument doc = new XmlDocument();
                                XmlReaderSettings settings = new XmlReaderSettings();
                                settings.CloseInput = true;
                                using (XmlReader reader = XmlReader.Create(installationSetInstanceFile.FullName, settings))
                                {
                                    doc.Load(reader);
                                    reader.Close();
                                }

                                // Only Product elements that have a ProductExtensions child are
                                // processed; others are left unchanged.
                                foreach (XmlNode productNode in doc.GetElementsByTagName("Product"))
                                {
                                    //Extension exists?
                                    if (productNode.SelectSingleNode("ProductExtensions") != null)
                                    {
                                        XmlNode productExtensionsNode = productNode;
                                        // When the file's schema is newer than 1.0, the children
                                        // of ProductExtensions are checked. Otherwise the Product
                                        // element's own children are checked.
                                        if (CompareSchemaVersion(doc, "1.0"))
                                        {
                                            productExtensionsNode = productNode.SelectSingleNode("ProductExtensions");
                                        }

                                        // versionString stays empty when no child is kept.
                                        // CorrectProductVersion then trims the product's own
                                        // Version instead of replacing it.
                                        string versionString = string.Empty;

                                        if (productExtensionsNode.HasChildNodes)
                                        {
                                            // Removals are collected first and applied after the
                                            // loop, because removing from ChildNodes while
                                            // enumerating it would disturb the enumeration.
                                            List<XmlNode> deleteNodes = new List<XmlNode>();
                                            //Delete each product, product pakage and product features that are not in xml
                                            foreach (XmlNode productExtensionNode in productExtensionsNode.ChildNodes)
                                            {
                                                // A child is dropped if the product has no
                                                // UniqueName, if the child has no Version, or if the
                                                // saved record has no ProductExtension with that
                                                // UniqueName and Version.
                                                if (productNode.Attributes["UniqueName"] == null)
                                                {
                                                    deleteNodes.Add(productExtensionNode);
                                                }
                                                else if (productExtensionNode.Attributes["Version"] == null)
                                                {
                                                    deleteNodes.Add(productExtensionNode);
                                                }
                                                else if(!ExistsProductExtension(productNode.Attributes["UniqueName"].Value, productExtensionNode.Attributes["Version"].Value))
                                                {
                                                    deleteNodes.Add(productExtensionNode);
                                                }
                                                else
                                                {
                                                    // When several children are kept, the last one's
                                                    // Version wins. For example, kept "1.0" then "1.1"
                                                    // leaves "1.1".
                                                    versionString = productExtensionNode.Attributes["Version"].Value;
                                                }
                                            }
                                            foreach (XmlNode deleteNode in deleteNodes)
                                            {
                                                session.Log(Properties.Resources.ISP_BlankComment + "Removing ... " + deleteNode.OuterXml);
                                                productExtensionsNode.RemoveChild(deleteNode);
                                            }
                                        }

                                        // Correct product version ("3.6.8") if necessary
                                        CorrectProductVersion(productNode, versionString);
                                    }
                                }

                                // The whole document is rewritten, indented, as UTF-8 even when
                                // nothing was removed or changed.
                                XmlTextWriter writer = new XmlTextWriter(installationSetInstanceFile.FullName, Encoding.UTF8);
                                writer.Formatting = Formatting.Indented;

                                doc.Save(writer);
                                writer.Close();
                            }
                            else
                            {
                                // A missing file or folder for one path is only logged; processing
                                // goes on with the next.
                                session.Log(Properties.Resources.ISP_BlankComment + "File not found: " + installationSetInstanceFile.FullName);
                            }
                        }
                    }
                    else
                    {
                        session.Log(Properties.Resources.ISP_BlankComment + "Path not found: " + di.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.DeleteObsoleteProductExtensions): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Is there at least one XML node within CustomActionInfo.xml with specified Product UniqueName and Product Version?
        /// </summary>
        /// <returns></returns>
        private static bool ExistsProductExtension(string uniqueName, string version)
        {
            try
            {
                // The saved record is reloaded from disk on every call, once for each extension
                // node that DeleteObsoleteProductExtensions checks.
                DirectoryInfo di = new DirectoryInfo(CustomActionInfoLocation);
                session.Log("CustomActionInfoLocation (ExistsProductExtension): " + di.FullName);
                if (di.Exists)
                {
                    //Everytime this action is called, it read the CustomActionInfo.xml which is expected once at actiondataFolderPath.
                    FileInfo[] customActionInfoFiles = di.GetFiles(CustomActionInfoFileName, SearchOption.TopDirectoryOnly);
                    if (customActionInfoFiles.Length > 0)
                    {
                        foreach (FileInfo customActionInfoFile in customActionInfoFiles)
                        {
                            XmlDocument doc = new XmlDocument();
                            XmlReaderSettings settings = new XmlReaderSettings();
                            settings.CloseInput = true;
                            using (XmlReader reader = XmlReader.Create(customActionInfoFile.FullName, settings))
                            {
                                doc.Load(reader);
                                reader.Close();
                            }

                            // An empty ConfirmedProductExtensions returns false, so every
                            // extension checked against it is removed. If the element is missing,
                            // the indexer yields null and this throws.
                            if (!doc.GetElementsByTagName("ConfirmedProductExtensions")[0].HasChildNodes)
                            {
                                return false;
                            }

                            foreach (XmlNode product in doc.GetElementsByTagName("ProductExtension"))
                            {
                                // Each ProductExtension must carry both Product and Version; a
                                // missing one throws here. The first element matching both values
                                // returns true.
                                if ((product.Attributes != null) && 
                                    (product.Attributes["Product"].Value == uniqueName) &&
                                    (product.Attributes["Version"].Value == version))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                // A missing folder, a missing file or no match all give false.
                return false;
            }
            catch (Exception e)
            {
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.ExistsProductExtension): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns all paths pointing to directories (..., containing customactioninfo) in which installationsetinstance.xml resides.
        /// </summary>
        /// <returns></returns>
        private static IList<string> GetInstallationSetInstancePaths()
        {
            try
            {
                List<string> installationSetInstancePaths = new List<string>();

                DirectoryInfo di = new DirectoryInfo(CustomActionInfoLocation);
                session.Log("CustomActionInfoLocation (GetInstallationSetInstancePaths): " + di.FullName);

                if (di.Exists)
                {
                    //Everytime this action is called, it read the CustomActionInfo.xml which is expected once at actiondataFolderPath.
                    FileInfo[] customActionInfoFiles = di.GetFiles(CustomActionInfoFileName, SearchOption.TopDirectoryOnly);
                    if (customActionInfoFiles.Length > 0)
                    {
                        foreach (FileInfo customActionInfoFile in customActionInfoFiles)
                        {
                            XmlDocument doc = new XmlDocument();
                            XmlReaderSettings settings = new XmlReaderSettings();
                            settings.CloseInput = true;
                            using (XmlReader reader = XmlReader.Create(customActionInfoFile.FullName, settings))
                            {
                                doc.Load(reader);
                                reader.Close();
                            }

                            // Only the first ConfirmedProductExtensions is read. If it is missing,
                            // the null node throws, which is logged and rethrown.
                            XmlNode nodeConfProd = doc.GetElementsByTagName("ConfirmedProductExtensions")[0];
                            if (nodeConfProd.Attributes != null)
                            {
                                XmlAttribute attConfProdExec = nodeConfProd.Attributes["execute"];
                                // A missing execute attribute counts as permission to proceed. Any
                                // value other than "yes" returns an empty list and discards paths
                                // gathered from earlier files.
                                if ((attConfProdExec != null) && (attConfProdExec.Value != "yes"))
                                {
                                    return new List<string>();
                                }
                            }

                            // Path texts were already resolved through installer properties when
                            // SaveCustomActionInfo wrote this file, so they are used as stored.
                            foreach (XmlNode itemNode in doc.GetElementsByTagName("Path"))
                            {
                                installationSetInstancePaths.Add(itemNode.InnerText);
                            }
                        }
                    }
                }
                return installationSetInstancePaths;
            }
            catch (Exception e)
            {
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.GetInstallationSetInstancePaths): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Correct Product Version ("3.6.8") if necessary
        /// </summary>
        /// <param name="product"></param>
        /// <param name="versionString"></param>
        private static void CorrectProductVersion(XmlNode product, string versionString)
        {
            try
            {
                // An empty versionString means no extension child was kept, so the product's own
                // Version is trimmed instead.
                if (string.IsNullOrEmpty(versionString))
                {
                    // The product must carry a Version attribute; without one this throws.
                    var productVersion = product.Attributes["Version"].InnerText;

                    // The pattern splits at each H, p, b or a. For example, "3.6.8p2" gives
                    // "3.6.8" and "2", so Version becomes "3.6.8". "3.6.8" gives one part and
                    // stays unchanged.
                    string[] numbersInProductVersion = Regex.Split(productVersion, "[Hpba]");
                    if (numbersInProductVersion.Length > 1)
                    {
                        product.Attributes["Version"].InnerText = numbersInProductVersion[0];
                    }
                    // The change is logged even when only one part came back and the version
                    // stayed the same. A product without UniqueName throws here.
                    session.Log(Properties.Resources.ISP_BlankComment + "Changing ... Product-Version of product " + product.Attributes["UniqueName"].Value + " from " + productVersion + " to " + numbersInProductVersion[0]);
                }
                else
                {
                    // Otherwise Version is set to the version of the last kept extension child.
                    product.Attributes["Version"].InnerText = versionString;
                }    
            }
            catch (Exception e)
            {
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.CorrectProductVersion): " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// This action compare installed products with Schema. If one is invalid product XmlTable get corrupt.
        /// </summary>
        internal static void Validate()
        {
        try
            {
                // Uses the same path list as cleanup, so a record marked execute="no" skips
                // validation entirely.
                IList<string> installationSetInstancePaths = GetInstallationSetInstancePaths();
                session.Log(Properties.Resources.ISP_BlankComment + "Amount of InstallationSetInstances to process (validate): " + installationSetInstancePaths.Count.ToString());
                foreach (var installationSetInstancePath in installationSetInstancePaths)
                {
                    DirectoryInfo di = new DirectoryInfo(installationSetInstancePath + @"\InstallationSet\Info\");
                    if (di.Exists)
                    {
                        FileInfo[] installationSetInstanceFiles = di.GetFiles("InstallationSetInstance.xml");
                        foreach (FileInfo installationSetInstanceFile in installationSetInstanceFiles)
                        {
                            if (installationSetInstanceFile.Exists)
                            {
                                session.Log(Properties.Resources.ISP_BlankComment + "Begin validating old schema... " + installationSetInstanceFile.FullName);

                                try
                                {
                                    XmlReaderSettings settings = new XmlReaderSettings();
                                    // The reader checks each file against the schema while
                                    // loading. With no handler attached to these settings, the
                                    // first validation error throws.
                                    settings.ValidationType = ValidationType.Schema;

                                    Assembly assem = Assembly.GetExecutingAssembly();

                                    // The older embedded schema is tried first. A missing resource
                                    // throws, which also leads to the newer-schema attempt.
                                    var schemaStream = assem.GetManifestResourceStream("torneTec.PatchCreator.ISPBinary.Resources.InstallationSetInstance_old.xsd");
                                    if (schemaStream == null)
                                    {
                                        session.Log(Properties.Resources.ISP_ValidationFail + "Error: Could not load Schema file!");
                                        throw new Exception("Error: Could not load Schema file!");
                                    }
                                    XmlSchema oldSchema = XmlSchema.Read(schemaStream, null);

                                    settings.Schemas.Add(oldSchema);

                                    XmlDocument doc = new XmlDocument();
                                    using (XmlReader reader = XmlReader.Create(installationSetInstanceFile.FullName, settings))
                                    {
                                        doc.Load(reader);
                                        reader.Close();
                                    }

                                    // Validation runs again on the loaded document. Here errors
                                    // and warnings go to ValidationEventHandler and are only
                                    // logged, not thrown.
                                    doc.Validate(ValidationEventHandler);
                                    session.Log(Properties.Resources.ISP_BlankComment + "End validating old schema... " + installationSetInstanceFile.FullName);

                                    // Passing the old schema skips the newer-schema attempt for
                                    // this file.
                                    continue;
                                }
                                catch (Exception)
                                {
                                    // Any failure in the old-schema attempt, whether a load error,
                                    // a validation error or a missing resource, falls through to
                                    // the newer schema.
                                    session.Log(Properties.Resources.ISP_BlankComment + "Validating old schema Fail ... Start validating new schema: " + installationSetInstanceFile.FullName);
                                    try
                                    {
                                        XmlReaderSettings settings = new XmlReaderSettings();
                            settings.ValidationType = ValidationType.Schema;

                            Assembly assem = Assembly.GetExecutingAssembly();

                            // The newer schema is loaded from the assembly's embedded resources
                            // the same way as the old one.
                            var schemaStream = assem.GetManifestResourceStream("torneTec.PatchCreator.ISPBinary.Resources.InstallationSetInstance.xsd");
                            if (schemaStream == null)
                            {
                                session.Log(Properties.Resources.ISP_ValidationFail + "Error: Could not load Schema file!");
                                throw new Exception("Error: Could not load Schema file!");
                            }
                                        XmlSchema newSchema = XmlSchema.Read(schemaStream, null);

                                        settings.Schemas.Add(newSchema);

                            XmlDocument doc = new XmlDocument();
                            using (XmlReader reader = XmlReader.Create(installationSetInstanceFile.FullName, settings))
                            {
                                doc.Load(reader);
                                reader.Close();
                            }

                            doc.Validate(ValidationEventHandler);
                            session.Log(Properties.Resources.ISP_BlankComment + "End validating new schema... " + installationSetInstanceFile.FullName);
                                    }
                                    catch (Exception ex2)
                                    {
                                        // If the file fails under both schemas, the error is
                                        // wrapped in InstallationSetInstanceException. The outer
                                        // catch logs it and rethrows, so the custom action reports
                                        // Failure.
                                        throw new InstallationSetInstanceException(ex2.Message);
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                session.Log(Properties.Resources.ISP_BlankComment + "File not found: " + installationSetInstanceFile.FullName);
                            }
                        }
                    }
                    else
                    {
                        session.Log(Properties.Resources.ISP_BlankComment + "Path not found: " + di.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                session.Log(Properties.Resources.ISP_ExceptionBaseMessage + "(ISPHelper.Validate): " + e.Message);
                throw;
            }

        }

        /// <summary>
        /// The XmlSchemaValidator eventHandler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            // Because this handler is supplied, doc.Validate logs schema errors and warnings
            // instead of throwing. Other severities are ignored.
            switch (e.Severity)
            {
                case XmlSeverityType.Error:
                    session.Log(Properties.Resources.ISP_ValidationFail + "Error: " + e.Message);
                    break;
                case XmlSeverityType.Warning:
                    session.Log(Properties.Resources.ISP_ValidationWarning + "Warnings: " + e.Message);
                    break;
            }
        }
    }
}
