// Does Windows Installer's part for one custom action: fills a session from a session file,
// unpacks the custom action's files into a fresh temporary folder, runs the action there and prints its result.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using torneTec.PatchCreator.ISPBinary;

// Exactly two arguments are accepted, the action's name and the session file; any other count
// exits with code 2.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: IspHost <CustomAction> <session.xml>");
    return 2;
}

// Only public static methods of CustomActions that carry CustomActionAttribute are accepted, so
// another method named on the command line exits with code 2 and is not invoked.
MethodInfo action = typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
{
    Console.Error.WriteLine("unknown custom action: " + args[0]);
    return 2;
}

Session session = new Session();
XElement sessionFile = XElement.Load(args[1]);
foreach (XElement property in sessionFile.Elements("Property"))
{
    session[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
}
// Each Row becomes one record of the table named by its Table attribute, and every other attribute
// becomes a column keyed by its local name; for example, Row Table="File" FileName="A|a.dll" adds
// a File record whose FileName is "A|a.dll".
foreach (XElement row in sessionFile.Elements("Row"))
{
    session.Database.AddRow((string)row.Attribute("Table"), new Record(row.Attributes()
        .Where(a => a.Name != "Table").ToDictionary(a => a.Name.LocalName, a => (object)a.Value)));
}

// The action runs with this folder as its current directory, where CustomActionInfo.xml sits under
// its bare name, as the tests also expect.
string packageFolder = Directory.CreateTempSubdirectory("IspHost").FullName;
File.Copy(Path.Combine(AppContext.BaseDirectory, "CustomActionInfo.xml"), Path.Combine(packageFolder, "CustomActionInfo.xml"));
string startFolder = Directory.GetCurrentDirectory();
Directory.SetCurrentDirectory(packageFolder);
try
{
    // The exit code is 0 for Success and 1 for any other result.
    ActionResult result = (ActionResult)action.Invoke(null, new object[] { session });
    Console.WriteLine(result);
    return result == ActionResult.Success ? 0 : 1;
}
finally
{
    // The working directory is restored before the delete, so the process no longer stands in the
    // folder it removes.
    Directory.SetCurrentDirectory(startFolder);
    Directory.Delete(packageFolder, true);
}
