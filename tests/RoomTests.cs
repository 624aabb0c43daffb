/*
 * Runs scripts in which several players' games join one room, then checks their log lines and
 * status lines. A guest's squat sends a request naming the held item; the room's master charges
 * its own copy of that item with its own Bars Per Squat, while the guest pays its own stamina
 * cost. The guest pays only after a hello from a master running the plug-in, and that hello must
 * use the same event codes. The hello lapses after a time or when the guest leaves the room. A
 * paid cost comes back when a charge yields nothing or no answer arrives.
 */
using Xunit;
using static BatterySquat.Tests.ExampleRun;

namespace BatterySquat.Tests
{
    public class RoomTests
    {
        /// <summary>
        /// Config text that turns on Verbose Log; the Info lines several tests expect appear only
        /// with it.
        /// </summary>
        private const string Verbose = "[Advanced]\nVerbose Log = true\n";
        // The guest holds the flashlight at 50, a second after both joined.
        private const string HostAndGuestInRoom = "start host\nstart guest\nhost join\nguest join\n" +
            "wait 1\nguest hold flashlight\nbattery flashlight 50\n";
        /// <summary>
        /// The warning a guest's plug-in logs when no hello has come from the host; the tests count
        /// how often it appears.
        /// </summary>
        private const string MissingHost = "guest [Warning:BatterySquat] 主机未安装 BatterySquat（或协议版本不符），客机侧本模组不生效。";

        [Fact]
        public void GuestSquatIsChargedByTheMaster()
        {
            // The host's Bars Per Squat of 2 sets the width: 50 + 2 × 100/6 gives 83.33 in the
            // host's game, logged as 33.333332. The guest's own flashlight stays at 50 and the
            // guest pays its 10. For shy, with Allow Client Charge = false, no request for the
            // drone (viewID 1002) reaches the host's log and shy pays nothing. Each status line is
            // expected twice: frames spent still crouched add nothing.
            string output = Run("""
                start host
                start guest
                start shy
                host join
                guest join
                shy join
                wait 1
                guest hold flashlight
                shy hold drone
                battery flashlight 50
                battery drone 50
                guest crouch
                shy crouch
                wait 0.1
                status
                wait 2
                status
                """,
                ("host", "[General]\nBars Per Squat = 2\n" + Verbose), ("guest", Verbose),
                ("shy", "[Multiplayer]\nAllow Client Charge = false\n"));

            Assert.Contains("guest [Info   :BatterySquat] Host hello received, protocol=1", output);
            Assert.Contains("guest [Info   :BatterySquat] Squat charge request sent: item=flashlight staminaCost=10", output);
            Assert.Contains("host [Info   :BatterySquat] Charge request viewID=1001 charged=33.333332", output);
            Assert.Contains("host: stamina 100.00, flashlight 83.33, drone 50.00", output);
            Assert.DoesNotContain("host [Info   :BatterySquat] Charge request viewID=1002", output);
            Assert.Equal(2, Count(output, "guest: stamina 90.00, flashlight 50.00, drone 50.00"));
            Assert.Equal(2, Count(output, "shy: stamina 100.00, flashlight 50.00, drone 50.00"));
        }

        [Fact]
        public void GuestOfAVanillaHostPaysNothingUntilAHelloComes()
        {
            // The host runs no plug-in, so the guest logs the MissingHost warning once and its
            // crouch costs nothing. After the host leaves, the expected lines show peer charging
            // the flashlight by one default bar (50 to 66.67), and the guest logging the handshake
            // and paying 10.
            string output = Run("""
                start host vanilla
                start peer
                start guest
                host join
                peer join
                guest join
                guest hold flashlight
                battery flashlight 50
                wait 0.1
                guest crouch
                wait 6
                status
                host leave
                guest stand
                wait 1
                guest crouch
                wait 0.1
                status
                """);

            Assert.Contains("guest: stamina 100.00, flashlight 50.00, drone 100.00", output);
            Assert.Equal(1, Count(output, MissingHost));
            Assert.Contains("guest [Info   :BatterySquat] 已与主机建立握手，客机侧本模组生效。", output);
            Assert.Contains("peer: stamina 100.00, flashlight 66.67, drone 100.00", output);
            Assert.Contains("guest: stamina 90.00, flashlight 50.00, drone 100.00", output);
        }

