// Stand-in for the host framework's link to the IEDs. No IED can be had here: behind the link
// is a simulated IED, a table of parameter name -> value for the IED object that the session was
// begun on. Jobs run on a worker thread.
using System;
using System.Collections.Generic;
using System.Threading;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.Communication
{
	public delegate void PCMParameterJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description);

	public delegate void PCMParameterJobStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount);

	/// <summary>
	/// A simulated IED, reachable for the IED object it was made for.
	/// </summary>
	public class SimulatedIED
	{
		/// <summary>
		/// The simulated IEDs by IED object; an IED object without one is offline.
		/// </summary>
		public static readonly Dictionary<IPCMNavigatorStructureObject, SimulatedIED> Devices = new Dictionary<IPCMNavigatorStructureObject, SimulatedIED>();

		public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();

		public SimulatedIED(IPCMNavigatorStructureObject nso, int password)
		{
			Password = password;
			Devices[nso] = this;
		}

		/// <summary>
		/// The open password that a V160 write must give.
		/// </summary>
		public int Password { get; set; }

		/// <summary>
		/// Milliseconds the IED takes to answer for one parameter.
		/// </summary>
		public int ResponseDelay { get; set; }

		/// <summary>
		/// Reads or writes one parameter; false when the IED refuses it.
		/// </summary>
		internal bool Exchange(PCMParameterDescription parameter, bool write)
		{
			lock (Parameters)
			{
				if (write && parameter.Name == "V160")
				{
					int number;
					return int.TryParse(Convert.ToString(parameter.Value), out number) && number == Password;
				}
				if (!Parameters.ContainsKey(parameter.Name))
					return false;
				if (write)
					Parameters[parameter.Name] = Convert.ToString(parameter.Value);
				else
					parameter.Value = Parameters[parameter.Name];
				return true;
			}
		}
	}

	/// <summary>
	/// The link to one IED. A job gives an Accessing status, one Responding status per parameter
	/// and then the ready event; a job that fails, is stopped or finds no IED ends there.
	/// </summary>
	public class PCMCommunicationWrapper
	{
		private SimulatedIED device;
		private PCMParameterDescription[] lastDescription;
		private bool lastWrite;
		private volatile bool stopRequested;
		private volatile bool skipRequested;

		public PCMParameterJobReadyEvent PCMParameterJobReadyEventHandler;

		public PCMParameterJobStatusEvent PCMParameterJobStatusEventHandler;

		public int RetryCount { get; set; }

		public int RetryDelay { get; set; }

		public void BeginSession(IPCMNavigatorStructureObject nso, string host, string toolName, string sessionKey)
		{
			SimulatedIED.Devices.TryGetValue(nso, out device);
		}

		public void EndSession()
		{
			device = null;
		}

		public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
		{
			Start(description, false);
		}

		public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
		{
			Start(description, true);
		}

		/// <summary>
		/// Ends the running job as Failed.
		/// </summary>
		public void StopParameterJob()
		{
			stopRequested = true;
		}

		/// <summary>
		/// Passes over the parameter that the running job has in hand.
		/// </summary>
		public void SkipParameterJob()
		{
			skipRequested = true;
		}

		/// <summary>
		/// Runs the last job again.
		/// </summary>
		public void RetryParameterJob()
		{
			Start(lastDescription, lastWrite);
		}

		private void Start(PCMParameterDescription[] description, bool write)
		{
			lastDescription = description;
			lastWrite = write;
			stopRequested = false;
			skipRequested = false;
			SimulatedIED ied = device;
			Thread worker = new Thread(() => Run(ied, description, write));
			worker.IsBackground = true;
			worker.Start();
		}

		private void Run(SimulatedIED ied, PCMParameterDescription[] description, bool write)
		{
			if (ied == null)
			{
				RaiseStatus(ParameterJobStatus.CommunicationError, description, 0);
				RaiseReady(ParameterJobStatus.CommunicationError, description);
				return;
			}
			RaiseStatus(ParameterJobStatus.Accessing, description, 0);
			for (int i = 0; i < description.Length; i++)
			{
				Thread.Sleep(ied.ResponseDelay);
				if (stopRequested)
				{
					RaiseReady(ParameterJobStatus.Failed, description);
					return;
				}
				if (skipRequested)
				{
					skipRequested = false;
					continue;
				}
				if (!ied.Exchange(description[i], write))
				{
					RaiseReady(ParameterJobStatus.Failed, description);
					return;
				}
				RaiseStatus(ParameterJobStatus.Responding, description, i + 1);
			}
			RaiseReady(ParameterJobStatus.Succeeded, description);
		}

		private void RaiseStatus(ParameterJobStatus status, PCMParameterDescription[] description, int count)
		{
			PCMParameterJobStatusEvent handler = PCMParameterJobStatusEventHandler;
			if (handler != null)
				handler(status, description, count, description.Length);
		}

		private void RaiseReady(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			PCMParameterJobReadyEvent handler = PCMParameterJobReadyEventHandler;
			if (handler != null)
				handler(status, description);
		}
	}
}
