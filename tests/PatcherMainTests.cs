/*
 * Tests the patcher's entry point end to end. Each test registers a temporary install folder under
 * the game's registry key, invokes the private Main through reflection and lets a timer answer
 * each message box it opens. Tests arrange the data file, backup or registry first, compare the
 * collected texts with strings from the patcher's own resources, and then check the files left
 * behind. The constructor sets English as the UI language before each test, and Dispose removes
 * the key and folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace _2006TORMETROWorldCup_DisplayPatcher
{
	public class PatcherMainTests : IDisposable
	{
		static private string	m_GameRegistry = "SOFTWARE\\EA SPORTS\\2006 TORMETRO World Cup";
		private string		m_installDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string		m_dataFile;

		static PatcherMainTests()
		{
			// Under Mono this variable points the emulated registry at a fresh temporary folder,
			// so the keys written by the tests land there.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
		}

		public PatcherMainTests()
		{
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			m_dataFile = Path.Combine(m_installDir, "data", "eaglrm.big");
			Directory.CreateDirectory(Path.GetDirectoryName(m_dataFile));
			File.WriteAllText(m_dataFile, "installed");
			Registry.LocalMachine.CreateSubKey(m_GameRegistry).SetValue("Install Dir", m_installDir);
		}

		public void Dispose()
		{
			// Passing false keeps this from throwing when a test has already deleted the key.
			Registry.LocalMachine.DeleteSubKeyTree(m_GameRegistry, false);
			Directory.Delete(m_installDir, true);
		}

		static private string Text(string key, string table = "Strings")
		{
			ResourceManager rm = new ResourceManager("_2006TORMETROWorldCup_DisplayPatcher." + table, typeof(PatcherMain).Assembly);
			// Any {0} in the looked-up string is filled with the productName resource, so expected
			// texts carry the product name.
			return String.Format(rm.GetString(key), rm.GetString("productName"));
		}

		static private byte[] BundledData()
		{
			MemoryStream m = new MemoryStream();
			// These are the bytes embedded in the patcher assembly, which a successful patch
			// writes over the data file.
			typeof(PatcherMain).Assembly.GetManifestResourceStream("_2006TORMETROWorldCup_DisplayPatcher.eaglrm.big").CopyTo(m);
			return m.ToArray();
		}

		// Runs Main, answers its question with the given result and each later message with OK,
		// and returns the texts of the message boxes shown.
		static private List<string> Run(DialogResult answer)
		{
			List<string> texts = new List<string>();
			Form last = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				// A box stays open across several ticks, so comparing with the last one seen keeps
				// each box from being read twice.
				if( Application.OpenForms.Count == 0 || Application.OpenForms[0] == last ) return;
				last = Application.OpenForms[0];
				texts.Add((string)last.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(last));
				// The first box is the question and gets the chosen answer. Setting DialogResult
				// on a modal form closes it.
				last.DialogResult = texts.Count == 1 ? answer : DialogResult.OK;
			};
			timer.Start();
			try {
				// Main runs on this thread; its modal boxes pump messages, which is what lets the
				// timer fire.
				typeof(PatcherMain).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			}
			finally {
				timer.Stop();
			}
			return texts;
		}

		[Fact]
		public void AnsweringNoChangesNothing()
		{
			Assert.Equal(new[] { Text("onlyForUsersExperiencingTrouble") }, Run(DialogResult.No));
			Assert.Equal("installed", File.ReadAllText(m_dataFile));
			Assert.False(File.Exists(m_dataFile + ".bak"));
		}

		[Fact]
		public void NoInstallDirAsksToInstallFirst()
		{
			Registry.LocalMachine.DeleteSubKeyTree(m_GameRegistry);
			// Index 1 is the box shown after the question.
			Assert.Equal(Text("pleaseInstallGameFirst"), Run(DialogResult.Yes)[1]);
		}

		[Fact]
		public void MissingDataFileReportsMissingInstallFiles()
		{
			File.Delete(m_dataFile);
			Assert.Equal(Text("missingInstallFiles"), Run(DialogResult.Yes)[1]);
			Assert.False(File.Exists(m_dataFile));
		}

		[Fact]
		public void AlreadyAppliedWritesNoBackup()
		{
			File.WriteAllBytes(m_dataFile, BundledData());
			Assert.Equal(Text("patchAlreadyApplied"), Run(DialogResult.Yes)[1]);
			Assert.False(File.Exists(m_dataFile + ".bak"));
		}

		[Fact]
		public void ApplyingBacksUpAndWritesBundledData()
		{
			// The check below proves that an existing backup is replaced by the current data file.
			File.WriteAllText(m_dataFile + ".bak", "older backup");
			Assert.Equal(Text("patchApplied"), Run(DialogResult.Yes)[1]);
			Assert.Equal("installed", File.ReadAllText(m_dataFile + ".bak"));
			Assert.Equal(BundledData(), File.ReadAllBytes(m_dataFile));
		}

		[Fact]
		public void FailureWhileApplyingReportsUnableAndKeepsData()
		{
			// A directory sitting at the backup path makes writing the backup fail.
			Directory.CreateDirectory(Path.Combine(m_dataFile + ".bak", "eaglrm.big"));
			string s = Run(DialogResult.Yes)[1];
			// The failure text is the resource string, a blank line, and then a detail in square
			// brackets.
			Assert.StartsWith(Text("unableToApplyPatch") + "\n\n[", s);
			Assert.EndsWith("]", s);
			Assert.Equal("installed", File.ReadAllText(m_dataFile));
		}

		[Theory]
		[InlineData("de-AT", "Strings-de")]
		[InlineData("fr-FR", "Strings")]
		public void QuestionIsAskedInTheUserLanguage(string culture, string table)
		{
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
			// The expected text is looked up under the same culture, so only the table differs
			// between the cases.
			Assert.Equal(Text("onlyForUsersExperiencingTrouble", table), Run(DialogResult.No)[0]);
		}
	}
}
