/*
 * Serves a VLC-like HTTP interface on a loopback port for tests. A background thread takes
 * requests one at a time, records each path and query together with its Authorization header, and
 * replies with whatever m_Answer returns for the query. Tests reassign m_Answer to script the
 * replies and read Requests() to check what was sent. Dispose closes the listener, which makes the
 * blocked GetContext throw and ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VLCHttpRemote.Tests
{
	/// <summary>
	/// Plays VLC's HTTP interface on 127.0.0.1: answers every request with the status document that
	/// m_Answer gives for the request's query, and records each request.
	/// </summary>
	public class FakeVLC : IDisposable
	{
		public readonly int m_Port = FreePort();

		/// <summary>
		/// The default ignores the query and always replies with the default status document.
		/// </summary>
		public Func<string, string> m_Answer = i_Query => Status();

		private readonly List<string> m_Requests = new List<string>();

		/// <summary>
		/// Each entry lines up by index with m_Requests; it holds null when a request carried no
		/// Authorization header.
		/// </summary>
		public readonly List<string> m_Authorizations = new List<string>();

		private readonly HttpListener m_Listener = new HttpListener();

		public FakeVLC()
		{
			m_Listener.Prefixes.Add("http://127.0.0.1:" + m_Port + "/");
			m_Listener.Start();
			// IsBackground keeps this thread from holding the test process open after the tests
			// finish.
			new Thread(serve) { IsBackground = true }.Start();
		}

		public static int FreePort()
		{
			// Binding to port 0 lets the OS pick an unused port, which is read back and then
			// released for the HttpListener to take.
			TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
			tcpListener.Start();
			int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
			tcpListener.Stop();
			return port;
		}

		/// <summary>
		/// A status.json document shaped as VLC 3 sends it.
		/// </summary>
		public static string Status(string i_State = "playing", int i_Volume = 256, double i_Position = 0.25, int i_Length = 240, string i_Title = "Title", string i_Artist = "Artist", string i_Album = "Album", string i_Filename = "a.ogg", string i_StreamType = "Audio")
		{
			JObject meta = new JObject { ["title"] = i_Title, ["artist"] = i_Artist, ["album"] = i_Album, ["filename"] = i_Filename, ["artwork_url"] = "file:///cover.jpg" };
			JObject category = new JObject { ["meta"] = meta, ["Stream 0"] = new JObject { ["Type"] = i_StreamType } };
			// With the defaults, length is 240 and position 0.25, so a reader that scales position
			// by length reports 60 seconds, as the tests expect.
			return new JObject { ["length"] = i_Length, ["volume"] = i_Volume, ["state"] = i_State, ["position"] = i_Position, ["information"] = new JObject { ["category"] = category } }.ToString();
		}

		public string[] Requests()
		{
			lock (m_Requests)
			{
				// Copies under the lock, so callers get a snapshot that the serving thread cannot
				// change while they iterate over it.
				return m_Requests.ToArray();
			}
		}

		private void serve()
		{
			try
			{
				while (true)
				{
					HttpListenerContext context = m_Listener.GetContext();
					// "?command=pl_next" becomes "command=pl_next"; a plain status poll gives an
					// empty string.
					string query = context.Request.Url.Query.TrimStart('?');
					lock (m_Requests)
					{
						m_Requests.Add(context.Request.Url.PathAndQuery);
						m_Authorizations.Add(context.Request.Headers["Authorization"]);
					}
					// m_Answer is read again for each request, so a test can change the replies
					// between calls.
					byte[] body = Encoding.UTF8.GetBytes(m_Answer(query));
					context.Response.ContentType = "application/json";
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				}
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}

		public void Dispose()
		{
			m_Listener.Close();
		}
	}
}
