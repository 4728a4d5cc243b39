// Stand-in for the REPOLib plug-in, written for this project: item registration and networked events.
using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "4.5.1")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>Makes the item buyable: its prefab is found under "Items/" and its prefab's name.</summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            if (!itemAttributes || !itemAttributes.item || !StatsManager.instance) return null;
            Item item = itemAttributes.item;
            item.prefab = new PrefabRef { ResourcePath = "Items/" + itemAttributes.gameObject.name, Prefab = itemAttributes.gameObject };
            StatsManager.instance.itemDictionary[item.name] = item;
            return item.prefab;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
    }

    /// <summary>A named Photon event: raised into Photon's outbox, and handed to its handler when delivered here.</summary>
    public sealed class NetworkedEvent
    {
        private static readonly Dictionary<string, byte> Codes = new();
        public string Name { get; }
        public byte EventCode { get; }

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            if (!Codes.TryGetValue(name, out byte code)) Codes[name] = code = (byte)(Codes.Count + 1);
            EventCode = code;
            PhotonNetwork.EventReceived += data => { if (data.Code == EventCode) eventAction(data); };
        }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions) =>
            PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendingOptions);
    }
}
