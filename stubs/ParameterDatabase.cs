// Stand-in for the host framework's parameter database: per plant object and parameter name, a
// stored value, an edited value and the value choices, held in memory.
using System;
using System.Collections.Generic;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;

namespace DRAVEVIO.PCM.Data
{
	/// <summary>
	/// The parameter database, served by the kernel as the tool "ParameterDataServer".
	/// </summary>
	public class ParameterDatabase : IPCMTool, IParameterDataServer
	{
		private readonly Dictionary<Tuple<IPCMNavigatorStructureObject, string>, DatabaseParameter> parameters = new Dictionary<Tuple<IPCMNavigatorStructureObject, string>, DatabaseParameter>();

		/// <summary>
		/// Puts a parameter of nso into the database, stored and edited with the same value.
		/// </summary>
		public DatabaseParameter Add(IPCMNavigatorStructureObject nso, string name, string value, params ListElement[] valueChoice)
		{
			DatabaseParameter parameter = new DatabaseParameter(value, new ParameterTypeData(valueChoice));
			parameters[Tuple.Create(nso, name)] = parameter;
			return parameter;
		}

		public IParameter GetParameter(IPCMNavigatorStructureObject nso, string name)
		{
			return Find(nso, name);
		}

		public IEditedParameter GetEditedParameter(IPCMNavigatorStructureObject nso, string name)
		{
			return Find(nso, name);
		}

		private DatabaseParameter Find(IPCMNavigatorStructureObject nso, string name)
		{
			DatabaseParameter parameter;
			parameters.TryGetValue(Tuple.Create(nso, name), out parameter);
			return parameter;
		}
	}

	/// <summary>
	/// A parameter of the database: GetValue gives the stored value through IParameter and the
	/// edited value through IEditedParameter.
	/// </summary>
	public class DatabaseParameter : IParameter, IEditedParameter
	{
		private string storedValue;
		private string editedValue;

		public DatabaseParameter(string value, ParameterTypeData typeData)
		{
			storedValue = value;
			editedValue = value;
			TypeData = typeData;
		}

		public ParameterTypeData TypeData { get; private set; }

		object IParameter.GetValue()
		{
			return storedValue;
		}

		object IEditedParameter.GetValue()
		{
			return editedValue;
		}

		public void SetValue(string value)
		{
			editedValue = value;
		}

		public void Save()
		{
			storedValue = editedValue;
		}
	}
}
