// Stand-in for the client's servers: an HTTP proxy on 127.0.0.1 that a run points http_proxy and
// https_proxy at. clientservice.example goes to the WCF services (Services.cs, hosted here on an
// internal loopback port), clientupdate.example is the static file host (feeds, theme pack, add-on
// downloads, backups, packs), www.tracker.example is the add-on tracker (HTTPS through CONNECT).
// Usage: mono FenlaLia.Stubs.exe --port N --data <stubs/data> [--cert <tracker.pfx>]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dratavo.AddOns;
using Dratavo.DownloadSecurity.Tokens;
using Dratavo.Extensions;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.ClientBackupService;
using Dratavo.FenlaLia.Common.ClientRegistrationService;
using Dratavo.FenlaLia.Common.ClientService;

namespace FenlaLia.Stubs
{
	/// <summary>A request or response read off a connection: start line, headers and the whole body.</summary>
	public class HttpMessage
	{
		public string StartLine;
		public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
		public byte[] Body = new byte[0];

		public string Header(string name)
		{
			return Headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
		}

		private static string ReadLine(Stream s)
		{
			var bytes = new List<byte>();
			int b;
			while ((b = s.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
			if (b < 0 && bytes.Count == 0) return null;
			return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
		}

		/// <summary>Reads the start line and headers; null at the end of the connection.</summary>
		public static HttpMessage ReadHead(Stream s)
		{
			string line = ReadLine(s);
			while (line == "") line = ReadLine(s);
			if (line == null) return null;
			var m = new HttpMessage { StartLine = line };
			while (!string.IsNullOrEmpty(line = ReadLine(s)))
			{
				int colon = line.IndexOf(':');
				if (colon > 0) m.Headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
			}
			return m;
		}

		public void ReadBody(Stream s, bool toEnd)
		{
			var body = new MemoryStream();
			if ((Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				int size;
				while ((size = Convert.ToInt32(ReadLine(s).Split(';')[0].Trim(), 16)) > 0)
				{
					Copy(s, body, size);
					ReadLine(s);
				}
				while (!string.IsNullOrEmpty(ReadLine(s))) { }
			}
			else if (Header("Content-Length") != null) Copy(s, body, long.Parse(Header("Content-Length")));
			else if (toEnd) s.CopyTo(body);
			Body = body.ToArray();
		}

		private static void Copy(Stream from, Stream to, long count)
		{
			var buffer = new byte[8192];
			int read;
			while (count > 0 && (read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
			{
				to.Write(buffer, 0, read);
				count -= read;
			}
			if (count > 0) throw new EndOfStreamException();
		}

		public void Write(Stream s)
		{
			var head = new StringBuilder(StartLine + "\r\n");
			foreach (var h in Headers.Where(h => !new[] { "Content-Length", "Transfer-Encoding" }.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
				head.Append(h.Key + ": " + h.Value + "\r\n");
			head.Append("Content-Length: " + Body.Length + "\r\n\r\n");
			byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
			s.Write(bytes, 0, bytes.Length);
			s.Write(Body, 0, Body.Length);
			s.Flush();
		}

		/// <summary>Drops the headers that belong to one connection, not to the message.</summary>
		public HttpMessage WithoutHopHeaders()
		{
			string[] hop = { "Host", "Connection", "Keep-Alive", "Proxy-Connection", "Proxy-Authorization", "Expect", "Transfer-Encoding", "Content-Length" };
			Headers.RemoveAll(h => hop.Contains(h.Key, StringComparer.OrdinalIgnoreCase));
			return this;
		}

		public static HttpMessage Response(int status, string reason, string contentType, byte[] body, params string[] headers)
		{
			var m = new HttpMessage { StartLine = "HTTP/1.1 " + status + " " + reason, Body = body ?? new byte[0] };
			if (contentType != null) m.Headers.Add(new KeyValuePair<string, string>("Content-Type", contentType));
			for (int i = 0; i + 1 < headers.Length; i += 2) m.Headers.Add(new KeyValuePair<string, string>(headers[i], headers[i + 1]));
			return m;
		}

		public static HttpMessage Text(int status, string reason, string text)
		{
			return Response(status, reason, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text + "\n"));
		}
	}

	public class Ticket
	{
		public int Number, UserId;
		public string Project, Name, Type, Priority, Status;
	}

	public static class Program
	{
		private static StubState _state;
		private static int _wcfPort;
		private static X509Certificate2 _certificate;
		private static readonly List<Ticket> _tickets = new List<Ticket>();
		// The placeholder key of CClientLogin._curseforgeKey: the client builds user_key with it.
		private const string CurseforgeKey = "<CURSEFORGE_API_KEY>";

		public static void Log(string format, params object[] args)
		{
			string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + (args.Length > 0 ? string.Format(format, args) : format);
			lock (Console.Out) Console.Out.WriteLine(line);
		}

		public static int Main(string[] args)
		{
			int port = 0;
			string data = null, cert = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port") port = int.Parse(args[i + 1]);
				else if (args[i] == "--data") data = args[i + 1];
				else if (args[i] == "--cert") cert = args[i + 1];
			}
			if (data == null)
			{
				Console.Error.WriteLine("usage: FenlaLia.Stubs.exe --port N --data <stubs/data> [--cert <tracker.pfx>]");
				return 2;
			}
			var stubData = StubData.Load(data);
			stubData.ScanAll();
			_state = new StubState(stubData, BuildThemePack(Path.Combine(stubData.Folder, "themes")));
			if (cert != null) _certificate = new X509Certificate2(cert, "fenlalia", X509KeyStorageFlags.Exportable);
			StartServices();

			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.Out.WriteLine("port " + ((IPEndPoint)listener.LocalEndpoint).Port);
			Console.Out.Flush();
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void StartServices()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			_wcfPort = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string local = "http://127.0.0.1:" + _wcfPort + "/";
			string product = CClientServiceConstants.ServiceHost;

			var binary = new CustomBinding(new BinaryMessageEncodingBindingElement(), new HttpTransportBindingElement { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue });
			var ws = new WSHttpBinding(SecurityMode.None, false) { MaxReceivedMessageSize = int.MaxValue };
			var basic = new BasicHttpBinding(BasicHttpSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };

			var client = new ServiceHost(new StubClientService(_state));
			client.AddServiceEndpoint(typeof(CClientService), binary, new Uri(product + "CClientService.svc/Binary"), new Uri(local + "CClientService.svc/Binary"));
			client.AddServiceEndpoint(typeof(CClientService), ws, new Uri(product + "CClientService.svc/Soap12"), new Uri(local + "CClientService.svc/Soap12"));
			client.Open();
			var registration = new ServiceHost(new StubRegistrationService(_state));
			registration.AddServiceEndpoint(typeof(CClientRegistrationService), ws, new Uri(product + "CClientRegistrationService.svc"), new Uri(local + "CClientRegistrationService.svc"));
			registration.Open();
			var backup = new ServiceHost(new StubBackupService(_state));
			// Basic HTTP carries no WS-Addressing "To": the target is the loopback URI, which Mono's address
			// filter compares with the endpoint address whatever AddressFilterMode says.
			backup.AddServiceEndpoint(typeof(CClientBackupService), basic, new Uri(local + "CClientBackupService.svc"));
			backup.Open();
		}

		/// <summary>One client connection: requests one after another, or a CONNECT tunnel.</summary>
		private static void Serve(TcpClient client)
		{
			using (client)
			{
				try
				{
					Stream stream = client.GetStream();
					HttpMessage request;
					while ((request = HttpMessage.ReadHead(stream)) != null)
					{
						string[] parts = request.StartLine.Split(' ');
						if (parts[0] == "CONNECT")
						{
							Tunnel(stream, parts[1]);
							return;
						}
						if (request.Header("Expect") != null && request.Header("Expect").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
						{
							byte[] go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
							stream.Write(go, 0, go.Length);
							stream.Flush();
						}
						request.ReadBody(stream, false);
						Uri uri;
						HttpMessage response = Uri.TryCreate(parts[1], UriKind.Absolute, out uri) ? Route(request, parts[0], uri) : HttpMessage.Text(400, "Bad Request", "absolute URI expected");
						Log("{0} {1} -> {2}", parts[0], parts[1], response.StartLine.Substring(9));
						response.Write(stream);
						if (string.Equals(request.Header("Connection") ?? request.Header("Proxy-Connection"), "close", StringComparison.OrdinalIgnoreCase)) return;
					}
				}
				catch (IOException) { }
				catch (Exception ex) { Log("connection failed: {0}", ex); }
			}
		}

		private static HttpMessage Route(HttpMessage request, string method, Uri uri)
		{
			try
			{
				switch (uri.Host.ToLowerInvariant())
				{
					case "clientservice.example":
						if (uri.AbsolutePath == "/ClientConnectionTest.html")
							return HttpMessage.Response(200, "OK", "text/html", Encoding.UTF8.GetBytes("<html><body>Client Connection Test Success</body></html>"));
						if (uri.AbsolutePath == "/test/premium" && method == "POST")
							return SetPremium(Encoding.UTF8.GetString(request.Body).Trim());
						return ForwardToServices(request, method, uri);
					case "clientupdate.example": return StaticFile(uri);
					case "www.tracker.example": return Tracker(request, method, uri);
					default: return HttpMessage.Text(502, "Bad Gateway", "no stand-in for " + uri.Host);
				}
			}
			catch (Exception ex)
			{
				Log("error on {0}: {1}", uri, ex);
				return HttpMessage.Text(500, "Internal Server Error", ex.Message);
			}
		}

		/// <summary>Test-only: makes a user premium. Every user is unpaid until a test asks for this.</summary>
		private static HttpMessage SetPremium(string name)
		{
			UserData user = _state.Data.Users.FirstOrDefault(u => u.Name == name);
			if (user == null) return HttpMessage.Text(404, "Not Found", "no user " + name);
			lock (_state.Lock) user.Premium = true;
			return HttpMessage.Text(200, "OK", name + " is premium");
		}

		private static HttpMessage ForwardToServices(HttpMessage request, string method, Uri uri)
		{
			using (var backend = new TcpClient("127.0.0.1", _wcfPort))
			{
				Stream s = backend.GetStream();
				var forward = new HttpMessage { StartLine = method + " " + uri.PathAndQuery + " HTTP/1.1", Body = request.Body, Headers = request.Headers.ToList() }.WithoutHopHeaders();
				forward.Headers.Add(new KeyValuePair<string, string>("Host", "127.0.0.1:" + _wcfPort));
				forward.Headers.Add(new KeyValuePair<string, string>("Connection", "close"));
				forward.Write(s);
				HttpMessage response = HttpMessage.ReadHead(s);
				while (response.StartLine.Contains(" 100 ")) response = HttpMessage.ReadHead(s);
				response.ReadBody(s, true);
				return response.WithoutHopHeaders();
			}
		}

		private static HttpMessage StaticFile(Uri uri)
		{
			StubData data = _state.Data;
			string[] path = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			string name = path.Last();
			if (path.Length == 2 && path[0] == "feed")
			{
				if (name == "Games.zip") return Feed(data.Games.Select(data.ToGame).ToList());
				if (name == "Categories.zip") return Feed(data.Categories.Select(data.ToCategory).ToList());
				if (name == "ThemePack.zip") return HttpMessage.Response(200, "OK", "application/zip", GZip(_state.ThemePack));
				EFeedTimespan span;
				if (name.EndsWith(".zip") && Enum.TryParse(name.Substring(0, name.Length - 4), out span) && Enum.IsDefined(typeof(EFeedTimespan), span))
				{
					DateTime since = span == EFeedTimespan.AllTime ? DateTime.MinValue : DateTime.UtcNow.AddHours(-(int)span);
					return Feed(data.AddOns.Where(a => data.ChangedDate(a) >= since).Select(data.ToAddOn).ToList());
				}
			}
			if (path.Length == 4 && path[0] == "files") return Download(uri, int.Parse(path[1]), int.Parse(path[2]));
			if (path.Length == 3 && path[0] == "backup")
			{
				byte[] backup;
				lock (_state.Lock) _state.Backups.TryGetValue(path[1] + "/" + Path.GetFileNameWithoutExtension(name), out backup);
				return backup == null ? HttpMessage.Text(404, "Not Found", "no backup") : HttpMessage.Response(200, "OK", "application/zip", backup);
			}
			if (path.Length == 2 && path[0] == "packs")
			{
				PackData pack = data.Packs.FirstOrDefault(p => string.Equals(p.Name + ".ccip", name, StringComparison.OrdinalIgnoreCase));
				if (pack != null)
				{
					var xml = new StringBuilder("<package>\n");
					foreach (PackProject p in pack.Projects) xml.Append("  <project id='" + p.Id + "'" + (p.File > 0 ? " file='" + p.File + "'" : "") + " />\n");
					return HttpMessage.Response(200, "OK", "application/xml", Encoding.UTF8.GetBytes(xml.Append("</package>\n").ToString()));
				}
			}
			return HttpMessage.Text(404, "Not Found", "no file " + uri.AbsolutePath);
		}

		private static HttpMessage Feed<T>(List<T> list)
		{
			var raw = new MemoryStream();
			new BinaryFormatter().Serialize(raw, list);
			return HttpMessage.Response(200, "OK", "application/zip", GZip(raw.ToArray()));
		}

		private static byte[] GZip(byte[] bytes)
		{
			var zipped = new MemoryStream();
			using (var gzip = new GZipStream(zipped, CompressionMode.Compress)) gzip.Write(bytes, 0, bytes.Length);
			return zipped.ToArray();
		}

		/// <summary>An add-on file, only through a link SecureDownload.GetDownloadLink makes for a token issued in the last 10 minutes.</summary>
		private static HttpMessage Download(Uri uri, int addonId, int fileId)
		{
			AddOnData addon = _state.Data.AddOns.FirstOrDefault(a => a.Id == addonId);
			FileData file = addon == null ? null : addon.Files.FirstOrDefault(f => f.Id == fileId);
			if (file == null) return HttpMessage.Text(404, "Not Found", "no such file");
			var query = (uri.Query.TrimStart('?')).Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1]));
			long ticks;
			int linkAddon;
			if (!query.ContainsKey("t") || !long.TryParse(query["t"], out ticks) || !query.ContainsKey("id") || !int.TryParse(query["id"], out linkAddon))
				return HttpMessage.Text(403, "Forbidden", "not a secure link");
			var date = new DateTime(ticks, DateTimeKind.Utc);
			string link = SecureDownload.GetDownloadLink(StubData.DownloadUrl(addon, file), linkAddon, date) + "&p2=" + ThrottlingToken.GetHashCode(1, date);
			if (linkAddon != addonId || link != uri.AbsoluteUri) return HttpMessage.Text(403, "Forbidden", "wrong link");
			bool issued;
			lock (_state.Lock) issued = _state.Tokens.Any(t => t.FileId == fileId && t.Timestamp.Ticks == ticks);
			if (!issued || DateTime.UtcNow - date > TimeSpan.FromMinutes(10)) return HttpMessage.Text(403, "Forbidden", "stale link");
			return HttpMessage.Response(200, "OK", "application/zip", Zip(_state.Data.FileFolder(fileId)), "Content-Disposition", "attachment; filename=\"" + file.Name + "\"");
		}

		private static byte[] Zip(string folder)
		{
			var bytes = new MemoryStream();
			using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
				foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
				{
					ZipArchiveEntry entry = zip.CreateEntry(f.Substring(folder.Length + 1).Replace('\\', '/'));
					entry.LastWriteTime = File.GetLastWriteTime(f);
					using (Stream target = entry.Open()) target.Write(File.ReadAllBytes(f), 0, (int)new FileInfo(f).Length);
				}
			return bytes.ToArray();
		}

		/// <summary>The theme pack assembly: each themes/*.xaml as a manifest resource named after the file.</summary>
		private static byte[] BuildThemePack(string folder)
		{
			string dir = Path.Combine(Path.GetTempPath(), "fenlalia-themepack-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				var name = new AssemblyName("Dratavo.FenlaLia.ThemePack") { Version = new Version(1, 0) };
				AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
				ModuleBuilder module = assembly.DefineDynamicModule(name.Name, name.Name + ".dll");
				foreach (string theme in Directory.GetFiles(folder, "*.xaml").OrderBy(f => f, StringComparer.Ordinal))
					module.DefineManifestResource(Path.GetFileName(theme), new MemoryStream(File.ReadAllBytes(theme)), ResourceAttributes.Public);
				assembly.Save(name.Name + ".dll");
				return File.ReadAllBytes(Path.Combine(dir, name.Name + ".dll"));
			}
			finally { Directory.Delete(dir, true); }
		}

		/// <summary>CONNECT: the tracker's TLS is ended here with its certificate; nothing else is reached.</summary>
		private static void Tunnel(Stream stream, string target)
		{
			bool tracker = target.Equals("www.tracker.example:443", StringComparison.OrdinalIgnoreCase) && _certificate != null;
			Log("CONNECT {0} -> {1}", target, tracker ? "200" : "502");
			if (!tracker)
			{
				HttpMessage.Text(502, "Bad Gateway", "no stand-in for " + target).Write(stream);
				return;
			}
			byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
			stream.Write(established, 0, established.Length);
			using (var ssl = new SslStream(stream))
			{
				ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
				HttpMessage request;
				while ((request = HttpMessage.ReadHead(ssl)) != null)
				{
					request.ReadBody(ssl, false);
					string[] parts = request.StartLine.Split(' ');
					HttpMessage response = Route(request, parts[0], new Uri("https://www.tracker.example" + parts[1]));
					Log("{0} https://www.tracker.example{1} -> {2}", parts[0], parts[1], response.StartLine.Substring(9));
					response.Write(ssl);
					if (string.Equals(request.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase)) return;
				}
			}
		}

		/// <summary>projects/&lt;id or slug&gt;/create-ticket/ (POST form; author opt-out → 403, client older than the add-on's minimum → filtered) and projects/&lt;id or slug&gt;/tickets/ (GET).</summary>
		private static HttpMessage Tracker(HttpMessage request, string method, Uri uri)
		{
			string[] path = uri.AbsolutePath.Trim('/').Split('/');
			if (path.Length < 3 || path[0] != "projects") return HttpMessage.Text(404, "Not Found", "no page " + uri.AbsolutePath);
			AddOnData addon = _state.Data.AddOns.FirstOrDefault(a => a.Id.ToString() == path[1] || string.Equals(a.Slug, path[1], StringComparison.OrdinalIgnoreCase));
			if (addon == null) return HttpMessage.Text(404, "Not Found", "no project " + path[1]);
			string project = addon.Id.ToString();
			if (path[2] == "tickets" && method == "GET")
			{
				lock (_tickets)
					return HttpMessage.Text(200, "OK", string.Join("\n", _tickets.Where(t => t.Project == project).Select(t => "#" + t.Number + " [" + t.Type + "/" + t.Priority + "/" + t.Status + "] " + t.Name).ToArray()));
			}
			if (path[2] != "create-ticket" || method != "POST") return HttpMessage.Text(404, "Not Found", "no page " + uri.AbsolutePath);
			var form = Encoding.UTF8.GetString(request.Body).Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p[0].Length > 0)
				.GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First().Length > 1 ? Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')) : "");
			Func<string, string> field = k => form.ContainsKey(k) ? form[k].Trim() : "";
			int userId;
			UserData user = int.TryParse(field("user_id"), out userId) ? _state.Data.Users.FirstOrDefault(u => u.Id == userId) : null;
			string expected;
			using (var sha = SHA1.Create()) expected = sha.ComputeHash(Encoding.ASCII.GetBytes(CurseforgeKey + "-" + userId)).ToHexString().ToLowerInvariant();
			if (user == null || field("user_key") != expected) return HttpMessage.Text(401, "Unauthorized", "unknown user or wrong user_key");
			if (addon.AuthorOptOut) return HttpMessage.Text(403, "Forbidden", "the author of " + addon.Name + " takes no tickets");
			if (field("name") == "") return HttpMessage.Text(400, "Bad Request", "a ticket needs a name");
			// Tickets from clients older than the add-on's minimum (read off the User-Agent "FenlaLia/<version> ...")
			// are filtered, unless the client asks to bypass the filter.
			Match client = Regex.Match(request.Header("User-Agent") ?? "", @"FenlaLia/(\d+(?:\.\d+)*)");
			if (addon.MinClientVersion != null && !string.Equals(request.Header("x-fenlalia-bypass-filter"), "true", StringComparison.OrdinalIgnoreCase)
				&& (!client.Success || new Version(client.Groups[1].Value) < new Version(addon.MinClientVersion)))
				return HttpMessage.Response(200, "OK", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("filtered: " + addon.Name + " takes tickets from FenlaLia " + addon.MinClientVersion + " on\n"), "X-FenlaLia-Filtered", "true");
			Ticket ticket;
			lock (_tickets)
			{
				ticket = new Ticket { Number = _tickets.Count(t => t.Project == project) + 1, Project = project, UserId = userId, Name = field("name"), Type = field("type"), Priority = field("priority"), Status = field("status") };
				_tickets.Add(ticket);
			}
			string location = "https://www.tracker.example/projects/" + project + "/tickets/" + ticket.Number + "/";
			Log("ticket {0} by {1}: {2}", location, user.Name, ticket.Name);
			return HttpMessage.Response(201, "Created", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(location + "\n"), "Location", location);
		}
	}
}
