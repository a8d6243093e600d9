using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;
using DRAVEVIO.PCM.Utility.Exceptions;
using DRAVEVIO.PCM.Utility.Logging;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using DRAVEVIO.PCM.PCMInterfaces.Data.ParameterDataServer;

namespace ParameterDispatcher
{
	/// <summary>
	/// Summary description for ParameterDispatcher.
	/// </summary>
	public class ParameterDispatcher : IPCMParameterDispatcher_v11, IPCMParameterDispatcher, System.IDisposable
	{
		static ResourceManager resourceManager = new ResourceManager("ParameterDispatcher.ParameterDispatcher", Assembly.GetExecutingAssembly());
		private System.Threading.ManualResetEvent mre;
		bool sendFlag;
		ParameterXMLParser xmlParser;

		// target-IED based host info
		//
		PCMCommunicationWrapper communicationWrapper;
		IPCMNavigatorStructureObject iedNavigatorStructureObject;
		private volatile PCMParameterDescription[] jobDesc;
		private volatile ParameterJobStatus jobStatus;

		// tool specific
		private Hashtable settingGroupHash = new Hashtable();
		private string caption = "Settings";
		IParameterDataServer iParameterDataServer;
		IPCMKernel kernel;
		private string ConnectivityPackagePath;

		/// <summary>
		/// Event which should be raised when the parameter read/write job finished by Parameter Dispatcher.
		/// Please refer IPCMParameterDispatcher_v2.ParameterJobReadyEvent for more information.
		/// </summary>
		public event ParameterJobReadyEventHandler ParameterJobReadyEvent;

		/// <summary>
		/// Event which should be raised when the parameter read/write job exhange occurs in Parameter Dispatcher. This event indicate the parameter current job status such as Accessing, Responding state.
		/// Please refer IPCMParameterDispatcher_v2.ParameterJobStatusEvent for more information.
		/// </summary>
		public event ParameterJobStatusEventHandler ParameterJobStatusEvent;

		/// <summary>
		/// Even which should be raised when the parameter read/write job is finished by Parameter Dispatcher.
		/// This event is not visible to the outside world.
		/// </summary>
		private event ParameterJobReadyEventHandler internalJobReadyEvent;

		/// <summary>
		/// Event which should be raised when the exchange with Slave IED is occured.
		/// Paramter: status: Status code indicating the status of parameter reading or writing or soft confimation transaction with the IED.
		/// description: Collection of parameters with their values which read from or written to Slave IED or changed by Slave IED
		/// count: The number of parameters read, or written to Slave IED or changed by Slave IED;
		/// totalCount: The number of parameters Master tries to read, to write to Slave IED or changed by Slave IED;
		/// This event is not visible to the outside world.
		/// </summary>
		private event ParameterJobStatusEventHandler internalStatusEvent;

		public ParameterDispatcher()
		{
			ConnectivityPackagePath = "";
			mre = new System.Threading.ManualResetEvent(false);
			xmlParser = new ParameterXMLParser();

		}

		/// <summary>
		/// <note type="subject">BeginSession</note>
		/// </summary>
		/// <param name="nso"></param>
		public void BeginSession(IPCMNavigatorStructureObject nso)
		{
			iedNavigatorStructureObject = nso;

			// create communication wrapper
			communicationWrapper = new PCMCommunicationWrapper();

			if (nso != null)
			{
				// Start IEDCM communication session.
				communicationWrapper.BeginSession(nso, "127.0.0.1", "ParameterDispatcher", "xx");

			}
			else
				throw new PCMToolException(resourceManager.GetString("invalidNso"), Category.Critical);

			// Waits one second after the communication session opens, before the first read is
			// sent.
			System.Threading.Thread.Sleep(1000);
			string iedType = "";
			try
			{
				if (nso.Dso.HasProperty("IEDType"))
					iedType = nso.Dso.GetPropertyValue("IEDType").ToString();
			}
			catch { }
			//Read the parameter "F" for device identification and also to confirm the device communication.

			communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(IdentificationJobReadyEvent);
			communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(IdentificationStatusEvent);
			// Parameter "F" returns the device identifier. It is compared with the IEDType
			// property below, so a different relay on the link is rejected before any password is
			// sent.
			PCMParameterDescription[] inputParameterData = new PCMParameterDescription[]{new PCMParameterDescription("F")};

			mre.Reset();

			bool isDialup = false;
			try { isDialup = IsParentVLDialup(nso); } catch { }

			// Dial-up links get more retries and longer waits: 9 retries at 10 s each, with a 90 s
			// overall wait, against 5 retries at 2 s with a 10 s wait.
			communicationWrapper.RetryCount = 5;
			communicationWrapper.RetryDelay = 2000;
			if (isDialup)
			{
				communicationWrapper.RetryCount = 9;
				communicationWrapper.RetryDelay = 10000;
			}

			communicationWrapper.StartParameterReadJob(inputParameterData, ParameterJobControl.Accessing);

			bool isReaded = false;

			if (isDialup)
			{
				isReaded = mre.WaitOne(90000, false);
			}
			else
			{
				isReaded = mre.WaitOne(10000, false);
			}

			// Retries are set back to the minimum so later jobs from the host tool fail fast
			// unless a caller raises them again.
			communicationWrapper.RetryCount = 1;
			communicationWrapper.RetryDelay = 1;

			if (isReaded)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.CommunicationError:
						communicationWrapper.EndSession();

						string communicationErrorString = resourceManager.GetString("communicationError");
						throw new PCMToolException(communicationErrorString);
					case ParameterJobStatus.Succeeded:
						string identifierString = jobDesc[0].Value.ToString().Trim();

						// For "REX521" the configured type only needs to start with "REX521", so
						// variant names are accepted. Every other device must match exactly.
						if (identifierString.Equals("REX521"))
						{
							if (!iedType.StartsWith("REX521"))
							{
								communicationWrapper.EndSession();
								string beginSessionFailure1 = resourceManager.GetString("beginsessionFailure");
								// The resource message is expected to contain two '[' markers. The
								// identifier goes after the first and the configured type after
								// the second. If the text does not split into exactly three parts,
								// the hard-coded English message is used.
								string[] parts1 = beginSessionFailure1.Split('[');
								if (parts1.Length == 3)
								{
									beginSessionFailure1 = parts1[0] + "[" + identifierString + "]" + parts1[1] + "[" + iedType + "]" + parts1[2];
									throw new PCMToolException(beginSessionFailure1);
								}
								else
									throw new PCMToolException("IED mismatch! \n\nTarget IED [" + identifierString + "] does not match with the IED[" + iedType + "] selected from the Plant Structure tree.");
							}
							break;
						}

						if (!identifierString.Equals(iedType))
						{
							communicationWrapper.EndSession();
							string beginSessionFailure = resourceManager.GetString("beginsessionFailure");
							string[] parts = beginSessionFailure.Split('[');
							if (parts.Length == 3)
							{
								beginSessionFailure = parts[0] + "[" + identifierString + "]" + parts[1] + "[" + iedType + "]" + parts[2];
								throw new PCMToolException(beginSessionFailure);
							}
							else
								throw new PCMToolException("IED mismatch! \n\nTarget IED [" + identifierString + "] does not match with the IED[" + iedType + "] selected from the Plant Structure tree.");
						}
						break;
					default:
						communicationWrapper.EndSession();
						throw new PCMToolException(jobStatus.ToString());
				}

			}
			else
			{
				communicationWrapper.EndSession();

				string timeoutString = resourceManager.GetString("timeout");
				throw new PCMToolException(timeoutString);
			}

