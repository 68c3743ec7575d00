// Stand-in for the game's status effects, characters and comfort pieces: the methods that Plugin.cs patches,
// with the one m_delay read and the one 10f literal in their own bodies that its transpilers expect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods {
    /// <summary>
    /// FNV-1a over the characters: the same in every process, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text){
        unchecked {int hash=(int)2166136261;foreach(char c in text)hash=(hash^c)*16777619;return hash;}
    }
}

// The patched methods are never inlined into a caller, so that Harmony's patches reach every call.
public class StatusEffect {
    public string m_name;public Character m_character;public float m_time;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt){m_time+=dt;}
}

/// <summary>
/// Gives its character the effect that m_statusEffect names once it has lasted m_delay seconds.
/// </summary>
public class SE_Cozy:StatusEffect {
    public float m_delay;public string m_statusEffect;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt){
        base.UpdateStatusEffect(dt);
        var seman=m_character.GetSEMan();
        if(m_time<m_delay||seman.HaveStatusEffect(m_statusEffect.GetStableHashCode()))return;
        var effect=m_statusEffect=="Rested"?new SE_Rested():new StatusEffect();effect.m_name=m_statusEffect;
        seman.AddStatusEffect(effect);
    }
}

public class SE_Rested:StatusEffect {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Piece> GetNearbyComfortPieces(Vector3 point){
        var found=new List<Piece>();
        foreach(var piece in Piece.placed)if(piece.comfort>0&&Vector3.Distance(point,piece.position)<=10f)found.Add(piece);
        return found;
    }
}

public class Character {
    readonly SEMan seman;
    public Character(){seman=new SEMan(this);}
    public SEMan GetSEMan(){return seman;}
}

public class Player:Character {}

public sealed class SEMan {
    readonly Character character;
    readonly List<StatusEffect> effects=new List<StatusEffect>();
    public SEMan(Character owner){character=owner;}
    public void AddStatusEffect(StatusEffect effect){effect.m_character=character;effects.Add(effect);}
    public StatusEffect GetStatusEffect(int nameHash){return effects.Find(effect=>effect.m_name.GetStableHashCode()==nameHash);}
    public bool HaveStatusEffect(int nameHash){return GetStatusEffect(nameHash)!=null;}
    /// <summary>
    /// Runs each effect's update for a frame of dt seconds, those given during it included.
    /// </summary>
    public void Update(float dt){for(int i=0;i<effects.Count;i++)effects[i].UpdateStatusEffect(dt);}
}

public sealed class Piece {
    /// <summary>
    /// The pieces built in the world.
    /// </summary>
    public static readonly List<Piece> placed=new List<Piece>();
    public Vector3 position;public int comfort;
}
