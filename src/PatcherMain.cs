/*
 * Replaces a game's installed data file with a copy embedded in this executable, after asking the
 * user to confirm. Main first picks a localized string table, which every later message needs,
 * then reads the install directory from the local-machine registry. It hashes both the embedded
 * data and the installed file with one shared MD5 instance and stops if they already match.
 * Otherwise it copies the installed file to a .bak backup, deletes it, and writes the embedded
 * bytes in its place, reporting each outcome in a message box.
 */
using System;
using System.Resources;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Specialized;

using Microsoft.Win32;

namespace _2006TORMETROWorldCup_DisplayPatcher
{
	public class PatcherMain
	{
		//Static class members
		static private string		m_PatchDataResourceName = "_2006TORMETROWorldCup_DisplayPatcher.eaglrm.big";
		static private string		m_StringTableResourceName = "_2006TORMETROWorldCup_DisplayPatcher.Strings";
		static private string		m_GameRegistry = "SOFTWARE\\EA SPORTS\\2006 TORMETRO World Cup";
		static private string		m_dataFileName = "\\data\\eaglrm.big";
		static private ResourceManager	m_ResourceManager = null;
		/// <summary>
		/// One MD5 instance serves both hash computations, which run one after the other.
		/// </summary>
		static private MD5		m_md5 = new MD5CryptoServiceProvider();

		static private void ConfigureResourceManager()
		{
			//Setup the resource manager
			//Retrieve a list of string table resources
			Assembly a = Assembly.GetExecutingAssembly();
			string[] rsrcNames = a.GetManifestResourceNames();
			StringCollection rsrcTable = new StringCollection();
			rsrcTable.AddRange(rsrcNames);

			//Find the right string table to use
			CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
			string cultureName = ci.Name;
			string[] language = cultureName.Split(new Char[] {'-'});

			string rn = null;
			// The lookup falls back step by step: for culture "fr-CA" it tries Strings-fr-CA, then
			// Strings-fr, then the neutral base name. Manifest names carry the ".resources"
			// suffix, but the ResourceManager base name leaves it off.
			if( rsrcTable.Contains((rn = m_StringTableResourceName + "-" + cultureName) + ".resources") == false ) {
				if( rsrcTable.Contains((rn = m_StringTableResourceName + "-" + language[0]) + ".resources") == false ) {
					rn = m_StringTableResourceName;
				}
			}

			m_ResourceManager = new ResourceManager( rn, a );
		}

		static private string GetPatcherWindowTitle()
		{
			// patcherName is a format string, and the product name fills its {0} slot.
			return String.Format(m_ResourceManager.GetString("patcherName"), m_ResourceManager.GetString("productName"));
		}

		static private bool DisplayFirstNotice()
		{
			string s = String.Format(m_ResourceManager.GetString("onlyForUsersExperiencingTrouble"), m_ResourceManager.GetString("productName"));
			DialogResult r = MessageBox.Show(s, GetPatcherWindowTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
			// Only an explicit No stops the patcher.
			if( r == DialogResult.No ) return false;
			return true;
		}

		static private string GetInstallPath()
		{
			string p = null;
			RegistryKey rk;
			// Opened read-only; a missing key or a missing value yields null.
			rk = Registry.LocalMachine.OpenSubKey(m_GameRegistry);
			if( rk != null ) {
				string s;
				// A value that is not a string makes this cast throw, and Main's outer catch
				// handles that.
				s = (string)rk.GetValue("Install Dir");
				if( s != null ) {
					p = s;
				}
				rk.Close();
			}
			return p;
		}

		static private Stream GetPatchDataStream()
		{
			return Assembly.GetExecutingAssembly().GetManifestResourceStream(m_PatchDataResourceName);
		}

		static private byte[] GetPatchDataFileHash()
		{
			byte[] h = null;
			Stream s = null;
			s = GetPatchDataStream();
			h = m_md5.ComputeHash(s);
			s.Close();
			return h;
		}

		static private bool DoesHashMatch(byte[] a, byte[] b)
		{
			// A null array or a length mismatch counts as different.
			if( a == null || b == null ) return false;
			if( a.Length != b.Length ) return false;
			for(int i = 0; i < a.Length; ++i) {
				if( a[i] != b[i] ) return false;
			}
			return true;
		}

		[STAThread]
		static void Main()
		{
			try {
				ConfigureResourceManager();
				if( DisplayFirstNotice() == false ) return;

				//Retrieve game installation path
				String installDir = GetInstallPath();
				if( installDir == null ) {
					String s = String.Format(m_ResourceManager.GetString("pleaseInstallGameFirst"), m_ResourceManager.GetString("productName"));
					//MessageBox
					MessageBox.Show(s, GetPatcherWindowTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				//Generate the original install hash for this patcher
				byte [] patchDataHash = GetPatchDataFileHash();

				//Check and see if the patch is already applied for this installation
				byte[] installDataHash = null;
				// Any failure opening or hashing the installed file is reported as missing install
				// files, not as the generic patch error.
				try {
					using( FileStream fs = new FileStream(installDir + m_dataFileName, FileMode.Open, FileAccess.Read) ) {
						installDataHash = m_md5.ComputeHash(fs);
					}
				}
				catch(System.Exception) {
					String s = String.Format(m_ResourceManager.GetString("missingInstallFiles"), m_ResourceManager.GetString("productName"));
					MessageBox.Show(s, GetPatcherWindowTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				// Equal hashes mean the installed file already holds the embedded content.
				if( DoesHashMatch(installDataHash, patchDataHash) == true ) {
					String s = String.Format(m_ResourceManager.GetString("patchAlreadyApplied"), m_ResourceManager.GetString("productName"));
					MessageBox.Show(s, GetPatcherWindowTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}

				//Copy existing data file to backup
				String backupFileName = installDir + m_dataFileName + ".bak";
				// File.Copy without overwrite throws if the target exists, so an old backup is
				// removed first.
				if( File.Exists(backupFileName) == true ) File.Delete(backupFileName);
				File.Copy( installDir + m_dataFileName, backupFileName );

				//Delete existing data file
				File.Delete( installDir + m_dataFileName );
				// OpenWrite does not truncate, so deleting the file first keeps old trailing bytes
				// from surviving past the new content.
				using( FileStream fsNew = File.OpenWrite( installDir + m_dataFileName ) )
				using( Stream s2 = GetPatchDataStream() ) {
					// The buffer is sized from the resource length and written in a single call.
					byte[] b = new byte[s2.Length];
					s2.Read( b, 0, (int)s2.Length );
					fsNew.Write( b, 0, (int)s2.Length );
				}
			}
			catch(System.Exception e) {
				// Failures in the backup or write steps land here, and the exception text is shown
				// in brackets after the localized message.
				String s = String.Format(m_ResourceManager.GetString("unableToApplyPatch"), m_ResourceManager.GetString("productName"));

				//MessageBox
				MessageBox.Show(s + "\n\n[" + e.Message + "]", GetPatcherWindowTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// This point is reached only when the try block finishes without an early return.
			String s3 = String.Format(m_ResourceManager.GetString("patchApplied"), m_ResourceManager.GetString("productName"));

			//MessageBox
			MessageBox.Show(s3, GetPatcherWindowTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
	}
}
