// Stand-in for Photon (PUN): a plain replacement written for this project; an offline room with an outbox.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player { public int ActorNumber; }
    public enum ReceiverGroup { Others, All, MasterClient }
    public class RaiseEventOptions { public ReceiverGroup Receivers; }
}

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
    public class EventData { public byte Code; public int Sender; public object CustomData; }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;
    using Photon.Realtime;

    /// <summary>
    /// PUN's AllViaServer and AllBufferedViaServer targets are absent here.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>One message this client sent: an RPC (ViewID, Method, Parameters) or a raised event (Code, Content).</summary>
    public class NetMessage { public int ViewID; public string Method; public object[] Parameters; public byte Code; public object Content; }

    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool IsMasterClient = true;
        public static Player LocalPlayer, MasterClient;
        public static IPunPrefabPool PrefabPool;
        public static readonly List<NetMessage> Outbox = new();
        public static event Action<EventData> EventReceived;
        internal static readonly Dictionary<int, PhotonView> Views = new();
        internal static int NextViewID = 1;

        static PhotonNetwork() { Reset(); }

        public static void Reset()
        {
            InRoom = false;
            IsMasterClient = true;
            LocalPlayer = MasterClient = new Player { ActorNumber = 1 };
            Outbox.Clear();
            Views.Clear();
            NextViewID = 1;
        }

        /// <summary>Hands an event that another client raised to the listeners here.</summary>
        public static void Deliver(byte code, object content, int sender) =>
            EventReceived?.Invoke(new EventData { Code = code, CustomData = content, Sender = sender });

        /// <summary>
        /// Only records the event in the outbox and returns true; unlike PUN, the options are
        /// ignored and no local listener gets it, even when everyone is targeted.
        /// </summary>
        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            Outbox.Add(new NetMessage { Code = code, Content = content });
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation,
            byte group = 0, object[] data = null)
        {
            // Throws when no pool is set, unlike PUN, whose PrefabPool falls back to a
            // Resources-based default; nor does this check for a room or the master client.
            if (PrefabPool == null) throw new InvalidOperationException("No PhotonNetwork.PrefabPool.");
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true)) view.InstantiationData = data;
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject go)
        {
            if (go == null) return;
            if (PrefabPool != null) PrefabPool.Destroy(go);
            else UnityEngine.Object.Destroy(go);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public object[] InstantiationData;
        /// <summary>
        /// Always true here; in PUN it depends on who owns the view.
        /// </summary>
        public bool IsMine => true;

        private void Awake()
        {
            if (ViewID == 0) ViewID = PhotonNetwork.NextViewID++;
            PhotonNetwork.Views[ViewID] = this;
        }

        private void OnDestroy()
        {
            if (PhotonNetwork.Views.TryGetValue(ViewID, out PhotonView view) && ReferenceEquals(view, this))
                PhotonNetwork.Views.Remove(ViewID);
        }

        public static PhotonView Find(int viewID) =>
            PhotonNetwork.Views.TryGetValue(viewID, out PhotonView view) && view ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            bool here = target is RpcTarget.All or RpcTarget.AllBuffered
                || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            bool send = PhotonNetwork.InRoom && !(target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (send) PhotonNetwork.Outbox.Add(new NetMessage { ViewID = ViewID, Method = methodName, Parameters = parameters });
            if (here) Invoke(methodName, parameters);
        }

        // Runs every [PunRPC] method of that name and parameter count on this GameObject's behaviours.
        private void Invoke(string methodName, object[] parameters)
        {
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.Name == methodName && method.IsDefined(typeof(PunRPC), false)
                            && method.GetParameters().Length == parameters.Length)
                        {
                            found = true;
                            method.Invoke(behaviour, parameters);
                        }
            if (!found) Debug.LogError("PhotonView with ID " + ViewID + " has no RPC method " + methodName + ".");
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
