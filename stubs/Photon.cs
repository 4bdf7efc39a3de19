/*
 * Stand-in for Photon PUN 2 (Photon.Pun): the room flags that the host sets, the prefab pool,
 * room-object instantiation with new view ids, and RPCs delivered to the other copies of a view
 * in this process (each copy stands for another client).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public interface IPunPrefabPool { }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    public static class PhotonNetwork
    {
        static int _lastViewId;

        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Neither InRoom nor IsMasterClient is checked here, unlike PUN, where only the master
            // client in a room may create room objects and any other caller gets an error logged
            // and null.
            if (!(PrefabPool is DefaultPool pool) || !pool.ResourceCache.TryGetValue(prefabName, out GameObject prefab))
                throw new ArgumentException("No prefab in the pool at " + prefabName);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
                view.ViewID = ++_lastViewId;
            return go;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (PhotonView view in UnityEngine.Object.FindObjectsOfType<PhotonView>())
                if (view.ViewID == ViewID && view != this)
                    foreach (MonoBehaviour mb in view.GetComponents<MonoBehaviour>())
                        if (mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is MethodInfo m &&
                            m.IsDefined(typeof(PunRPC)))
                            m.Invoke(mb, parameters);
        }
    }
}
