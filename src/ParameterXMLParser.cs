using System.IO;
using System.Xml;

namespace ParameterDispatcher
{
	/// <summary>
	/// Reads the setting group parameter names of a function from its XML file
	/// (&lt;function&gt;.xml) in the Parameters folder of the connectivity package.
	/// </summary>
	public class ParameterXMLParser
	{
		private string xmlPath = "";

		/// <summary>
		/// Sets the folder that holds the XML files.
		/// </summary>
		/// <param name="path">Folder of the XML files</param>
		public void SetXMLPath(string path)
		{
			xmlPath = path;
		}

		/// <summary>
		/// Returns the name of the setting group selection parameter of the function, or "".
		/// </summary>
		/// <param name="fn">FunctionID_FunctionRevision</param>
		public string GetSettingGroupParameter(string fn)
		{
			return GetParameterName(fn, "SettingGroupParameter");
		}

		/// <summary>
		/// Returns the name of the active setting group parameter of the function, or "".
		/// </summary>
		/// <param name="fn">FunctionID_FunctionRevision</param>
		public string GetActiveSettingGroupParameter(string fn)
		{
			return GetParameterName(fn, "ActiveSettingGroupParameter");
		}

		private string GetParameterName(string fn, string element)
		{
			string file = Path.Combine(xmlPath, fn + ".xml");
			if (!File.Exists(file))
				return "";

			XmlDocument document = new XmlDocument();
			document.Load(file);
			XmlNode node = document.SelectSingleNode("/Function/" + element);
			if (node == null)
				return "";
			return node.InnerText.Trim();
		}
	}
}
