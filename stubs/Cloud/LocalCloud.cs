// Replacement for the NeoBeat cloud that episodes are uploaded to: a small HTTP server on
// 127.0.0.1 (port chosen free at start) that takes POSTed episode JSON with a bearer token issued
// by the sign-in stand-in, and stores each accepted episode as <Id>.json in a folder. RefuseWith
// makes it answer every upload with that HTTP status instead (for the failure banner).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StandIn.Cloud
{
	public class LocalCloud : IDisposable
	{
		readonly SignInStandIn _signIn;
		readonly HttpListener _listener = new HttpListener();

		public string Folder { get; }
		public string UploadAddress { get; }
		/// <summary>0 to accept uploads, else the HTTP status every upload is answered with.</summary>
		public int RefuseWith { get; set; }

		public LocalCloud(SignInStandIn signIn, string folder)
		{
			_signIn = signIn;
			Folder = folder;
			Directory.CreateDirectory(folder);
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			UploadAddress = "http://127.0.0.1:" + port + "/api/episodes";
			_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			_listener.Start();
			Task.Run(Serve);
		}

		async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await _listener.GetContextAsync(); }
				catch (Exception) { return; }
				try { Handle(context); }
				catch (Exception) { context.Response.StatusCode = 400; }
				context.Response.Close();
			}
		}

		void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var auth = request.Headers["Authorization"] ?? "";
			if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/episodes") { context.Response.StatusCode = 404; return; }
			if (!auth.StartsWith("Bearer ") || _signIn.ValidateAccessToken(auth.Substring(7)) == null) { context.Response.StatusCode = 401; return; }
			if (RefuseWith != 0) { context.Response.StatusCode = RefuseWith; return; }
			string body;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
			var id = (string)JObject.Parse(body)["Id"];
			if (string.IsNullOrEmpty(id)) { context.Response.StatusCode = 400; return; }
			var name = new string(id.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());
			File.WriteAllText(Path.Combine(Folder, name + ".json"), body);
			context.Response.StatusCode = 201;
		}

		public void Dispose() => _listener.Close();
	}
}
