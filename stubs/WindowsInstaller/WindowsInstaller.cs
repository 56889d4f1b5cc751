// Stand-in for Windows Installer's session and database (WiX DTF's Microsoft.Deployment.WindowsInstaller over msi.dll),
// which these machines lack. It holds only the members that ISPBinary calls, and what a host or a test needs to fill them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>Marks a method as a custom action entry point.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>Result of a custom action.</summary>
    public enum ActionResult
    {
        Success,
        Failure
    }

    /// <summary>An installer session: properties, log and database.</summary>
    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>The installer database of the session.</summary>
        public Database Database { get; } = new Database();

        /// <summary>Gets or sets a property; an unset property is the empty string.</summary>
        public string this[string property]
        {
            get { return _properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set { _properties[property] = value; }
        }

        /// <summary>Writes a line to the installer's log, here standard output.</summary>
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>Resolves formatted text: [Name] is the property's value, [\x] is the character x.</summary>
        public string Format(string format)
        {
            // Only [Name] and [\x] are resolved here; Windows Installer also resolves forms such
            // as [%name] and [#key], which this stub reads as property names.
            return Regex.Replace(format, @"\[(?:\\(.)|([^\[\]\\]*))\]",
                m => m.Groups[1].Success ? m.Groups[1].Value : this[m.Groups[2].Value]);
        }
    }

    /// <summary>An installer database: named tables of records.</summary>
    public class Database
    {
        private readonly Dictionary<string, List<Record>> _tables = new Dictionary<string, List<Record>>();

        /// <summary>Names of the tables that the database holds.</summary>
        public ICollection<string> Tables
        {
            get { return _tables.Keys; }
        }

        /// <summary>Adds a row to a table, creating the table when it is new.</summary>
        public void AddRow(string table, Record record)
        {
            if (!_tables.TryGetValue(table, out var rows))
            {
                _tables[table] = rows = new List<Record>();
            }
            rows.Add(record);
        }

        /// <summary>Opens a view on a query of the form SELECT * FROM Table.</summary>
        public View OpenView(string sql)
        {
            Match match = Regex.Match(sql, @"^\s*SELECT\s+\*\s+FROM\s+`?(\w+)`?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success || !_tables.TryGetValue(match.Groups[1].Value, out var rows))
            {
                throw new InvalidOperationException("Bad query or unknown table: " + sql);
            }
            return new View(rows);
        }
    }

    /// <summary>A view on a table; it yields records once executed.</summary>
    public class View : IEnumerable<Record>, IDisposable
    {
        private readonly List<Record> _rows;
        private List<Record> _result = new List<Record>();

        internal View(List<Record> rows)
        {
            _rows = rows;
        }

        public void Execute()
        {
            _result = new List<Record>(_rows);
        }

        public void Close()
        {
            _result = new List<Record>();
        }

        public void Dispose()
        {
            Close();
        }

        public IEnumerator<Record> GetEnumerator()
        {
            return _result.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A row of a table, its values by column name.</summary>
    public class Record
    {
        private readonly IDictionary<string, object> _fields;

        public Record(IDictionary<string, object> fields)
        {
            _fields = fields;
        }

        public object this[string column]
        {
            get { return _fields[column]; }
        }
    }
}
