// Stand-in for Unity Netcode for GameObjects (no Unity here), written from the game's calls: a
// synced value, which in one process simply holds what was last written.
namespace Unity.Netcode
{
    /// <summary>Who may read a NetworkVariable.</summary>
    public enum NetworkVariableReadPermission
    {
        Everyone
    }

    /// <summary>Who may write a NetworkVariable.</summary>
    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    /// <summary>A value shared with every client; here it holds its value.</summary>
    public class NetworkVariable<T> : INetworkVariable
    {
        private T _value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public virtual T Value
        {
            get => _value;
            set => _value = value;
        }

        object INetworkVariable.Copy() => MemberwiseClone();
    }

    /// <summary>Lets a copied NetworkBehaviour take its own copies of its variables.</summary>
    internal interface INetworkVariable
    {
        object Copy();
    }
}
