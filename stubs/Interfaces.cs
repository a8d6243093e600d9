// Stand-in for the host framework: the interfaces and types through which the host and its
// tools call each other.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.PCMInterfaces
{
	/// <summary>
	/// An object of the plant tree as the tools see it.
	/// </summary>
	public interface IPCMNavigatorStructureObject
	{
		PCMDataStructureObject Dso { get; }

		IPCMKernel Kernel { get; }

		string Caption { get; }

		PCMObjectType PCMObjectType { get; }

		IPCMNavigatorStructureObject GetParent();
	}

	/// <summary>
	/// The host's kernel.
	/// </summary>
	public interface IPCMKernel
	{
		PCMNavigator Navigator { get; }

		object GetToolDescriptorInstance(string name);

		IPCMTool GetServiceTool(string name);
	}

	/// <summary>
	/// A tool of the host.
	/// </summary>
	public interface IPCMTool
	{
	}

	/// <summary>
	/// The host's user management.
	/// </summary>
	public interface IPCMUserManagement
	{
		string GetUserName();
	}

	/// <summary>
	/// The type of a plant object, given by the package that brings it.
	/// </summary>
	public class PCMObjectType
	{
		public PCMObjectType(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	public delegate void PCMVerbEventHandler(object sender, PCMVerbEventArgs e);

	/// <summary>
	/// The object of the plant tree that a verb is used on.
	/// </summary>
	public class PCMVerbEventArgs : EventArgs
	{
		public PCMVerbEventArgs(IPCMNavigatorStructureObject nso)
		{
			Nso = nso;
		}

		public IPCMNavigatorStructureObject Nso { get; private set; }
	}

	/// <summary>
	/// Verbs of a menu.
	/// </summary>
	public class PCMVerbCollection : List<PCMVerb>
	{
	}

	/// <summary>
	/// A menu item of the host. The host raises Click when it is chosen and Popup when its
	/// sub-menu opens.
	/// </summary>
	public class PCMVerb
	{
		public PCMVerb(string text)
		{
			Text = text;
			PCMVerbs = new PCMVerbCollection();
		}

		public string Text { get; private set; }

		public bool Checked { get; set; }

		public PCMVerbCollection PCMVerbs { get; private set; }

		public event PCMVerbEventHandler Click;

		public event PCMVerbEventHandler Popup;

		/// <summary>
		/// Raises Click, as the host does when the verb is chosen on nso.
		/// </summary>
		public void PerformClick(IPCMNavigatorStructureObject nso)
		{
			if (Click != null)
				Click(this, new PCMVerbEventArgs(nso));
		}

		/// <summary>
		/// Raises Popup, as the host does when the verb's sub-menu opens on nso.
		/// </summary>
		public void PerformPopup(IPCMNavigatorStructureObject nso)
		{
			if (Popup != null)
				Popup(this, new PCMVerbEventArgs(nso));
		}
	}
}

namespace DRAVEVIO.PCM.PCMInterfaces.Communication
{
	/// <summary>
	/// A parameter of a job, with the value to write or the value read.
	/// </summary>
	public class PCMParameterDescription
	{
		public PCMParameterDescription(string name) : this(name, null)
		{
		}

		public PCMParameterDescription(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public object Value { get; set; }
	}

	public enum ParameterJobControl
	{
		Accessing
	}

	public enum ParameterJobStatus
	{
		Succeeded,
		Failed,
		Accessing,
		Responding,
		CommunicationError
	}
}

namespace DRAVEVIO.PCM.PCMInterfaces.Tools.PST
{
	public delegate void ParameterJobReadyEventHandler(ParameterJobStatus status, PCMParameterDescription[] description);

	public delegate void ParameterJobStatusEventHandler(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount);

	public delegate void SettingGroupSelectionEventHandler();

	/// <summary>
	/// A tool that reads and writes the parameters of an IED for the host.
	/// </summary>
	public interface IPCMParameterDispatcher
	{
		event ParameterJobReadyEventHandler ParameterJobReadyEvent;

		event ParameterJobStatusEventHandler ParameterJobStatusEvent;

		void BeginSession(IPCMNavigatorStructureObject nso);

		void EndSession();

		void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl);

		void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl);

		void StopParameterJob();

		void SkipParameterJob();

		void RetryParameterJob();

		PCMVerbCollection GetVerbs(IPCMNavigatorStructureObject nso);

		void Exit();
	}

	/// <summary>
	/// A parameter dispatcher that also knows the setting groups of an IED.
	/// </summary>
	public interface IPCMParameterDispatcher_v11 : IPCMParameterDispatcher
	{
		event SettingGroupSelectionEventHandler SettingGroupChanged;

		int GetActiveSettingGroup(IPCMNavigatorStructureObject nso);

		bool HasSettingGroups(IPCMNavigatorStructureObject nso);

		int SettingGroupsInUse();
	}
}

namespace DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer
{
	/// <summary>
	/// A value choice of a parameter.
	/// </summary>
	public class ListElement
	{
		public ListElement(string name, int value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public int Value { get; private set; }
	}

	/// <summary>
	/// The type of a parameter: its value choices.
	/// </summary>
	public class ParameterTypeData
	{
		public ParameterTypeData(ListElement[] valueChoice)
		{
			ValueChoice = valueChoice;
		}

		public ListElement[] ValueChoice { get; private set; }
	}

	/// <summary>
	/// A parameter as stored in the database.
	/// </summary>
	public interface IParameter
	{
		object GetValue();

		ParameterTypeData TypeData { get; }
	}

	/// <summary>
	/// A parameter as edited; Save makes the edited value the stored one.
	/// </summary>
	public interface IEditedParameter
	{
		object GetValue();

		void SetValue(string value);

		void Save();

		ParameterTypeData TypeData { get; }
	}

	/// <summary>
	/// The host's parameter database.
	/// </summary>
	public interface IParameterDataServer
	{
		IParameter GetParameter(IPCMNavigatorStructureObject nso, string name);

		IEditedParameter GetEditedParameter(IPCMNavigatorStructureObject nso, string name);
	}
}
