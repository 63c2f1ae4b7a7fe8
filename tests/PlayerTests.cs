/*
 * Tests how the updater respawns a missing player, kills one that keeps failing its checks, and
 * installs an update handed on through update.json only when the checksums agree. UpdateServer is
 * a class fixture shared by every PlayerTests test: it runs a local HTTPS server script over a
 * temporary folder. Update writes an installer script, the server's version JSON and update.json,
 * then starts the updater and waits for its update result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace CortexUpdate.Tests
{
	/// <summary>The update server's stand-in, serving a folder of version details over HTTPS on localhost.</summary>
	public sealed class UpdateServer : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		readonly Process server;

		public UpdateServer()
		{
			Directory.CreateDirectory(Folder);
			// The script is given the folder it serves.
			server = Process.Start("sh", Path.Combine(Updater.Bin, "..", "stubs", "update-server.sh") + " " + Folder);
			// Polls port 443 every 200 ms until a connection succeeds, and rethrows after more
			// than 100 failures (about 20 seconds).
			for (int tries = 0; ; tries++, Thread.Sleep(200))
				try { new TcpClient("localhost", 443).Close(); break; }
				catch (SocketException) { if (tries > 100) throw; }
		}

		public void Dispose()
		{
			// The server is killed before its folder is deleted.
			server.Kill();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>Respawn the player, its health check, and the update it hands on.</summary>
	public class PlayerTests : IClassFixture<UpdateServer>
	{
		readonly UpdateServer server;

		public PlayerTests(UpdateServer server)
		{
			this.server = server;
		}

		[Fact]
		public void NoPlayerRunning_ItIsStarted()
		{
			using (var updater = new Updater("--check-player-seconds=1"))
			{
				updater.WaitForLog("Player is down. Will respawn the process.");
				// Players() finds processes by name, so exactly one CortexPlayer process must be
				// running.
				updater.WaitFor(() => Updater.Players().Length == 1, "a running player");
			}
		}

		[Fact]
		public void PlayerWithoutAnswer_IsKilledAfterMoreThanThreeFailedCycles()
		{
			using (var updater = new Updater("--check-player-seconds=1"))
			{
				updater.WaitForLog("Max failed cycles limit reached. Killing the player.");
				// The third failed cycle must be logged before the kill; a missing line gives
				// IndexOf -1, which falls outside the range.
				Assert.InRange(updater.Log.IndexOf("# of failed cycles: 3"), 0, updater.Log.IndexOf("Killing the player."));
				// Only the log after the kill is searched, so a respawn logged earlier does not
				// count.
				updater.WaitFor(() => After(updater.Log, "Killing the player.").Contains("Player is down. Will respawn the process."), "the player respawned");
			}
		}

		[Fact]
		public void MatchingChecksums_KillThePlayerAndRunTheInstallerSilently()
		{
			// With arch x64 the player's checksum is compared with the remote checksum64, and both
			// equal the installer's hash here; the remote checksum differs.
			using (var updater = Update("x64", "SHA", "other", "SHA", out string installed))
			{
				Assert.True(updater.Log.Contains("Player update result: True"), updater.Log);
				string install = After(updater.Log, "Player returned data");
				Assert.DoesNotContain("Restarting the player", install.Substring(0, install.IndexOf("Player update result: True"))); // not while the installer runs
				// The installer writes its arguments to the .args file, so "/S" must have been its
				// only argument.
				Assert.Equal("/S\n", File.ReadAllText(installed));
				// After a successful install the player is found not to be running.
				updater.WaitFor(() => After(updater.Log, "Player update result: True").Contains("CortexPlayer run status: False"), "the player killed");
			}
		}

		[Theory]
		[InlineData("x64", "", "SHA", "SHA", "UpdatePlayerData is empty.")]
		[InlineData("ia32", "SHA", "other", "SHA", "Updater failed to verify checksums.")]
		[InlineData("x64", "SHA", "SHA", "other", "Updater failed to verify checksums.")]
		[InlineData("x64", "other", "other", "other", "CortexPlayer checksums don't match.")]
		public void Update_IsRefused(string arch, string checksum, string remoteChecksum, string remoteChecksum64, string refusal)
		{
			using (var updater = Update(arch, checksum, remoteChecksum, remoteChecksum64, out string installed))
			{
				Assert.True(updater.Log.Contains(refusal), updater.Log);
				// The server is queried only when the player supplied a checksum.
				Assert.Equal(checksum != "", updater.Log.Contains("Remote version details: ver=4.5.6")); // the update server was asked
				Assert.Contains("Player update result: False", updater.Log);
				// Only the installer creates the .args file, so its absence shows the installer
				// never ran.
				Assert.False(File.Exists(installed));
			}
		}

		static string After(string log, string line)
		{
			// If the line is absent, IndexOf gives -1 and Substring throws.
			return log.Substring(log.IndexOf(line));
		}

		/// <summary>Starts the updater with a player that hands on an installer, a script that records its arguments;
		/// it takes 3 seconds, longer than a check; "SHA" stands for the installer's SHA-256 in the player's and the update server's checksums.</summary>
		Updater Update(string arch, string checksum, string remoteChecksum, string remoteChecksum64, out string installed)
		{
			string installer = Path.Combine(server.Folder, "setup.sh");
			installed = installer + ".args";
			// The fixture folder is shared across tests, so an earlier test's record is removed
			// first.
			File.Delete(installed);
			File.WriteAllText(installer, "#!/bin/sh\nsleep 3\necho \"$@\" > " + installed + "\n");
			Process.Start("chmod", "+x " + installer).WaitForExit();
			string sha;
			using (var stream = File.OpenRead(installer))
				sha = BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
			// "SHA" becomes the real hash; "" and "other" pass through unchanged.
			Func<string, string> sum = value => value.Replace("SHA", sha);
			Directory.CreateDirectory(Path.Combine(server.Folder, "download", "4.5.6"));
			// The version JSON lives under download/4.5.6/json, matching the version that
			// update.json names.
			File.WriteAllText(Path.Combine(server.Folder, "download", "4.5.6", "json"),
				"{\"data\":{\"version\":\"4.5.6\",\"checksum\":\"" + sum(remoteChecksum) + "\",\"checksum64\":\"" + sum(remoteChecksum64) + "\"}}");
			// update.json names the installer's path, the player's checksum, the version and the
			// arch.
			File.WriteAllText(Updater.UpdateJson, "{\"file\":\"" + installer + "\",\"checksum\":\"" + sum(checksum) +
				"\",\"version\":\"4.5.6\",\"env\":\"cortex-local\",\"arch\":\"" + arch + "\"}");
			// One-second checks make the player check that hands on the update come early.
			var updater = new Updater("--check-player-seconds=1");
			// This matches either True or False and leaves the outcome to the caller's assertions.
			updater.WaitForLog("Player update result: ");
			return updater;
		}
	}
}
