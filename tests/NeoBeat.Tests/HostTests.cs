// Tests of the host stand-in (stubs/Host): the app started through the host, as the README's start command starts it.
using System;
using System.IO;
using StandIn.Host;
using Xunit;

namespace NeoBeat.Tests
{
	/// <summary>Tests that start the app through the host share one phone (its main thread, Forms and the radio), so they run one at a time.</summary>
	[CollectionDefinition("host", DisableParallelization = true)]
	public class HostCollection
	{
	}

	[Collection("host")]
	public class HostTests
	{
		[Fact]
		public void App_opens_on_the_NeoBeat_list_with_the_NeoBeats_on_the_stand_and_the_bottom_menu_moves_between_sections()
		{
			var root = Path.Combine(Path.GetTempPath(), "neobeat-host-" + Guid.NewGuid().ToString("N"));
			var devices = Directory.CreateDirectory(Path.Combine(root, "devices")).FullName;
			File.WriteAllText(Path.Combine(devices, "a.json"), "{\"mac\":\"C0:FF:EE:00:10:01\",\"serial\":\"NBHOST0001\",\"firmware\":\"1.2.8.26\",\"onStand\":true}");
			File.WriteAllText(Path.Combine(devices, "b.json"), "{\"mac\":\"C0:FF:EE:00:10:02\",\"serial\":\"NBHOST0002\",\"firmware\":\"1.2.8.26\",\"onStand\":false}");
			try
			{
				using var host = HostSession.Start(devices, Path.Combine(root, "data"));
				// A new phone asks for the location (scanning) and storage permissions first.
				host.Do("answer Allow");
				host.Do("answer Allow");
				var screen = host.WaitFor("NBHOST0001", 30);
				Assert.Contains("(VisibleNeoBeatPage)", screen);
				Assert.DoesNotContain("NBHOST0002", screen);

				host.Do("tap Episodes");
				host.WaitFor("(LocalEpisodesPage)");
				host.Do("tap Settings");
				host.WaitFor("(SettingsPage)");
				host.Do("tap NeoBeat");
				host.WaitFor("(VisibleNeoBeatPage)");
				host.WaitFor("NBHOST0001", 30);
			}
			finally
			{
				try { Directory.Delete(root, true); } catch (IOException) { }
			}
		}
	}
}
