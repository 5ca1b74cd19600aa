// Stand-in for the game's dropped pickups: a droplet flies from where it is dropped, falls, and
// where it lands (on the world layer) becomes a pickup on the ground that an interactor picks up.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class PickupDropletController : MonoBehaviour
    {
        // A droplet that finds no ground stops falling after this long and lands where it is.
        const float MaxFlightTime = 10f;

        public UniquePickup pickup;
        public Vector3 velocity;

        float age;

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var droplet = go.AddComponent<PickupDropletController>();
            droplet.pickup = pickup;
            droplet.velocity = velocity;
            NetworkServer.Spawn(go);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            velocity += Physics.gravity * dt;
            Vector3 from = transform.position;
            Vector3 step = velocity * dt;
            if (velocity.y < 0f && Physics.Raycast(from, step.normalized, out RaycastHit hit, step.magnitude, LayerIndex.world.mask))
            {
                Land(hit.point);
                return;
            }
            transform.position = from + step;
            if (age >= MaxFlightTime)
                Land(transform.position);
        }

        void Land(Vector3 position)
        {
            GenericPickupController.CreatePickup(pickup, position);
            Destroy(gameObject);
        }
    }

    public partial class GenericPickupController : MonoBehaviour, IInteractable
    {
        public PickupIndex pickupIndex = PickupIndex.none;

        internal static GenericPickupController CreatePickup(UniquePickup pickup, Vector3 position)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = position;
            var controller = go.AddComponent<GenericPickupController>();
            controller.pickupIndex = pickup.pickupIndex;
            NetworkServer.Spawn(go);
            return controller;
        }

        public Interactability GetInteractability(Interactor activator) =>
            pickupIndex.pickupDef != null ? Interactability.Available : Interactability.Disabled;

        // The pickup goes into the user's inventory: an item stack, or the equipment it holds.
        public void OnInteractionBegin(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var inventory = body ? body.inventory : null;
            var def = pickupIndex.pickupDef;
            if (!inventory || def == null)
                return;
            if (def.itemIndex != ItemIndex.None)
                inventory.GiveItem(ItemCatalog.GetItemDef(def.itemIndex));
            else
                inventory.SetEquipmentIndex(def.equipmentIndex, false);
            Destroy(gameObject);
        }
    }
}
