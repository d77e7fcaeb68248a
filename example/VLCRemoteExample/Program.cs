/*
 * Connects a VLCRemote to the host, port and password given on the command line, then prints each
 * value the remote reports and sends it the commands typed on standard input. The change handlers
 * are attached before Connect, so the values reported while connecting are printed too. Each input
 * line maps to one remote call until end of input or "quit", and then the remote is disconnected.
 */
using System;
using VLCHttpRemote;

namespace VLCRemoteExample
{
	/// <summary>
	/// Remote-controls a running VLC through its HTTP interface: prints each new value that VLC
	/// reports and sends the commands read from standard input, one a line.
	/// </summary>
	class Program
	{
		private const string Commands = "Commands: play, pause, next, prev, vol N, mute, unmute, quit";

		static int Main(string[] i_Args)
		{
			// Exactly three arguments, in the order HOST PORT PASSWORD; any other count prints the
			// usage text and exits with 1.
			if (i_Args.Length != 3)
			{
				Console.WriteLine("Usage: VLCRemoteExample HOST PORT PASSWORD");
				return 1;
			}
			VLCRemote remote = new VLCRemote();
			remote.VLCConnectionStateChanged += (i_Sender, i_EventArgs) => Console.WriteLine("Connection: " + remote.VLCConnectionState);
			remote.IsPlayingChanged += (i_Sender, i_EventArgs) => Console.WriteLine("Playing: " + remote.IsPlaying);
			remote.VolumeChanged += (i_Sender, i_EventArgs) => Console.WriteLine("Volume: " + remote.Volume);
			remote.PlayingTrackChanged += (i_Sender, i_EventArgs) =>
			{
				Track track = remote.PlayingTrack;
				Console.WriteLine("Track: {0} / {1} / {2}, {3} s, {4}", track.Title, track.Artist, track.Album, track.Length, track.Filename);
			};
			remote.PositionChanged += (i_Sender, i_EventArgs) => Console.WriteLine("Position: " + remote.Position + " s");
			try
			{
				// Connect takes the port first, so the arguments are passed in a different order
				// than they were given; only ApplicationException, which the tests show Connect
				// throws when nothing answers, is caught here.
				remote.Connect(int.Parse(i_Args[1]), i_Args[0], i_Args[2]);
			}
			catch (ApplicationException exception)
			{
				Console.WriteLine(exception.Message);
				return 1;
			}
			string line;
			// End of input quits like "quit".
			while ((line = Console.ReadLine()) != null && line != "quit")
			{
				int volume;
				switch (line)
				{
				case "play":
					remote.Play();
					break;
				case "pause":
					remote.Pause();
					break;
				case "next":
					remote.NextTrack();
					break;
				case "prev":
					remote.PreviousTrack();
					break;
				case "mute":
					remote.Mute();
					break;
				case "unmute":
					remote.UnMute();
					break;
				default:
					// For "vol 80", Substring(4) gives "80" and SetVolume(80) is called; "vol",
					// "vol x" or "volume 80" fail the check and print the command list instead.
					if (line.StartsWith("vol ") && int.TryParse(line.Substring(4), out volume))
					{
						remote.SetVolume(volume);
					}
					else
					{
						// Any line that matches no command, the empty line included, prints the
						// help text and sends nothing.
						Console.WriteLine(Commands);
					}
					break;
				}
			}
			remote.Disconnect();
			return 0;
		}
	}
}
