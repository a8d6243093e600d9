// A short example host: it builds a small plant from the stand-ins of stubs/, opens a session
// with the simulated IED through ParameterDispatcher, reads parameters and shows the setting group
// menu.
using System;
using System.Threading;
using ConnectivityPackage;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;

namespace Example
{
	/// <summary>
	/// A line with one IED, a simulated IED behind it, and a function of the IED with its setting
	/// group parameters in the parameter database.
	/// </summary>
	public class ExamplePlant
	{
		public readonly PCMKernel Kernel = new PCMKernel();
		public readonly ParameterDatabase Database = new ParameterDatabase();
		public readonly PCMNavigatorStructureObject Line;
		public readonly PCMNavigatorStructureObject Ied;
		public readonly SimulatedIED Device;
		public readonly PCMNavigatorStructureObject Function;

		/// <summary>
		/// Builds the plant; storedPassword, when not null, is the IED object's open password.
		/// </summary>
		public ExamplePlant(string iedType, string storedPassword)
		{
			Kernel.Tools["UMS"] = new PCMUserManagement("operator");
			Kernel.Tools["ParameterDataServer"] = Database;
			Line = new PCMNavigatorStructureObject(Kernel, null, "Line 1", DataStructureObjectType.RedundantCommOptionSwitchVlan, null);
			Ied = new PCMNavigatorStructureObject(Kernel, Line, "IED 1", DataStructureObjectType.IED, new IEDObjectType(iedType));
			Ied.Dso.SetPropertyValue("IEDType", iedType);
			if (storedPassword != null)
				Ied.Dso.SetPropertyValue("PwdOpenSpaParamValue", storedPassword);

			Device = new SimulatedIED(Ied, 1);
			Device.Parameters["F"] = iedType;
			Device.Parameters["V161"] = "";
			Device.Parameters["00V151"] = "0";
			Device.Parameters["1V150"] = "0";
			Device.Parameters["1V151"] = "0";

			Function = AddFunction("Protection", "1");
			Database.Add(Function, "1V150", "0", new ListElement("Group 1", 0), new ListElement("Group 2", 1), new ListElement("By input", 2));
			Database.Add(Function, "1V151", "0", new ListElement("Group 1", 0), new ListElement("Group 2", 1));
		}

		/// <summary>
		/// Adds a function object to the IED; its parameter names come from
		/// Parameters/&lt;functionID&gt;_&lt;revision&gt;.xml.
		/// </summary>
		public PCMNavigatorStructureObject AddFunction(string functionID, string revision)
		{
			PCMNavigatorStructureObject function = new PCMNavigatorStructureObject(Kernel, Ied, functionID, DataStructureObjectType.Function, null);
			function.Dso.SetPropertyValue("FunctionID", functionID);
			function.Dso.SetPropertyValue("FunctionRevision", revision);
			return function;
		}
	}

	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			IPCMParameterDispatcher_v11 dispatcher = new ParameterDispatcher.ParameterDispatcher();
			ManualResetEvent ready = new ManualResetEvent(false);
			dispatcher.ParameterJobStatusEvent += delegate(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
			{
				Console.WriteLine("Job status: " + status + " " + count + "/" + totalCount);
			};
			dispatcher.ParameterJobReadyEvent += delegate(ParameterJobStatus status, PCMParameterDescription[] description)
			{
				Console.WriteLine("Job ready: " + status);
				foreach (PCMParameterDescription parameter in description)
					Console.WriteLine("  " + parameter.Name + " = " + parameter.Value);
				ready.Set();
			};
			dispatcher.SettingGroupChanged += delegate
			{
				Console.WriteLine("Setting group changed");
			};

			dispatcher.BeginSession(plant.Ied);
			Console.WriteLine("Session opened with " + plant.Ied.Caption);

			if (args.Length == 0)
				args = new string[] { "1V150", "1V151" };
			PCMParameterDescription[] read = new PCMParameterDescription[args.Length];
			for (int i = 0; i < args.Length; i++)
				read[i] = new PCMParameterDescription(args[i]);
			dispatcher.StartParameterReadJob(read, ParameterJobControl.Accessing);
			ready.WaitOne(10000, false);

			foreach (PCMVerb root in dispatcher.GetVerbs(plant.Function))
			{
				root.PerformPopup(plant.Function);
				Console.WriteLine(root.Text);
				foreach (PCMVerb verb in root.PCMVerbs)
					Console.WriteLine((verb.Checked ? "  * " : "    ") + verb.Text);
			}
			Console.WriteLine("Active setting group: " + dispatcher.GetActiveSettingGroup(plant.Function));

			dispatcher.EndSession();
			Console.WriteLine("Session closed");
			dispatcher.Exit();
			((IDisposable)dispatcher).Dispose();
			return 0;
		}
	}
}
