using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FirmwareUpgrade;
using Xunit;

namespace FirmwareUpgrade.Tests
{
	/// <summary>
	/// Drives MainForm as a user does: clicks its buttons, types in its boxes and answers its
	/// message boxes with a timer that ticks while the form handles messages.
	/// </summary>
	public class Window
	{
		/// <summary>
		/// The folder of FirmwareUpgrade.exe and the stand-in firmware.dll
		/// </summary>
		public static readonly string ProgramFolder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

		public MainForm Form;
		/// <summary>
		/// The text of each message box shown, in order
		/// </summary>
		public List<string> Boxes = new List<string>();
		/// <summary>
		/// How the next message boxes are answered
		/// </summary>
		public DialogResult Answer = DialogResult.OK;
		/// <summary>
		/// Runs on each tick, while a job of the form is running too
		/// </summary>
		public Action Tick;
		private HashSet<Form> _answered = new HashSet<Form>();

		/// <summary>
		/// Starts the program in the folder and runs the steps on a thread of their own, since
		/// closing the window ends its thread's message loop.
		/// </summary>
		public static void Run(string folder, Action<Window> steps)
		{
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					Environment.CurrentDirectory = folder;
					Window w = new Window();
					// Two timers, as a timer does not tick again until its handler returns: a box
					// the action opens is answered by the other.
					using(System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer())
					using(System.Windows.Forms.Timer actor = new System.Windows.Forms.Timer())
					{
						answerer.Interval = actor.Interval = 100;
						answerer.Tick += (s, e) => w.AnswerBoxes();
						actor.Tick += (s, e) => { if(w.Tick != null) w.Tick(); };
						answerer.Start();
						actor.Start();
						w.Form = new MainForm();
						w.Form.Show();
						Application.DoEvents();
						steps(w);
						w.Form.Dispose();
					}
				}
				catch(Exception ex)
				{
					error = ex;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			if(error != null)
				ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>
		/// Runs the steps in the lab, on the program started beside the stand-in pack
		/// </summary>
		public static void RunInLab(Action<Window> steps)
		{
			AssertInLab();
			Run(ProgramFolder, steps);
		}

		/// <summary>
		/// Stops a test that would send to the network outside the lab
		/// </summary>
		public static void AssertInLab()
		{
			Assert.True(Environment.GetEnvironmentVariable("LAB_NAMESPACE") != null, "Run the tests through stubs/lab.");
		}

		private void AnswerBoxes()
		{
			foreach(Form f in Application.OpenForms.Cast<Form>().ToArray())
			{
				if(f.GetType().Name == "MessageBoxForm" && _answered.Add(f))
				{
					Boxes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
					f.DialogResult = Answer;
				}
			}
		}

		/// <summary>
		/// A control or field of the form
		/// </summary>
		public T Get<T>(string name)
		{
			return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
		}

		public void Click(string button)
		{
			Get<Button>(button).PerformClick();
		}

		/// <summary>
		/// Types the text in the IP address box and clicks Add instrument
		/// </summary>
		public void Add(string text)
		{
			Get<ComboBox>("cboIpAddress").Text = text;
			Click("cmdAddInstrument");
		}

		public ListView Table
		{
			get { return Get<ListView>("lstInstruments"); }
		}

		/// <summary>
		/// The cells of each row, the columns in the order of MainForm.TableColumns
		/// </summary>
		public string[][] Rows
		{
			get
			{
				return Table.Items.Cast<ListViewItem>()
					.Select(i => Enumerable.Range(0, 7).Select(c => c < i.SubItems.Count ? i.SubItems[c].Text : "").ToArray())
					.ToArray();
			}
		}

		/// <summary>
		/// Handles messages until the condition holds
		/// </summary>
		public void WaitFor(Func<bool> condition, int seconds)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			while(!condition())
			{
				if(DateTime.UtcNow > end) throw new TimeoutException();
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// An instrument logged in to a stand-in with the default password
		/// </summary>
		private static Instrument StandIn(string address)
		{
			Instrument inst = new Instrument();
			inst.Address = address;
			inst.User = "upgrade";
			inst.Password = "tortavik";
			return inst;
		}

		/// <summary>
		/// Sets the present version of a stand-in instrument's firmware item, through an upload
		/// </summary>
		public static void SetVersion(string address, string identifier, string version)
		{
			StandIn(address).UploadFirmware(identifier, new MemoryStream(Encoding.ASCII.GetBytes(version + "\n")), "test.bin");
		}

		/// <summary>
		/// Reads the present versions of a stand-in instrument
		/// </summary>
		public static Instrument Identify(string address)
		{
			Instrument inst = StandIn(address);
			Firmware pack = new Firmware();
			pack.LoadFirmwareAssembly(Path.Combine(ProgramFolder, "firmware.dll"));
			inst.IdentifyProduct(pack.Products);
			return inst;
		}
	}
}