        [Fact]
        public void EventCodeFallsBackOrClampsAndMustMatch()
        {
            // The host's 122 draws a warning and falls back to codes 140~143, while the guest's
            // 250 is clamped to 196~199. With different codes the guest never gets the host's
            // hello and logs MissingHost. The second pair both use 150, giving 150~153, and shake
            // hands. host2 has no Verbose, so only guest2's Info lines are checked.
            string output = Run("""
                start host
                start guest
                start host2
                start guest2
                host join
                guest join
                wait 6
                host leave
                guest leave
                host2 join
                guest2 join
                wait 1
                """,
                ("host", "[Multiplayer]\nEvent Code = 122\n" + Verbose),
                ("guest", "[Multiplayer]\nEvent Code = 250\n" + Verbose),
                ("host2", "[Multiplayer]\nEvent Code = 150\n"),
                ("guest2", "[Multiplayer]\nEvent Code = 150\n" + Verbose));

            Assert.Contains("host [Warning:BatterySquat] [BatterySquat] Multiplayer/Event Code = 122 非法", output);
            Assert.Contains("host [Info   :BatterySquat] [BatterySquat] 实际使用事件码 140~143", output);
            Assert.Contains("guest [Info   :BatterySquat] [BatterySquat] 实际使用事件码 196~199", output);
            Assert.Contains(MissingHost, output);
            Assert.DoesNotContain("guest [Info   :BatterySquat] Host hello received", output);
            Assert.Contains("guest2 [Info   :BatterySquat] [BatterySquat] 实际使用事件码 150~153", output);
            Assert.Contains("guest2 [Info   :BatterySquat] Host hello received, protocol=1", output);
        }

        [Fact]
        public void GuestGetsItsCostBackForAZeroReceiptOrNoneCappedAt100()
        {
            // Six bars fill the host's flashlight from 50 to 100 on the first crouch, and the
            // guest pays 10, down to 90. The crouch 0.32 s later pays another 10, down to 80, but
            // finds the flashlight full. That zero charge brings the 10 back: set to 98, the guest
            // ends at 100, because 98 + 10 is capped at 100.
            string charged = Run(HostAndGuestInRoom + """
                guest crouch
                wait 0.3
                guest stand
                wait 0.02
                guest crouch
                wait 0.02
                status
                guest stamina 98
                wait 0.02
                status
                """, ("host", "[General]\nBars Per Squat = 6\n"));

            Assert.Contains("host: stamina 100.00, flashlight 100.00, drone 100.00", charged);
            Assert.Contains("guest: stamina 80.00, flashlight 50.00, drone 100.00", charged);
            Assert.Contains("guest: stamina 100.00, flashlight 50.00, drone 100.00", charged);

            // With Require Host Installed = false, the guest pays 10 under a vanilla host, which
            // never answers. The cost is still gone after 1.4 s and has come back by 1.6 s.
            string expired = Run("""
                start host vanilla
                start guest
                host join
                guest join
                wait 1
                guest hold flashlight
                battery flashlight 50
                guest crouch
                wait 1.4
                status
                wait 0.2
                status
                """, ("guest", "[Multiplayer]\nRequire Host Installed = false\n"));

            Assert.Contains("guest: stamina 90.00, flashlight 50.00, drone 100.00", expired);
            Assert.Contains("guest: stamina 100.00, flashlight 50.00, drone 100.00", expired);
        }

        [Fact]
        public void MasterChargesAnItemOnceIn200Milliseconds()
        {
            // The crouch 0.04 s after the first one leaves the flashlight at 66.67 and the guest
            // at 90. The crouch 0.28 s after the first one charges again, giving 83.33 on the host
            // and 80 for the guest.
            string output = Run(HostAndGuestInRoom + """
                guest crouch
                wait 0.02
                guest stand
                wait 0.02
                guest crouch
                wait 0.04
                status
                guest stand
                wait 0.2
                guest crouch
                wait 0.04
                status
                """);

            Assert.Contains("host: stamina 100.00, flashlight 66.67, drone 100.00", output);
            Assert.Contains("guest: stamina 90.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("host: stamina 100.00, flashlight 83.33, drone 100.00", output);
            Assert.Contains("guest: stamina 80.00, flashlight 50.00, drone 100.00", output);
        }

        [Fact]
        public void GuestStopsPayingWhenNoHelloCameFor4Point5Seconds()
        {
            // The host's only hello comes in the first frame, at 0.02 s; hellos expire after 4.52 s.
            string output = Run(HostAndGuestInRoom + """
                host unload
                wait 3.4
                guest crouch
                wait 0.02
                status
                guest stand
                wait 0.2
                guest crouch
                wait 0.02
                status
                """, ("guest", Verbose));

            // The script reaches 1 s before unload. The crouch at 4.4 s is handled in the frame at
            // 4.42 s, inside 4.52 s, so the guest pays 10. The next crouch is handled at 4.64 s,
            // after the hello lapsed, and is skipped with no cost, so both status lines read 90.
            Assert.Equal(2, Count(output, "guest: stamina 90.00, flashlight 50.00, drone 100.00"));
            Assert.Contains("guest [Info   :BatterySquat] Host is not running BatterySquat, skipped (no stamina cost).", output);
        }

        [Fact]
        public void LeavingTheRoomStartsTheHandshakeAnew()
        {
            string output = Run("""
                start host vanilla
                start guest
                host join
                guest join
                wait 6
                guest leave
                wait 0.1
                guest join
                wait 4.9
                status
                wait 0.2
                """);

            Assert.Equal(2, Count(output, MissingHost));
            Assert.True(output.IndexOf("guest: stamina") < output.LastIndexOf(MissingHost));
        }
    }
}
