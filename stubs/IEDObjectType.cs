// Stand-in for an IED connectivity package: the object type of its IEDs. The package's parameter
// files lie in Parameters/ beside this assembly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;

namespace ConnectivityPackage
{
	/// <summary>
	/// The object type of the package's IEDs.
	/// </summary>
	public class IEDObjectType : PCMObjectType
	{
		public IEDObjectType(string name) : base(name)
		{
		}

		/// <summary>
		/// Maps the setting group selection parameter of each function of the IED nso to the Guid,
		/// in the Main structure, of the function object.
		/// </summary>
		public Hashtable GetActiveSettingGroupParameters(IPCMNavigatorStructureObject nso)
		{
			Hashtable parameters = new Hashtable();
			string folder = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Parameters");
			foreach (KeyValuePair<Guid, IPCMNavigatorStructureObject> entry in nso.Kernel.Navigator.GetStructure(DataStructureType.Main))
			{
				PCMDataStructureObject dso = entry.Value.Dso;
				if (entry.Value.GetParent() != nso || !dso.HasProperty("FunctionID") || !dso.HasProperty("FunctionRevision"))
					continue;
				string file = Path.Combine(folder, dso.GetPropertyValue("FunctionID") + "_" + dso.GetPropertyValue("FunctionRevision") + ".xml");
				if (!File.Exists(file))
					continue;
				XmlDocument document = new XmlDocument();
				document.Load(file);
				XmlNode selection = document.SelectSingleNode("/Function/SettingGroupParameter");
				if (selection != null)
					parameters[selection.InnerText.Trim()] = entry.Key;
			}
			return parameters;
		}
	}
}
