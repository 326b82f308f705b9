// Stand-in for WMI (System.Management), which only Windows gives. It plays the machine's devices
// and network adapters from a plain text file, the device file, whose path is in the environment
// variable WMI_DEVICE_FILE: one instance a line, its WMI class first, then tab-separated
// Name=Value properties. The first property is the instance's key; names match case-insensitively,
// as in WMI; a value with commas is an array; lines starting with # are comments. Only the members
// that the service calls are here. Plugging a device in or out is editing that file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] => GetPropertyValue(propertyName);

        /// <summary>A property that the line does not hold reads as null.</summary>
        public object GetPropertyValue(string propertyName)
        {
            Properties.TryGetValue(propertyName, out var value);
            return value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Properties[propertyName] = propertyValue;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;
        internal string Key;

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Changes this instance's line in the device file and returns the ReturnValue 0 as a uint.
        /// An instance whose line is gone throws, as WMI does for an object that is not found.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var changes = new Dictionary<string, object>();
            switch (methodName)
            {
                case "EnableStatic":
                    changes["IPAddress"] = inParameters.GetPropertyValue("IPAddress");
                    changes["IPSubnet"] = inParameters.GetPropertyValue("SubnetMask");
                    changes["DHCPEnabled"] = false;
                    break;
                case "EnableDHCP":
                    changes["IPAddress"] = null;
                    changes["IPSubnet"] = null;
                    changes["DHCPEnabled"] = true;
                    break;
                case "Disable":
                case "Enable":
                    changes["NetEnabled"] = methodName == "Enable";
                    break;
                default:
                    throw new NotSupportedException(methodName);
            }
            DeviceFile.Change(this, changes);
            var result = new ManagementBaseObject();
            result.SetPropertyValue("ReturnValue", 0u);
            return result;
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        /// <summary>Reads the device file anew on every call.</summary>
        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(DeviceFile.Read().Where(o => o.ClassName.Equals(query.ClassName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>A searcher's result; it holds no native enumerator here, so Dispose has nothing to release.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects)
        {
        }

        public void Dispose()
        {
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Polls the device file at the query's WITHIN interval and raises the query's creation,
    /// deletion or modification events for instances of the class named after ISA, with the
    /// instance in the event's TargetInstance. Handlers run on the polling thread.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly string eventClass;
        private readonly string targetClass;
        private readonly TimeSpan interval;
        private CancellationTokenSource polling;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            var match = Regex.Match(query.QueryString,
                @"FROM\s+(\w+)\s+WITHIN\s+([\d.]+).*ISA\s+'(\w+)'", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported event query: " + query.QueryString);
            }
            eventClass = match.Groups[1].Value;
            interval = TimeSpan.FromSeconds(double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
            targetClass = match.Groups[3].Value;
        }

        public void Start()
        {
            if (polling != null)
            {
                return;
            }
            var token = (polling = new CancellationTokenSource()).Token;
            var before = Snapshot();
            new Thread(() =>
            {
                while (!token.WaitHandle.WaitOne(interval))
                {
                    var now = Snapshot();
                    foreach (var instance in Changes(before, now))
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        var newEvent = new ManagementBaseObject();
                        newEvent.SetPropertyValue("TargetInstance", instance);
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                    }
                    before = now;
                }
            }) { IsBackground = true, Name = "WMI " + eventClass }.Start();
        }

        public void Stop()
        {
            polling?.Cancel();
            polling = null;
        }

        private Dictionary<string, (string Line, ManagementObject Instance)> Snapshot()
        {
            var snapshot = new Dictionary<string, (string, ManagementObject)>();
            foreach (var (line, instance) in DeviceFile.ReadLines())
            {
                if (instance.ClassName.Equals(targetClass, StringComparison.OrdinalIgnoreCase))
                {
                    snapshot[instance.Key] = (line, instance);
                }
            }
            return snapshot;
        }

        private IEnumerable<ManagementObject> Changes(
            Dictionary<string, (string Line, ManagementObject Instance)> before,
            Dictionary<string, (string Line, ManagementObject Instance)> now)
        {
            switch (eventClass.ToLowerInvariant())
            {
                case "__instancecreationevent":
                    return now.Where(n => !before.ContainsKey(n.Key)).Select(n => n.Value.Instance);
                case "__instancedeletionevent":
                    return before.Where(b => !now.ContainsKey(b.Key)).Select(b => b.Value.Instance);
                case "__instancemodificationevent":
                    return now.Where(n => before.TryGetValue(n.Key, out var b) && b.Line != n.Value.Line).Select(n => n.Value.Instance);
                default:
                    throw new NotSupportedException(eventClass);
            }
        }
    }

    /// <summary>The device file: read whole on every query, and rewritten by rename on a change.</summary>
    internal static class DeviceFile
    {
        private static readonly object WriteLock = new object();

        private static string FilePath => Environment.GetEnvironmentVariable("WMI_DEVICE_FILE");

        internal static List<ManagementObject> Read() => ReadLines().Select(l => l.Instance).ToList();

        internal static List<(string Line, ManagementObject Instance)> ReadLines()
        {
            var path = FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<(string, ManagementObject)>();
            }
            return File.ReadAllLines(path)
                .Where(IsInstance)
                .Select(line => (line, Parse(line)))
                .ToList();
        }

        /// <summary>Blank lines and comments hold no instance.</summary>
        private static bool IsInstance(string line) => line.Trim().Length > 0 && !line.StartsWith("#");

        private static ManagementObject Parse(string line)
        {
            var fields = line.Split('\t');
            var instance = new ManagementObject { ClassName = fields[0].Trim(), Key = fields[0].Trim() + "\t" + (fields.Length > 1 ? fields[1] : "") };
            foreach (var field in fields.Skip(1))
            {
                var separator = field.IndexOf('=');
                if (separator > 0)
                {
                    var value = field.Substring(separator + 1);
                    instance.SetPropertyValue(field.Substring(0, separator), value.Contains(",") ? (object)value.Split(',') : value);
                }
            }
            return instance;
        }

        private static string Format(object value)
        {
            return value is Array array ? string.Join(",", array.Cast<object>()) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static void Change(ManagementObject instance, Dictionary<string, object> changes)
        {
            lock (WriteLock)
            {
                var path = FilePath;
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                var index = lines.FindIndex(line => IsInstance(line) && Parse(line).Key == instance.Key);
                if (index < 0)
                {
                    throw new InvalidOperationException("Not found: " + instance.Key);
                }
                var fields = lines[index].Split('\t').ToList();
                foreach (var change in changes)
                {
                    fields.RemoveAll(f => f.StartsWith(change.Key + "=", StringComparison.OrdinalIgnoreCase));
                    if (change.Value != null)
                    {
                        fields.Add(change.Key + "=" + Format(change.Value));
                    }
                    instance.SetPropertyValue(change.Key, change.Value);
                }
                lines[index] = string.Join("\t", fields);
                var temporary = path + ".tmp";
                File.WriteAllLines(temporary, lines);
                File.Replace(temporary, path, null);
            }
        }
    }
}
