using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace VTCMobile.Tests
{
	/// <summary>
	/// The replacement server (stubs/Server) on a free loopback port, and its HTTP API as the
	/// other side of a job (a driver or a traveler) calls it.
	/// </summary>
	public sealed class ServerProcess : IDisposable
	{
		readonly Process process;
		readonly HttpClient http = new HttpClient();
		readonly StringBuilder console = new StringBuilder();

		public string Url { get; private set; }

		public ServerProcess()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Url = "http://127.0.0.1:" + port;
			var start = new ProcessStartInfo("dotnet", Path.Combine(PhoneSession.BuildOutput("stubs/Server"), "Server.dll") + " --urls " + Url)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			process = Process.Start(start);
			process.OutputDataReceived += (s, e) => { lock (console) console.AppendLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			for (int i = 0; i < 100 && !Console.Contains("Now listening"); i++)
				Thread.Sleep(100);
		}

		/// <summary>
		/// What the server printed (its SMS among it).
		/// </summary>
		public string Console
		{
			get { lock (console) return console.ToString(); }
		}

		/// <summary>
		/// Calls an endpoint under /index.php/ and returns its status and the "response" part.
		/// </summary>
		public (HttpStatusCode Status, JsonNode Response) Call(string method, string path, string json = null, string token = null)
		{
			var request = new HttpRequestMessage(new HttpMethod(method), Url + "/index.php/" + path + (token != null ? "?token=" + token : ""));
			if (json != null)
				request.Content = new StringContent(json);
			var reply = http.Send(request);
			string body = reply.Content.ReadAsStringAsync().Result;
			bool isJson = reply.Content.Headers.ContentType?.MediaType == "application/json";
			return (reply.StatusCode, isJson && body.Length > 0 ? JsonNode.Parse(body)?["response"] : null);
		}

		public string Login(string email, string password)
		{
			var reply = Call("POST", "sessions", new JsonObject { ["email"] = email, ["pwd"] = password, ["transportation_company"] = "978753" }.ToJsonString());
			return (string)reply.Response["token"];
		}

		public void Dispose()
		{
			try
			{
				process.Kill(true);
				process.WaitForExit(5000);
			}
			catch (Exception)
			{
			}
		}
	}
}
