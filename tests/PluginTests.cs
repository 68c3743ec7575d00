// The plugin's jobs, each through the example's Game as the host joins it, with the clock set rather than
// waited for; a test plays the other game over the game's own network stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HarmonyLib;
using RestConfiguration;
using UnityEngine;
using Xunit;

[assembly:CollectionBehavior(DisableTestParallelization=true)]

/// <summary>
/// Tests run one at a time, as set for the assembly, because Time, ZNet.instance, Piece.placed,
/// console output, the current directory and Harmony's patches are all process-wide.
/// </summary>
public sealed class PluginTests:IDisposable {
    const string Rpc="RestConfiguration_Config_v1";
    readonly StringWriter output=new StringWriter();
    readonly int port;

    public PluginTests(){
        // A fresh temporary directory becomes the current one, so the plugin's relative config
        // path lands there, and console output is captured for the log assertions.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);Console.SetOut(output);
        // Binding port 0 lets the system pick a free port, which is then released so that each
        // test's hosting ZNet can listen on it.
        var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
    }
    public void Dispose(){Directory.Delete(Directory.GetCurrentDirectory(),true);}

    static string ConfigPath=>Path.GetFullPath("BepInEx/config/local.restconfiguration.cfg");
    static void WriteConfig(string settings){Directory.CreateDirectory("BepInEx/config");File.WriteAllText(ConfigPath,"[Server]\n"+settings+"\n");}
    Game Server(string settings){WriteConfig(settings);return new Game(new ZNet(port),false);}
    ZNet Join(){return new ZNet("127.0.0.1",port,"Tester");}

