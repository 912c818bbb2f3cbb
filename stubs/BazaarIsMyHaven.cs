// Stand-in for the BazaarIsMyHaven 5.3.0 mod (and its PerClientSync part): the yellow donation altar
// in the Bazaar with its price sign, per-player purchase state and per-connection purchase views.
using BepInEx;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using PerClientSync;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace PerClientSync
{
    public static class PerClient
    {
        public static PlayerCharacterMasterController GetPlayer(NetworkConnection connection) =>
            PlayerCharacterMasterController.instances.FirstOrDefault(p => p && p.networkUser && p.networkUser.connectionToClient == connection);
    }
}

namespace BazaarIsMyHaven
{
    public sealed class PlayerStruct
    {
        public PlayerCharacterMasterController master;
        public int RewardCount;
    }

    [BepInPlugin("Def.BazaarIsMyHaven", "BazaarIsMyHaven", "5.3.0")]
    public class Main : BaseUnityPlugin
    {
        public static Main instance;
        public ConfigEntry<int> RewardLimit, DonateCost;
        private readonly Dictionary<PlayerCharacterMasterController, PlayerStruct> players = new Dictionary<PlayerCharacterMasterController, PlayerStruct>();
        private BazaarDonate donate;

        private void Awake()
        {
            instance = this;
            RewardLimit = Config.Bind("Donate", "RewardLimit", 3, "Rewards a player can get at the donation altar each visit.");
            DonateCost = Config.Bind("Donate", "DonateCost", 1, "Yellow items the donation altar takes for one reward.");
            donate = new BazaarDonate();
            On.RoR2.PurchaseInteraction.OnInteractionBegin += donate.PurchaseInteraction_OnInteractionBeginHandler;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (mode != LoadSceneMode.Single) return;
                players.Clear();
                if (scene.name == "bazaar" && NetworkServer.active) donate.Spawn();
            };
        }

