/*
 * Runs one-player scripts, where each player's own plug-in charges the battery of the item that
 * player holds and takes stamina from that player. The tests cover how the config is read, clamped
 * and defaulted, that one crouch gives one charge, how large a charge is for each item, when a
 * squat is skipped at no cost, and that a destroyed plug-in stops charging. Several players may
 * share a script; each has its own config and plug-in copy, so their results differ.
 */
using Xunit;
using static BatterySquat.Tests.ExampleRun;

namespace BatterySquat.Tests
{
    public class SinglePlayerTests
    {
        [Fact]
        public void LoadsWithTheConfigFile()
        {
            // Alice has no config file, so she gets the defaults: cost 10 and 1 bar. Bob's file
            // overrides both, and only carol's Verbose Log logs the Photon hook.
            string output = Run("start alice\nstart bob\nstart carol\n",
                ("bob", "[General]\nStamina Cost = 20\nBars Per Squat = 2\n"),
                ("carol", "[Advanced]\nVerbose Log = true\n"));

            Assert.Contains("alice [Info   :BatterySquat] BatterySquat 1.1.2 loaded. cost=10 stamina, bars=1", output);
            Assert.Contains("alice [Info   :BatterySquat] Harmony patched PlayerController.FixedUpdate.", output);
            Assert.Contains("bob [Info   :BatterySquat] BatterySquat 1.1.2 loaded. cost=20 stamina, bars=2", output);
            Assert.Contains("carol [Info   :BatterySquat] Photon EventReceived hooked.", output);
            Assert.DoesNotContain("alice [Info   :BatterySquat] Photon EventReceived hooked.", output);
        }

        [Fact]
        public void ConfigValuesAreClampedAndUnreadableOnesGiveTheDefault()
        {
            // Alice's 150 is clamped to 100 and her 0 to 1. Bob's commented line is skipped.
            // "many" fails to convert and gives the default 1. Stamina Cost under [Advanced] is a
            // different key from the one under [General], so bob keeps cost 10.
            string output = Run("start alice\nstart bob\n",
                ("alice", "[General]\nStamina Cost = 150\nBars Per Squat = 0\n"),
                ("bob", "[General]\n# Stamina Cost = 30\nBars Per Squat = many\n[Advanced]\nStamina Cost = 40\n"));

            Assert.Contains("alice [Info   :BatterySquat] BatterySquat 1.1.2 loaded. cost=100 stamina, bars=1", output);
            Assert.Contains("bob [Info   :BatterySquat] BatterySquat 1.1.2 loaded. cost=10 stamina, bars=1", output);
        }

        [Fact]
        public void SquatChargesTheHeldBatteryOncePerCrouch()
        {
            // One bar of a 6-bar flashlight is 100/6, so the crouch takes 50 to 66.67 and costs
            // 10. Staying crouched 0.5 s longer changes nothing, so that line appears twice.
            // Standing and crouching again gives 83.33 and 80.
            string output = Run("""
                start alice
                wait 0.1
                alice hold flashlight
                battery flashlight 50
                alice crouch
                wait 0.1
                status
                wait 0.5
                status
                alice stand
                wait 0.1
                alice crouch
                wait 0.1
                status
                """);

            Assert.Equal(2, Count(output, "alice: stamina 90.00, flashlight 66.67, drone 100.00"));
            Assert.Contains("alice: stamina 80.00, flashlight 83.33, drone 100.00", output);
        }

        [Fact]
        public void BarWidthFollowsTheItemAndBarsPerSquat()
        {
            // The drone has 4 bars: 50 + 25 = 75 for alice. Bob's 2 bars of a 6-bar flashlight: 50
            // + 33.33 = 83.33. Battery sets both items in both games, so the item a player does
            // not hold stays at 50.
            string output = Run("""
                start alice
                start bob
                wait 0.1
                alice hold drone
                bob hold flashlight
                battery drone 50
                battery flashlight 50
                alice crouch
                bob crouch
                wait 0.1
                status
                """, ("bob", "[General]\nBars Per Squat = 2\n"));

            Assert.Contains("alice: stamina 90.00, flashlight 50.00, drone 75.00", output);
            Assert.Contains("bob: stamina 90.00, flashlight 83.33, drone 50.00", output);
        }

        [Fact]
        public void SquatIsSkippedWithoutCost()
        {
            // Empty holds nothing, crate's item has no battery, and full's drone is already at
            // 100. Off is disabled. Tired has 9, under the cost of 10. Spent, allowed to charge
            // without enough stamina, charges 50 to 66.67 and ends at 0, not −6.
            string output = Run("""
                start empty
                start crate
                start full
                start off
                start tired
                start spent
                wait 0.1
                crate hold crate
                full hold drone
                off hold flashlight
                tired hold flashlight
                spent hold flashlight
                battery flashlight 50
                tired stamina 9
                spent stamina 4
                empty crouch
                crate crouch
                full crouch
                off crouch
                tired crouch
                spent crouch
                wait 0.1
                status
                """,
                ("off", "[General]\nEnabled = false\n"),
                ("spent", "[General]\nRequire Enough Stamina = false\n"));

            Assert.Contains("empty: stamina 100.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("crate: stamina 100.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("full: stamina 100.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("off: stamina 100.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("tired: stamina 9.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("spent: stamina 0.00, flashlight 66.67, drone 100.00", output);
        }

        [Fact]
        public void UnloadedPluginNoLongerCharges()
        {
            // Alice's plug-in is destroyed before she crouches, so nothing happens for her. Bob's
            // own copy still charges.
            string output = Run("""
                start alice
                start bob
                wait 0.1
                alice hold flashlight
                bob hold flashlight
                battery flashlight 50
                alice unload
                alice crouch
                bob crouch
                wait 0.1
                status
                """);

            Assert.Contains("alice: stamina 100.00, flashlight 50.00, drone 100.00", output);
            Assert.Contains("bob: stamina 90.00, flashlight 66.67, drone 100.00", output);
        }
    }
}
