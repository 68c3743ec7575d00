/*
 * Lets the server set how long players must rest before they get Rested and how far the comfort
 * search reaches, and whether the Rested timer pauses while resting, then pushes these values to
 * clients. Update runs every half second. It applies config reloads queued by a file watcher,
 * resets network state when the session or server role changes, then runs either ServerTick or
 * ClientTick. The server numbers each change of settings as a revision, and it disconnects clients
 * that have not acknowledged the current revision before their deadline. The three Harmony patches
 * read the effective values through the static instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RestConfiguration {
    [BepInPlugin(PluginId,"Rest Configuration","0.1.0")]
    public sealed class Plugin:BaseUnityPlugin {
        public const string PluginId="local.restconfiguration";
        /// <summary>
        /// RpcName and Protocol together define the message format. Message 0 is a hello (8 bytes),
        /// message 1 carries settings (21 bytes) and message 2 is an acknowledgement (12 bytes).
        /// </summary>
        const string RpcName="RestConfiguration_Config_v1";
        const int Protocol=1;
        /// <summary>
        /// Serves as the upper limit for the delay and also as the timeout for both sides of the
        /// handshake.
        /// </summary>
        const float GraceSeconds=30f;
        static Plugin instance;
        /// <summary>
        /// Used only on the server, to track each client connection with its handshake state, keyed
        /// by the connection's RPC object.
        /// </summary>
        readonly Dictionary<ZRpc,Peer> peers=new Dictionary<ZRpc,Peer>();
        ConfigEntry<bool> pauseSetting;
        ConfigEntry<float> delaySetting;
        ConfigEntry<float> rangeSetting;
        Harmony harmony;
        ZNet session;ZRpc serverRpc;
        bool pauseTimer,received,wasServer;
        /// <summary>
        /// These are the effective values that the patches read. The defaults 20 and 1 match the
        /// config defaults and are restored whenever no server settings apply.
        /// </summary>
        float restDelay=20f,comfortRange=1f,nextTick,nextHello,connectedAt;
        /// <summary>
        /// On the server this is the number of the last published revision, so 0 means nothing has
        /// been published yet. On a client it is the last revision applied.
        /// </summary>
        int revision;
        FileSystemWatcher configWatcher;
        bool configReloadPending;
        float configReloadAfter;
        int configReloadRetries;

        /// <summary>
        /// Both checks match the AcceptableValueRange bounds, and they apply to the local config
        /// and to incoming packets alike.
        /// </summary>
        static bool ValidDelay(float value){return value>=0f&&value<=GraceSeconds;}
        static bool ValidRange(float value){return value>=1f&&value<=5f;}

        void Awake(){
            instance=this;
            delaySetting=Config.Bind("Server","RestingSeconds",20f,new ConfigDescription(
                "Continuous seconds Resting before receiving Rested. Server enforced; updates live.",
                new AcceptableValueRange<float>(0f,GraceSeconds)));
            rangeSetting=Config.Bind("Server","ComfortRangeMultiplier",1f,new ConfigDescription(
                "Comfort furniture search radius multiplier (vanilla radius: 10 metres). Server enforced; updates live.",
                new AcceptableValueRange<float>(1f,5f)));
            pauseSetting=Config.Bind("Server","PauseRestedWhileResting",false,
                "Pause the Rested countdown whenever Resting, including at lower comfort. Server enforced; updates live.");
            // Saving writes the file out with its defaults, so the watcher has a real file to
            // observe.
            Config.Save();
            harmony=new Harmony(PluginId);
            // A transpiler throws when its target code does not match. Any patches already applied
            // are then removed and the instance is cleared, so no half-patched state remains.
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch { harmony.UnpatchSelf();instance=null;throw; }
            StartConfigWatcher();
            Logger.LogInfo("Rest Configuration loaded. Server config: "+Config.ConfigFilePath);
        }

        void Update(){
            if(Time.realtimeSinceStartup<nextTick)return;nextTick=Time.realtimeSinceStartup+0.5f;
            try {
                ReloadConfig();
                var net=ZNet.instance;bool server=net!=null&&net.IsServer();
                // A new ZNet instance or a change of role drops every peer and RPC registration
                // and restores the defaults. ClearNetwork also zeroes revision, so a new server
                // publishes again.
                if(session!=net||wasServer!=server){ClearNetwork();session=net;wasServer=server;SetEffective(false,20f,1f);}
                if(net!=null){if(server)ServerTick(net);else ClientTick(net);}
            } catch(Exception e){Logger.LogError("Rest Configuration update: "+e);}
        }

        void ReloadConfig(){
            // Reloads are debounced: nothing happens until the delay set by QueueConfigReload or
            // RetryConfigReload has passed.
            if(!configReloadPending||Time.realtimeSinceStartup<configReloadAfter)return;
            configReloadPending=false;
            try {
                // A missing file is turned into an IOException so it follows the same retry path
                // as a locked file.
                if(!File.Exists(Config.ConfigFilePath))throw new IOException("Config temporarily missing.");
                Config.Reload();
                Logger.LogInfo("Config reloaded. Multiplayer clients use server rest settings.");
            }catch(IOException error){RetryConfigReload(error);}
            catch(UnauthorizedAccessException error){RetryConfigReload(error);}
        }

        void StartConfigWatcher(){
            if(configWatcher!=null)configWatcher.Dispose();
            // Events are dispatched through the BepInEx synchronizing object, so the handlers
            // touch plugin fields through that rather than through the watcher's own threads.
            configWatcher=new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath),Path.GetFileName(Config.ConfigFilePath)){
                NotifyFilter=NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite,
                SynchronizingObject=ThreadingHelper.SynchronizingObject
            };
            configWatcher.Changed+=ConfigFileChanged;
            configWatcher.Created+=ConfigFileChanged;
            configWatcher.Renamed+=ConfigFileChanged;
            configWatcher.Error+=ConfigWatchFailed;
            // The initial queued reload picks up any edit made before the watcher started.
            configWatcher.EnableRaisingEvents=true;QueueConfigReload();
        }

        void ConfigFileChanged(object sender,FileSystemEventArgs args){
            // The sender check ignores events from a watcher that has been replaced and disposed.
            if(sender==configWatcher)QueueConfigReload();
        }

        void QueueConfigReload(){
            configReloadPending=true;
            configReloadAfter=Time.realtimeSinceStartup+0.25f;
            // Each new file event gives the reload a fresh set of retries.
            configReloadRetries=0;
        }

        void ConfigWatchFailed(object sender,ErrorEventArgs args){
            if(sender!=configWatcher)return;
            Logger.LogWarning("Config watcher error; restarting: "+args.GetException().Message);
            StartConfigWatcher();
        }

        void RetryConfigReload(Exception error){
            // Up to five retries are made, half a second apart. After the sixth failure no reload
            // is queued again until the next file event.
            if(++configReloadRetries<=5){configReloadPending=true;configReloadAfter=Time.realtimeSinceStartup+0.5f;return;}
            Logger.LogWarning("Config reload failed; save again to retry: "+error.Message);
        }

        void SetEffective(bool pause,float delay,float range){pauseTimer=pause;restDelay=delay;comfortRange=range;}

        void ServerTick(ZNet net){
            float delay=delaySetting.Value,range=rangeSetting.Value;
            // Invalid values leave the previous settings in force. The revision==0 test forces the
            // first publication even when the values equal the defaults.
            if(ValidDelay(delay)&&ValidRange(range)&&
               (pauseTimer!=pauseSetting.Value||restDelay!=delay||comfortRange!=range||revision==0)){
                SetEffective(pauseSetting.Value,delay,range);revision++;
                foreach(Peer p in peers.Values){
                    // Only peers that acknowledged the previous revision get a fresh 30-second
                    // deadline. For example, a peer that acked revision 3 gets a new deadline when
                    // revision 4 is published, while a peer still unacknowledged keeps its earlier
                    // deadline.
                    if(p.Ack==revision-1)p.Deadline=Time.realtimeSinceStartup+GraceSeconds;
                    // Peers that have not said hello receive the settings later, in reply to their
                    // hello.
                    if(p.Hello)SendSettings(p.Net.m_rpc);
                }
                Logger.LogInfo("Server settings revision "+revision+": pause="+pauseTimer+
                    ", delay="+restDelay+", range="+comfortRange);
            }
            // The peer list is copied with ToArray before the loop. A ready client is registered
            // once, and its deadline starts counting from the moment it is first seen.
            foreach(ZNetPeer peer in net.GetPeers().ToArray()){
              if(peer.IsReady()&&!peer.m_server&&!peers.ContainsKey(peer.m_rpc)){
                peers.Add(peer.m_rpc,new Peer{
                    Net=peer,Deadline=Time.realtimeSinceStartup+GraceSeconds});
                peer.m_rpc.Register<ZPackage>(RpcName,ReceiveServer);
              }
            }
            // The loop walks a copy because it removes entries. Peers that have left are
            // unregistered, and peers that have not acknowledged the current revision past their
            // deadline are disconnected.
            foreach(var item in new List<KeyValuePair<ZRpc,Peer>>(peers)){
                if(!net.GetPeers().Contains(item.Value.Net)){
                    item.Key.Unregister(RpcName);peers.Remove(item.Key);continue;
                }
                if(item.Value.Ack!=revision&&Time.realtimeSinceStartup>item.Value.Deadline){
                    Logger.LogWarning("Disconnecting "+item.Value.Net.m_playerName+
                        ": compatible Rest Configuration config acknowledgement missing.");
                    net.Disconnect(item.Value.Net);peers.Remove(item.Key);
                }
            }
        }

        void ClientTick(ZNet net){
            var server=net.GetServerPeer();
            // While there is no ready server connection, the client runs on defaults and drops its
            // handler.
            if(server==null||!server.IsReady()){
                if(serverRpc!=null){serverRpc.Unregister(RpcName);serverRpc=null;}
                received=false;SetEffective(false,20f,1f);return;
            }
            if(serverRpc!=server.m_rpc){
                if(serverRpc!=null)serverRpc.Unregister(RpcName);
                serverRpc=server.m_rpc;received=false;
                // A new server connection resets revision to 0, so whatever revision the server
                // sends (1 or higher) is accepted.
                revision=0;connectedAt=Time.realtimeSinceStartup;nextHello=0f;
                SetEffective(false,20f,1f);
                serverRpc.Register<ZPackage>(RpcName,ReceiveClient);
            }
            if(!received&&Time.realtimeSinceStartup>=nextHello){
                nextHello=Time.realtimeSinceStartup+2f;
                // Hellos repeat every two seconds until settings arrive.
                var package=new ZPackage();package.Write(0);package.Write(Protocol);Send(serverRpc,package);
            }
            if(!received&&Time.realtimeSinceStartup>connectedAt+GraceSeconds){
                Logger.LogError("Server did not supply compatible Rest Configuration settings; disconnecting.");
                net.Disconnect(server);
            }
        }

        static void Send(ZRpc rpc,ZPackage package){rpc.Invoke(RpcName,package);}

        void SendSettings(ZRpc rpc){
            var p=new ZPackage();
            // The settings layout is two ints, then an int revision, a bool and two floats:
            // 4+4+4+1+4+4 = 21 bytes, which matches the size check in ReceiveClient.
            p.Write(1);p.Write(Protocol);p.Write(revision);p.Write(pauseTimer);p.Write(restDelay);p.Write(comfortRange);
            Send(rpc,p);
        }

        void ReceiveServer(ZRpc rpc,ZPackage package){
            // Packets are dropped unless this instance is the server and the connection is one it
            // tracks.
            Peer peer;if(session==null||!session.IsServer()||!peers.TryGetValue(rpc,out peer))return;
            try {
                // The size is checked before any read, and each message type is accepted only with
                // its own size.
                if(package.Size()!=8&&package.Size()!=12)return;
                int message=package.ReadInt();int version=package.ReadInt();
                if(version!=Protocol)return;
                if(message==0&&package.Size()==8){
                    peer.Hello=true;
                    SendSettings(rpc);
                } else if(message==2&&package.Size()==12&&peer.Hello){
                    int applied=package.ReadInt();
                    if(applied==revision)peer.Ack=applied;
                }
            } catch(Exception e){Logger.LogWarning("Invalid config handshake: "+e.Message);}
        }

        void ReceiveClient(ZRpc rpc,ZPackage package){
            if(session==null||session.IsServer()||rpc!=serverRpc)return;
            try {
                if(package.Size()!=21||package.ReadInt()!=1||package.ReadInt()!=Protocol)return;
                int next=package.ReadInt();bool pause=package.ReadBool();float delay=package.ReadSingle();float range=package.ReadSingle();
                // Older revisions are rejected, while an equal one is applied and acknowledged
                // again. That happens when repeated hellos lead the server to resend the same
                // revision.
                if(!ValidDelay(delay)||!ValidRange(range)||next<1||next<revision)return;
                SetEffective(pause,delay,range);revision=next;received=true;
                var reply=new ZPackage();reply.Write(2);reply.Write(Protocol);reply.Write(revision);Send(rpc,reply);
            } catch(Exception e){Logger.LogWarning("Invalid server config: "+e.Message);}
        }

        /// <summary>
        /// Only the network state is reset here. Callers restore the default values themselves.
        /// </summary>
        void ClearNetwork(){
            foreach(ZRpc rpc in peers.Keys)rpc.Unregister(RpcName);
            peers.Clear();if(serverRpc!=null)serverRpc.Unregister(RpcName);
            serverRpc=null;received=false;revision=0;
        }

        void OnDestroy(){
            if(configWatcher!=null){configWatcher.Dispose();configWatcher=null;}
            ClearNetwork();if(harmony!=null)harmony.UnpatchSelf();instance=null;
        }

        /// <summary>
        /// Only the comfort effect whose status effect is named Rested gets the configured delay.
        /// Every other effect keeps its own m_delay.
        /// </summary>
        static float Delay(SE_Cozy effect){return instance!=null&&effect.m_statusEffect=="Rested"?instance.restDelay:effect.m_delay;}
        /// <summary>
        /// For example, a multiplier of 2.5 gives a radius of 25 metres.
        /// </summary>
        static float Radius(){return 10f*(instance!=null?instance.comfortRange:1f);}

        [HarmonyPatch(typeof(SE_Cozy),"UpdateStatusEffect")]
        static class RestDelayPatch {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
                int replaced=0;
                var field=AccessTools.Field(typeof(SE_Cozy),"m_delay");
                foreach(var instruction in instructions){
                    var replacement=new CodeInstruction(instruction);
                    // The SE_Cozy reference that ldfld would consume becomes the argument to
                    // Delay, so the stack keeps the same shape.
                    if(replacement.opcode==OpCodes.Ldfld&&Equals(replacement.operand,field)){
                        replacement.opcode=OpCodes.Call;
                        replacement.operand=AccessTools.Method(typeof(Plugin),nameof(Delay));
                        replaced++;
                    }
                    yield return replacement;
                }
                // Exactly one replacement is required. Any other count throws, and Awake then
                // undoes the patching.
                if(replaced!=1)throw new InvalidOperationException("Resting delay field read changed.");
            }
        }

        [HarmonyPatch(typeof(SE_Rested),"GetNearbyComfortPieces")]
        static class ComfortRangePatch {
            [HarmonyTranspiler]
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
                int replaced=0;
                foreach(var instruction in instructions){
                    var replacement=new CodeInstruction(instruction);
                    // The ldc.r4 10 is replaced by a parameterless call that pushes a float in its
                    // place.
                    if(replacement.opcode==OpCodes.Ldc_R4&&Equals(replacement.operand,10f)){
                        replacement.opcode=OpCodes.Call;
                        replacement.operand=AccessTools.Method(typeof(Plugin),nameof(Radius));
                        replaced++;
                    }
                    yield return replacement;
                }
                if(replaced!=1)throw new InvalidOperationException("Comfort radius constant changed.");
            }
        }

        [HarmonyPatch(typeof(StatusEffect),nameof(StatusEffect.UpdateStatusEffect))]
        static class RestedTimerPatch {
            [HarmonyPrefix]
            static void Prefix(StatusEffect __instance,Character ___m_character,float ___m_time,out float __state){
                __state=-1f;
                if(instance!=null&&instance.pauseTimer&&__instance is SE_Rested&&___m_character is Player&&
                   ___m_character.GetSEMan().HaveStatusEffect("Resting".GetStableHashCode()))
                    __state=___m_time;
            }
            [HarmonyPostfix]
            static void Postfix(ref float ___m_time,float __state){if(__state>=0f)___m_time=__state;}
        }

        /// <summary>
        /// Ack starts at -1, which never equals a published revision, since those start at 1.
        /// </summary>
        sealed class Peer {public ZNetPeer Net;public bool Hello;public float Deadline;public int Ack=-1;}
    }
}