        public PlayerStruct GetPlayerStruct(PlayerCharacterMasterController player)
        {
            if (!players.TryGetValue(player, out PlayerStruct account)) players[player] = account = new PlayerStruct { master = player };
            return account;
        }
    }

    public class BazaarDonate
    {
        internal On.RoR2.PurchaseInteraction.hook_OnInteractionBegin PurchaseInteraction_OnInteractionBeginHandler => PurchaseInteraction_OnInteractionBegin;
        internal void Spawn() => SpawnDonateAltar();

        private void SpawnDonateAltar()
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this)) return;
            GameObject altar = new GameObject("DonateAltar");
            altar.transform.position = new Vector3(-98f, -25f, -44f);
            altar.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            PurchaseInteraction purchase = altar.AddComponent<PurchaseInteraction>();
            purchase.displayNameToken = "NEWT_STATUE_NAME";
            purchase.contextToken = "NEWT_STATUE_CONTEXT";
            purchase.costType = CostTypeIndex.BossItem;
            purchase.cost = Main.instance.DonateCost.Value;
            altar.AddComponent<HologramProjector>();
            NetworkServer.Spawn(altar);
            PriceSigns.Apply(altar, altar.transform.TransformPoint(Vector3.up * 3f), altar.transform.rotation, purchase.cost, CostTypeIndex.BossItem);
        }

        private bool CanGetReward(PlayerCharacterMasterController player)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, player)) return (bool)Detours.Result;
            return Main.instance.GetPlayerStruct(player).RewardCount < Main.instance.RewardLimit.Value;
        }

        private void PurchaseInteraction_OnInteractionBegin(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, orig, self, activator)) return;
            if (self.displayNameToken != "NEWT_STATUE_NAME" || !NetworkServer.active)
            {
                orig(self, activator);
                return;
            }
            CharacterBody body = activator.GetComponent<CharacterBody>();
            PlayerCharacterMasterController player = body.master.playerCharacterMasterController;
            Xoroshiro128Plus rng = Run.instance.treasureRng;
            Dictionary<PickupIndex, int> reward = new Dictionary<PickupIndex, int>();
            if (!CanGetReward(player))
            {
                Chat.AddMessage("The altar has nothing more for you this visit.");
                return;
            }
            if (!self.CanBeAffordedByInteractor(activator)) return;
            reward.Add(rng.NextElementUniform(Run.instance.availableBossDropList), 1);
            Helper.PayCost(self, activator);
            Main.instance.GetPlayerStruct(player).RewardCount++;
            Helper.GivePickups(body, reward, self.transform.position + Vector3.up * 3f, false);
        }
    }

    public static class Helper
    {
        private static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(5);

        public static CostTypeDef.PayCostResults PayCost(PurchaseInteraction purchase, Interactor activator)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), null, purchase, activator)) return (CostTypeDef.PayCostResults)Detours.Result;
            CostTypeDef definition = CostTypeCatalog.GetCostTypeDef(purchase.costType);
            return definition.PayCost(purchase.cost, activator, purchase.gameObject, rng, ItemIndex.None);
        }

        /// <summary>Gives the pickups to the body, or drops them at the position when drop is set.</summary>
        public static void GivePickups(CharacterBody body, Dictionary<PickupIndex, int> pickups, Vector3 position, bool drop)
        {
            foreach (KeyValuePair<PickupIndex, int> pickup in pickups)
            {
                PickupDef def = PickupCatalog.GetPickupDef(pickup.Key);
                if (def == null) continue;
                for (int i = 0; drop && i < pickup.Value; i++) PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup.Key), position, Vector3.up * 15f);
                if (!drop) body.inventory.GiveItemPermanent(def.itemIndex, pickup.Value);
                Chat.AddMessage(body.name + " received " + def.internalName + " x" + pickup.Value);
            }
        }
    }

    /// <summary>Per-player state of a shared purchase.</summary>
    public class InstancedPurchase : MonoBehaviour
    {
        public sealed class State { public bool available = true; }
        public State original = new State();
        private readonly Dictionary<PlayerCharacterMasterController, State> states = new Dictionary<PlayerCharacterMasterController, State>();
        private InstancedPurchaseView purchaseView;

        private void Awake() => purchaseView = GetComponent<InstancedPurchaseView>() ?? gameObject.AddComponent<InstancedPurchaseView>();
        public State GetOrCreate(PlayerCharacterMasterController player)
        {
            if (!states.TryGetValue(player, out State state)) states[player] = state = new State { available = original.available };
            return state;
        }
        internal InstancedPurchaseView View => purchaseView;
    }

    public static class InstancedPurchases
    {
        /// <summary>Sends one player's state of the purchase to that player's connection.</summary>
        public static void UpdatePlayer(GameObject gameObject, PlayerCharacterMasterController player)
        {
            InstancedPurchase purchase = gameObject.GetComponent<InstancedPurchase>();
            if (purchase && purchase.View && player.networkUser) purchase.View.SendTo(player.networkUser.connectionToClient, purchase.View.PrivateBits);
        }
    }

    /// <summary>Serializes its PurchaseInteraction for each connection with that client's own values.</summary>
    public class InstancedPurchaseView : MonoBehaviour
    {
        public sealed class ClientView
        {
            public string displayNameToken, contextToken;
            public CostTypeIndex costType;
            public bool available;
            public int cost;
        }

        /// <summary>What each client connection has been sent.</summary>
        public readonly Dictionary<NetworkConnection, ClientView> sent = new Dictionary<NetworkConnection, ClientView>();
        private bool sharedAvailable;

        public PurchaseInteraction Component => GetComponent<PurchaseInteraction>();
        public virtual uint PrivateBits => 1u << 3;

        protected virtual void Apply(NetworkConnection connection)
        {
            sharedAvailable = Component.available;
            InstancedPurchase purchase = GetComponent<InstancedPurchase>();
            PlayerCharacterMasterController player = PerClient.GetPlayer(connection);
            if (purchase && player) Component.available = purchase.GetOrCreate(player).available;
        }

        protected virtual void Restore() => Component.available = sharedAvailable;

        public void SetDirtyForAll(uint bits)
        {
            foreach (NetworkConnection connection in NetworkServer.connections) SendTo(connection, bits);
        }

        internal void SendTo(NetworkConnection connection, uint bits)
        {
            PurchaseInteraction purchase = Component;
            if (!purchase || connection == null) return;
            Apply(connection);
            if (!sent.TryGetValue(connection, out ClientView view))
                sent[connection] = view = new ClientView { displayNameToken = purchase.displayNameToken, contextToken = purchase.contextToken, costType = purchase.costType, available = purchase.available, cost = purchase.cost };
            if ((bits & 1u) != 0) view.displayNameToken = purchase.displayNameToken;
            if ((bits & 2u) != 0) view.contextToken = purchase.contextToken;
            if ((bits & 4u) != 0) view.costType = purchase.costType;
            if ((bits & 8u) != 0) view.available = purchase.available;
            if ((bits & 16u) != 0) view.cost = purchase.cost;
            Restore();
        }
    }

    /// <summary>The scene's price signs: a networked object with its own PurchaseInteraction showing a terminal's cost.</summary>
    public class PriceSigns : MonoBehaviour
    {
        public sealed class Sign
        {
            public GameObject terminal;
            public NetworkIdentity seer;
            public readonly HashSet<PlayerCharacterMasterController> hiddenFor = new HashSet<PlayerCharacterMasterController>();
        }

        private readonly List<Sign> signs = new List<Sign>();

        private static PriceSigns Scene()
        {
            PriceSigns[] found = FindObjectsOfType<PriceSigns>();
            return found.Length > 0 ? found[0] : new GameObject("PriceSigns").AddComponent<PriceSigns>();
        }

        public static void Apply(GameObject terminal, Vector3 position, Quaternion rotation, int cost, CostTypeIndex costType)
        {
            var seer = new GameObject("PriceSign");
            seer.transform.position = position;
            seer.transform.rotation = rotation;
            PurchaseInteraction display = seer.AddComponent<PurchaseInteraction>();
            display.displayNameToken = "BAZAAR_PRICE_SIGN";
            display.cost = cost;
            display.costType = costType;
            display.available = false;
            seer.AddComponent<HologramProjector>();
            NetworkServer.Spawn(seer);
            Scene().signs.Add(new Sign { terminal = terminal, seer = seer.GetComponent<NetworkIdentity>() });
        }

        public static void HideFor(GameObject terminal, PlayerCharacterMasterController player)
        {
            foreach (Sign sign in Scene().signs) if (sign.terminal == terminal) sign.hiddenFor.Add(player);
        }

        public static bool IsHiddenFor(GameObject terminal, PlayerCharacterMasterController player) =>
            Scene().signs.Any(sign => sign.terminal == terminal && sign.hiddenFor.Contains(player));
    }
}
