// The host's part: BepInEx loads both plugins and the mods they need, a run starts with two
// players, they enter the Bazaar, and each donates at one altar.
using BepInEx.Logging;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

// With Echo set, every BepInEx log line is printed to the console as well as kept in
// LogOutput.Lines.
LogOutput.Echo = true;
Chat.onChatChanged += message => Console.WriteLine("[Chat] " + message);
// LoadPlugins resets the shared game state, then loads each of these plugin types after the
// plugins it depends on.
Host.LoadPlugins(typeof(ProperSave.ProperSavePlugin), typeof(BazaarIsMyHaven.Main), typeof(ItemQualities.ItemQualitiesPlugin),
    typeof(vanillaVoid.vanillaVoidPlugin), typeof(EvmeTec.VoidDonation), typeof(SelraNor.Plugin));
Host.StartRun();
PlayerCharacterMasterController alice = Host.AddPlayer("Alice"), bob = Host.AddPlayer("Bob");
Inventory aliceItems = alice.master.inventory, bobItems = bob.master.inventory;
aliceItems.GiveItemPermanent(ItemCatalog.FindItemIndex("ScrapWhiteSuppressed"), 1);
aliceItems.GiveItemPermanent(ItemCatalog.FindItemIndex("MissileVoid"), 2);
bobItems.GiveItemPermanent(ItemCatalog.FindItemIndex("Knurl"), 2);
bobItems.GiveItemPermanent(ItemCatalog.FindItemIndex("Pearl"), 2);

// A single load of bazaar makes the BazaarIsMyHaven stub spawn the yellow altar, because
// LoadPlugins turned NetworkServer.active on.
Host.LoadScene("bazaar");
Host.Seconds(1.5f);
// First throws if no PurchaseInteraction's token contains the text. The price sign over the yellow
// altar carries BAZAAR_PRICE_SIGN, so it is never picked.
GameObject Altar(string token) => UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>().First(p => p.displayNameToken.Contains(token)).gameObject;
GameObject voidAltar = Altar("Void Donation Altar"), yellowAltar = Altar("NEWT_STATUE_NAME");
Console.WriteLine("Void altar at " + voidAltar.transform.position + ", yellow altar at " + yellowAltar.transform.position);

void Show(string who, Inventory inventory) => Console.WriteLine(who + " holds: " + string.Join(", ", ItemCatalog.allItems
    .Where(i => inventory.GetItemCountPermanent(i) > 0 && !ItemCatalog.GetItemDef(i).hidden).Select(i => ItemCatalog.GetItemDef(i).name + " x" + inventory.GetItemCountPermanent(i))));
Show("Alice", aliceItems);
// Interact returns what the altar offered before the interaction, not whether the donation went
// through, so the holdings printed next show the outcome.
Console.WriteLine("Alice donates at the Void altar: " + Host.Interact(alice, voidAltar));
Show("Alice", aliceItems);
Show("Bob", bobItems);
Console.WriteLine("Bob donates at the yellow altar: " + Host.Interact(bob, yellowAltar));
Show("Bob", bobItems);
