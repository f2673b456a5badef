// Stand-in for Unity Netcode for GameObjects (no Unity here), written from the game's calls: an
// [Rpc] method is a plain call that runs where it is called; these types only carry its arguments.
using System;

namespace Unity.Netcode
{
    /// <summary>Where an Rpc is meant to run.</summary>
    public enum SendTo
    {
        Server,
        Owner,
        NotOwner,
        SpecifiedInParams
    }

    /// <summary>How long a target made by RpcTarget is kept.</summary>
    public enum RpcTargetUse
    {
        Temp
    }

    /// <summary>Marks a method as an Rpc; the call itself runs in this process.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target)
        {
        }
    }

    /// <summary>A set of clients an Rpc goes to.</summary>
    public abstract class BaseRpcTarget
    {
        internal BaseRpcTarget()
        {
        }
    }

    /// <summary>One client.</summary>
    internal sealed class SingleRpcTarget : BaseRpcTarget
    {
        internal readonly ulong ClientId;

        internal SingleRpcTarget(ulong clientId)
        {
            ClientId = clientId;
        }
    }

    /// <summary>Makes Rpc targets.</summary>
    public class RpcTarget
    {
        internal static readonly RpcTarget Shared = new RpcTarget();

        internal RpcTarget()
        {
        }

        public BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new SingleRpcTarget(clientId);
    }

    /// <summary>Who an Rpc was sent by.</summary>
    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    /// <summary>An Rpc's extra parameters: its target when sent, its sender when received.</summary>
    public struct RpcParams
    {
        public RpcReceiveParams Receive;
        internal BaseRpcTarget Target;

        public static implicit operator RpcParams(BaseRpcTarget target) => new RpcParams { Target = target };
    }
}
