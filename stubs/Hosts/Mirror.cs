/*
 * Stand-in for Mirror, the game's network library: a plain host that lets the plug-in's code run.
 * There is no transport; a host is server and local client in one process, and the manager calls
 * its start, stop and connect hooks in the order Mirror does.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; internal set; }
    }

    public static class NetworkClient
    {
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        /// <summary>Refuses a prefab whose identity already carries another asset id.</summary>
        public static void RegisterPrefab(GameObject prefab, uint newAssetId)
        {
            uint current = prefab.GetComponent<NetworkIdentity>()?.assetId ?? 0;
            if (current != 0 && current != newAssetId)
            {
                Debug.LogError($"Could not register '{prefab.name}' to {newAssetId}: it already has asset id {current}");
                return;
            }
            prefabs[newAssetId] = prefab;
        }
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        uint _assetId;

        public uint assetId => _assetId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        void Awake()
        {
            singleton = this;
            DontDestroyOnLoad(gameObject);
        }

        public void StartHost()
        {
            NetworkServer.active = true;
            OnStartServer();
            OnClientConnect();
        }

        public void StopHost()
        {
            OnStopServer();
            OnStopClient();
            NetworkServer.active = false;
        }

        /// <summary>Moves the server, and with it every client, to another scene.</summary>
        public void ServerChangeScene(string newSceneName) => SceneManager.LoadScene(newSceneName);

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
        public virtual void OnClientConnect() { }
    }
}
