// Stand-in for the game's own types under Il2CppScheduleOne that the mod uses: input, singletons,
// the local player with movement and inventory, equippables, the build manager's ghost materials,
// NPCs, vehicles, item definitions and the item registry, shops, notifications, the pause menu,
// and the load and save managers with their events. Members and behaviour are only what the
// mod's code calls, written from those calls; nothing of the game itself is rebuilt.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick }

        /// <summary>True while a text field has the keyboard.</summary>
        public static bool IsTyping;

        /// <summary>Primary is the left mouse button, secondary the right.</summary>
        public static bool GetButtonDown(ButtonCode b) => Input.GetMouseButtonDown(b == ButtonCode.PrimaryClick ? 0 : 1);
    }

    /// <summary>The game's item registry, looked up by item id without regard to case.</summary>
    public sealed class Registry : DevUtilities.Singleton<Registry>
    {
        private readonly Dictionary<string, ItemFramework.ItemDefinition> _items = new Dictionary<string, ItemFramework.ItemDefinition>(System.StringComparer.OrdinalIgnoreCase);
        public static ItemFramework.ItemDefinition GetItem(string id) => Instance != null && id != null && Instance._items.TryGetValue(id, out var d) ? d : null;
        public void AddToRegistry(ItemFramework.ItemDefinition def) => _items[def.ID] = def;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>One instance per type: set when the component is added, cleared when destroyed.</summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance => _instance;
        internal override void OnAdded() => _instance = (T)this;
        internal override void OnRemoved() { if (ReferenceEquals(_instance, this)) _instance = null; }
    }

    public abstract class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T> { }
    public abstract class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T> { }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public static Player Local { get; private set; }
        internal override void OnAdded() => Local = this;
        internal override void OnRemoved() { if (ReferenceEquals(Local, this)) Local = null; }
    }

    public sealed class PlayerMovement : DevUtilities.PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;
        /// <summary>Moves the player's root object.</summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity) { transform.position = position; transform.rotation = rotation; }
        public void Teleport(Vector3 position, bool keepVelocity) => transform.position = position;
    }

    public sealed class PlayerInventory : DevUtilities.PlayerSingleton<PlayerInventory>
    {
        public const int SlotCount = 8;
        public readonly List<ItemFramework.ItemSlot> ItemSlots = Enumerable.Range(0, SlotCount).Select(_ => new ItemFramework.ItemSlot()).ToList();
        public int EquippedSlotIndex = -1;
        /// <summary>The object in the player's hands, such as a weapon; null when the hands are empty.</summary>
        public Equipping.Equippable Equippable;

        public ItemFramework.ItemSlot EquippedSlot => EquippedSlotIndex >= 0 && EquippedSlotIndex < ItemSlots.Count ? ItemSlots[EquippedSlotIndex] : null;
        public void Equip(int slot) => EquippedSlotIndex = slot;

        /// <summary>Stacks onto slots holding the same item up to its stack limit, then fills empty
        /// slots; false when some of it did not fit.</summary>
        public bool AddItemToInventory(ItemFramework.ItemInstance item)
        {
            int left = item.Quantity, limit = item.Definition.StackLimit;
            foreach (var s in ItemSlots.Where(s => s.ItemInstance != null && s.ItemInstance.ID == item.ID))
            {
                int n = System.Math.Min(left, limit - s.Quantity);
                if (n > 0) { s.ChangeQuantity(n); left -= n; }
            }
            foreach (var s in ItemSlots.Where(s => s.ItemInstance == null))
            {
                if (left <= 0) break;
                int n = System.Math.Min(left, limit);
                s.ItemInstance = item.Definition.GetDefaultInstance(n);
                left -= n;
            }
            return left == 0;
        }

        public int Count(string id) => ItemSlots.Where(s => s.ItemInstance != null && s.ItemInstance.ID == id).Sum(s => s.Quantity);
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }
    public sealed class Equippable_RangedWeapon : Equippable { }
    public sealed class Equippable_MeleeWeapon : Equippable { }
}

namespace Il2CppScheduleOne.Building
{
    public sealed class BuildManager : DevUtilities.NetworkSingleton<BuildManager>
    {
        public Material ghostMaterial_White, ghostMaterial_Red;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public sealed class NPC : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Vehicles
{
    public sealed class LandVehicle : MonoBehaviour { }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID, Name, Description;
        public int StackLimit = 10;
        public Sprite Icon;
        public ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance { Definition = this, Quantity = quantity };
    }

    public sealed class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity;
        public string ID => Definition?.ID;
    }

    public sealed class ItemSlot
    {
        public ItemInstance ItemInstance;
        public int Quantity => ItemInstance?.Quantity ?? 0;
        /// <summary>Adds (or with a negative change takes) items; an empty slot holds nothing.</summary>
        public void ChangeQuantity(int change)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class NotificationsManager : DevUtilities.Singleton<NotificationsManager>
    {
        public readonly List<(string Title, string Text, Sprite Icon)> Sent = new List<(string, string, Sprite)>();
        public void SendNotification(string title, string text, Sprite icon) => Sent.Add((title, text, icon));
    }

    public static class PauseMenu
    {
        public static bool IsPaused;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public sealed class ShopListing
    {
        public ItemFramework.ItemDefinition Item;
        public float Price;
    }

    public sealed class ShopInterface : MonoBehaviour
    {
        public static readonly List<ShopInterface> AllShops = new List<ShopInterface>();
        public string ShopName;
        public readonly List<ShopListing> Listings = new List<ShopListing>();

        internal override void OnAdded() => AllShops.Add(this);
        internal override void OnRemoved() => AllShops.Remove(this);

        /// <summary>Puts one of a listed item in the local player's inventory; false when it isn't listed or doesn't fit.</summary>
        public bool Purchase(string itemId)
        {
            var listing = Listings.FirstOrDefault(l => l.Item.ID == itemId);
            var inv = DevUtilities.PlayerSingleton<PlayerScripts.PlayerInventory>.Instance;
            return listing != null && inv != null && inv.AddItemToInventory(listing.Item.GetDefaultInstance(1));
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public readonly UnityEvent onLoadComplete = new UnityEvent();
        public readonly UnityEvent onPreSceneChange = new UnityEvent();
        public bool IsGameLoaded { get; private set; }
        public string LoadedGameFolderPath { get; private set; }

        /// <summary>Marks the save folder as loaded and fires onLoadComplete; the host builds the scene first.</summary>
        public void LoadGame(string folder)
        {
            LoadedGameFolderPath = folder;
            IsGameLoaded = true;
            onLoadComplete.Invoke();
        }

        /// <summary>Fires onPreSceneChange, then ends the scene.</summary>
        public void ExitToMenu()
        {
            onPreSceneChange.Invoke();
            IsGameLoaded = false;
            LoadedGameFolderPath = null;
            Object.UnloadScene();
        }
    }

    public sealed class SaveManager : DevUtilities.Singleton<SaveManager>
    {
        public readonly UnityEvent onSaveStart = new UnityEvent();
        public void Save() => onSaveStart.Invoke();
    }
}