			// "REF542+" skips the password step. For every other type the session stays closed to
			// writing until a password write succeeds.
			if (iedType != "REF542+")
			{
				string password = GetIEDPassword(iedNavigatorStructureObject, false);

				if (string.IsNullOrEmpty(password))
					password = "001";

				communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(OpenPasswordJobReadyEvent);
				communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(OpenPasswordStatusEvent);

				PCMParameterDescription[] parameterData = new PCMParameterDescription[1];

				// loop to get the correct password from IED User
				for (bool loop = true; loop; )
				{
					string passwordParameter = GetPasswordParameter();

					// If the IED type prefix is unknown, GetPasswordParameter shows an error and
					// returns an empty name, and the write is still attempted with that empty
					// name.
					parameterData[0] = new PCMParameterDescription(passwordParameter, password);

					mre.Reset();

					communicationWrapper.RetryCount = 5;
					communicationWrapper.RetryDelay = 3000;
					if (isDialup)
					{
						communicationWrapper.RetryCount = 9;
						communicationWrapper.RetryDelay = 10000;
					}
					communicationWrapper.StartParameterWriteJob(parameterData, ParameterJobControl.Accessing);

					if (isDialup)
					{
						isReaded = mre.WaitOne(90000, false);
					}
					else
					{
						isReaded = mre.WaitOne(16000, false);
					}

					if (isReaded)
					{
						switch (jobStatus)
						{
							case ParameterJobStatus.Succeeded:
								loop = false;
								break;
							default:
								// get password again
								password = GetIEDPassword(iedNavigatorStructureObject, true);
								if (string.IsNullOrEmpty(password))
								{
									communicationWrapper.EndSession();
									throw new BeginSessionCancelledException();
								}
								break;
						}
					}
					else
					{
						communicationWrapper.EndSession();
						string timeoutString = resourceManager.GetString("timeout");
						throw new PCMToolException(timeoutString);
					}
				}
			}
			// the iternal job event handlers are supposed to deal with parameter events coming from
			// Framework unless they are replaced by external events through SkipParameterJob/RetryParameterJob methods
			// so external events should not overwritten by any pst methods
			communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(ExternalJobReadyEvent);
			communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(ExternalStatusEvent);
		}

		/// <summary>
		/// <note type="subject">EndSession</note>
		/// </summary>
		public void EndSession()
		{
			// close password
			if (communicationWrapper != null)
			{
				string password = "";
				try
				{
					if (iedNavigatorStructureObject.Dso.HasProperty("PwdCloseSpaParamValue"))
						password = iedNavigatorStructureObject.Dso.GetPropertyValue("PwdCloseSpaParamValue").ToString();
				}
				catch { }
				bool isDialUp = false;
				try { isDialUp = IsParentVLDialup(iedNavigatorStructureObject); } catch { }
				PCMParameterDescription[] parameterData = new PCMParameterDescription[1];
				// The session is always closed with a V161 write. The configured close value is
				// used when present, and "000" otherwise.
				if (!string.IsNullOrEmpty(password))
					parameterData[0] = new PCMParameterDescription("V161", password);
				else
					parameterData[0] = new PCMParameterDescription("V161", "000");

				communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(ClosePasswordJobReadyEvent);
				communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(ClosePasswordStatusEvent);

				mre.Reset();

				communicationWrapper.RetryCount = 5;
				communicationWrapper.RetryDelay = 1000;
				if (isDialUp)
				{
					communicationWrapper.RetryCount = 9;
					communicationWrapper.RetryDelay = 10000;
				}
				communicationWrapper.StartParameterWriteJob(parameterData, ParameterJobControl.Accessing);

				if (isDialUp)
					mre.WaitOne(90000, false);
				else
					mre.WaitOne(10000, false);

				// release TCP connection
				communicationWrapper.EndSession();
				// Setting this to null marks the session as ended, so a second call only logs a
				// message.
				communicationWrapper = null;
			}
			else
			{
				new PCMToolMessage("EndSession called twice in ParameterDispatcher!", Category.Event, "", iedNavigatorStructureObject.Caption);
			}
		}

		/// <summary>
		/// <note type="subject">StartParameterWriteJob</note>
		/// </summary>
		/// <param name="description"></param>
		/// <param name="jobControl"></param>
		public void StartParameterWriteJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
		{
			if (GetActiveGroupParameters())
			{
				if (settingGroupHash == null)
				{
					new PCMToolMessage("GetActiveSettingGroupParameters returned null from IED object.", Category.Event, "", iedNavigatorStructureObject.Caption);
				}
			}
			sendFlag = true;
			communicationWrapper.StartParameterWriteJob(description, jobControl);
		}

		/// <summary>
		/// <note type="subject">StartParameterReadJob</note>
		/// </summary>
		/// <param name="description"></param>
		/// <param name="jobControl"></param>
		public void StartParameterReadJob(PCMParameterDescription[] description, ParameterJobControl jobControl)
		{
            if (GetActiveGroupParameters())
            {
                if (settingGroupHash == null)
                {
                    new PCMToolMessage("GetActiveSettingGroupParameters returned null from IED object.", Category.Information, "", iedNavigatorStructureObject.Caption);
                }
            }

			communicationWrapper.StartParameterReadJob(description, jobControl);
		}

		/// <summary>
		/// <note type="subject">StopParameterJob</note>
		/// </summary>
		public void StopParameterJob()
		{
			communicationWrapper.StopParameterJob();
		}

		/// <summary>
		/// <note type="subject">SkipParameterJob</note>
		/// </summary>
		public void SkipParameterJob()
		{
			communicationWrapper.SkipParameterJob();
		}

		/// <summary>
		/// <note type="subject">RetryParameterJob</note>
		/// </summary>
		public void RetryParameterJob()
		{
			communicationWrapper.RetryParameterJob();
		}

		private string GetPasswordParameter()
		{
			string iedType = "";
			try
			{
				if (iedNavigatorStructureObject.Dso.HasProperty("IEDType"))
					iedType = iedNavigatorStructureObject.Dso.GetPropertyValue("IEDType").ToString();
			}
			catch { }

			if (iedType.StartsWith("REF") || iedType.StartsWith("REM") || iedType.StartsWith("RET") || iedType.StartsWith("REX"))
				return "V160";
			else
			{
				string IEDMismatch = resourceManager.GetString("IEDMismatch");
				MessageBox.Show(IEDMismatch, "Parameter Dispatcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return "";
			}
		}
		
		private string GetStoreParameter()
		{
			string iedType = "";
			try
			{
				if (iedNavigatorStructureObject.Dso.HasProperty("IEDType"))
					iedType = iedNavigatorStructureObject.Dso.GetPropertyValue("IEDType").ToString();
			}
			catch { }

			if (iedType.StartsWith("REF") || iedType.StartsWith("REM") || iedType.StartsWith("RET") || iedType.StartsWith("REX"))
                return "00V151";
			else
			{
				string IEDMismatch = resourceManager.GetString("IEDMismatch");
				MessageBox.Show(IEDMismatch, resourceManager.GetString("parameterDispatcher"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				return "";
			}
		}

		private void IdentificationJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			// CommunicationError is left to IdentificationStatusEvent, so this handler and the
			// status handler never both signal for the same failure. Any other final status, such
			// as Failed, wakes the waiting thread.
			if (status != ParameterJobStatus.CommunicationError)
			{
				jobStatus = status;
				jobDesc = description;
				mre.Set();
			}
        }

        private void IdentificationStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
        {
            // Of the status updates, only CommunicationError ends the wait. Without this, a broken
            // link would be noticed only when the 10 or 90 second timeout runs out.
            if (status == ParameterJobStatus.CommunicationError)
            {
                jobStatus = status;
                jobDesc = description;
                mre.Set();
            }
        }
        
        private void OpenPasswordJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			jobStatus = status;
			jobDesc = description;
			mre.Set();
		}

		private void OpenPasswordStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
		{
			// Any status other than Succeeded, Accessing or Responding ends the wait early, so the
			// password loop can ask for the password again. A success is still reported through
			// OpenPasswordJobReadyEvent.
			if (status != ParameterJobStatus.Succeeded && status != ParameterJobStatus.Accessing && status != ParameterJobStatus.Responding)
			{
				jobStatus = status;
				jobDesc = description;
				mre.Set();
			}
		}

		private void ClosePasswordJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			// Closing the password only waits for the job to finish. The result is ignored because
			// the session is ended anyway.
			mre.Set();
		}

		private void ClosePasswordStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
		{
		}

		private void ExternalJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			// reflect external event first
			this.ParameterJobReadyEvent(status, description);

			// display active setting group change
			if (status == ParameterJobStatus.Failed || status == ParameterJobStatus.Succeeded)
			{
				try
				{
					bool isSGChanged = false;
					foreach (PCMParameterDescription pd in description)
					{
						if (settingGroupHash.Contains(pd.Name))
						{
							IPCMNavigatorStructureObject mso = iedNavigatorStructureObject.Kernel.Navigator.GetStructure(DataStructureType.Main).GetObject((Guid)settingGroupHash[pd.Name]);
							bool changed = IsSettingGroupChanged(pd.Name, pd.Value.ToString(), mso);
							// Update setting group value in To Properties
							string propTableName = "PD_IEDValue";
							if (!mso.Dso.HasPropertyTable(propTableName))
								mso.Dso.CreatePropertyTable(propTableName);

							// Create and set selected SG property
							if (!mso.Dso.HasProperty("IEDSelectedSG", propTableName))
								mso.Dso.CreatePropertySpec(new PropertySpec("IEDSelectedSG", typeof(string)), propTableName);
							mso.Dso.SetPropertyValue("IEDSelectedSG", propTableName, pd.Value.ToString());

							// "2" is the selection value that makes the IED choose the group. The
							// active group parameter then holds the real group, so a hint to read
							// it is logged when only the selection parameter came back.
							if (pd.Value != null && (string.Compare(pd.Value.ToString(), "2") == 0))
							{
								List<string> parameters = new List<string>(description.Length);
								foreach (PCMParameterDescription rparam in description)
								{
									parameters.Add(rparam.Name);
								}

								// Recommend re-reading the active group parameter if only the selection parameter was read
								string sgSelectionPath = GetSGSelectionAttributeName(mso);
								// Parameter names starting with "030V" or "30V" are treated
								// throughout as the multi-choice selection, which has no separate
								// active group parameter.
								if (!sgSelectionPath.StartsWith("030V") && !sgSelectionPath.StartsWith("30V"))
								{
									string activeSgSelectionPath = GetActiveSGSelectionAttributeName(mso);

									if (parameters.Contains(sgSelectionPath) && !parameters.Contains(activeSgSelectionPath))
									{
										new PCMToolMessage("Updated selected setting group from PST. It is recommended to re-read Active group parameter (" + activeSgSelectionPath + ") from the IED (" + mso.Caption + ").", Category.Information, "", iedNavigatorStructureObject.Caption);
									}
								}
							}

							if (changed)
								isSGChanged = true;
						}
					}
					// Raise event to set SG in main parameter tool to off
					if (isSGChanged)
                    {
						OnSettingGroupChanged(EventArgs.Empty);
                    }
				}
				catch (System.Exception exc)
				{
					new PCMToolMessage(resourceManager.GetString("activeSGReadFailed") + " " + exc.Message, Category.Error);
				}
			}
		}

		private void ExternalStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
		{
			this.ParameterJobStatusEvent(status, description, count, totalCount);
		}

		/// This method returns the active setting group value read from the parent IED. It
		/// returns -1 in case setting group parameter is not found (multiple choice) or cannot be read,
		/// and null if the session cannot be started.
		private string ReadActiveSG(IPCMNavigatorStructureObject nso)
		{
			// Returns "-1" for the multi-choice selection or when the read fails, null when
			// BeginSession throws, and otherwise the trimmed value read from the IED. EndSession
			// is called on every path after BeginSession.
			string ret = "";
			string sgSelectionPath = GetSGSelectionAttributeName(nso);
			if (sgSelectionPath.StartsWith("030V") || sgSelectionPath.StartsWith("30V"))
				return "-1";

			string activeSgSelectionPath = null;
			activeSgSelectionPath = GetActiveSGSelectionAttributeName(nso);

			try
			{
				// If possible, read the value from the IED
				BeginSession(GetParentIEDNso(nso));
			}
			catch (BeginSessionCancelledException) { return null; }
			catch (Exception) { return null; }

			//Read the active setting group parameter from the IED.
			communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(IdentificationJobReadyEvent);
			communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(IdentificationStatusEvent);
			PCMParameterDescription[] inputParameterData = new PCMParameterDescription[1];
			inputParameterData[0] = new PCMParameterDescription(activeSgSelectionPath);

			mre.Reset();

			bool isDialup = false;
			try { isDialup = IsParentVLDialup(nso); } catch { }

			communicationWrapper.RetryCount = 5;
			communicationWrapper.RetryDelay = 2000;
			if (isDialup)
			{
				communicationWrapper.RetryCount = 9;
				communicationWrapper.RetryDelay = 10000;
			}

			communicationWrapper.StartParameterReadJob(inputParameterData, ParameterJobControl.Accessing);
			bool isReaded = false;

			if (isDialup)
			{
				isReaded = mre.WaitOne(90000, false);
			}
			else
			{
				isReaded = mre.WaitOne(10000, false);
			}

			communicationWrapper.RetryCount = 1;
			communicationWrapper.RetryDelay = 1;

			if (isReaded)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.CommunicationError:
						EndSession();

						string communicationErrorString = resourceManager.GetString("communicationError");
						// The exception is created but not thrown.
						new PCMToolException(communicationErrorString); // Raise only an exception and do not display it. Is sufficient for tool to raise "red warning X" in object's tree view.
						break;
					case ParameterJobStatus.Succeeded:
						ret = jobDesc[0].Value.ToString().Trim();
						EndSession();
						return ret;
					default:
						EndSession();
						new PCMToolException(resourceManager.GetString("communicationError") + " " + jobStatus.ToString()); // Raise only an exception and do not display it. Is sufficient for tool to raise "red warning X" in object's tree view.
						break;
				}
			}
			else
			{
				EndSession();

				string timeoutString = resourceManager.GetString("timeout");
				new PCMToolException(timeoutString); // Raise only an exception and do not display it. Is sufficient for tool to raise "red warning X" in object's tree view.
			}

			return "-1";
		}

		private bool IsMultiChoice(string s)
		{
			return true;
		}
		
		/// <summary>
		/// GetIEDPassword gets the password from the From ToProperties. If
		/// askPasswordFromUser is true the PasswordDialog is displayed and the
		/// entered password is stored.
		/// </summary>
		/// <param name="nso">IEDNso</param>
		/// <param name="askPasswordFromUser">true if the password has to be asked from the user</param>
		/// <returns>Password of the IED</returns>
		private static string GetIEDPassword
			(IPCMNavigatorStructureObject nso, bool askPasswordFromUser)
		{
			IPCMUserManagement um = (IPCMUserManagement)nso.Kernel.
				GetToolDescriptorInstance("UMS");
			// The fallback password is kept per user in a property table named after the user
			// management login.
			string ToPropTab = "PD - " + um.GetUserName() + " - Common Settings";
			string password = "";

			//Check for the IED Password in the ToPropertyTab
			try
			{
				if (nso.Dso.HasProperty("PwdOpenSpaParamValue"))
				{
					password = nso.Dso.GetPropertyValue("PwdOpenSpaParamValue").ToString();
				}
			}
			catch { }
			try
			{
				// The "PwdOpenSpaParamValue" property comes first. The per-user table is read only
				// when that property gives an empty value.
				if (string.IsNullOrEmpty(password) && nso.Dso.HasPropertyTable(ToPropTab) &&
					nso.Dso.HasProperty("IED Password", ToPropTab))
					password = nso.Dso.GetPropertyValue("IED Password", ToPropTab).ToString();
			}
			catch { }

			if (askPasswordFromUser == true)
			{
				PasswordDialog pd = new PasswordDialog();
				pd.StartPosition = FormStartPosition.CenterParent;
				DialogResult passDialogResult = pd.ShowDialog();

				//Ask the password from the user only if the user clicks OK in PasswordDialog
				if (passDialogResult == DialogResult.OK)
				{
					password = pd.GetPassword();
					int passwordNum = -1;
					try
					{
						//Check if password is alphanumeric
						passwordNum = int.Parse(password);
					}
					catch
					{
						return "-1";
					}

					if (passwordNum < 1 || passwordNum > 999)
					{
						//Incorrect format of the password
						return "-1";
					}
					else
					{
						try
						{
							
							if (nso.Dso.HasProperty("PwdOpenSpaParamValue"))
							{
								// When the IED has the "PwdOpenSpaParamValue" property, the number
								// is stored there. In that case the per-user table is left
								// unchanged.
								nso.Dso.SetPropertyValue("PwdOpenSpaParamValue", passwordNum);
							}
							else
							{
								//Set the IED password in the ToPropertyTab
								if (!nso.Dso.HasPropertyTable(ToPropTab))
									nso.Dso.CreatePropertyTable(ToPropTab);
								if (!nso.Dso.HasProperty("IED Password", ToPropTab))
									nso.Dso.CreatePropertySpec(new PropertySpec("IED Password", "System.String"), ToPropTab);
								nso.Dso.SetPropertyValue("IED Password", ToPropTab, password);
							}
						}
						catch
						{
							new PCMToolMessage(resourceManager.GetString("setPassFailed"), Category.Error,"",nso.Caption );
						}
					}
				}
				// Cancel gives an empty string, which the caller takes as an abort. Closing the
				// dialog with any other result keeps the stored password.
				if (passDialogResult == DialogResult.Cancel)
				{
					password = "";
                }
			}
			return password;
		}

		/// <summary>
		/// This method creates the setting group selection actions for the given nso.
		/// </summary>
		/// <param name="nso">The nso for which Actions are to be added</param>
		/// <returns>PCMVerbCollection object</returns>
		public PCMVerbCollection GetVerbs(IPCMNavigatorStructureObject nso)
		{
			if (nso == null)
				throw new PCMToolException(resourceManager.GetString("invalidNso"));

			// A stored IEDSelectedSG value is preferred over the database parameter value, so the
			// menu reflects the last group read from or written to the IED.
			string strSG = "";
			string strSGToPropTableName = "PD_IEDValue";

			if (nso.Dso.HasPropertyTable(strSGToPropTableName))
				if (nso.Dso.HasProperty("IEDSelectedSG", strSGToPropTableName))
					strSG = nso.Dso.GetPropertyValue("IEDSelectedSG", strSGToPropTableName).ToString();

			int iSG = -1;
			bool isOn = false;
			if (!string.IsNullOrEmpty(strSG))
			{
				try
				{
					iSG = Convert.ToInt32(strSG);
					if (iSG == 2)
					{
						isOn = true;
					}
				}
				catch { }
			}

			kernel = nso.Kernel;
			IPCMTool tool = kernel.GetServiceTool("ParameterDataServer");
			if (tool != null)
				iParameterDataServer = (IParameterDataServer)tool;
			if (tool == null)
			{
				string loadPCMDataServerFailed = resourceManager.GetString("dataServerLoadfailure");
				throw new PCMToolException(loadPCMDataServerFailed);
			}

			bool isMultiChoice = false;

			// Get Parameter options
			string sgSelectionPath = GetSGSelectionAttributeName(nso);
			if (string.IsNullOrEmpty(sgSelectionPath))
				return null;

			string activeSgSelectionPath = null;
			if (sgSelectionPath.StartsWith("030V") || sgSelectionPath.StartsWith("30V"))
				isMultiChoice = true;

			if (!isMultiChoice)
			{
				activeSgSelectionPath = GetActiveSGSelectionAttributeName(nso);
			}
			IParameter parameter = iParameterDataServer.GetParameter(nso, sgSelectionPath);
			IEditedParameter editedParameter = null;
			if (!isMultiChoice)
			{
				editedParameter = iParameterDataServer.GetEditedParameter(nso, activeSgSelectionPath);
			}

			object value = null;
			if (string.IsNullOrEmpty(strSG))
				value = parameter.GetValue();
			else
				value = iSG;

			object editedValue = null;
			// When the selection is 2 or unknown, the active group label comes from the edited
			// active group parameter. Otherwise the stored selection value itself is treated as
			// the active group.
			if (isOn == true || string.IsNullOrEmpty(strSG))
			{
				if (!isMultiChoice)
					editedValue = editedParameter.GetValue();
			}
			else
			{
				editedValue = iSG;
			}

			string options = null;
			string activeOptions = null;

			ListElement[] le = parameter.TypeData.ValueChoice;
			ListElement[] editedLe = null;
			if (!isMultiChoice)
			{
				editedLe = editedParameter.TypeData.ValueChoice;
			}

			foreach (ListElement l in le)
			{
				int v = int.Parse(value.ToString());
				if (l.Value == v)
				{
					options = l.Name;
				}
			}

			if (!isMultiChoice)
			{
				if (editedLe != null)
				{
					foreach (ListElement l in editedLe)
					{
						int eV = int.Parse(editedValue.ToString());
						if (l.Value == eV)
						{
							activeOptions = l.Name;
						}
					}
				}
			}

			// Create PCMVerbs
			PCMVerbCollection pcmVerbs = new PCMVerbCollection();
			PCMVerb root = new PCMVerb(resourceManager.GetString("selectSG"));
			root.Popup += new PCMVerbEventHandler(RootVerb_Popup);
			pcmVerbs.Add(root);

			// The choice labels mark the active group with "  [Active]". When the selection is 2,
			// that choice is also marked "  [On]". SettingGroupVerb_Click cuts off everything from
			// the first '[' to get back the plain choice name.
			foreach (ListElement key in parameter.TypeData.ValueChoice)
			{
				string paramTitle = key.Name;
				if (isMultiChoice == false)
				{
					if (string.Compare(paramTitle, activeOptions) == 0)
					{
						paramTitle = paramTitle + "  [Active]";
					}
				}
				else
				{
					if (int.Parse(value.ToString()) != 2)
					{
						if (string.Compare(paramTitle, options) == 0)
						{
							paramTitle = paramTitle + "  [Active]";
						}
					}
				}

				if (int.Parse(value.ToString()) == 2)
				{
					if (string.Compare(paramTitle, options) == 0)
					{
						paramTitle = paramTitle + "  [On]";
					}
				}

				PCMVerb rv = new PCMVerb(paramTitle);
				rv.Click += new PCMVerbEventHandler(SettingGroupVerb_Click);
				root.PCMVerbs.Add(rv);
			}

			return pcmVerbs;
		}

		/// <summary>
		/// This method returns the SG Selection parameter name of the IED Settings
		/// Group
		/// </summary>
		/// <param name="nso">IED nso</param>
		/// <returns>Parameter Name</returns>
		private string GetSGSelectionAttributeName(IPCMNavigatorStructureObject nso)
		{
			string fn = "";
			try
			{
				// User may change setting group via parameters of any function instance in the
				// device, so arbitrary function ID is checked
				if (nso.Dso.HasProperty("FunctionID") &&
					nso.Dso.HasProperty("FunctionRevision"))
					fn = nso.Dso.GetPropertyValue("FunctionID").ToString() + "_" +
						nso.Dso.GetPropertyValue("FunctionRevision").ToString();
				else
					return ""; //Probably function not assigned, means no parameters available
			}
			catch { }

			//Parent IED for the given NSO
			IPCMNavigatorStructureObject iedNso = null;
			try
			{
				iedNso = GetParentIEDNso(nso);
				if (iedNso != null)
				{
					// Path.Combine adds the "Parameters\" folder of the connectivity package. The
					// XML parser reads the setting group parameter names from there.
					ConnectivityPackagePath = Path.Combine(GetConPackRootDirectory(iedNso), "Parameters\\");
                }
			}
			catch
			{
				return "";
			}

			// Get Selection Parameter Name from the XML file.
			xmlParser.SetXMLPath(ConnectivityPackagePath);
			return xmlParser.GetSettingGroupParameter(fn);
		}

		/// <summary>
		/// This method returns the active SG parameter name of the IED Settings
		/// Group
		/// </summary>
		/// <param name="nso">IED nso</param>
		/// <returns>Parameter Name</returns>
		private string GetActiveSGSelectionAttributeName(IPCMNavigatorStructureObject nso)
		{
			string fn = "";
			try
			{
				// User may change setting group via parameters of any function instance in the
				// device, so arbitrary function ID is checked
				if (nso.Dso.HasProperty("FunctionID") && nso.Dso.HasProperty("FunctionRevision"))
					fn = nso.Dso.GetPropertyValue("FunctionID").ToString() + "_" + nso.Dso.GetPropertyValue("FunctionRevision").ToString();
				else
					return ""; //Probably function not assigned, means no parameters available
			}
			catch { }

			//Parent IED for the given NSO
			IPCMNavigatorStructureObject iedNso = null;
			try
			{
				iedNso = GetParentIEDNso(nso);
				if (iedNso != null)
					ConnectivityPackagePath = Path.Combine(GetConPackRootDirectory(iedNso), "Parameters\\");
			}
			catch
			{
				return "";
			}

			// Get Selection Parameter Name from the XML file.
			xmlParser.SetXMLPath(ConnectivityPackagePath);

			return xmlParser.GetActiveSettingGroupParameter(fn);
		}

		private void SettingGroupVerb_Click(Object selectedSg, PCMVerbEventArgs e)
		{
			bool IEDInterventionTimeExceed = false;   // Checking IED Intervention time exceed
			bool isSGChanged = false;                 // Checking the value of selection parameter has changed
			bool isMultiChoice = false;
			var pcm = (PCMVerb)selectedSg;
			string sgSelectionPath = GetSGSelectionAttributeName(e.Nso);
			if (sgSelectionPath.StartsWith("030V") || sgSelectionPath.StartsWith("30V"))
				isMultiChoice = true;

			string activeSgSelectionPath = null;
			if (!isMultiChoice)
				activeSgSelectionPath = GetActiveSGSelectionAttributeName(e.Nso);

			string sure = resourceManager.GetString("changeSettingGroup");
			string sgSelectionValue = "";
			string activeSgSelectionValue = "";
			String currentValue = "";

			IEditedParameter editedparam = null;
			IEditedParameter newparam = null;
			object pvalue = null;
			PCMParameterDescription[] inputParameterData = new PCMParameterDescription[1];

			DialogResult result = MessageBox.Show(sure, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
			if (result == DialogResult.Yes)
			{
				if (!isMultiChoice)
				{
					editedparam = iParameterDataServer.GetEditedParameter(e.Nso, activeSgSelectionPath);
                }
				newparam = iParameterDataServer.GetEditedParameter(e.Nso, sgSelectionPath);

				// The menu text may carry an "[Active]" or "[On]" suffix. Only the part before the
				// first '[' matches a value choice name.
				if (pcm.Text.IndexOf("[") > -1)
				{
					currentValue = pcm.Text.Substring(0, pcm.Text.IndexOf("[")).Trim();
                }
				else
				{
					currentValue = pcm.Text;
				}

				foreach (ListElement l in newparam.TypeData.ValueChoice)
				{
					string value = l.Name;
					if (value.Equals(currentValue))
					{
						pvalue = l.Value;
					}
				}

				if (pvalue == null)
				{
					new PCMToolMessage(resourceManager.GetString("cantFindSelectionParameter") + " ", Category.Error, "", iedNavigatorStructureObject.Caption);
                }
				else
				{
					try
					{
						BeginSession(GetParentIEDNso(e.Nso));
					}
					catch (BeginSessionCancelledException) { return; }
					catch (Exception) { IEDInterventionTimeExceed = true; }

					// Raise attention msg box despite the result of action
					// if device was off.
					if (IEDInterventionTimeExceed)
					{
						string deviceOffline = resourceManager.GetString("deviceWasOfflineContinue");
						result = MessageBox.Show(deviceOffline, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (result == DialogResult.No) return;

						string NSocaption = GetParentIEDNso(e.Nso).Caption;

						deviceOffline = resourceManager.GetString("settingGroupChanged") + "\n" + resourceManager.GetString("recommendReRead") + " [" + NSocaption + "].";
						MessageBox.Show(deviceOffline, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

						newparam.SetValue(pvalue.ToString());
						newparam.Save();

						if (isMultiChoice == false && int.Parse(pvalue.ToString()) != 2)
						{
							editedparam.SetValue(pvalue.ToString());
							editedparam.Save();

							// Update to settings
							OnSettingGroupChanged(EventArgs.Empty);
						}

						// Update to settings
						if (isMultiChoice) OnSettingGroupChanged(EventArgs.Empty);


						return;
					}

					//Read the selection parameters from the IED.
					communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(IdentificationJobReadyEvent);
					communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(IdentificationStatusEvent);
					PCMParameterDescription[] readParameterData;
					if (isMultiChoice == false)
					{
						readParameterData = new PCMParameterDescription[] { new PCMParameterDescription(sgSelectionPath), new PCMParameterDescription(activeSgSelectionPath) };
                    }
					else
					{
						readParameterData = new PCMParameterDescription[] { new PCMParameterDescription(sgSelectionPath) };
                    }

					mre.Reset();

					bool isDialup = false;
					try { isDialup = IsParentVLDialup(e.Nso); } catch { }

					communicationWrapper.RetryCount = 5;
					communicationWrapper.RetryDelay = 2000;
					if (isDialup)
					{
						communicationWrapper.RetryCount = 9;
						communicationWrapper.RetryDelay = 10000;
					}

					communicationWrapper.StartParameterReadJob(readParameterData, ParameterJobControl.Accessing);

					bool isReaded = false;

					if (isDialup)
					{
						isReaded = mre.WaitOne(90000, false);
					}
					else
					{
						isReaded = mre.WaitOne(10000, false);
					}

					communicationWrapper.RetryCount = 1;
					communicationWrapper.RetryDelay = 1;

					if (isReaded)
					{
						switch (jobStatus)
						{
							case ParameterJobStatus.CommunicationError:
								EndSession();

								string communicationErrorString = resourceManager.GetString("communicationError");
								throw new PCMToolException(communicationErrorString);
							case ParameterJobStatus.Succeeded:
								if (isMultiChoice == false)
								{
									sgSelectionValue = jobDesc[0].Value.ToString().Trim();
									activeSgSelectionValue = jobDesc[1].Value.ToString().Trim();
								}
								else
								{
									sgSelectionValue = jobDesc[0].Value.ToString().Trim();
								}
								break;
							default:
								EndSession();
								throw new PCMToolException(resourceManager.GetString("communicationError") + " " + jobStatus.ToString());
						}

					}
					else
					{
						EndSession();

						string timeoutString = resourceManager.GetString("timeout");
						throw new PCMToolException(timeoutString);
					}

					// If the IED already has the chosen selection, nothing is written. The
					// database is brought in line with the values just read and the session ends.
					if (sgSelectionValue == pvalue.ToString())
					{
						string NSocaption = GetParentIEDNso(e.Nso).Caption;
						string SGChanged = resourceManager.GetString("selectedSGAlreadyInIED") + " [" + NSocaption + "].";
						newparam.SetValue(pvalue.ToString());
						newparam.Save();

						if (isMultiChoice == false)
						{
							editedparam.SetValue(activeSgSelectionValue);
							editedparam.Save();
						}

						OnSettingGroupChanged(EventArgs.Empty);
						
						//Also update the SelectedSG received to ToProperties table
						//This will facilitate the dynamic display of the text on the tree on param tool
						string propTableName = "PD_IEDValue";

                        if (e.Nso.Dso.HasPropertyTable(propTableName))
                        {
	                        if (e.Nso.Dso.HasProperty("IEDSelectedSG", propTableName))
			                    e.Nso.Dso.SetPropertyValue("IEDSelectedSG", propTableName, pvalue.ToString());
                        }

						EndSession();
						MessageBox.Show(SGChanged, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
						return;
					}

					inputParameterData[0] = new PCMParameterDescription(sgSelectionPath, pvalue);
					internalJobReadyEvent = new ParameterJobReadyEventHandler(SettingGroupJobReadyEvent);
					internalStatusEvent = new ParameterJobStatusEventHandler(SettingGroupStatusEvent);
					// The write result comes back through ExternalJobReadyEvent into
					// ParameterJobReadyEvent. These internal subscribers set mre, and they are
					// removed once the wait ends.
					ParameterJobReadyEvent += internalJobReadyEvent;
					ParameterJobStatusEvent += internalStatusEvent;

					mre.Reset();

					communicationWrapper.RetryCount = 5;
					communicationWrapper.RetryDelay = 2000;
					if (isDialup)
					{
						communicationWrapper.RetryCount = 9;
						communicationWrapper.RetryDelay = 10000;
					}

					StartParameterWriteJob(inputParameterData, ParameterJobControl.Accessing);

					bool isWrote = false;
					if (isDialup)
					{
						isWrote = mre.WaitOne(90000, false);
					}
					else
					{
						isWrote = mre.WaitOne(10000, false);
					}

					communicationWrapper.RetryCount = 1;
					communicationWrapper.RetryDelay = 1;

					ParameterJobReadyEvent -= internalJobReadyEvent;
					ParameterJobStatusEvent -= internalStatusEvent;

					if (isWrote)
					{
						switch (jobStatus)
						{
							case ParameterJobStatus.Succeeded:
								string NSocaption = GetParentIEDNso(e.Nso).Caption;
								string SGChanged = resourceManager.GetString("settingGroupChanged") + "\n" + resourceManager.GetString("recommendReRead") + " [" + NSocaption + "].";
								MessageBox.Show(SGChanged, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

								// Update in database
								newparam.SetValue(pvalue.ToString());
								newparam.Save();

								// Save the new selected SG value to the project DB
								string propTableName = "PD_IEDValue";
								if (e.Nso.Dso.HasPropertyTable(propTableName))
								{
									if (e.Nso.Dso.HasProperty("IEDSelectedSG", propTableName))
										e.Nso.Dso.SetPropertyValue("IEDSelectedSG", propTableName, pvalue.ToString());
								}
								isSGChanged = true;
								break;
							default:
								string SGChangeFailed = resourceManager.GetString("SGSelectFailed");
								MessageBox.Show(SGChangeFailed, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
								EndSession();
								return;
						}

					}
					else
					{
						string SGChangeFailed = resourceManager.GetString("SGSelectFailed");
						MessageBox.Show(SGChangeFailed, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
						EndSession();
						return;
					}

					//if setting is 2 the active sg has to be read back from the IED
					if (isSGChanged)
					{
						// For group 1 or 2 the active group equals the selection. For selection 2
						// the IED decides, so the active group parameter is read back before the
						// session ends.
						if (int.Parse(pvalue.ToString()) != 2)
						{
							EndSession();

							if (isMultiChoice == false)
							{
								editedparam.SetValue(pvalue.ToString());
								editedparam.Save();
							}

							// Update effect of SG change to second IED Main parameter tool
							// that is displaying the currently selected SG in off_name
							OnSettingGroupChanged(EventArgs.Empty);
						}
						else
						{
							if (isMultiChoice == false)
							{
								communicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(IdentificationJobReadyEvent);
								communicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(IdentificationStatusEvent);

								inputParameterData = new PCMParameterDescription[] { new PCMParameterDescription(activeSgSelectionPath) };

								mre.Reset();

								communicationWrapper.RetryCount = 5;
								communicationWrapper.RetryDelay = 2000;
								if (isDialup)
								{
									communicationWrapper.RetryCount = 9;
									communicationWrapper.RetryDelay = 10000;
								}

								communicationWrapper.StartParameterReadJob(inputParameterData, ParameterJobControl.Accessing);

								bool isReaded1 = false;

								if (isDialup)
								{
									isReaded1 = mre.WaitOne(90000, false);
								}
								else
								{
									isReaded1 = mre.WaitOne(10000, false);
								}

								communicationWrapper.RetryCount = 1;
								communicationWrapper.RetryDelay = 1;

								if (isReaded1)
								{
									switch (jobStatus)
									{
										case ParameterJobStatus.CommunicationError:
											EndSession();

											string communicationErrorString = resourceManager.GetString("communicationError");
											throw new PCMToolException(communicationErrorString);
										case ParameterJobStatus.Succeeded:
											sgSelectionValue = jobDesc[0].Value.ToString().Trim();
											break;
										default:
											EndSession();
											throw new PCMToolException(jobStatus.ToString());
									}
								}
								else
								{
									EndSession();

									string timeoutString = resourceManager.GetString("timeout");
									throw new PCMToolException(timeoutString);
								}

								editedparam.SetValue(sgSelectionValue);
								editedparam.Save();
								OnSettingGroupChanged(EventArgs.Empty);

								EndSession();
							}
							else
							{
								EndSession();
								OnSettingGroupChanged(EventArgs.Empty);
							}
						}
					}
				}
			}
		}

		private void RootVerb_Popup(Object sender, PCMVerbEventArgs e)
		{
			bool isMultiChoice = false;

			// Get Parameter options
			string sgSelectionPath = GetSGSelectionAttributeName(e.Nso);
			if (sgSelectionPath.StartsWith("030V") || sgSelectionPath.StartsWith("30V"))
				isMultiChoice = true;

			string activeSgSelectionPath = null;
			if (!isMultiChoice)
				activeSgSelectionPath = GetActiveSGSelectionAttributeName(e.Nso);

			//Get Current SG
			IParameter parameter = iParameterDataServer.GetParameter(e.Nso, sgSelectionPath);

			IEditedParameter editedParameter = null;
			if (!isMultiChoice)
				editedParameter = iParameterDataServer.GetEditedParameter(e.Nso, activeSgSelectionPath);

			object value = parameter.GetValue();
			object editedValue = null;
			if (!isMultiChoice)
				editedValue = editedParameter.GetValue();

			string options = null;

			ListElement[] le = parameter.TypeData.ValueChoice;
			ListElement[] editedLe = null;
			if (!isMultiChoice)
			{
				editedLe = editedParameter.TypeData.ValueChoice;
			}

			// For selection 2 or the multi-choice case, the check mark follows the selection
			// parameter. Otherwise it follows the edited active group parameter.
			if (int.Parse(value.ToString()) == 2 || isMultiChoice)
			{
				foreach (ListElement l in le)
				{
					int v = int.Parse(value.ToString());
					if (l.Value == v)
					{
						options = l.Name;
					}
				}
			}
			else
			{
				if (editedLe != null)
				{
					foreach (ListElement l in editedLe)
					{
						int v = int.Parse(editedValue.ToString());
						if (l.Value == v)
						{
							options = l.Name;
						}
					}
				}
			}

			foreach (PCMVerb subItem in ((PCMVerb)sender).PCMVerbs)
			{
				if (subItem.Text.Equals(options))
					subItem.Checked = true;
				else
					subItem.Checked = false;
			}
		}

		private bool IsSettingGroupChanged(string paramName, string paramValue, IPCMNavigatorStructureObject nso)
		{
			// The stored selection value is zero-based and GetActiveSettingGroup returns a
			// one-based group, so 1 is added before comparing. For example, a selection value of
			// "1" matches an active group of 2, and that counts as no change.
			if (GetActiveSettingGroup(nso) == (Convert.ToInt32(paramValue) + 1))
				return false;
			else
				return true;
		}

		private void SettingGroupJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			jobStatus = status;
			jobDesc = description;
			mre.Set();
		}

		private void SettingGroupStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
		{
		}

		/// <summary>
		/// <note type="subject">Exit</note>
		/// </summary>
		public void Exit()
		{
			// store to memory if parameters were written and IED is not REX521
			if (sendFlag && iedNavigatorStructureObject != null && string.Compare(iedNavigatorStructureObject.PCMObjectType.Name, "REX521", true) != 0)
			{
				string store = resourceManager.GetString("storeToMem");
				DialogResult result = MessageBox.Show(store, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

				if (result == DialogResult.Yes)
				{
					string storeParameter = GetStoreParameter();
					PCMParameterDescription[] description = new PCMParameterDescription[1];
					// Writes "001" to the store parameter, which GetStoreParameter returns, so the
					// IED saves the written parameters permanently.
					description[0] = new PCMParameterDescription(storeParameter, "001");
					try
					{
						BeginSession(iedNavigatorStructureObject);
					}
					catch (BeginSessionCancelledException) { return; }
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}

					internalJobReadyEvent = new ParameterJobReadyEventHandler(StoreJobReadyEvent);
					internalStatusEvent = new ParameterJobStatusEventHandler(StoreStatusEvent);
					ParameterJobReadyEvent += internalJobReadyEvent;
					ParameterJobStatusEvent += internalStatusEvent;
					mre.Reset();

					bool isDialup = false;
					try { isDialup = IsParentVLDialup(iedNavigatorStructureObject); } catch { }

					communicationWrapper.RetryCount = 5;
					communicationWrapper.RetryDelay = 2000;
					if (isDialup)
					{
						communicationWrapper.RetryCount = 9;
						communicationWrapper.RetryDelay = 10000;
					}
					StartParameterWriteJob(description, ParameterJobControl.Accessing);

					bool isRead = false;

					if (isDialup)
					{
						isRead = mre.WaitOne(90000, false);
					}
					else
					{
						isRead = mre.WaitOne(10000, false);
					}

					ParameterJobReadyEvent -= internalJobReadyEvent;
					ParameterJobStatusEvent -= internalStatusEvent;

					EndSession();

					if (isRead)
					{
						switch (jobStatus)
						{
							case ParameterJobStatus.Succeeded:
								break;
							default:
								string storeFailed = resourceManager.GetString("storeFailed");
								MessageBox.Show(storeFailed, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
								break;
						}


					}
					else
					{
						string storeFailed = resourceManager.GetString("storeFailed");
						MessageBox.Show(storeFailed, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
		}

		private void StoreJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] description)
		{
			jobStatus = status;
			jobDesc = description;
			mre.Set();
		}

		private void StoreStatusEvent(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
		{
		}

		/// <summary>
		/// This method returns setting group number in range 1-2 of the parent IED.It
		/// returns -1 in case setting group parameter is not found (multiple choice, no rights) or the value is not currect.
		/// </summary>
		/// <param name="nso">IED nso</param>
		/// <returns>Setting Group</returns>
		public int GetActiveSettingGroup(IPCMNavigatorStructureObject nso)
		{
			bool isMultiChoice = false;
			string strSG = "";
			string strSGToPropTableName = "PD_IEDValue";
			if (nso.Dso.HasPropertyTable(strSGToPropTableName))
			{
				if (nso.Dso.HasProperty("IEDSelectedSG", strSGToPropTableName))
				{
					strSG = nso.Dso.GetPropertyValue("IEDSelectedSG", strSGToPropTableName).ToString();
				}
            }

			//Check if the IED is alreaded ON with given task
			bool isOn = false;
			if (!string.IsNullOrEmpty(strSG))
			{
				try
				{
					int iSG = Convert.ToInt32(strSG);
					if (iSG == 0 || iSG == 1)
					{
						// Values 0 and 1 are returned straight away as groups 1 and 2. The value 2
						// means the IED chooses the group itself, so in that case the active group
						// has to come from the edited active group parameter.
						return iSG + 1;
					}

					if (iSG == 2)
					{
						isOn = true;
					}
				}
				catch { }
			}

			// Get Parameter options
			string sgSelectionPath = "";
			try
			{
				sgSelectionPath = GetSGSelectionAttributeName(nso);
            }
			catch {}

			if (sgSelectionPath.StartsWith("030V") || sgSelectionPath.StartsWith("30V"))
			{
				isMultiChoice = true;
            }

			if (isMultiChoice && isOn)
			{
				return -1;
            }

			string activeSgSelectionPath = null;
			if (!isMultiChoice)
			{
				try
				{
					activeSgSelectionPath = GetActiveSGSelectionAttributeName(nso);
				}
				catch{}
			}
			else
				activeSgSelectionPath = sgSelectionPath;
            
            // Get Parameter data server
			kernel = nso.Kernel;
			IPCMTool tool = null;
			try
			{
				tool = kernel.GetServiceTool("ParameterDataServer");
			}
			catch { }
			if (tool != null)
				iParameterDataServer = (IParameterDataServer)tool;
            else
			{
				string loadPCMDataServerFailed = resourceManager.GetString("dataServerLoadfailure");
				new PCMToolException(loadPCMDataServerFailed);
			}

			// Get Parameter Data 
			IEditedParameter editedparam = null;
			try
			{
				editedparam = iParameterDataServer.GetEditedParameter(nso, activeSgSelectionPath);
			}
			catch { }

			// -2 is only an initial value. Every path out of this method either returns -1 or
			// overwrites it from the parameter.
			int selectedSG = -2;
			try
			{
				if (editedparam == null)
				{
					return -1;
				}
			}
			catch { }

			try
			{
				if (editedparam.GetValue() == null)
				{
					return -1;
				}
			}
			catch { }
                       
			try
			{
				selectedSG = Convert.ToInt32(editedparam.GetValue());
			}
			catch
			{
				//Cannot Convert parameter value to integer
				return -1;
			}

			try
			{
				// Only values 0 and 1 can pass this check. A negative parameter value still passes
				// and gives a result of 0 or less.
				if (selectedSG + 1 > 2)
				{
					//Parameter value out of range
					return -1;
				}
			}
			catch { }

			return selectedSG + 1;
		}

		/// <summary>
		/// This method returns true if the IED strcucture contains the SG Selection
		/// Primary_Settings node or it returns false
		/// </summary>
		/// <param name="nso">IED nso</param>
		/// <returns>true if the IED contains the Setting Group Selection else false.</returns>
		public bool HasSettingGroups(IPCMNavigatorStructureObject nso)
		{
			string sgSelectionPath = GetSGSelectionAttributeName(nso);
			if (string.IsNullOrEmpty(sgSelectionPath))
				return false;

			return true;
		}

		public event SettingGroupSelectionEventHandler SettingGroupChanged;

		/// <summary>
		/// Raises the SettingGroupChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains event data.</param>
		protected virtual void OnSettingGroupChanged(EventArgs e)
		{
			if (SettingGroupChanged != null)
			{
				SettingGroupChanged();
			}
		}

		/// <summary>
		/// Returns the number of setting groups supported by this IED.
		/// </summary>
		/// <returns>Number of setting groups in use</returns>
		public int SettingGroupsInUse()
		{
			return 2;
		}

		/// <summary>
		/// Finds the NSO which is the IED, which is a parent of the selected NSO
		/// </summary>
		/// <param name="selectedNso">IPCMNavigatorStructureObject nso</param>
		/// <returns>NSO referring to the parent IED</returns>
		private static IPCMNavigatorStructureObject GetParentIEDNso(IPCMNavigatorStructureObject selectedNso)
		{
			IPCMNavigatorStructureObject iedNso = selectedNso;
			try
			{
				// Walks up from the selected object to the nearest IED. Reaching the IEC 61850
				// substation level, the top of the tree or any exception gives null.
				while (iedNso.Dso.DataStructureObjectType != DataStructureObjectType.IED && iedNso.Dso.DataStructureObjectType != DataStructureObjectType.IEC61850IED)
				{
					iedNso = iedNso.GetParent();
					if (iedNso == null || iedNso.Dso.DataStructureObjectType == DataStructureObjectType.IEC61850Sub)
					{
						iedNso = null;
						break;
					}
				}
			}
			catch
			{
				iedNso = null;
			}

			return iedNso;
		}

		/// <summary>
		/// This method returns true if the parent line object of the selected nso has its connection type set to dial-up
		/// </summary>
		/// <param name="selectedNso">selected nso</param>
		/// <returns>true if the parent connection type is dial-up else false.</returns>
		private bool IsParentVLDialup(IPCMNavigatorStructureObject selectedNso)
		{
			IPCMNavigatorStructureObject vlNso = selectedNso;
			try
			{
				// Walks up to the nearest redundant comm option switch VLAN object. Only its
				// ConnectionType property decides whether the link counts as dial-up, and every
				// other result is false.
				while (vlNso.Dso.DataStructureObjectType != DataStructureObjectType.RedundantCommOptionSwitchVlan)
				{
					vlNso = vlNso.GetParent();
					if (vlNso == null || vlNso.Dso.DataStructureObjectType == DataStructureObjectType.IEC61850Sub)
					{
						vlNso = null;
						break;
					}
				}
			}
			catch
			{
				vlNso = null;
			}

			if (vlNso != null && vlNso.Dso != null)
			{
				if (vlNso.Dso.DataStructureObjectType == DataStructureObjectType.RedundantCommOptionSwitchVlan && vlNso.Dso.HasProperty("ConnectionType"))
				{
					if ((Connection)vlNso.Dso.GetPropertyValue("ConnectionType") == Connection.Dialup)
						return true;
					return false;
				}
			}
			return false;
		}

		private bool GetActiveGroupParameters()
		{
			try
			{
				if (iedNavigatorStructureObject != null)
				{
					Type objectType = iedNavigatorStructureObject.PCMObjectType.GetType();
					if (objectType != null)
					{
						//Get the type of the tool classes and call the
						//method GetActiveSettingGroupParameters in PCM Data
						//Subject classes
						settingGroupHash = (Hashtable)objectType.InvokeMember("GetActiveSettingGroupParameters", BindingFlags.InvokeMethod, null, iedNavigatorStructureObject.PCMObjectType, new object[] { iedNavigatorStructureObject });
					}
				}
			}
			catch (Exception exc)
			{
				new PCMToolMessage(resourceManager.GetString("activeSGFromIEDFailed") + " " + exc.Message, Category.Warning);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the path to PCMFramAE installted con pack for current IED
		/// </summary>
		/// <param name="nso">IPCMNavigatorStructureObject for IED</param>
		/// <returns>String with the path for conpack root directory</returns>
		private string GetConPackRootDirectory(IPCMNavigatorStructureObject nso)
		{
			//Get dll path 
			string conPackDir = Path.GetDirectoryName(Assembly.GetAssembly(nso.PCMObjectType.GetType()).Location);
			// A tool installed under a "PCMFrame" folder inside the IED connectivity package moves
			// up two levels to reach the package root. Any other location uses the folder that
			// holds the assembly.
			if (string.Compare((Directory.GetParent(conPackDir)).Name, "PCMFrame", true) == 0)  //IED level con-pack
				conPackDir = (Directory.GetParent(conPackDir)).Parent.FullName;                 //Here conPackDir contains Con_Pack/PCMFRAM/<this tool's files>. So, we go 2-up-in-the-tree to get the IED con_pack path
			return conPackDir;
		}

		#region IDisposable Members
		public void Dispose()
		{
			communicationWrapper = null;
			iedNavigatorStructureObject = null;
			iParameterDataServer = null;
			kernel = null;
			settingGroupHash = null;
			xmlParser = null;
			mre.Close();
		}
		#endregion IDisposable Members       
	}
}
