using Unity.Netcode;

namespace ZenteTro.Multiplayer
{
    /// <summary>
    /// The replication RPCs of the player's actions, each handed on to the world sync member that
    /// waits for it.
    /// </summary>
    public sealed partial class CourtyardNetworkActions
    {
        [ClientRpc]
        void TakeClientRpc(YardItemState state) => World.AcceptPickup(this, state);

        [ClientRpc]
        public void ItemReleasedClientRpc(YardItemState state)
        {
            World.ApplyItems(new[] { state });
            // Only the owner whose hand held this item lets go of it.
            if (IsOwner && items.HeldItem && World.ItemId(items.HeldItem) == state.id)
                items.ClearNetworkHeldItem();
        }

        [ServerRpc(Delivery = RpcDelivery.Unreliable)]
        void RideServerRpc(YardRideState state) => World.ReceiveOwnerRide(OwnerClientId, state);

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void DogClientRpc(YardDogState state) => CourtyardDog.ApplySnapshot(state);

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void WorldClientRpc(YardRideState[] rides, ulong[] seats, YardEnvironmentState sky)
            => World.ApplyWorld(rides, seats, sky);
    }
}
