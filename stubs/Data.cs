// Stand-in for the host framework: the plant tree (navigator objects with their property
// tables), the kernel that holds the navigator and the tools, and the user management. Everything
// is held in memory as it is put in.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;

namespace DRAVEVIO.PCM.Data.EnumTypes
{
	/// <summary>
	/// Kind of an object of the plant tree.
	/// </summary>
	public enum DataStructureObjectType
	{
		RedundantCommOptionSwitchVlan,
		IED,
		IEC61850IED,
		IEC61850Sub,
		Function
	}

	/// <summary>
	/// The structures of the navigator.
	/// </summary>
	public enum DataStructureType
	{
		Main
	}

	/// <summary>
	/// Value of a line object's "ConnectionType" property.
	/// </summary>
	public enum Connection
	{
		Dialup
	}
}

namespace DRAVEVIO.PCM.Data
{
	/// <summary>
	/// Describes a property to be created in a property table. The stand-in keeps values as they
	/// are given, so only the name is used.
	/// </summary>
	public class PropertySpec
	{
		public PropertySpec(string name, Type type)
		{
			Name = name;
		}

		public PropertySpec(string name, string typeName)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	/// <summary>
	/// The data of a plant object: its own properties and its named property tables.
	/// </summary>
	public class PCMDataStructureObject
	{
		// The object's own properties are the table with the empty name.
		private readonly Dictionary<string, Dictionary<string, object>> tables = new Dictionary<string, Dictionary<string, object>>();

		public PCMDataStructureObject(DataStructureObjectType type)
		{
			DataStructureObjectType = type;
			CreatePropertyTable("");
		}

		public DataStructureObjectType DataStructureObjectType { get; private set; }

		public bool HasProperty(string name)
		{
			return HasProperty(name, "");
		}

		public bool HasProperty(string name, string table)
		{
			return HasPropertyTable(table) && tables[table].ContainsKey(name);
		}

		public object GetPropertyValue(string name)
		{
			return GetPropertyValue(name, "");
		}

		public object GetPropertyValue(string name, string table)
		{
			return tables[table][name];
		}

		public void SetPropertyValue(string name, object value)
		{
			SetPropertyValue(name, "", value);
		}

		public void SetPropertyValue(string name, string table, object value)
		{
			tables[table][name] = value;
		}

		public bool HasPropertyTable(string table)
		{
			return tables.ContainsKey(table);
		}

		public void CreatePropertyTable(string table)
		{
			tables[table] = new Dictionary<string, object>();
		}

		public void CreatePropertySpec(PropertySpec spec, string table)
		{
			tables[table][spec.Name] = null;
		}
	}

	/// <summary>
	/// An object of the plant tree. It enters the kernel's Main structure under a new Guid.
	/// </summary>
	public class PCMNavigatorStructureObject : IPCMNavigatorStructureObject
	{
		private readonly IPCMNavigatorStructureObject parent;

		public PCMNavigatorStructureObject(IPCMKernel kernel, IPCMNavigatorStructureObject parent, string caption, DataStructureObjectType type, PCMObjectType objectType)
		{
			this.parent = parent;
			Kernel = kernel;
			Caption = caption;
			PCMObjectType = objectType;
			Dso = new PCMDataStructureObject(type);
			kernel.Navigator.GetStructure(DataStructureType.Main).Add(Guid.NewGuid(), this);
		}

		public PCMDataStructureObject Dso { get; private set; }

		public IPCMKernel Kernel { get; private set; }

		public string Caption { get; private set; }

		public PCMObjectType PCMObjectType { get; private set; }

		public IPCMNavigatorStructureObject GetParent()
		{
			return parent;
		}
	}

	/// <summary>
	/// A structure of the navigator: its objects by Guid.
	/// </summary>
	public class PCMStructure : Dictionary<Guid, IPCMNavigatorStructureObject>
	{
		public IPCMNavigatorStructureObject GetObject(Guid id)
		{
			return this[id];
		}
	}

	/// <summary>
	/// The navigator of the plant tree. Main is its only structure.
	/// </summary>
	public class PCMNavigator
	{
		private readonly PCMStructure main = new PCMStructure();

		public PCMStructure GetStructure(DataStructureType type)
		{
			return main;
		}
	}

	/// <summary>
	/// The host's kernel: the navigator, and the tools by name.
	/// </summary>
	public class PCMKernel : IPCMKernel
	{
		public readonly Dictionary<string, object> Tools = new Dictionary<string, object>();

		public PCMKernel()
		{
			Navigator = new PCMNavigator();
		}

		public PCMNavigator Navigator { get; private set; }

		public object GetToolDescriptorInstance(string name)
		{
			object tool;
			Tools.TryGetValue(name, out tool);
			return tool;
		}

		public IPCMTool GetServiceTool(string name)
		{
			return GetToolDescriptorInstance(name) as IPCMTool;
		}
	}

	/// <summary>
	/// The user management tool, with the user that is logged in.
	/// </summary>
	public class PCMUserManagement : IPCMUserManagement
	{
		private readonly string userName;

		public PCMUserManagement(string userName)
		{
			this.userName = userName;
		}

		public string GetUserName()
		{
			return userName;
		}
	}
}
