using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Tools.PST;
using DRAVEVIO.PCM.Utility.Exceptions;
using Example;
using Xunit;

namespace ParameterDispatcherTests
{
	/// <summary>
	/// The jobs of ParameterDispatcher, called as the host calls them, against the simulated IED.
	/// </summary>
	public class ParameterDispatcherTests
	{
		/// <summary>
		/// The host's side of a dispatcher: it follows the job events.
		/// </summary>
		private class Host
		{
			public readonly IPCMParameterDispatcher_v11 Dispatcher = new ParameterDispatcher.ParameterDispatcher();
			/// <summary>
			/// An AutoResetEvent, so each WaitForJob consumes one ready event; a test that runs two
			/// jobs must wait twice.
			/// </summary>
			public readonly AutoResetEvent Ready = new AutoResetEvent(false);
			/// <summary>
			/// Set on every Responding status, that is, once per parameter the link has exchanged.
			/// </summary>
			public readonly AutoResetEvent Responding = new AutoResetEvent(false);
			/// <summary>
			/// A ManualResetEvent, so once raised it stays set and tests can check it afterwards
			/// with WaitOne(0).
			/// </summary>
			public readonly ManualResetEvent GroupChanged = new ManualResetEvent(false);
			/// <summary>
			/// Written on the job's thread before Ready is set, and read only after WaitOne
			/// returns.
			/// </summary>
			public ParameterJobStatus Status;

			public Host()
			{
				Dispatcher.ParameterJobStatusEvent += delegate(ParameterJobStatus status, PCMParameterDescription[] description, int count, int totalCount)
				{
					if (status == ParameterJobStatus.Responding)
						Responding.Set();
				};
				Dispatcher.ParameterJobReadyEvent += delegate(ParameterJobStatus status, PCMParameterDescription[] description)
				{
					Status = status;
					Ready.Set();
				};
				Dispatcher.SettingGroupChanged += delegate
				{
					GroupChanged.Set();
				};
			}

			public ParameterJobStatus WaitForJob()
			{
				// Fails the test if no ready event comes within 10 seconds, then gives the last
				// job's status.
				Assert.True(Ready.WaitOne(10000));
				return Status;
			}
		}

