using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The programs share LastCat.txt beside them, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
	public static readonly string Root = FindRoot();

	static string FindRoot()
	{
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "stubs", "catalog.sql")))
			dir = Path.GetDirectoryName(dir);
		return dir;
	}

	public static string TempDir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "welratix-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	// Makes the sample catalog from stubs/catalog.sql in dir; gives its name there, as the
	// programs take a relative path (an argument starting with '/' is an option).
	public static string MakeCatalog(string dir)
	{
		File.Delete(Path.Combine(dir, "sample.welratix"));
		Sql(dir, File.ReadAllText(Path.Combine(Root, "stubs", "catalog.sql")));
		return "sample.welratix";
	}

	public static void Sql(string dir, string sql)
	{
		Exec("sqlite3", "sample.welratix", dir, sql);
	}

	// Runs a built program under mono as its users do; gives its output then its errors.
	public static string Run(string exe, string args, string dir, string input = null)
	{
		return Exec("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args, dir, input);
	}

	public static string Exec(string file, string args, string dir, string input = null)
	{
		ProcessStartInfo psi = new ProcessStartInfo(file, args);
		psi.WorkingDirectory = dir;
		psi.UseShellExecute = false;
		psi.RedirectStandardInput = true;
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		psi.EnvironmentVariables["MONO_IOMAP"] = "all";
		using (Process p = Process.Start(psi))
		{
			var err = p.StandardError.ReadToEndAsync();
			if (input != null)
				p.StandardInput.Write(input);
			p.StandardInput.Close();
			var output = p.StandardOutput.ReadToEndAsync();
			// A program that hangs fails its test instead of stalling the run.
			if (!p.WaitForExit(60000))
			{
				p.Kill();
				return output.Result + err.Result + "\n**timed out";
			}
			return output.Result + err.Result;
		}
	}
}
