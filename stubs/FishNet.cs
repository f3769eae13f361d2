// Stand-in for FishNet's networking: this process is the server.
using UnityEngine;

namespace Il2CppFishNet.Managing
{
    public class NetworkManager
    {
        public bool IsServer { get; } = true;
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public Il2CppFishNet.Managing.NetworkManager NetworkManager { get; } = new Il2CppFishNet.Managing.NetworkManager();

        public bool IsServer => NetworkManager.IsServer;
    }
}
