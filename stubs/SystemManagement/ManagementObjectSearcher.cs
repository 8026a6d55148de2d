// Stand-in for System.Management on non-Windows builds (Windows builds take the served package):
// the one WMI query the agent makes, the child processes of a process id, answered from /proc.
using System.Collections;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private readonly int _parentId;

    public ManagementObjectSearcher(string query)
    {
        _parentId = int.Parse(Regex.Match(query, @"ParentProcessID\s*=\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
    }

    public ManagementObjectCollection Get()
    {
        var children = new List<ManagementObject>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            try
            {
                // /proc/<pid>/stat: "pid (comm) state ppid ..."; comm may hold spaces.
                var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                if (int.Parse(fields[1]) == _parentId)
                    children.Add(new ManagementObject(int.Parse(Path.GetFileName(dir))));
            }
            catch (Exception)
            {
                // not a process folder, or the process has gone
            }
        }

        return new ManagementObjectCollection(children);
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

    public IEnumerator GetEnumerator() => _objects.GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementObject
{
    private readonly int _processId;

    internal ManagementObject(int processId) => _processId = processId;

    public object this[string name] => name == "ProcessID" ? _processId : null;
}
