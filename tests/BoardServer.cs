using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Nicort.Tests
{

/// <summary>
/// Runs stubs/bbs_server.py on a free port over a temporary folder that a test writes its board into.
/// </summary>
sealed class BoardServer : IDisposable
{

	static readonly Encoding ShiftJis = Encoding.GetEncoding("shift_jis");

	readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	readonly Process process;
	readonly int port;

	public BoardServer()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();

		var script = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
		while (!File.Exists(Path.Combine(script, "stubs", "bbs_server.py")))
			script = Path.GetDirectoryName(script);
		Directory.CreateDirectory(this.folder);
		this.process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(script, "stubs", "bbs_server.py") + "\" " + this.port + " \"" + this.folder + "\"") { UseShellExecute = false });

		for (var i = 0; ; i++)
		{
			try
			{
				using (new TcpClient("127.0.0.1", this.port))
					break;
			}
			catch (SocketException) when (i < 100)
			{
				Thread.Sleep(100);
			}
		}
	}

	public string Host { get { return "127.0.0.1:" + this.port; } }

	/// <summary>
	/// Writes subject.txt from (number, title, count) entries.
	/// </summary>
	public void WriteSubject(string board, params Tuple<string, string, int>[] threads)
	{
		this.Write(board + "/subject.txt", false, threads.Select(t => t.Item1 + ".dat<>" + t.Item2 + " (" + t.Item3 + ")").ToArray());
	}

	/// <summary>
	/// Appends dat lines ("name&lt;&gt;mail&lt;&gt;date&lt;&gt;body&lt;&gt;title") to a thread.
	/// </summary>
	public void AppendDat(string board, string number, params string[] lines)
	{
		this.Write(board + "/dat/" + number + ".dat", true, lines);
	}

	void Write(string path, bool append, string[] lines)
	{
		path = Path.Combine(this.folder, path);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		var data = ShiftJis.GetBytes(string.Concat(lines.Select(line => line + "\n")));
		using (var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create))
			stream.Write(data, 0, data.Length);
	}

	/// <summary>
	/// Stops the server answering (its port still accepts), or lets it answer again.
	/// </summary>
	public void Pause(bool paused)
	{
		Process.Start("kill", (paused ? "-STOP " : "-CONT ") + this.process.Id).WaitForExit();
	}

	public void Dispose()
	{
		this.process.Kill();
		this.process.WaitForExit();
		Directory.Delete(this.folder, true);
	}

}

}
