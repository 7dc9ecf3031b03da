// A plain stand-in for the Wwise sound engine, written so the mod runs here; not the real thing. It plays nothing:
// it keeps each posted event and its emitter so the host can print what played.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_BankAlreadyLoaded = 14, AK_InvalidParameter = 31 }

public static class AkSoundEngine
{
    static bool initialized;
    static uint nextId;
    /// <summary>Every event posted, in order, with its emitter's name and the side that played it; Stopped is set by StopPlayingID.</summary>
    public static readonly List<(uint id, string eventName, string emitter, NetworkPeer peer)> Posted = new();
    public static readonly HashSet<uint> Stopped = new(), LoadedBanks = new();

    public static void Init() => initialized = true;
    public static bool IsInitialized() => initialized;
    public static AKRESULT LoadBankMemoryCopy(IntPtr data, uint size, out uint bankId)
    {
        bankId = 0;
        if (!initialized || data == IntPtr.Zero) return AKRESULT.AK_InvalidParameter;
        bankId = ++nextId;
        LoadedBanks.Add(bankId);
        return AKRESULT.AK_Success;
    }
    public static AKRESULT UnloadBank(uint bankId, IntPtr data) => LoadedBanks.Remove(bankId) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    public static uint PostEvent(string eventName, GameObject emitter)
    {
        if (!initialized || !emitter || string.IsNullOrEmpty(eventName)) return 0;
        Posted.Add((++nextId, eventName, emitter.name, NetworkPeer.Current));
        return nextId;
    }
    public static void StopPlayingID(uint playingId, int fadeMilliseconds) => Stopped.Add(playingId);
}

public static class AkBankManager
{
    static readonly HashSet<string> loaded = new();
    public delegate void BankCallback(uint bankId, IntPtr inMemoryBankPtr, AKRESULT result, object cookie);
    /// <summary>The game's own banks are part of its install: a known name loads once, then reports already loaded.</summary>
    public static void LoadBankAsync(string name, BankCallback callback) =>
        callback?.Invoke(0, IntPtr.Zero, !AkSoundEngine.IsInitialized() ? AKRESULT.AK_Fail : loaded.Add(name) ? AKRESULT.AK_Success : AKRESULT.AK_BankAlreadyLoaded, null);
    public static void UnloadBank(string name) => loaded.Remove(name);
}

public class AkGameObj : MonoBehaviour { }