		/// <summary>
		/// Runs action and answers the dialogs it shows, one answer a dialog: the text of the
		/// button to click, after "text|" to type text into the dialog's box first. Any other
		/// dialog fails the test.
		/// </summary>
		private static void Answering(Action action, params string[] answers)
		{
			// Counts answers used plus unexpected dialogs, so the final assertion catches both too
			// few and too many dialogs.
			int next = 0;
			// A Forms timer ticks through the message loop of the test thread, so it only fires
			// while action is pumping messages, such as inside a modal ShowDialog.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// Takes a copy with ToArray because clicking or closing a form changes
				// Application.OpenForms during the loop.
				foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray())
				{
					if (next >= answers.Length)
					{
						// A dialog that the test did not expect is closed, and fails the test.
						next++;
						form.Close();
						break;
					}
					// For "42|OK" this gives ["42", "OK"]: "42" is typed into the first text box
					// and the button with the text "OK" is clicked. A plain "Yes" gives one
					// element and only clicks.
					string[] answer = answers[next].Split('|');
					Button button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer.Last());
					// Skips a visible form that lacks the expected button and tries the next one.
					if (button == null)
						continue;
					if (answer.Length == 2)
						form.Controls.OfType<TextBox>().First().Text = answer[0];
					next++;
					button.PerformClick();
					// Handles at most one dialog per tick, so a dialog opened by this click is
					// answered on a later tick.
					break;
				}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				timer.Stop();
				timer.Dispose();
			}
			Assert.Equal(answers.Length, next);
		}

		private static void SetSelectedGroup(IPCMNavigatorStructureObject nso, string value)
		{
			// CreatePropertyTable replaces any existing PD_IEDValue table, so earlier values in it
			// are dropped on each call.
			nso.Dso.CreatePropertyTable("PD_IEDValue");
			nso.Dso.SetPropertyValue("IEDSelectedSG", "PD_IEDValue", value);
		}

		private static string StoredValue(ExamplePlant plant, string name)
		{
			// Reads the stored value through IParameter, not the edited one; the database keeps
			// values as strings.
			return (string)plant.Database.GetParameter(plant.Function, name).GetValue();
		}

		[Theory]
		[InlineData("REF543", "REF543", "42")]
		[InlineData("REX521A", "REX521", "42")]
		[InlineData("REF542+", "REF542+", "7")]
		public void BeginSession_OpensWhenTheDeviceMatchesAndTakesTheStoredPassword(string iedType, string identifier, string storedPassword)
		{
			// The device password is 42; in the last row the stored password 7 differs from it,
			// yet no dialog may appear.
			ExamplePlant plant = new ExamplePlant(iedType, storedPassword);
			plant.Device.Parameters["F"] = identifier;
			plant.Device.Password = 42;
			// Each exchange waits 200 ms, so the Accessing status comes well before any answer
			// from the device.
			plant.Device.ResponseDelay = 200;
			Host host = new Host();

			// A refused password would show the dialog; the link's Accessing status is no refusal.
			Answering(() => host.Dispatcher.BeginSession(plant.Ied));

			// The read of F must succeed, which shows that the session reached the device.
			host.Dispatcher.StartParameterReadJob(new PCMParameterDescription[] { new PCMParameterDescription("F") }, ParameterJobControl.Accessing);
			Assert.Equal(ParameterJobStatus.Succeeded, host.WaitForJob());
		}

		[Fact]
		public void BeginSession_RejectsAnotherDeviceAMissingObjectAndABrokenLink()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			plant.Device.Parameters["F"] = "REF545";
			// The device reports REF545 while the IED object is REF543. The expected message
			// quotes both names in that order.
			PCMToolException mismatch = Assert.Throws<PCMToolException>(() => new Host().Dispatcher.BeginSession(plant.Ied));
			Assert.Equal("IED mismatch!\n\nTarget IED [REF545] does not match with the IED [REF543] selected from the Plant Structure tree.", mismatch.Message);

			plant.Device.Parameters["F"] = "REX521";
			mismatch = Assert.Throws<PCMToolException>(() => new Host().Dispatcher.BeginSession(plant.Ied));
			Assert.Contains("[REX521]", mismatch.Message);

			// With its entry removed, the link's BeginSession finds no device, and any job reports
			// CommunicationError.
			SimulatedIED.Devices.Remove(plant.Ied);
			Assert.Equal("Communication with the IED failed.", Assert.Throws<PCMToolException>(() => new Host().Dispatcher.BeginSession(plant.Ied)).Message);

			Assert.Equal("No valid object of the plant structure was given.", Assert.Throws<PCMToolException>(() => new Host().Dispatcher.BeginSession(null)).Message);
		}

		[Fact]
		public void BeginSession_AsksForThePasswordTheIEDRefusesAndStoresIt()
		{
			// With no stored open password, the session has to ask for one.
			ExamplePlant plant = new ExamplePlant("REF543", null);
			plant.Device.Password = 42;

			Answering(() => Assert.Throws<BeginSessionCancelledException>(() => new Host().Dispatcher.BeginSession(plant.Ied)), "Cancel");

			// Text that is no number from 1 to 999 is refused, and the dialog asks again.
			Answering(() => new Host().Dispatcher.BeginSession(plant.Ied), "abc|OK", "1000|OK", "42|OK");
			// The accepted password is expected under a table named after the logged-in user
			// "operator" from PCMUserManagement.
			Assert.Equal("42", plant.Ied.Dso.GetPropertyValue("IED Password", "PD - operator - Common Settings"));

			// No answers are given here, so the stored password alone must now open the session.
			Answering(() => new Host().Dispatcher.BeginSession(plant.Ied));
		}

		[Fact]
		public void EndSession_WritesTheClosePasswordAndASecondCallOnlyLogs()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			// This close password is expected to be written to V161 when the session ends.
			plant.Ied.Dso.SetPropertyValue("PwdCloseSpaParamValue", "005");
			Host host = new Host();
			host.Dispatcher.BeginSession(plant.Ied);

			host.Dispatcher.EndSession();
			Assert.Equal("005", plant.Device.Parameters["V161"]);

			// PCMToolMessage writes to Console. Console output is captured here and restored in
			// finally, so a failure does not leave later tests writing into this StringWriter.
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try
			{
				host.Dispatcher.EndSession();
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("EndSession called twice in ParameterDispatcher!", log.ToString());
		}

		[Fact]
		public void ReadJob_BringsTheValuesAndFollowsANewSelectedGroup()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			// The device's selected group is 1, while the database's stored value is still 0.
			plant.Device.Parameters["1V150"] = "1";
			Host host = new Host();
			host.Dispatcher.BeginSession(plant.Ied);

			PCMParameterDescription[] description = new PCMParameterDescription[] { new PCMParameterDescription("1V150"), new PCMParameterDescription("1V151") };
			host.Dispatcher.StartParameterReadJob(description, ParameterJobControl.Accessing);

			Assert.Equal(ParameterJobStatus.Succeeded, host.WaitForJob());
			Assert.Equal(new object[] { "1", "0" }, description.Select(d => d.Value));
			Assert.True(host.GroupChanged.WaitOne(5000));
			// The read value is expected to be copied into the function's PD_IEDValue table.
			Assert.Equal("1", plant.Function.Dso.GetPropertyValue("IEDSelectedSG", "PD_IEDValue"));
		}

		[Fact]
		public void WriteJob_ChangesTheIEDValue()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			Host host = new Host();
			host.Dispatcher.BeginSession(plant.Ied);

			host.Dispatcher.StartParameterWriteJob(new PCMParameterDescription[] { new PCMParameterDescription("1V151", "1") }, ParameterJobControl.Accessing);

			Assert.Equal(ParameterJobStatus.Succeeded, host.WaitForJob());
			Assert.Equal("1", plant.Device.Parameters["1V151"]);
		}

		[Fact]
		public void StopSkipAndRetry_ReachTheRunningJob()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			Host host = new Host();
			host.Dispatcher.BeginSession(plant.Ied);
			// This is set after BeginSession but before the job starts. The job's thread reads
			// ResponseDelay at each step from the same device object, so it still applies.
			plant.Device.ResponseDelay = 300;
			PCMParameterDescription[] description = new PCMParameterDescription[] { new PCMParameterDescription("1V150"), new PCMParameterDescription("1V151"), new PCMParameterDescription("F") };

			host.Dispatcher.StartParameterReadJob(description, ParameterJobControl.Accessing);
			// The worker sleeps 300 ms before its first exchange, so it sees the skip there and
			// leaves 1V150 unread (null). It then reads 1V151 as "0" and reports Responding, which
			// releases the wait below.
			host.Dispatcher.SkipParameterJob();
			Assert.True(host.Responding.WaitOne(5000));
			// The worker is asleep before F, so it sees the stop next and ends the job as Failed
			// with F still null.
			host.Dispatcher.StopParameterJob();
			Assert.Equal(ParameterJobStatus.Failed, host.WaitForJob());
			Assert.Equal(new object[] { null, "0", null }, description.Select(d => d.Value));

			// Runs the same description array again from the start, so all three values are read
			// this time, and F is "REF543".
			host.Dispatcher.RetryParameterJob();
			Assert.Equal(ParameterJobStatus.Succeeded, host.WaitForJob());
			Assert.Equal(new object[] { "0", "0", "REF543" }, description.Select(d => d.Value));
		}

		[Fact]
		public void GetVerbs_ListsTheGroupsAndThePopupChecksTheDatabaseGroup()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			// Selected group value 0, which belongs to Group 1, the one expected to carry the
			// "[Active]" mark.
			SetSelectedGroup(plant.Function, "0");
			// The edited value is changed but not saved, so the stored value stays "0".
			plant.Database.GetEditedParameter(plant.Function, "1V151").SetValue("1");
			IPCMParameterDispatcher_v11 dispatcher = new ParameterDispatcher.ParameterDispatcher();

			// The IED object is not a function, and the expected result is null rather than an
			// empty collection.
			Assert.Null(dispatcher.GetVerbs(plant.Ied));
			PCMVerb root = dispatcher.GetVerbs(plant.Function).Single();
			Assert.Equal("Select Setting Group", root.Text);
			Assert.Equal(new string[] { "Group 1  [Active]", "Group 2", "By input" }, root.PCMVerbs.Select(v => v.Text));

			root.PerformPopup(plant.Function);
			// The edited 1V151 value 1 matches Group 2's value, so only that verb is expected to
			// be checked.
			Assert.Equal(new bool[] { false, true, false }, root.PCMVerbs.Select(v => v.Checked));
		}

		[Fact]
		public void MenuClick_WritesTheChosenGroupToTheIEDAndTheDatabase()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			SetSelectedGroup(plant.Function, "0");
			Host host = new Host();

			// Clicks Group 2 (value 1), confirms with Yes and closes the message with OK.
			Answering(() => host.Dispatcher.GetVerbs(plant.Function)[0].PCMVerbs[1].PerformClick(plant.Function), "Yes", "OK");
			Assert.Equal("1", plant.Device.Parameters["1V150"]);
			Assert.Equal("1", StoredValue(plant, "1V150"));
			Assert.Equal("1", StoredValue(plant, "1V151"));
			Assert.Equal("1", plant.Function.Dso.GetPropertyValue("IEDSelectedSG", "PD_IEDValue"));
			Assert.True(host.GroupChanged.WaitOne(0));

			// Choice 2 lets the IED choose: the active group is read back from it.
			Answering(() => host.Dispatcher.GetVerbs(plant.Function)[0].PCMVerbs[2].PerformClick(plant.Function), "Yes", "OK");
			Assert.Equal("2", plant.Device.Parameters["1V150"]);
			Assert.Equal("2", StoredValue(plant, "1V150"));
			Assert.Equal("0", StoredValue(plant, "1V151"));

			// The group that the IED already has is not written again, and the session still ends.
			plant.Device.Parameters["V161"] = "";
			// The same choice again. V161 was cleared first, so the expected "000" shows that the
			// close write still took place.
			Answering(() => host.Dispatcher.GetVerbs(plant.Function)[0].PCMVerbs[2].PerformClick(plant.Function), "Yes", "OK");
			Assert.Equal("000", plant.Device.Parameters["V161"]);
		}

		[Fact]
		public void MenuClick_SavesToTheDatabaseOnlyWhenTheIEDIsOffline()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			SimulatedIED.Devices.Remove(plant.Ied);
			Host host = new Host();

			// With no device, one more Yes is needed than online, and the group goes to the
			// database only.
			Answering(() => host.Dispatcher.GetVerbs(plant.Function)[0].PCMVerbs[1].PerformClick(plant.Function), "Yes", "Yes", "OK");
			Assert.Equal("1", StoredValue(plant, "1V150"));
			Assert.Equal("1", StoredValue(plant, "1V151"));
			Assert.True(host.GroupChanged.WaitOne(0));
		}

		[Theory]
		[InlineData("REF543", "001")]
		[InlineData("REX521", "0")]
		public void Exit_AfterAWriteStoresToIEDMemoryUnlessTheIEDIsAREX521(string iedType, string stored)
		{
			ExamplePlant plant = new ExamplePlant(iedType, "001");
			Host host = new Host();
			host.Dispatcher.BeginSession(plant.Ied);
			host.Dispatcher.StartParameterWriteJob(new PCMParameterDescription[] { new PCMParameterDescription("1V151", "1") }, ParameterJobControl.Accessing);
			host.WaitForJob();
			host.Dispatcher.EndSession();

			// For REF543 one Yes dialog is expected and 00V151 becomes "001". For REX521 no dialog
			// may appear, and the "0" set by ExamplePlant stays.
			Answering(() => host.Dispatcher.Exit(), stored == "001" ? new string[] { "Yes" } : new string[0]);
			Assert.Equal(stored, plant.Device.Parameters["00V151"]);
		}

		[Fact]
		public void GetActiveSettingGroup_FollowsTheSelectionOrTheActiveGroupParameter()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			// A second function whose parameter file gives a different outcome from Protection in
			// the expectations below.
			PCMNavigatorStructureObject multiGroup = plant.AddFunction("MultiGroup", "1");
			IPCMParameterDispatcher_v11 dispatcher = new ParameterDispatcher.ParameterDispatcher();
			plant.Database.GetEditedParameter(plant.Function, "1V151").SetValue("1");

			// No PD_IEDValue table exists yet; the edited 1V151 value 1 is expected to give group
			// 2.
			Assert.Equal(2, dispatcher.GetActiveSettingGroup(plant.Function));
			SetSelectedGroup(plant.Function, "0");
			Assert.Equal(1, dispatcher.GetActiveSettingGroup(plant.Function));
			SetSelectedGroup(plant.Function, "2");
			Assert.Equal(2, dispatcher.GetActiveSettingGroup(plant.Function));
			SetSelectedGroup(multiGroup, "2");
			// Here the IEDSelectedSG value "2" still yields -1, as it does for the IED object
			// itself.
			Assert.Equal(-1, dispatcher.GetActiveSettingGroup(multiGroup));
			Assert.Equal(-1, dispatcher.GetActiveSettingGroup(plant.Ied));
		}

		[Fact]
		public void HasSettingGroups_WhenTheFunctionHasAParameterFile()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			IPCMParameterDispatcher_v11 dispatcher = new ParameterDispatcher.ParameterDispatcher();

			Assert.True(dispatcher.HasSettingGroups(plant.Function));
			Assert.True(dispatcher.HasSettingGroups(plant.AddFunction("MultiGroup", "1")));
			Assert.False(dispatcher.HasSettingGroups(plant.AddFunction("Measurement", "1")));
			Assert.False(dispatcher.HasSettingGroups(plant.Ied));
			// Expected after the four HasSettingGroups calls above.
			Assert.Equal(2, dispatcher.SettingGroupsInUse());
		}

		[Fact]
		public void Dispose_DropsTheLink()
		{
			ExamplePlant plant = new ExamplePlant("REF543", "001");
			Host host = new Host();
			host.Dispatcher.BeginSession(plant.Ied);

			((IDisposable)host.Dispatcher).Dispose();
			// After Dispose, StopParameterJob is expected to throw NullReferenceException.
			Assert.Throws<NullReferenceException>(() => host.Dispatcher.StopParameterJob());
		}
	}
}
