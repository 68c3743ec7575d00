// Stand-in for the game's network: one loopback TCP connection a peer, carrying packages to handlers
// registered by name. A hosting game listens on a port; a client connects and sends its player name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

public sealed class ZPackage {
    readonly MemoryStream stream=new MemoryStream();
    readonly BinaryWriter writer;readonly BinaryReader reader;
    public ZPackage(){writer=new BinaryWriter(stream);reader=new BinaryReader(stream);}
    public ZPackage(byte[] data):this(){stream.Write(data);stream.Position=0;}
    public void Write(int value){writer.Write(value);}
    public void Write(bool value){writer.Write(value);}
    public void Write(float value){writer.Write(value);}
    public int ReadInt(){return reader.ReadInt32();}
    public bool ReadBool(){return reader.ReadBoolean();}
    public float ReadSingle(){return reader.ReadSingle();}
    /// <summary>
    /// The package's length in bytes, as BinaryWriter writes its values.
    /// </summary>
    public int Size(){return (int)stream.Length;}
    public byte[] GetArray(){return stream.ToArray();}
}

public sealed class ZRpc {
    readonly TcpClient client;
    internal readonly BinaryReader reader;internal readonly BinaryWriter writer;
    readonly Dictionary<string,Delegate> handlers=new Dictionary<string,Delegate>();
    internal ZRpc(TcpClient connection){client=connection;reader=new BinaryReader(client.GetStream());writer=new BinaryWriter(client.GetStream());}
    public void Register<T>(string name,Action<ZRpc,T> handler){handlers[name]=handler;}
    public void Unregister(string name){handlers.Remove(name);}
    public void Invoke(string method,params object[] parameters){
        byte[] data=((ZPackage)parameters[0]).GetArray();
        // A connection that the other side has closed is dropped at the next Update.
        try {writer.Write(method);writer.Write(data.Length);writer.Write(data);}catch(IOException){}
    }
    internal bool IsConnected(){return client.Connected;}
    /// <summary>
    /// Hands each package that has arrived to the handler registered for its name, dropping the rest;
    /// false once the other side has closed the connection.
    /// </summary>
    internal bool Update(){
        var socket=client.Client;
        while(socket.Available>0){
            string name=reader.ReadString();var package=new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            if(handlers.TryGetValue(name,out var handler))((Action<ZRpc,ZPackage>)handler)(this,package);
        }
        return !(socket.Poll(0,SelectMode.SelectRead)&&socket.Available==0);
    }
    internal void Close(){client.Close();}
}

public sealed class ZNetPeer {
    public ZRpc m_rpc;public bool m_server;public string m_playerName;
    public bool IsReady(){return m_rpc.IsConnected();}
}

public sealed class ZNet {
    public static ZNet instance;
    readonly TcpListener listener;
    readonly List<ZNetPeer> peers=new List<ZNetPeer>();
    /// <summary>
    /// Hosts a game on the port.
    /// </summary>
    public ZNet(int port){listener=new TcpListener(IPAddress.Loopback,port);listener.Start();}
    /// <summary>
    /// Joins the game at host:port as the named player.
    /// </summary>
    public ZNet(string host,int port,string playerName){
        var rpc=new ZRpc(new TcpClient(host,port));rpc.writer.Write(playerName);
        peers.Add(new ZNetPeer{m_rpc=rpc,m_server=true});
    }
    public bool IsServer(){return listener!=null;}
    public List<ZNetPeer> GetPeers(){return peers;}
    public ZNetPeer GetServerPeer(){return peers.Find(peer=>peer.m_server);}
    public void Disconnect(ZNetPeer peer){peer.m_rpc.Close();peers.Remove(peer);}
    /// <summary>
    /// The game's network step, once a frame: takes in new players, hands on what has arrived and drops
    /// closed connections.
    /// </summary>
    public void Update(){
        while(listener!=null&&listener.Pending()){
            var rpc=new ZRpc(listener.AcceptTcpClient());peers.Add(new ZNetPeer{m_rpc=rpc,m_playerName=rpc.reader.ReadString()});
        }
        foreach(var peer in peers.ToArray())if(!peer.m_rpc.Update())Disconnect(peer);
    }
    public void Shutdown(){listener?.Stop();foreach(var peer in peers.ToArray())Disconnect(peer);}
}