    /// <summary>
    /// Runs frames a quarter second apart up to the time, the other games' network steps too; real time
    /// passes as well, so that file and network events arrive.
    /// </summary>
    static void Run(Game game,float until,params ZNet[] others){
        // Game's constructor sets the clock to 0, so Run(game,1f) plays four frames at 0.25, 0.5,
        // 0.75 and 1.0 s; the sleep gives the file watcher and the sockets time to deliver.
        while(Time.realtimeSinceStartup<until){
            game.Frame(Time.realtimeSinceStartup+0.25f);foreach(var other in others)other.Update();Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Packages reach the list only during the other ZNet's Update, and ZRpc drops any package that
    /// arrives before its handler is registered.
    /// </summary>
    static List<ZPackage> Listen(ZNetPeer peer){var got=new List<ZPackage>();peer.m_rpc.Register<ZPackage>(Rpc,(rpc,package)=>got.Add(package));return got;}
    static void Send(ZNetPeer peer,params object[] values){
        var package=new ZPackage();
        // Any value that is neither an int nor a bool is unboxed as a float, so floats must be
        // passed as literals such as 20f; a boxed double would throw.
        foreach(var value in values)if(value is int number)package.Write(number);else if(value is bool flag)package.Write(flag);else package.Write((float)value);
        peer.m_rpc.Invoke(Rpc,package);
    }
    static string Settings(ZPackage package){
        return string.Join(" ",package.ReadInt(),package.ReadInt(),package.ReadInt(),package.ReadBool(),package.ReadSingle(),package.ReadSingle());
    }
    /// <summary>
    /// This reads four-byte ints until the package's bytes run out, so it suits only all-int
    /// packages such as hello (0 1) and acknowledgement (2 1 revision).
    /// </summary>
    static string Ints(ZPackage package){var values=new List<int>();while(values.Count*4<package.Size())values.Add(package.ReadInt());return string.Join(" ",values);}

    [Fact]
    public void LoadWritesTheSettingsKeepsASavedValueAndPatches(){
        using var game=Server("RestingSeconds = 5");
        string file=File.ReadAllText(ConfigPath);
        Assert.Contains("## Continuous seconds Resting before receiving Rested. Server enforced; updates live.\nRestingSeconds = 5\n",file);
        Assert.Contains("\nComfortRangeMultiplier = 1\n",file);Assert.Contains("\nPauseRestedWhileResting = false\n",file);
        Assert.Contains("Rest Configuration loaded. Server config: "+ConfigPath,output.ToString());
        // The plugin's id owns patches on exactly three methods.
        Assert.Equal(3,Harmony.GetAllPatchedMethods().Count(method=>Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginId)));
    }

    [Fact]
    public void SavingTheFileReloadsItClampedAndSoDoesADeleteAndRename(){
        using var game=Server("");
        Run(game,1f);WriteConfig("ComfortRangeMultiplier = 9");Run(game,2f);
        // Revision 2 is the reload after the first load. The 9 is clamped to 5, and 5 times 10 m
        // gives 50 m, which reaches all five pieces from 5 to 45 m.
        Assert.Contains("Server settings revision 2: pause=False, delay=20, range=5",output.ToString());Assert.Equal(5,game.ComfortPieces());
        // Writing a temporary file, deleting the config and renaming the temporary file into place
        // imitates an atomic save. With multiplier 2 the 20 m reach finds only the pieces at 5 and
        // 15 m.
        File.WriteAllText(ConfigPath+".tmp","[Server]\nComfortRangeMultiplier = 2\n");File.Delete(ConfigPath);File.Move(ConfigPath+".tmp",ConfigPath);
        Run(game,3f);Assert.Equal(2,game.ComfortPieces());
    }

    [Fact]
    public void AMissingFileIsRetriedThenWarnedAboutUntilSavedAgain(){
        using var game=Server("");
        // The write alerts the watcher, but the file is gone before the reload reads it; running
        // on to 5 s leaves room for the retries before the warning.
        Run(game,1f);WriteConfig("ComfortRangeMultiplier = 3");File.Delete(ConfigPath);Run(game,5f);
        Assert.Contains("Config reload failed; save again to retry: Config temporarily missing.",output.ToString());
        WriteConfig("ComfortRangeMultiplier = 3");Run(game,6f);Assert.Equal(3,game.ComfortPieces());
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches(){
        var game=Server("ComfortRangeMultiplier = 5");
        Run(game,1f);Assert.Equal(5,game.ComfortPieces());
        // The game is disposed by hand so it can still be queried after unpatching, when the reach
        // is back to 10 m and finds only the piece at 5 m.
        game.Dispose();Assert.False(Harmony.HasAnyPatches(Plugin.PluginId));Assert.Equal(1,game.ComfortPieces());
    }

    [Fact]
    public void ServerSendsEachRevisionToAClientThatSaidHelloAndKeepsItWhileItAcknowledges(){
        using var game=Server("ComfortRangeMultiplier = 2");
        var other=Join();var server=other.GetServerPeer();var got=Listen(server);
        // The first second lets the server accept the client; the client then says hello with the
        // ints 0 and 1.
        Run(game,1f,other);Send(server,0,1);Run(game,2f,other);
        // Settings read as kind 1, protocol 1, revision 1, pause, delay 20 and multiplier 2; the
        // acknowledgement sends kind 2, protocol 1 and that revision.
        Assert.Equal("1 1 1 False 20 2",Settings(got[0]));Send(server,2,1,1);
        WriteConfig("ComfortRangeMultiplier = 3");Run(game,4f,other);
        Assert.Equal("1 1 2 False 20 3",Settings(got[1]));Send(server,2,1,2);
        // Running to 40 s passes the 30 s deadline, which a client that has acknowledged survives.
        Run(game,40f,other);Assert.DoesNotContain("Disconnecting",output.ToString());Assert.NotNull(other.GetServerPeer());
    }

    [Fact]
    public void ServerDisconnectsAClientWithoutThePluginAfterThirtySeconds(){
        using var game=Server("");
        var other=Join();Run(game,30f,other);Assert.NotNull(other.GetServerPeer());
        Run(game,31.5f,other);
        Assert.Contains("Disconnecting Tester: compatible Rest Configuration config acknowledgement missing.",output.ToString());
        Assert.Null(other.GetServerPeer());
    }

    [Fact]
    public void ServerCountsNoStaleAcknowledgementAndPushesOnlyToClientsThatSaidHello(){
        using var game=Server("");
        var greeted=Join();var silent=Join();var got=Listen(greeted.GetServerPeer());var unsent=Listen(silent.GetServerPeer());
        Run(game,1f,greeted,silent);Send(greeted.GetServerPeer(),0,1);Run(game,2f,greeted,silent);
        WriteConfig("RestingSeconds = 10");Run(game,4f,greeted,silent);
        // This acknowledges revision 1 after revision 2 has been pushed, so it is stale and the
        // greeted client is dropped; the silent client never receives settings.
        Send(greeted.GetServerPeer(),2,1,1);Run(game,31.5f,greeted,silent);
        Assert.Equal(2,got.Count);Assert.Empty(unsent);Assert.Null(greeted.GetServerPeer());
    }

    [Fact]
    public void ClientTakesTheServersSettingsAcknowledgesThemAndIsVanillaWithoutAServer(){
        WriteConfig("ComfortRangeMultiplier = 5");
        // Here the plugin's game is the client and a bare ZNet plays the server, so only the test
        // sends settings, and the local multiplier of 5 must not apply.
        var other=new ZNet(port);using var game=new Game(Join(),false);
        Run(game,1f,other);var client=other.GetPeers()[0];var got=Listen(client);
        Run(game,3f,other);Assert.Equal("0 1",Ints(got[0]));
        // These settings carry delay 5 and multiplier 2. By 6 s Resting has run past 5 s, so
        // Rested arrives despite the local default of 20, and the 20 m reach finds two pieces.
        Send(client,1,1,1,false,5f,2f);Run(game,6f,other);
        Assert.Equal("2 1 1",Ints(got[1]));Assert.Equal(2,game.ComfortPieces());Assert.NotNull(game.Effect("Rested"));
        // Without a server the client falls back to vanilla behaviour, one piece within 10 m,
        // rather than its own file's 5.
        other.Shutdown();Run(game,7f);Assert.Equal(1,game.ComfortPieces());
    }

    [Fact]
    public void ClientIgnoresAnotherProtocolAWrongSizeAndAStaleRevision(){
        var other=new ZNet(port);using var game=new Game(Join(),false);
        Run(game,1f,other);var client=other.GetPeers()[0];
        Send(client,1,1,2,false,20f,2f);Run(game,2f,other);
        // Revision 2 was accepted with no revision 1 before it; after that, protocol 2, an extra
        // trailing int and the older revision 1 each leave multiplier 2 in place.
        Send(client,1,2,3,false,20f,3f);Send(client,1,1,3,false,20f,3f,0);Send(client,1,1,1,false,20f,4f);Run(game,3f,other);
        Assert.Equal(2,game.ComfortPieces());
    }

    [Fact]
    public void ClientLeavesAServerThatSuppliesNoSettingsAfterThirtySeconds(){
        var other=new ZNet(port);var net=Join();using var game=new Game(net,false);
        Run(game,30f,other);Assert.NotNull(net.GetServerPeer());
        Run(game,31.5f,other);
        Assert.Contains("Server did not supply compatible Rest Configuration settings; disconnecting.",output.ToString());
        Assert.Null(net.GetServerPeer());Assert.Empty(other.GetPeers());
    }

    [Fact]
    public void RestedComesAfterTheConfiguredSecondsWhileOtherCozyEffectsKeepTheirDelay(){
        using var game=Server("RestingSeconds = 5");
        // This second cozy effect has its own 8 s delay, showing that only Resting's delay follows
        // the setting.
        game.player.GetSEMan().AddStatusEffect(new SE_Cozy{m_name="Warming",m_delay=8f,m_statusEffect="Warm"});
        Run(game,4.5f);Assert.Null(game.Effect("Rested"));
        Run(game,5.5f);Assert.NotNull(game.Effect("Rested"));Assert.Null(game.Effect("Warm"));
        Run(game,8.5f);Assert.NotNull(game.Effect("Warm"));
    }

    [Fact]
    public void ComfortPiecesAreFoundWithinTenMetresTimesTheMultiplier(){
        using var game=Server("ComfortRangeMultiplier = 2");
        Run(game,1f);Assert.Equal(2,game.ComfortPieces());
    }

    [Fact]
    public void PauseHoldsRestedsCountdownWhileRestingAndOtherwiseItRuns(){
        using var game=Server("RestingSeconds = 0\nPauseRestedWhileResting = true");
        // RestingSeconds 0 gives Rested on the first frame, and with the pause on, Rested's clock
        // stays at 0 while Resting runs.
        Run(game,3f);Assert.Equal(0f,game.Effect("Rested").m_time);
        // Once the reload turns the pause off, Rested's time grows again and passes 2 s by 6 s.
        WriteConfig("PauseRestedWhileResting = false");Run(game,6f);Assert.True(game.Effect("Rested").m_time>2f);
    }
}
