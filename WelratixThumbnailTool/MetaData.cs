using	System;
using	System.Diagnostics;
using	System.IO;
using	System.Text;

namespace	WelratixThumbnailTool
{
	/// <summary>
	/// IPTC and EXIF metadata for one JPEG file, under Exiv2's key names. The changes are
	/// collected as Exiv2 commands and written by the exiv2 program on SaveChanges; any failure
	/// comes out as an ApplicationException.
	/// </summary>
	public class MetaData : IDisposable
	{
		public enum TypeId { unsignedShort }

		private string path;
		private StringBuilder commands = new StringBuilder();

		// The path may use backslashes, which exiv2 outside Windows does not take
		public MetaData(string path)
		{
			this.path = path.Replace('\\', Path.DirectorySeparatorChar);
		}

		// Adds a value; a key such as Iptc.Application2.Keywords can hold several
		public void AddMeta(string key, string value)
		{
			commands.AppendFormat("add {0} \"{1}\"\n", key, value);
		}

		// Sets the only value of a key
		public void ModifyMeta(string key, string value)
		{
			commands.AppendFormat("set {0} \"{1}\"\n", key, value);
		}

		public void ModifyMeta(string key, string value, TypeId type)
		{
			commands.AppendFormat("set {0} Short \"{1}\"\n", key, value);
		}

		public void SaveChanges()
		{
			string cmdFile = Path.GetTempFileName();
			try
			{
				File.WriteAllText(cmdFile, commands.ToString());
				ProcessStartInfo psi = new ProcessStartInfo("exiv2", "-m \"" + cmdFile + "\" \"" + path + "\"");
				psi.UseShellExecute = false;
				psi.RedirectStandardError = true;
				using (Process exiv2 = Process.Start(psi))
				{
					string errors = exiv2.StandardError.ReadToEnd();
					exiv2.WaitForExit();
					if (exiv2.ExitCode != 0)
						throw new ApplicationException(String.Format("**Metadata not written to \"{0}\": {1}", path, errors));
				}
				commands.Length = 0;
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				throw new ApplicationException("**exiv2 could not be started: " + ex.Message, ex);
			}
			finally
			{
				File.Delete(cmdFile);
			}
		}

		// Drops the changes not saved
		public void Dispose()
		{
			commands.Length = 0;
		}
	}
}
