/*
 * A polling client for a VLC HTTP status endpoint: Connect stores the host, port and password,
 * polls once on the caller's thread and, if that poll succeeds, starts a background loop that
 * keeps polling. Each response body goes through parseResponseFromVLC, which updates PlayingTrack,
 * Volume, IsPlaying and Position, and each setter raises its event. Commands go through
 * sendCommand, which sends only while Connected and parses the reply with the same method, so
 * state updates without waiting for the next poll. Any failed request calls Disconnect, and the
 * poll loop exits on its next check.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace VLCHttpRemote
{
	/// <summary>
	/// A value type, so a Track read from PlayingTrack is a copy, and changing one does not change
	/// the stored track.
	/// </summary>
	public struct Track
	{
		public string Title;

		public int Length;

		public string Album;

		public string Artist;

		public string Filename;

		public string ArtworkUri;
	}

	/// <summary>
	/// Idle is the enum's zero value, so a new VLCRemote reports Idle until Connect runs.
	/// </summary>
	public enum eVLCConnectionState
	{
		Idle,
		Connecting,
		Connected,
		Disconnected
	}

	/// <summary>
	/// The lower-case names match the "state" strings in the status JSON, which Enum.TryParse
	/// matches by exact case.
	/// </summary>
	public enum eVLCState
	{
		Unknown,
		playing,
		paused
	}

	public class VLCRemote
	{
		public delegate void Action();

		private const int WaitTimeout = 2000;

		private int m_Port;

		private string m_VLCHost;

		private string m_VLCPassword;

		/// <summary>
		/// Base64 of ":" plus the password, which is a Basic authorization value with an empty user
		/// name.
		/// </summary>
		private string m_Credentials;

		/// <summary>
		/// Backing delegate for VLCConnectionStateChanged; the other ...Local fields serve the
		/// other events in the same way.
		/// </summary>
		private EventHandler VLCConnectionStateStateChangedLocal;

		/// <summary>
		/// The m_ fields are public, so writing them directly changes the value without raising the
		/// matching event.
		/// </summary>
		public eVLCConnectionState m_VLCConnectionState;

		private EventHandler IsPlayingStateChangedLocal;

		public bool m_IsPlaying;

		private EventHandler VolumeStateChangedLocal;

		public int m_Volume;

		/// <summary>
		/// Written by Mute and read by UnMute; it is 0 until Mute has run.
		/// </summary>
		private int m_VolumeBeforeMute;

		/// <summary>
		/// Generation counter for poll loops: each loop captures the value current when it starts
		/// and exits once a later Connect increments it.
		/// </summary>
		private int m_PollLoop;

		private EventHandler PlayingTrackStateChangedLocal;

		public Track m_PlayingTrack;

		private EventHandler PositionStateChangedLocal;

		public int m_Position;

		private static ASCIIEncoding ASCIIEncoding = new ASCIIEncoding();

		public event EventHandler VLCConnectionStateChanged
		{
			add
			{
				// Lock-free add: the handler is combined into a snapshot, and the swap retries if
				// another thread replaced the delegate between the read and the CompareExchange.
				EventHandler eventHandler = VLCConnectionStateStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref VLCConnectionStateStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = VLCConnectionStateStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref VLCConnectionStateStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
		}

		public eVLCConnectionState VLCConnectionState
		{
			get
			{
				return m_VLCConnectionState;
			}
			private set
			{
				// The change check means repeated polls that report the same value raise no event.
				if (m_VLCConnectionState != value)
				{
					m_VLCConnectionState = value;
					if (VLCConnectionStateStateChangedLocal != null)
					{
						VLCConnectionStateStateChangedLocal(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler IsPlayingChanged
		{
			add
			{
				EventHandler eventHandler = IsPlayingStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref IsPlayingStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = IsPlayingStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref IsPlayingStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
		}

		public bool IsPlaying
		{
			get
			{
				return m_IsPlaying;
			}
			private set
			{
				if (m_IsPlaying != value)
				{
					m_IsPlaying = value;
					if (IsPlayingStateChangedLocal != null)
					{
						IsPlayingStateChangedLocal(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler VolumeChanged
		{
			add
			{
				EventHandler eventHandler = VolumeStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref VolumeStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = VolumeStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref VolumeStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
		}

		public int Volume
		{
			get
			{
				return m_Volume;
			}
			private set
			{
				if (m_Volume != value)
				{
					m_Volume = value;
					if (VolumeStateChangedLocal != null)
					{
						VolumeStateChangedLocal(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler PlayingTrackChanged
		{
			add
			{
				EventHandler eventHandler = PlayingTrackStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref PlayingTrackStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = PlayingTrackStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref PlayingTrackStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
		}

		public Track PlayingTrack
		{
			get
			{
				return m_PlayingTrack;
			}
			// Unlike the other setters, this one raises the event on every assignment;
			// parseResponseFromVLC compares the fields before assigning.
			private set
			{
				m_PlayingTrack = value;
				if (PlayingTrackStateChangedLocal != null)
				{
					PlayingTrackStateChangedLocal(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler PositionChanged
		{
			add
			{
				EventHandler eventHandler = PositionStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Combine(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref PositionStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = PositionStateChangedLocal;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)System.Delegate.Remove(eventHandler2, value);
					eventHandler = System.Threading.Interlocked.CompareExchange(ref PositionStateChangedLocal, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
		}

		public int Position
		{
			get
			{
				return m_Position;
			}
			private set
			{
				if (m_Position != value)
				{
					m_Position = value;
					if (PositionStateChangedLocal != null)
					{
						PositionStateChangedLocal(this, EventArgs.Empty);
					}
				}
			}
		}

		public VLCRemote()
		{
			// The empty strings let parseResponseFromVLC call Equals on Title, Artist and Album
			// without a null check. No handler can be attached yet, so the event raised here
			// reaches nobody.
			PlayingTrack = new Track
			{
				Title = string.Empty,
				Length = 0,
				Artist = string.Empty,
				Album = string.Empty,
				Filename = string.Empty,
				ArtworkUri = string.Empty
			};
		}

		private void pollVLCStatus()
		{
			string requestUriString = "http://" + m_VLCHost + ":" + m_Port + "/requests/status.json";
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
			httpWebRequest.Headers.Add("Authorization", "Basic " + m_Credentials);
			try
			{
				HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				// The state is set to Connected as soon as a response arrives, before the body is
				// parsed. A parse failure then disconnects again, which raises two state changes
				// within one poll. A poll that ends after Disconnect does not connect again.
				if (VLCConnectionState != eVLCConnectionState.Disconnected)
				{
					VLCConnectionState = eVLCConnectionState.Connected;
				}
				using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
				{
					parseResponseFromVLC(streamReader.ReadToEnd());
				}
			}
			catch (Exception)
			{
				// This catches network errors, error HTTP statuses, which GetResponse throws as
				// WebException, and any exception from parsing the body.
				Disconnect();
			}
		}

		private void parseResponseFromVLC(string webResponse)
		{
			// If the body is not a JSON object, the cast or the first ContainsKey throws, and the
			// calling method disconnects.
			JObject status = (JObject)JsonConvert.DeserializeObject(webResponse);
			int length = 0;
			if (status.ContainsKey("length"))
			{
				// When "length" is not an integer, TryParse sets length to 0.
				int.TryParse(status["length"].ToString(), out length);
			}
			string streamType = string.Empty;
			if (status.ContainsKey("information"))
			{
				// The as casts and null checks let a differently shaped "information" tree fall
				// through with no track or stream type.
				JObject information = status["information"] as JObject;
				if (information != null && information.ContainsKey("category"))
				{
					JObject category = information["category"] as JObject;
					if (category != null && category.ContainsKey("Stream 0"))
					{
						JObject stream = category["Stream 0"] as JObject;
						if (stream != null && stream.ContainsKey("Type"))
						{
							// Only the first stream is read; the stream type decides below whether
							// play state and position are updated.
							streamType = stream["Type"].ToString();
						}
					}
					if (category != null && category.ContainsKey("meta"))
					{
						string title = string.Empty;
						string artist = string.Empty;
						string album = string.Empty;
						string filename = string.Empty;
						string artworkUri = string.Empty;
						// A non-object "meta" becomes an empty object, so every field stays empty.
						JObject meta = category["meta"] as JObject ?? new JObject();
						if (meta.ContainsKey("title"))
						{
							title = meta["title"].ToString();
						}
						if (meta.ContainsKey("artist"))
						{
							artist = meta["artist"].ToString();
						}
						if (meta.ContainsKey("album"))
						{
							album = meta["album"].ToString();
						}
						if (meta.ContainsKey("filename"))
						{
							filename = meta["filename"].ToString();
						}
						if (meta.ContainsKey("artwork_url"))
						{
							artworkUri = meta["artwork_url"].ToString();
						}
						// Filename and ArtworkUri are not compared: if only the artwork changes,
						// the old Track is kept and no event is raised.
						if (!PlayingTrack.Title.Equals(title) || !PlayingTrack.Artist.Equals(artist) || !PlayingTrack.Album.Equals(album) || PlayingTrack.Length != length)
						{
							PlayingTrack = new Track
							{
								Album = album,
								Title = title,
								Artist = artist,
								Length = length,
								Filename = filename,
								ArtworkUri = artworkUri
							};
						}
					}
				}
			}
			if (status.ContainsKey("volume"))
			{
				int volume = -1;
				// A value that does not parse as an integer leaves Volume unchanged.
				if (int.TryParse(status["volume"].ToString(), out volume))
				{
					Volume = volume;
				}
			}
			// Play state and position change only when the first stream's type is exactly "Audio";
			// otherwise IsPlaying keeps its last value.
			if (!string.IsNullOrEmpty(streamType) && streamType.Equals("Audio"))
			{
				eVLCState state = eVLCState.Unknown;
				if (status.ContainsKey("state"))
				{
					string value = status["state"].ToString();
					// Enum.TryParse is case-sensitive; a name other than Unknown, playing or paused,
					// such as stopped, leaves the state Unknown, so IsPlaying keeps its value.
					Enum.TryParse(value, out state);
				}
				switch (state)
				{
				// Reached for paused and for any numeric string that TryParse accepts as an
				// undefined enum value; both set IsPlaying false.
				default:
					IsPlaying = false;
					break;
				case eVLCState.playing:
					IsPlaying = true;
					// Position is a fraction of the track: 0.25 with a length of 240 gives 60; the
					// cast truncates, so 0.999 gives 239. Position is only updated while playing.
					if (double.TryParse(status["position"].ToString(), out double position))
					{
						Position = (int)(position * length);
					}
					break;
				case eVLCState.Unknown:
					break;
				}
			}
		}

		/// <summary>
		/// Does nothing unless Connected, so commands issued while connecting or after a failure
		/// are dropped without error.
		/// </summary>
		private void sendCommand(string i_Command)
		{
			if (VLCConnectionState != eVLCConnectionState.Connected)
			{
				return;
			}
			string text = string.Empty;
			try
			{
				string requestUriString = "http://" + m_VLCHost + ":" + m_Port + "/" + i_Command;
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
				httpWebRequest.Headers.Add("Authorization", "Basic " + m_Credentials);
				HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
				{
					text = streamReader.ReadToEnd();
				}
				if (!string.IsNullOrEmpty(text))
				{
					parseResponseFromVLC(text);
				}
			}
			catch (Exception)
			{
				Disconnect();
			}
		}

		public void Connect(int i_Port, string i_VLCHost, string i_VLCPassword)
		{
			m_VLCHost = i_VLCHost;
			m_Port = i_Port;
			m_VLCPassword = i_VLCPassword;
			// Setting Connecting before the first poll is needed, because pollVLCStatus does not
			// move a Disconnected state to Connected, so a reconnect after Disconnect would fail.
			VLCConnectionState = eVLCConnectionState.Connecting;
			// For the password "abc" this encodes ":abc" to "OmFiYw==".
			m_Credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(":" + m_VLCPassword));
			pollVLCStatus();
			if (VLCConnectionState == eVLCConnectionState.Connected)
			{
				// Incrementing first makes any loop from an earlier Connect see a different number
				// and stop.
				int pollLoop = ++m_PollLoop;
				Action action = delegate
				{
					// The loop runs on a thread-pool thread until any failed request or an
					// explicit Disconnect moves the state off Connected, or a later Connect starts
					// another loop. It polls every 500 ms while playing and every second otherwise,
					// so events are raised from that background thread.
					while (VLCConnectionState == eVLCConnectionState.Connected && pollLoop == m_PollLoop)
					{
						if (IsPlaying)
						{
							System.Threading.Thread.Sleep(500);
						}
						else
						{
							System.Threading.Thread.Sleep(1000);
						}
						pollVLCStatus();
					}
				};
				// BeginInvoke runs the loop on a thread-pool thread and Connect returns at once;
				// no EndInvoke is called.
				action.BeginInvoke(null, null);
				return;
			}
			// Reached when the first poll failed; its catch has already set the state to
			// Disconnected.
			throw new ApplicationException("Cannot connect to VLC!");
		}

		public void Disconnect()
		{
			// Only the state changes; the loop notices on its next check, after its current sleep
			// or poll.
			VLCConnectionState = eVLCConnectionState.Disconnected;
		}

		public void Play()
		{
			// pl_pause toggles playback, so Play and Pause check the cached IsPlaying to avoid
			// reversing the player's state.
			if (!IsPlaying)
			{
				sendCommand("requests/status.json?command=pl_pause");
			}
		}

		public void Pause()
		{
			if (IsPlaying)
			{
				sendCommand("requests/status.json?command=pl_pause");
			}
		}

		public void NextTrack()
		{
			sendCommand("requests/status.json?command=pl_next");
		}

		public void PreviousTrack()
		{
			sendCommand("requests/status.json?command=pl_previous");
		}

		public void SetVolume(int i_Volume)
		{
			// The value is sent as given; Volume changes only when the reply is parsed.
			sendCommand("requests/status.json?command=volume&val=" + i_Volume);
		}

		public void Mute()
		{
			// The volume is kept for UnMute. Like Play and Pause this is guarded by the cached
			// state, so that a second Mute does not keep 0.
			if (Volume != 0)
			{
				m_VolumeBeforeMute = Volume;
				SetVolume(0);
			}
		}

		public void UnMute()
		{
			// If Mute never ran, m_VolumeBeforeMute is 0 and this sends a volume of 0.
			if (Volume == 0)
			{
				SetVolume(m_VolumeBeforeMute);
			}
		}
	}
}
