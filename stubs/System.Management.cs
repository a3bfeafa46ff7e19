// Stand-in for WMI (System.Management), whose NuGet package throws PlatformNotSupportedException off
// Windows. It serves the instances held in ManagementRepository, keyed by the class path or the query
// text, each instance a set of named values. The repository is empty, as on a machine with no WMI
// classes, and a property that an instance lacks reads as null.
using System.Collections;
using System.Collections.Generic;

namespace System.Management;

public static class ManagementRepository
{
	public static readonly Dictionary<string, List<Dictionary<string, object>>> Instances = new Dictionary<string, List<Dictionary<string, object>>>();
}

public class ManagementClass
{
	private readonly string path;

	public ManagementClass(string path)
	{
		this.path = path;
	}

	public ManagementObjectCollection GetInstances()
	{
		return new ManagementObjectCollection(path);
	}
}

public class ManagementObjectSearcher
{
	private readonly string query;

	public ManagementObjectSearcher(string query)
	{
		this.query = query;
	}

	public ManagementObjectCollection Get()
	{
		return new ManagementObjectCollection(query);
	}
}

public class ManagementObjectCollection : IEnumerable
{
	private readonly List<ManagementObject> items = new List<ManagementObject>();

	internal ManagementObjectCollection(string key)
	{
		if (ManagementRepository.Instances.TryGetValue(key, out List<Dictionary<string, object>> instances))
		{
			foreach (Dictionary<string, object> values in instances)
			{
				items.Add(new ManagementObject(values));
			}
		}
	}

	public IEnumerator GetEnumerator()
	{
		return items.GetEnumerator();
	}
}

public class ManagementObject
{
	private readonly Dictionary<string, object> values;

	internal ManagementObject(Dictionary<string, object> values)
	{
		this.values = values;
	}

	public object this[string propertyName] => values.TryGetValue(propertyName, out object value) ? value : null;

	public PropertyDataCollection Properties => new PropertyDataCollection(this);
}

public class PropertyDataCollection
{
	private readonly ManagementObject owner;

	internal PropertyDataCollection(ManagementObject owner)
	{
		this.owner = owner;
	}

	public PropertyData this[string propertyName] => new PropertyData(owner[propertyName]);
}

public class PropertyData
{
	internal PropertyData(object value)
	{
		Value = value;
	}

	public object Value { get; }
}
