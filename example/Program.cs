// The host's part: loads the plugin as the loader does, runs the game's frames and ends the game.
using System;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using RestConfiguration;
using UnityEngine;

/// <summary>
/// One game: its network, the plugin unless vanilla, and a local player resting beside comfort pieces at 5,
/// 15, 25, 35 and 45 m.
/// </summary>
public sealed class Game:IDisposable {
    readonly BaseUnityPlugin plugin;
    public readonly Player player=new Player();

    public Game(ZNet net,bool vanilla){
        Time.realtimeSinceStartup=0f;
        if(!vanilla){plugin=new Plugin();plugin.SendMessage("Awake");}
        ZNet.instance=net;
        player.GetSEMan().AddStatusEffect(new SE_Cozy{m_name="Resting",m_delay=20f,m_statusEffect="Rested"});
        Piece.placed.Clear();
        for(int metres=5;metres<50;metres+=10)Piece.placed.Add(new Piece{position=new Vector3(metres,0f,0f),comfort=1});
    }

    public void Frame(float now){
        float dt=now-Time.realtimeSinceStartup;Time.realtimeSinceStartup=now;
        ThreadingHelper.RunQueued();ZNet.instance?.Update();plugin?.SendMessage("Update");player.GetSEMan().Update(dt);
    }

    public StatusEffect Effect(string name){return player.GetSEMan().GetStatusEffect(name.GetStableHashCode());}
    public int ComfortPieces(){return SE_Rested.GetNearbyComfortPieces(new Vector3(0f,0f,0f)).Count;}

    public string Status(){
        var rested=Effect("Rested");
        return "rested "+Effect("Resting").m_time.ToString("0.0")+" s, Rested: "+(rested!=null?"yes, m_time "+rested.m_time.ToString("0.0"):"no")+
            ", comfort pieces: "+ComfortPieces();
    }

    public void Dispose(){plugin?.SendMessage("OnDestroy");ZNet.instance?.Shutdown();ZNet.instance=null;}
}

static class Program {
    static int Main(string[] args){
        int colon=args.Length>1?args[1].LastIndexOf(':'):-1;
        if(!(args.Length>1&&args[0]=="server"||args.Length>2&&args[0]=="client"&&colon>0)){
            Console.Error.WriteLine("usage: server PORT [vanilla] | client HOST:PORT NAME [vanilla]");return 1;
        }
        var net=args[0]=="server"?new ZNet(int.Parse(args[1])):new ZNet(args[1].Substring(0,colon),int.Parse(args[1].Substring(colon+1)),args[2]);
        using var game=new Game(net,args[^1]=="vanilla");
        bool running=true;Console.CancelKeyPress+=(sender,e)=>{e.Cancel=true;running=false;};
        var clock=Stopwatch.StartNew();int shown=0;
        // A client whose server is gone, or who left it, ends the game.
        while(running&&(net.IsServer()||net.GetServerPeer()!=null)){
            game.Frame((float)clock.Elapsed.TotalSeconds);
            if(Time.realtimeSinceStartup>=shown+1){shown++;Console.WriteLine(shown+" s: "+game.Status());}
            Thread.Sleep(100);
        }
        return 0;
    }
}
