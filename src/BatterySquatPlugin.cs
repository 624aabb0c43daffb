/*
 * Adds a stamina-for-charge trade to the game: when the local player starts crouching while
 * holding an item with an ItemBattery, stamina is spent and the battery gains a configurable
 * number of bars. The FixedUpdate postfix detects the crouch and either charges directly, as host
 * or single player, or sends a Photon request that the master client carries out and answers with
 * a receipt. A small handshake runs alongside. The host broadcasts hello events and answers
 * probes, and a guest only acts while a recent hello carries a matching protocol version. Guests
 * spend stamina up front and record it in PendingCharge, which returns it when the host reports no
 * charge or when no receipt arrives in time.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BatterySquat
{
    /// <summary>
    /// Plugin entry point. It owns the configuration, the Harmony patch, the Photon event
    /// subscription and all handshake and charge-request state shared with the patch class.
    /// </summary>
    [BepInPlugin(BatterySquatPlugin.Guid, BatterySquatPlugin.PluginName, BatterySquatPlugin.Version)]
    [BepInProcess("REPO.exe")]
    public class BatterySquatPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.Garranex.batterysquat";
        public const string PluginName = "BatterySquat";
        public const string Version = "1.1.2";

        /// <summary>
        /// A guest compares this with the integer carried in the host's hello, and the host counts
        /// as supporting the mod only when the two are equal.
        /// </summary>
        private const int ProtocolVersion = 1;
        /// <summary>
        /// The host re-sends hello every 2 s. With HelloTimeout at 4.5 s, a guest keeps trusting
        /// the host through two lost hellos, at about 4 s, but not three, at about 6 s.
        /// </summary>
        private const float HelloInterval = 2f;
        private const float ProbeInterval = 3f;
        private const float HelloTimeout = 4.5f;
        /// <summary>
        /// -999 marks "never". The first tick therefore always finds the interval elapsed and sends
        /// at once, and roomEnterStamp uses a negative value to mean "not yet stamped".
        /// </summary>
        private static float lastHelloSent = -999f;
        private static float lastProbeSent = -999f;
        private static float hostHelloStamp = -999f;
        private static float roomEnterStamp = -999f;

        internal static BatterySquatPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        public static ConfigEntry<bool> CfgEnabled;
        public static ConfigEntry<float> CfgStaminaCost;
        public static ConfigEntry<int> CfgBarsPerSquat;
        public static ConfigEntry<bool> CfgRequireEnoughStamina;
        public static ConfigEntry<bool> CfgAllowClientCharge;
        public static ConfigEntry<bool> CfgRequireHostMod;
        public static ConfigEntry<byte> CfgEventCode;
        public static ConfigEntry<bool> CfgVerbose;

        private Harmony harmony;
        private bool eventHooked;
        private static int hostProtocolVersion;
        private static bool warnedMissingHost;

        /// <summary>
        /// Cached result of EffectiveEventCode. Zero means not computed yet, which is possible
        /// because a valid code is at least 1.
        /// </summary>
        private static byte effectiveCode;

        /// <summary>
        /// Host side. Maps a battery's PhotonView ID to the unscaled time of its last charge, used
        /// for the 0.2 s throttle in HandleChargeRequest.
        /// </summary>
        private static readonly Dictionary<int, float> lastChargeTime = new Dictionary<int, float>();

        /// <summary>
        /// Binds every config entry before patching, so the postfix and event handlers never read
        /// an unbound ConfigEntry from these calls onward.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            CfgEnabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "总开关。false 时蹲下不再补充物品电量，也不消耗体力。");
            CfgStaminaCost = Config.Bind(
                "General",
                "Stamina Cost",
                10f,
                new ConfigDescription(
                    "每次下蹲消耗的体力点数（原版体力上限 EnergyStart 为 100）。",
                    new AcceptableValueRange<float>(0f, 100f)));
            CfgBarsPerSquat = Config.Bind(
                "General",
                "Bars Per Squat",
                1,
                new ConfigDescription(
                    "每次下蹲为手持物品补充的电池格数（1 格 = 100 / batteryBars，默认物品 6 格）。",
                    new AcceptableValueRange<int>(1, 6)));
            CfgRequireEnoughStamina = Config.Bind(
                "General",
                "Require Enough Stamina",
                true,
                "true = 体力不足 Stamina Cost 时完全不触发（不充能、不扣体力）；" +
                "false = 有多少扣多少，照样充能。");
            CfgAllowClientCharge = Config.Bind(
                "Multiplayer",
                "Allow Client Charge",
                true,
                "true = 非主机玩家下蹲时通过 Photon 事件请求主机加电；" +
                "false = 只有主机/单人下蹲才生效。");
            CfgRequireHostMod = Config.Bind(
                "Multiplayer",
                "Require Host Installed",
                true,
                "true = 客机必须确认主机也装了本模组才生效（主机没装则客机蹲下不扣体力、不充能）；" +
                "false = 客机无条件生效。");
            // Four consecutive codes are used: base is the request, base+1 the receipt, base+2 the
            // probe, base+3 the hello. EffectiveEventCode checks the value again at runtime.
            CfgEventCode = Config.Bind(
                "Multiplayer",
                "Event Code",
                (byte)140,
                new ConfigDescription(
                    // base+3 < 200：Photon 200~255 保留给系统事件，事件码一旦 >= 200 会被 PUN 直接丢弃，本模组功能全失效。
                    "本模组占用的 Photon 事件码基址，连续占用 EventCode、+1、+2、+3" +
                    "（充能请求 / 充能回执 / 客机探测 / 主机心跳）。" +
                    "有效范围 1~196（base+3 必须 < 200，200 以上为 PUN 保留区，事件会被直接丢弃）；" +
                    "默认 140，请避开 REPO 自身已用的 123/124 及其它联机模组。",
                    new AcceptableValueRange<byte>(1, 196)));
            CfgVerbose = Config.Bind(
                "Advanced",
                "Verbose Log",
                false,
                "输出详细日志，排查触发/充能失败原因时打开。");

            harmony = new Harmony(Guid);
            // Patching and hooking are each wrapped separately, so a failed patch still leaves the
            // Photon hook attempt and the load log in place.
            TryPatch();
            TryHookPhoton();

            Log.LogInfo(
                $"BatterySquat {Version} loaded. cost={CfgStaminaCost.Value} stamina, bars={CfgBarsPerSquat.Value}");
        }

        /// <summary>
        /// PatchAll applies every HarmonyPatch class in this assembly. Here that is only the
        /// PlayerController.FixedUpdate postfix. Failures are logged and not rethrown.
        /// </summary>
        private void TryPatch()
        {
            try
            {
                harmony.PatchAll(typeof(BatterySquatPlugin).Assembly);
                Log.LogInfo("Harmony patched PlayerController.FixedUpdate.");
            }
            catch (Exception ex)
            {
                Log.LogError($"Harmony patch failed: {ex}");
            }
        }

        private void TryHookPhoton()
        {
            // NetworkingClient 可能尚未就绪；这里反复尝试直到挂上。
            if (eventHooked)
            {
                return;
            }

            try
            {
                if (PhotonNetwork.NetworkingClient == null)
                {
                    return;
                }

                // Removing before adding keeps OnEvent subscribed exactly once, even if a previous
                // attempt got partway.
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                eventHooked = true;
                if (CfgVerbose.Value)
                {
                    Log.LogInfo("Photon EventReceived hooked.");
                }
            }
            catch (Exception ex)
            {
                if (CfgVerbose.Value)
                {
                    Log.LogWarning($"Hook photon event failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs each frame. The hook retry returns at once once eventHooked is set, and the
        /// handshake tick also drains expired pending charges.
        /// </summary>
        private void Update()
        {
            TryHookPhoton();
            TickHandshake();
        }

        // 房间语义：
        // - 主机：周期广播 Hello（+3，Receivers.Others），让客机知道本模组；并同时监听 Probe（回填漏掉的情况）。
        // - 客机：未确认主机前周期发 Probe（+2，Receivers.MasterClient）；
        //   进房超过 5s 仍未确认主机就告警；超时未收到回执的预扣体力会被退回。
        private void TickHandshake()
        {
            try
            {
                // Leaving a room clears all handshake stamps, so the next room starts with an
                // immediate hello or probe and a fresh 5 s grace window.
                if (!PhotonNetwork.InRoom)
                {
                    ResetPeerState();
                    return;
                }

                float now = Time.unscaledTime;
                // Host and single player take the same branch. In single player, InRoom is
                // normally false, so this point is reached only in an online room.
                bool isMaster = SemiFunc.IsMasterClientOrSingleplayer();

                if (isMaster)
                {
                    if (now - lastHelloSent >= HelloInterval)
                    {
                        lastHelloSent = now;
                        SendHello();
                    }

                    // A host never warns about a missing host. Clearing the flag lets a guest that
                    // becomes master start clean if it later turns back into a guest.
                    warnedMissingHost = false;
                    return;
                }

                // 客机
                if (roomEnterStamp < 0f)
                {
                    // Stamped only once per room, because ResetPeerState puts it back to -999 only
                    // after leaving.
                    roomEnterStamp = now;
                }

                // If Require Host Installed is off, this is always true. Probing and the
                // missing-host warning are then skipped entirely.
                bool supports = HostSupportsCharge();

                // 还没确认主机 → 周期探测，让主机在迟到期间也能应答
                if (!supports && now - lastProbeSent >= ProbeInterval)
                {
                    lastProbeSent = now;
                    SendProbe();
                }

                // 主机迟到窗口（5s）到期仍没收到 Hello → 判定主机没装
                if (!supports && !warnedMissingHost && now - roomEnterStamp > 5f)
                {
                    warnedMissingHost = true;
                    Log.LogWarning("主机未安装 BatterySquat（或协议版本不符），客机侧本模组不生效。");
                }
                else if (supports && warnedMissingHost)
                {
                    // 刚确认到主机 Hello，之前误判的不再告警
                    warnedMissingHost = false;
                    Log.LogInfo("已与主机建立握手，客机侧本模组生效。");
                }

                // 回退所有超时未收到回执的体力
                float refunded = PendingCharge.Expire();
                // Expire has already removed the expired entries, so each pre-paid cost is
                // refunded once, here. A later receipt for the same view then finds nothing to
                // take.
                if (refunded > 0f)
                {
                    RefundStamina(refunded);
                }
            }
            catch (Exception ex)
            {
                if (CfgVerbose.Value)
                {
                    Log.LogWarning($"TickHandshake error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Resets only the handshake state. PendingCharge entries and the charge throttle table are
        /// left as they are.
        /// </summary>
        private void ResetPeerState()
        {
            lastHelloSent = -999f;
            lastProbeSent = -999f;
            hostHelloStamp = -999f;
            roomEnterStamp = -999f;
            hostProtocolVersion = 0;
            warnedMissingHost = false;
        }

        // 200~255 是 Photon/PUN 保留区，事件在 PUN 层被直接丢弃；
        // REPO 自身已经占用 123、124，所以四连区间必须 base+3 < 200 且避开 123/124，否则回退到 140。
        internal static byte EffectiveEventCode()
        {
            // The config value is checked once and cached for the rest of the process. Later edits
            // to Event Code need a restart, as the warning text says.
            if (effectiveCode != 0)
            {
                return effectiveCode;
            }

            int raw = CfgEventCode.Value;
            // Example: a base of 196 uses 196 to 199 and passes, while 197 would reach 200 and
            // fall back to 140.
            bool illegal = raw < 1 || raw + 3 >= 200;
            // Example: a base of 121 covers 121 to 124 and overlaps. A base of 120 covers 120 to
            // 123 and also overlaps. A base of 125 passes.
            bool overlaps = raw <= 124 && raw + 3 >= 123; // 四连区间需避开 123/124
            if (illegal || overlaps)
            {
                Log.LogWarning(
                    $"[BatterySquat] Multiplayer/Event Code = {raw} 非法或与保留事件码冲突" +
                    "（要求 base+3 < 200，且四连区间避开 REPO 自身的 123/124）。" +
                    "已自动回退为 140，请修正 config 后重启游戏。");
                effectiveCode = 140;
            }
            else
            {
                effectiveCode = (byte)raw;
            }

            if (CfgVerbose.Value)
            {
                Log.LogInfo($"[BatterySquat] 实际使用事件码 {effectiveCode}~{effectiveCode + 3}（请求 / 回执 / 探测 / 心跳）。");
            }

            return effectiveCode;
        }

        /// <summary>
        /// Sends the protocol version to every other player. It is called both on the 2 s timer and
        /// in reply to each probe.
        /// </summary>
        private static void SendHello()
        {
            object[] payload = { ProtocolVersion };
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent((byte)(EffectiveEventCode() + 3), payload, opts, SendOptions.SendReliable);
        }

        /// <summary>
        /// Sent only to the master client, which replies with a hello. This lets a guest learn of
        /// the host sooner than the next timed broadcast.
        /// </summary>
        private static void SendProbe()
        {
            object[] payload = { ProtocolVersion };
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent((byte)(EffectiveEventCode() + 2), payload, opts, SendOptions.SendReliable);
            if (CfgVerbose.Value)
            {
                Log.LogInfo("Probe host for BatterySquat presence.");
            }
        }

        /// <summary>
        /// Gatekeeper used both before spending stamina and before raising a request. Only a guest
        /// in a room with Require Host Installed on can get false.
        /// </summary>
        internal static bool HostSupportsCharge()
        {
            if (!CfgRequireHostMod.Value)
            {
                return true;
            }

            if (!PhotonNetwork.InRoom)
            {
                return true; // 离线不拦截（单机不存在远程主机）
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                return true; // 客机侧判断；主机永远放行
            }

            // A stale hello means no host support, even if the stored version still matches.
            if (Time.unscaledTime - hostHelloStamp > HelloTimeout)
            {
                return false;
            }

            return hostProtocolVersion == ProtocolVersion;
        }

        /// <summary>
        /// Unsubscribes from Photon events and removes this plugin's Harmony patches. Both steps
        /// swallow exceptions so that teardown continues.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (eventHooked && PhotonNetwork.NetworkingClient != null)
                {
                    PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                }
            }
            catch (Exception)
            {
            }

            eventHooked = false;

            try
            {
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Single dispatcher for all four event codes. Codes outside the four-code block fall
        /// through untouched, so other game events pass unaffected.
        /// </summary>
        private static void OnEvent(EventData photonEvent)
        {
            try
            {
                if (photonEvent == null)
                {
                    return;
                }

                // Recomputed per event from the cached base. The byte casts cannot wrap, because
                // the base is at most 196.
                byte baseCode = EffectiveEventCode();
                byte receiptCode = (byte)(baseCode + 1);
                byte probeCode = (byte)(baseCode + 2);
                byte helloCode = (byte)(baseCode + 3);

                if (photonEvent.Code == baseCode)
                {
                    HandleChargeRequest(photonEvent);
                }
                else if (photonEvent.Code == receiptCode)
                {
                    HandleChargeReceipt(photonEvent);
                }
                else if (photonEvent.Code == probeCode)
                {
                    HandleHostProbe(photonEvent);
                }
                else if (photonEvent.Code == helloCode)
                {
                    HandleHostHello(photonEvent);
                }
            }
            catch (Exception ex)
            {
                if (CfgVerbose.Value)
                {
                    Log.LogWarning($"OnEvent error: {ex.Message}");
                }
            }
        }

        // 客机发来的问询：主机回一条 Hello。
        private static void HandleHostProbe(EventData photonEvent)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            SendHello();
        }

        // 主机宣告本模组的存在：客机据此判断 HostSupportsCharge()。
        private static void HandleHostHello(EventData photonEvent)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // A missing, short or non-numeric payload leaves the version at 0. That never equals
            // ProtocolVersion, so such a hello still refreshes the stamp but grants no support.
            int peerVersion = 0;
            object[] hello = photonEvent.CustomData as object[];
            if (hello != null && hello.Length >= 1)
            {
                try
                {
                    peerVersion = Convert.ToInt32(hello[0]);
                }
                catch (Exception)
                {
                    peerVersion = 0;
                }
            }

            hostProtocolVersion = peerVersion;
            hostHelloStamp = Time.unscaledTime;
            if (CfgVerbose.Value)
            {
                Log.LogInfo($"Host hello received, protocol={peerVersion}");
            }
        }

        /// <summary>
        /// Host side of a guest's squat. Every path that reaches the battery lookup sends a receipt
        /// back to the sender, with 0 when nothing was charged, so the guest can refund.
        /// </summary>
        private static void HandleChargeRequest(EventData photonEvent)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return; // 只有主机算电
            }

            object[] payload = photonEvent.CustomData as object[];
            if (payload == null || payload.Length < 1)
            {
                return;
            }

            // The payload carries only the battery's PhotonView ID. The host finds the battery
            // itself and applies its own Bars Per Squat value, not the guest's.
            int viewID = Convert.ToInt32(payload[0]);
            int sender = photonEvent.Sender;

            PhotonView view = PhotonView.Find(viewID);
            if (view == null)
            {
                ReplyCharge(viewID, 0f, sender);
                return;
            }

            ItemBattery battery = view.GetComponentInChildren<ItemBattery>(true);
            // Batteries at 99.999 or above count as full, which matches the local check in the
            // postfix.
            if (battery == null || battery.batteryLife >= 99.999f)
            {
                ReplyCharge(viewID, 0f, sender);
                return;
            }

            // 节流：同一电池 0.2s 内只充一次
            float now = Time.unscaledTime;
            // Example: a second request for the same view 0.1 s after the first gets a zero
            // receipt, while one 0.25 s later is charged.
            if (lastChargeTime.TryGetValue(viewID, out float last) && now - last < 0.2f)
            {
                ReplyCharge(viewID, 0f, sender);
                return;
            }

            lastChargeTime[viewID] = now;

            // Example: a battery with 6 bars and Bars Per Squat at 2 gives 100 / 6 × 2 ≈ 33.3
            // charge. A batteryBars value of 0 is clamped to 1, giving 100 per bar.
            float barWidth = 100f / Mathf.Max(1, battery.batteryBars);
            float amount = barWidth * Mathf.Max(1, CfgBarsPerSquat.Value);
            float charged = battery.ReceiveCharge(amount);

            if (CfgVerbose.Value)
            {
                Log.LogInfo($"Charge request viewID={viewID} charged={charged}");
            }

            ReplyCharge(viewID, charged, sender);
        }

        /// <summary>
        /// Receipt payload is { viewID, charged }, which is the shape HandleChargeReceipt reads.
        /// </summary>
        private static void ReplyCharge(int viewID, float charged, int targetActor)
        {
            object[] payload = { viewID, charged };
            var opts = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.Others
            };
            // The request's sender becomes the target actor. Without a positive actor number, the
            // receipt goes to every other player.
            if (targetActor > 0)
            {
                opts.TargetActors = new[] { targetActor };
            }

            PhotonNetwork.RaiseEvent((byte)(EffectiveEventCode() + 1), payload, opts, SendOptions.SendReliable);
        }

        // 回执形状是 { viewID, charged }：charged ≈ 0 才算"没充上"，退回预扣的体力；
        // 充上了则清掉待回执记录，体力保留。
        private static void HandleChargeReceipt(EventData photonEvent)
        {
            // Only guests act on receipts. A receipt is matched to its pending stamina purely by
            // view ID.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            object[] payload = photonEvent.CustomData as object[];
            if (payload == null || payload.Length < 2)
            {
                return;
            }

            int viewID = Convert.ToInt32(payload[0]);
            float charged = Convert.ToSingle(payload[1]);
            // Values of 0.001 or below count as no charge, so a zero receipt, such as one for a
            // full or throttled battery, returns the pre-paid stamina.
            if (charged <= 0.001f)
            {
                float refund = PendingCharge.Take(viewID);
                if (refund > 0f)
                {
                    RefundStamina(refund);
                }
            }
            else
            {
                // Success discards the pending entry, keeping the stamina already spent, so that
                // Expire will not refund it later.
                PendingCharge.Take(viewID);
            }
        }

        private static void RefundStamina(float amount)
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null)
            {
                return;
            }

            // Example: with EnergyStart 100, current 95 and a refund of 10, stamina is capped at
            // 100 rather than 105.
            pc.EnergyCurrent = Mathf.Min(pc.EnergyStart, pc.EnergyCurrent + amount);
            if (CfgVerbose.Value)
            {
                Log.LogInfo($"Stamina refunded: {amount}");
            }
        }

        // 客机侧：发出跨网请求并登记待扣体力
        internal static void RaiseChargeRequest(ItemBattery battery, float staminaCost)
        {
            // Called by the postfix after it has already spent the stamina. These checks repeat
            // the postfix's own, so an early return here leaves that stamina unrecorded.
            if (!CfgAllowClientCharge.Value || battery == null)
            {
                return;
            }

            if (!HostSupportsCharge())
            {
                return; // 主机没装模组：别发事件（保险）
            }

            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            PhotonView view = battery.GetComponent<PhotonView>();
            if (view == null)
            {
                return;
            }

            // Recorded before the event is raised, so that a receipt arriving quickly still finds
            // the entry to settle.
            PendingCharge.Set(view.ViewID, staminaCost);

            object[] payload = { view.ViewID };
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
            PhotonNetwork.RaiseEvent(EffectiveEventCode(), payload, opts, SendOptions.SendReliable);
        }

        /// <summary>
        /// Log helper that writes only when Verbose Log is on.
        /// </summary>
        internal static void Verbose(string msg)
        {
            if (CfgVerbose.Value)
            {
                Log.LogInfo(msg);
            }
        }
    }

    // 记录客机侧已预扣的体力，等主机回执：1.5s 内没回执就退回。
    internal static class PendingCharge
    {
        /// <summary>
        /// The timeout of 1.5 s applies in Expire, and the 2 s limit in Take applies to receipts
        /// for entries still present.
        /// </summary>
        private const float TimeoutSeconds = 1.5f;

        private struct Entry
        {
            internal float Cost;
            internal float Stamp;
        }

        /// <summary>
        /// Keyed by battery PhotonView ID. It holds at most one outstanding cost per battery.
        /// </summary>
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

        /// <summary>
        /// Overwrites any existing entry for the same ID, so a second squat on the same battery
        /// before a receipt replaces the earlier cost and timestamp.
        /// </summary>
        internal static void Set(int id, float value)
        {
            // ID 0 is skipped, so nothing is stored or refunded for it.
            if (id == 0)
            {
                return;
            }

            entries[id] = new Entry { Cost = value, Stamp = Time.unscaledTime };
        }

        /// <summary>
        /// Removes the entry and returns its cost, or 0 when there is no entry. The caller refunds
        /// only a positive result.
        /// </summary>
        internal static float Take(int id)
        {
            if (id == 0)
            {
                return 0f;
            }

            if (!entries.TryGetValue(id, out Entry e))
            {
                return 0f;
            }

            entries.Remove(id);
            // Entries older than 2 s yield 0 here, even though they are removed.
            if (Time.unscaledTime - e.Stamp > 2f)
            {
                return 0f; // 之前已退过
            }

            return e.Cost;
        }

        /// <summary>
        /// Sums and removes every entry older than 1.5 s. Example: costs of 10 and 5 both pending
        /// for 1.6 s return 15 and leave the dictionary empty.
        /// </summary>
        internal static float Expire()
        {
            if (entries.Count == 0)
            {
                return 0f;
            }

            float now = Time.unscaledTime;
            float refunded = 0f;
            List<int> expired = null;
            // Keys are gathered first and removed after the loop, because removing from a
            // Dictionary during foreach would throw.
            foreach (KeyValuePair<int, Entry> kv in entries)
            {
                if (now - kv.Value.Stamp > TimeoutSeconds)
                {
                    refunded += kv.Value.Cost;
                    (expired ?? (expired = new List<int>())).Add(kv.Key);
                }
            }

            if (expired != null)
            {
                for (int i = 0; i < expired.Count; i++)
                {
                    entries.Remove(expired[i]);
                }
            }

            return refunded;
        }
    }

    /// <summary>
    /// Runs after every PlayerController.FixedUpdate. It fires at most once per crouch press, on
    /// the frame crouching turns on.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class PatchPlayerControllerFixedUpdate
    {
        /// <summary>
        /// Reflection handles for non-public game fields. If a field is not found, the handle is
        /// null and the helpers below fall back or return null.
        /// </summary>
        private static readonly FieldInfo FI_IsLocal =
            AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        private static readonly FieldInfo FI_Grabbed =
            AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");

        /// <summary>
        /// Both fields are static, so crouch state is tracked for one local avatar at a time.
        /// </summary>
        private static bool prevCrouching;
        private static PlayerAvatar lastAvatar;

        /// <summary>
        /// Order matters. The crouch edge is recorded before any config or stamina check, so
        /// turning the mod on while already crouched does not fire until the next fresh crouch.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerController __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                PlayerAvatar avatar = __instance.playerAvatarScript;
                if (avatar == null)
                {
                    return;
                }

                // 只处理本地玩家，避免别人下蹲也触发
                if (!IsLocal(avatar))
                {
                    return;
                }

                // 换玩家/头像时重置跳变状态，避免切换瞬间误触发
                if (!ReferenceEquals(avatar, lastAvatar))
                {
                    // The first frame for a new avatar only records its crouch state. A player
                    // spawning already crouched therefore does not count as a squat.
                    lastAvatar = avatar;
                    prevCrouching = __instance.Crouching;
                    return;
                }

                bool crouching = __instance.Crouching;
                // Rising edge only. Example: the frame sequence false, true, true, false, true
                // fires on the second and fifth frames.
                bool risingEdge = crouching && !prevCrouching;
                prevCrouching = crouching;

                if (!risingEdge)
                {
                    return;
                }

                if (!BatterySquatPlugin.CfgEnabled.Value)
                {
                    return;
                }

                if (!BatterySquatPlugin.HostSupportsCharge())
                {
                    // 主机没装模组：直接不扣体力、不充能，避免"扣了体力却没充上"。
                    BatterySquatPlugin.Verbose("Host is not running BatterySquat, skipped (no stamina cost).");
                    return;
                }

                // A guest with Allow Client Charge off sends no request, so it pays nothing either.
                if (!BatterySquatPlugin.CfgAllowClientCharge.Value && !SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                // A negative cost is clamped to 0 and a bar count below 1 to 1, guarding against
                // config values outside the declared ranges.
                float staminaCost = Mathf.Max(0f, BatterySquatPlugin.CfgStaminaCost.Value);
                int barsPerSquat = Mathf.Max(1, BatterySquatPlugin.CfgBarsPerSquat.Value);

                PhysGrabber grabber = avatar.physGrabber;
                if (grabber == null)
                {
                    return;
                }

                // No held object, or an unreadable grabber field, ends the squat before any
                // stamina is spent.
                PhysGrabObject grabbed = GetGrabbed(grabber);
                if (grabbed == null)
                {
                    return;
                }

                // Also searches inactive children, which matches the host-side lookup in
                // HandleChargeRequest.
                ItemBattery battery = grabbed.GetComponentInChildren<ItemBattery>(true);
                if (battery == null)
                {
                    return; // 手持物品不含电池则不触发
                }

                if (battery.batteryLife >= 99.999f)
                {
                    return; // 已满电
                }

                float stamina = __instance.EnergyCurrent;
                // With Require Enough Stamina off, a shortfall continues and costThisTime below
                // takes only what remains.
                if (stamina < staminaCost && BatterySquatPlugin.CfgRequireEnoughStamina.Value)
                {
                    BatterySquatPlugin.Verbose(
                        $"Not enough stamina ({stamina} < {staminaCost}), skipped.");
                    return;
                }

                // 按"格"补充电量：物品原版 1 格 = 100 / batteryBars。
                float barWidth = 100f / Mathf.Max(1, battery.batteryBars);
                // Example: 6 bars and Bars Per Squat at 1 gives about 16.7. A guest's figure is
                // never sent, because the host recomputes it.
                float amount = barWidth * barsPerSquat;
                // Example: cost 10 with 4 stamina left gives 4, so the player drops to 0 and 4 is
                // recorded for a possible refund.
                float costThisTime = Mathf.Min(staminaCost, __instance.EnergyCurrent);
                __instance.EnergyCurrent = Mathf.Max(0f, __instance.EnergyCurrent - costThisTime);

                // The host or single player charges locally at once. A guest has already paid and
                // relies on the receipt or the timeout to settle the stamina.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    float charged = battery.ReceiveCharge(amount);
                    BatterySquatPlugin.Verbose(
                        $"Squat charge: item={battery.name} charged={charged} staminaCost={costThisTime}");
                }
                else
                {
                    BatterySquatPlugin.RaiseChargeRequest(battery, costThisTime);
                    BatterySquatPlugin.Verbose(
                        $"Squat charge request sent: item={battery.name} staminaCost={costThisTime}");
                }
            }
            catch (Exception ex)
            {
                // CfgVerbose is null-checked here because this can run before Awake has bound the
                // configuration.
                if (BatterySquatPlugin.CfgVerbose != null && BatterySquatPlugin.CfgVerbose.Value)
                {
                    BatterySquatPlugin.Log.LogWarning($"FixedUpdate patch error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reads the avatar's own isLocal field when reflection finds a bool there. Otherwise it
        /// treats only PlayerAvatar.instance as local.
        /// </summary>
        private static bool IsLocal(PlayerAvatar avatar)
        {
            if (FI_IsLocal != null)
            {
                try
                {
                    object v = FI_IsLocal.GetValue(avatar);
                    if (v is bool)
                    {
                        return (bool)v;
                    }
                }
                catch (Exception)
                {
                }
            }

            return ReferenceEquals(avatar, PlayerAvatar.instance);
        }

        /// <summary>
        /// Returns whatever the grabber currently holds, or null when nothing is held, the field is
        /// missing, or the value is not a PhysGrabObject.
        /// </summary>
        private static PhysGrabObject GetGrabbed(PhysGrabber grabber)
        {
            if (FI_Grabbed == null)
            {
                return null;
            }

            try
            {
                return FI_Grabbed.GetValue(grabber) as PhysGrabObject;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
