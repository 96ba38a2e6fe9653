/*
 * Gives each test its own temporary folder, block of ports, database file, copy of ZalriLor.Config
 * and up to three processes. The constructor starts SqlServer; the test starts Facade and the
 * service when it calls StartFacade and StartService. The test works the database through Scalar
 * and Change, waits with WaitUntil, and reads results through Received and EventLog. Dispose kills
 * whatever still runs and deletes the folder.
 */
namespace ZalriLor.Tests
{
	#region Using Directive
	using System;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Threading;

	using global::ZalriLor.Interface;
	#endregion

	/// <summary>
	/// One run of ZalriLor in a folder of its own: the SQL Server stand-in on src/ZalriLor.sql, the
	/// shop's server stand-in, and the service under mono-service, started as the README starts them.
	/// </summary>
	public class Shop : IDisposable
	{
		#region Private variable
		/// <summary>
		/// This is two levels above the test binaries' folder. Start runs every program from here
		/// so that the relative stubs/ and src/ paths resolve.
		/// </summary>
		private static readonly string _Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));

		private static int _Runs = 0;

		private int _Port;

		private Process _SqlServer, _Facade, _Service;
		#endregion

		public string Folder = Path.Combine(Path.GetTempPath(), "ZalriLor." + Guid.NewGuid());

		public Shop(RequestProtocal Protocal, int ReadInterval = 300)
		{
			// Each Shop takes a block of ten ports from the shared counter. For example, the first
			// Shop gets 14310 for SqlServer, 14311 for Facade's tcp channel and 14312 for its http
			// channel.
			_Port = 14300 + 10 * Interlocked.Increment(ref _Runs);
			Directory.CreateDirectory(Folder);
			// An empty orders file gives Facade's GetData something to read in tests that write no
			// orders.
			File.WriteAllText(Path.Combine(Folder, "orders.xml"), "<Orders />");
			XMLProfile profile = new XMLProfile();
			profile.ReadFile(Path.Combine(_Root, "src/bin/ZalriLor.Config"));
			profile.WriteProfileString("ZalriLorConfigure", "ReadInterval", ReadInterval.ToString());
			profile.WriteProfileString("ZalriLorConfigure", "SqlConnectString", ConnectString);
			// Port is Facade's channel for the chosen protocol: Tcp (1) gives _Port + 1 and Http
			// (2) gives _Port + 2, matching StartFacade.
			profile.WriteProfileString("ZalriLorConfigure", "Port", (_Port + (int)Protocal).ToString());
			profile.WriteProfileString("ZalriLorConfigure", "Protocal", ((int)Protocal).ToString());
			// The copy goes into Folder, which StartService makes the service's working directory.
			profile.WriteFile(Path.Combine(Folder, "ZalriLor.Config"));
			_SqlServer = Start("dotnet", "stubs/SqlServer/bin/SqlServer.dll " + _Port + " " + Folder + "/ZalriLor.db src/ZalriLor.sql");
			// SqlServer runs src/ZalriLor.sql before it listens, so the first SELECT 1 that
			// succeeds means the schema is in place; calls fail with SqlException until then. The
			// result is not checked, so if SqlServer never comes up, the test's first query fails.
			WaitUntil(() => { try { Scalar("SELECT 1"); return true; } catch (SqlException) { return false; } });
		}

		public string ConnectString
		{
			// Pooling=false makes every SqlConnection open and close its own TCP connection, so
			// nothing stays connected between calls.
			get { return "Data Source=127.0.0.1," + _Port + ";User ID=sa;Password=x;Pooling=false"; }
		}

		public void StartFacade()
		{
			_Facade = Start("mono", "stubs/Facade/bin/Facade.exe " + (_Port + 1) + " " + (_Port + 2) + " " + Folder + "/orders.xml " + Folder + "/received");
		}

		public void StartService()
		{
			ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Folder + "/ZalriLor.lock " + _Root + "/src/bin/ZalriLor.exe") { UseShellExecute = false, WorkingDirectory = Folder };
			start.EnvironmentVariables["LD_PRELOAD"] = _Root + "/stubs/win32/bin/libADVAPI32.DLL.so";
			start.EnvironmentVariables["LD_LIBRARY_PATH"] = _Root + "/stubs/win32/bin";
			// Mono writes event log entries as files under Folder/eventlog, which is where
			// EventLog reads them.
			start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Folder + "/eventlog";
			_Service = Process.Start(start);
		}

		/// <summary>
		/// Stops the service as its users do, by kill of the pid in its lock file; true when it ended.
		/// </summary>
		public bool StopService()
		{
			// The lock file holds the service's pid, and kill with no signal sends SIGTERM. The
			// service is then given 20 seconds to end.
			Process.Start("kill", File.ReadAllText(Path.Combine(Folder, "ZalriLor.lock")).Trim()).WaitForExit();
			return _Service.WaitForExit(20000);
		}

		public string EventLog
		{
			// Joins every .log file under the folder; this throws if the folder does not exist
			// yet.
			get { return string.Concat(Directory.GetFiles(Path.Combine(Folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)); }
		}

		public string Received(string name)
		{
			string file = Path.Combine(Folder, "received", name + ".xml");
			// Returns null while Facade has written no such file.
			return File.Exists(file) ? File.ReadAllText(file) : null;
		}

		/// <summary>
		/// Puts a record's change into UpdateList, as the shop's programs do.
		/// </summary>
		public void Change(Guid ID, UpdateType Type, UpdateState State)
		{
			// The type and state are stored as their int values.
			Scalar("INSERT INTO UpdateList (ID_UpdateList, IDObject_UpdateList, Type_UpdateList, Status_UpdateList, Date_UpdateList) VALUES (@p0, @p1, @p2, @p3, @p4)", Guid.NewGuid(), ID, (int)Type, (int)State, DateTime.Now);
		}

		/// <summary>
		/// Runs sql with its values as @p0, @p1, ... and gives the first column of the first row.
		/// </summary>
		public object Scalar(string sql, params object[] values)
		{
			using (SqlConnection conn = new SqlConnection(ConnectString))
			{
				SqlCommand cmd = new SqlCommand(sql, conn);
				for (int i = 0; i < values.Length; i++)
					cmd.Parameters.AddWithValue("@p" + i, values[i]);
				conn.Open();
				return cmd.ExecuteScalar();
			}
		}

		public static bool WaitUntil(Func<bool> condition)
		{
			// Polls every 100 ms for up to 20 seconds, then checks once more, so the result is the
			// condition's state at the end.
			for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end && !condition(); )
				Thread.Sleep(100);
			return condition();
		}

		private Process Start(string program, string arguments)
		{
			return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = _Root });
		}

		public void Dispose()
		{
			// Processes that were never started are null, and ones that have already ended are
			// skipped.
			foreach (Process process in new Process[] { _Service, _Facade, _SqlServer })
			{
				if (process != null && !process.HasExited)
					process.Kill();
			}
			Directory.Delete(Folder, true);
		}
	}
}
