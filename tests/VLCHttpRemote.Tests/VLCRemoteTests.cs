/*
 * Each test gets a fresh FakeVLC and VLCRemote, because xUnit constructs the class for every test
 * and calls Dispose after it. A test scripts the fake's replies through m_Answer, drives the
 * remote, and then checks the requests the fake recorded together with the values and events the
 * remote exposes. Values are asserted right after a command call, so the tests expect the reply to
 * each command to be applied before the call returns. waitFor is used only where a change can
 * arrive by polling alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace VLCHttpRemote.Tests
{
	public class VLCRemoteTests : IDisposable
	{
		private readonly FakeVLC m_VLC = new FakeVLC();

		private readonly VLCRemote m_Remote = new VLCRemote();

		public void Dispose()
		{
			// The remote is disconnected before the listener is closed, so its polling stops
			// before the fake goes away.
			m_Remote.Disconnect();
			m_VLC.Dispose();
		}

		private string[] commands()
		{
			// Drops the plain status polls, leaving only the requests that carried a command, in
			// the order they arrived.
			return m_VLC.Requests().Where(i_Request => i_Request.Contains("?command=")).ToArray();
		}

		private static void waitFor(Func<bool> i_Condition)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			// Checks every 20 ms for up to 5 s; the final Assert evaluates the condition once
			// more, so a timeout fails the test.
			while (!i_Condition() && stopwatch.ElapsedMilliseconds < 5000)
			{
				Thread.Sleep(20);
			}
			Assert.True(i_Condition());
		}

		[Fact]
		public void Connect_ReadsTheStatusAtOnceAndPollsForChanges()
		{
			string status = FakeVLC.Status(i_State: "paused", i_Volume: 100);
			// The lambda captures the variable, so assigning a new string to status later changes
			// the following replies without touching m_Answer.
			m_VLC.m_Answer = i_Query => status;
			List<eVLCConnectionState> states = new List<eVLCConnectionState>();
			m_Remote.VLCConnectionStateChanged += (i_Sender, i_Args) => states.Add(m_Remote.VLCConnectionState);

			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			Assert.Equal(new List<eVLCConnectionState> { eVLCConnectionState.Connecting, eVLCConnectionState.Connected }, states);
			Assert.Equal("/requests/status.json", m_VLC.Requests()[0]);
			// Basic authentication with an empty user name: the header is Base64 of ":" followed
			// by the password.
			Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(":secret")), m_VLC.m_Authorizations[0]);
			Assert.Equal(100, m_Remote.Volume);
			status = FakeVLC.Status(i_State: "paused", i_Volume: 200);
			// No command is sent, so the new volume can only reach the remote through its polling.
			waitFor(() => m_Remote.Volume == 200);
		}

		[Fact]
		public void Connect_WhereNothingListens_Throws()
		{
			// FreePort gives a port that nothing listens on, so the connection attempt must fail.
			ApplicationException exception = Assert.Throws<ApplicationException>(() => m_Remote.Connect(FakeVLC.FreePort(), "127.0.0.1", "secret"));

			Assert.Equal("Cannot connect to VLC!", exception.Message);
			Assert.Equal(eVLCConnectionState.Disconnected, m_Remote.VLCConnectionState);
		}

		[Fact]
		public void Status_SetsTrackVolumePlayingAndPosition()
		{
			List<string> changed = new List<string>();
			m_Remote.PlayingTrackChanged += (i_Sender, i_Args) => changed.Add("track");
			m_Remote.VolumeChanged += (i_Sender, i_Args) => changed.Add("volume");
			m_Remote.IsPlayingChanged += (i_Sender, i_Args) => changed.Add("playing");
			m_Remote.PositionChanged += (i_Sender, i_Args) => changed.Add("position");

			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			Track track = m_Remote.PlayingTrack;
			Assert.Equal(new[] { "Title", "Artist", "Album", "a.ogg", "file:///cover.jpg" }, new[] { track.Title, track.Artist, track.Album, track.Filename, track.ArtworkUri });
			Assert.Equal(240, track.Length);
			Assert.Equal(256, m_Remote.Volume);
			Assert.True(m_Remote.IsPlaying);
			// 0.25 of the 240 s track is 60 s.
			Assert.Equal(60, m_Remote.Position);
			// Distinct allows an event to fire more than once as polls arrive, and sorting makes
			// the check independent of the order in which the events are raised.
			Assert.Equal(new[] { "playing", "position", "track", "volume" }, changed.Distinct().OrderBy(i_Name => i_Name));
		}

		[Fact]
		public void PlayAndPause_SendTheToggleOnlyWhenTheCachedStateAllowsIt()
		{
			m_VLC.m_Answer = i_Query => FakeVLC.Status(i_State: "playing");
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");
			// The cached state is playing, so Play sends nothing, while Pause sends pl_pause as a
			// toggle; the second half checks the mirror case from paused.
			m_Remote.Play();
			Assert.Empty(commands());
			m_Remote.Pause();
			Assert.Equal(new[] { "/requests/status.json?command=pl_pause" }, commands());
			m_Remote.Disconnect();

			m_VLC.m_Answer = i_Query => FakeVLC.Status(i_State: "paused");
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");
			m_Remote.Pause();
			Assert.Single(commands());
			m_Remote.Play();
			Assert.Equal(2, commands().Length);
		}

		[Fact]
		public void Commands_SendTheirRequestAndReadTheReply()
		{
			// Like VLC, the status keeps telling the last command, here as the title.
			string lastCommand = string.Empty;
			// The assignment runs inside the argument: an empty query, which is a poll, keeps the
			// last command, so polls between commands do not overwrite the title.
			m_VLC.m_Answer = i_Query => FakeVLC.Status(i_State: "paused", i_Title: lastCommand = i_Query == string.Empty ? lastCommand : i_Query);
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			m_Remote.NextTrack();
			Assert.Equal("command=pl_next", m_Remote.PlayingTrack.Title);
			m_Remote.PreviousTrack();
			Assert.Equal("command=pl_previous", m_Remote.PlayingTrack.Title);
			m_Remote.SetVolume(128);
			Assert.Equal("command=volume&val=128", m_Remote.PlayingTrack.Title);
			Assert.Equal(new[] { "pl_next", "pl_previous", "volume&val=128" }.Select(i_Command => "/requests/status.json?command=" + i_Command), commands());
		}

		[Fact]
		public void MuteAndUnMute_SetTheVolumeToZeroAndBack()
		{
			// The fake keeps its own volume, starting at 300, and each volume command replaces it,
			// so the replies follow what the remote sent.
			int volume = 300;
			m_VLC.m_Answer = i_Query =>
			{
				if (i_Query.StartsWith("command=volume&val="))
				{
					volume = int.Parse(i_Query.Substring("command=volume&val=".Length));
				}
				return FakeVLC.Status(i_State: "paused", i_Volume: volume);
			};
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			m_Remote.Mute();
			// The second Mute and the second UnMute send nothing, and UnMute restores 300, the
			// level before muting, which makes two commands in all.
			m_Remote.Mute();
			Assert.Equal(new[] { "/requests/status.json?command=volume&val=0" }, commands());
			Assert.Equal(0, m_Remote.Volume);
			m_Remote.UnMute();
			m_Remote.UnMute();
			Assert.Equal("/requests/status.json?command=volume&val=300", commands().Last());
			Assert.Equal(2, commands().Length);
			Assert.Equal(300, m_Remote.Volume);
		}

		[Fact]
		public void Disconnect_StopsPollingAndCommands()
		{
			m_VLC.m_Answer = i_Query => FakeVLC.Status(i_State: "paused");
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			m_Remote.Disconnect();
			// Each sleep gives leftover polling time to show up; the request count must not grow,
			// and NextTrack after Disconnect must not reach the fake.
			Thread.Sleep(1500);
			int count = m_VLC.Requests().Length;
			m_Remote.NextTrack();
			Thread.Sleep(1500);

			Assert.Equal(count, m_VLC.Requests().Length);
			Assert.Equal(eVLCConnectionState.Disconnected, m_Remote.VLCConnectionState);
		}

		[Fact]
		public void Status_OtherThanAudioFirstStreamOrAnUnknownState_LeavesPlayingAsItWas()
		{
			string status = FakeVLC.Status(i_State: "playing");
			m_VLC.m_Answer = i_Query => status;
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			// A first stream of type Video, and later the unknown state "stopped", both leave
			// IsPlaying true, and the connection stays Connected.
			status = FakeVLC.Status(i_State: "paused", i_StreamType: "Video");
			m_Remote.NextTrack();
			Assert.True(m_Remote.IsPlaying);

			status = FakeVLC.Status(i_State: "stopped");
			m_Remote.NextTrack();
			Assert.True(m_Remote.IsPlaying);
			Assert.Equal(eVLCConnectionState.Connected, m_Remote.VLCConnectionState);
		}

		[Fact]
		public void Status_Paused_StopsPlayingAndKeepsPosition()
		{
			string status = FakeVLC.Status(i_State: "playing", i_Position: 0.25);
			m_VLC.m_Answer = i_Query => status;
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");

			status = FakeVLC.Status(i_State: "paused", i_Position: 0.5);
			m_Remote.NextTrack();

			Assert.False(m_Remote.IsPlaying);
			// The reply says position 0.5 while paused, yet Position stays at 60 s, the value from
			// the last playing status (0.25 × 240).
			Assert.Equal(60, m_Remote.Position);
		}

		[Fact]
		public void Status_ReplacesTheTrackOnlyWhenTitleArtistAlbumOrLengthDiffer()
		{
			string status = FakeVLC.Status(i_State: "paused");
			m_VLC.m_Answer = i_Query => status;
			m_Remote.Connect(m_VLC.m_Port, "127.0.0.1", "secret");
			int changes = 0;
			m_Remote.PlayingTrackChanged += (i_Sender, i_Args) => changes++;

			// A different filename alone raises no change and keeps "a.ogg"; once the length also
			// differs (241), the track is replaced along with its filename.
			status = FakeVLC.Status(i_State: "paused", i_Filename: "b.ogg");
			m_Remote.NextTrack();
			Assert.Equal(0, changes);
			Assert.Equal("a.ogg", m_Remote.PlayingTrack.Filename);

			status = FakeVLC.Status(i_State: "paused", i_Filename: "b.ogg", i_Length: 241);
			m_Remote.NextTrack();
			Assert.Equal(1, changes);
			Assert.Equal("b.ogg", m_Remote.PlayingTrack.Filename);
		}

		[Fact]
		public void ClientAssembly_CarriesTheVersionNumbers()
		{
			Assembly assembly = Assembly.Load("Ixnevia.Client");

			Assert.Equal(new Version(0, 118, 3, 8), assembly.GetName().Version);
			Assert.Equal("0.118.3.8", assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);
			Assert.Equal("Ixnevia", assembly.GetCustomAttribute<AssemblyProductAttribute>().Product);
			Assert.Equal("Ixnevia LTD", assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
			Assert.Equal("Copyright Ixnevia © 2018", assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright);
			Assert.Equal("Release", assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration);
		}
	}
}
