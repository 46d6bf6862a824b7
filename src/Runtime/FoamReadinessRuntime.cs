/*
 * Raises class ammo capacity while the local tool is a foam launcher by rewriting the class ammo
 * slot's max bullets, cost per bullet and relative conversion from remembered base values. It
 * restores those bases when the effect is turned off. Base values are stored per storage, keyed by
 * native pointer, and a per-tool-category cache lets a rebuilt storage reuse the first measured
 * base instead of measuring an already boosted one. Arm and Tick choose between applying and
 * restoring, and OnAmmoStorageSetup applies to a class storage as it is set up. Restoring clears
 * both caches, so the next apply measures again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QualeTra.Runtime
{
	public static class FoamReadinessRuntime
	{
		/// <summary>
		/// Keyed by storage.Pointer, so different managed wrappers of the same native storage share
		/// one entry.
		/// </summary>
		private static readonly Dictionary<nint, FoamAmmoCapState> FoamAmmoCapStates = new Dictionary<nint, FoamAmmoCapState>();
		private static readonly Dictionary<uint, NativeFoamAmmoBase> NativeFoamAmmoBasesByCategory = new Dictionary<uint, NativeFoamAmmoBase>();

		public static bool Active { get; private set; }
		public static float CapacityPercent { get; private set; } = 1.0f;

		/// <summary>
		/// With applyNow false the effect is armed but values go back to base until a Tick with
		/// apply true. A negative percent clamps to 0.
		/// </summary>
		public static void Arm(float capacityPercent, bool applyNow)
		{
			Active = true;
			CapacityPercent = Mathf.Max(0f, capacityPercent);
			if (applyNow)
			{
				ApplyCapacity();
			}
			else
			{
				RestoreCapacity();
			}

			Core.RogueLogger.Info($"[FoamReadiness] Armed. C-Foam total class ammo +{CapacityPercent:P0}.");
		}

		public static void Reset()
		{
			Active = false;
			CapacityPercent = 1.0f;
			RestoreCapacity();
		}

		/// <summary>
		/// Safe to call every frame: each apply recomputes from the stored base, so repeated calls
		/// do not compound.
		/// </summary>
		public static void Tick(bool apply)
		{
			if (!Active) return;
			if (apply)
			{
				ApplyCapacity();
			}
			else
			{
				RestoreCapacity();
			}
		}

		public static void OnAmmoStorageSetup(Player.PlayerAmmoStorage storage, Player.AmmoType ammoType, bool apply)
		{
			if (!Active || !apply || storage == null || ammoType != Player.AmmoType.Class) return;
			ApplyCapacity(storage);
		}

		private static void ApplyCapacity()
		{
			try
			{
				// Errors while resolving the local backpack are logged rather than propagated to
				// the caller.
				ApplyCapacity(Player.PlayerBackpackManager.LocalBackpack?.AmmoStorage);
			}
			catch (Exception ex)
			{
				Core.RogueLogger.Error("[FoamReadiness] Failed to resolve local ammo storage.", ex);
			}
		}

		private static void ApplyCapacity(Player.PlayerAmmoStorage storage)
		{
			if (!Active || storage == null) return;

			Player.InventorySlotAmmo ammo = storage.ClassAmmo;
			if (ammo == null) return;

			// Recalculate Final Capacity = Base * Profession * Card
			// We use a persistent Base stored per storage instance to avoid accumulation.
			nint storagePtr = storage.Pointer;
			uint toolCategory = RogueToolProfessionRuntime.CurrentToolCategory;
			// A non-foam category leaves the slot untouched and creates no state.
			if (!RogueToolProfessionRuntime.IsFoamLauncherCategory(toolCategory)) return;

			if (!FoamAmmoCapStates.TryGetValue(storagePtr, out FoamAmmoCapState state))
			{
				state = CreateState(storage, toolCategory, ammo);
				FoamAmmoCapStates[storagePtr] = state;
			}
			// A tool category change rebuilds the base; category 0 keeps the existing state.
			if (toolCategory != 0 && state.ToolCategory != toolCategory)
			{
				state = CreateState(storage, toolCategory, ammo);
				FoamAmmoCapStates[storagePtr] = state;
			}

			float professionMultiplier = RogueToolProfessionRuntime.PlayerDbCapacityMultiplier;
			// Example: CapacityPercent 1, profession 1.5, base cap 20, base cost 0.05 gives card
			// x2 and total x3. Cost becomes 0.025, cap becomes max(20, ceil(60)) = 60 and
			// conversion 1/60. The card multiplier never goes below 1.
			float cardMultiplier = Mathf.Max(1f, 1f + CapacityPercent);
			float totalMultiplier = professionMultiplier * cardMultiplier;
			float baseCost = Mathf.Max(0.0001f, state.BaseCostOfBullet > 0f ? state.BaseCostOfBullet : ammo.CostOfBullet);
			// Cost is divided by the card multiplier only; the profession share reaches the player
			// through the cap.
			ammo.CostOfBullet = Mathf.Max(0.0001f, baseCost / cardMultiplier);
			ammo.BulletsMaxCap = Mathf.Max(state.BaseBulletsMaxCap, Mathf.CeilToInt(state.BaseBulletsMaxCap * totalMultiplier));
			ammo.BulletsToRelConv = ammo.BulletsMaxCap > 0 ? 1f / ammo.BulletsMaxCap : state.BaseBulletsToRelConv;

			// Clamps pack ammo into the new AmmoMaxCap so a smaller cap never leaves the slot
			// overfull.
			ammo.AmmoInPack = Mathf.Clamp(ammo.AmmoInPack, 0f, ammo.AmmoMaxCap);
			storage.UpdateSlotAmmoUI(Player.InventorySlot.GearClass);

			Core.RogueLogger.InfoRateLimited($"FoamReadinessCapacity:{storagePtr}:{toolCategory}",
				$"[FoamReadiness] Applied native x{totalMultiplier:0.##} pellets "
				+ $"(profession x{professionMultiplier:0.##}, card x{cardMultiplier:0.##}); "
				+ $"base={state.BaseBulletsMaxCap}, cap={ammo.BulletsMaxCap}, cost={ammo.CostOfBullet:0.###}.", 2f);
		}

		/// <summary>
		/// Uses the category cache when present. Otherwise it takes the native cost if available
		/// and derives the cap by removing the profession multiplier from AmmoMaxCap. Example:
		/// AmmoMaxCap 3, multiplier 1.5, cost 0.1 gives 2 / 0.1 = 20, and the +0.0001 keeps a float
		/// result like 19.9999 from flooring to 19. A multiplier below 1 is treated as 1.
		/// </summary>
		private static FoamAmmoCapState CreateState(Player.PlayerAmmoStorage storage, uint toolCategory, Player.InventorySlotAmmo ammo)
		{
			float baseCost = Mathf.Max(0.0001f, ammo.CostOfBullet);
			int baseBulletsMaxCap = ammo.BulletsMaxCap;

			if (toolCategory != 0 && NativeFoamAmmoBasesByCategory.TryGetValue(toolCategory, out NativeFoamAmmoBase cachedBase))
			{
				baseCost = cachedBase.CostOfBullet;
				baseBulletsMaxCap = cachedBase.BulletsMaxCap;
			}
			else
			{
				if (RogueToolProfessionRuntime.TryGetNativeClassAmmoCost(storage, out float nativeCost))
				{
					baseCost = nativeCost;
				}

				float currentProfessionMultiplier = RogueToolProfessionRuntime.PlayerDbCapacityMultiplier;
				float currentMaxCap = ammo.AmmoMaxCap / Mathf.Max(1f, currentProfessionMultiplier);
				if (currentMaxCap > 0 && baseCost > 0)
				{
					baseBulletsMaxCap = Mathf.FloorToInt((currentMaxCap / baseCost) + 0.0001f);
				}

				// Only positive caps for non-zero categories are cached, so a failed measurement
				// is not reused.
				if (toolCategory != 0 && baseBulletsMaxCap > 0)
				{
					NativeFoamAmmoBasesByCategory[toolCategory] = new NativeFoamAmmoBase(baseBulletsMaxCap, baseCost);
				}
			}

			return new FoamAmmoCapState(storage, toolCategory, baseBulletsMaxCap, baseCost, baseBulletsMaxCap > 0 ? 1f / baseBulletsMaxCap : ammo.BulletsToRelConv);
		}

		/// <summary>
		/// Writes base values back into every tracked storage. Failures are caught per storage so
		/// one stale entry does not stop the rest.
		/// </summary>
		private static void RestoreCapacity()
		{
			foreach (FoamAmmoCapState state in FoamAmmoCapStates.Values)
			{
				try
				{
					Player.InventorySlotAmmo ammo = state.Storage?.ClassAmmo;
					if (ammo == null) continue;
					ammo.BulletsMaxCap = state.BaseBulletsMaxCap;
					ammo.CostOfBullet = state.BaseCostOfBullet;
					ammo.BulletsToRelConv = state.BaseBulletsToRelConv;
					ammo.AmmoInPack = Mathf.Clamp(ammo.AmmoInPack, 0f, ammo.AmmoMaxCap);
					state.Storage.UpdateSlotAmmoUI(Player.InventorySlot.GearClass);
				}
				catch
				{
					// Ignore stale managed wrappers during shutdown/storage rebuild.
				}
			}
			FoamAmmoCapStates.Clear();
			NativeFoamAmmoBasesByCategory.Clear();
		}

		private readonly struct NativeFoamAmmoBase
		{
			public NativeFoamAmmoBase(int bulletsMaxCap, float costOfBullet)
			{
				BulletsMaxCap = Mathf.Max(0, bulletsMaxCap);
				CostOfBullet = Mathf.Max(0.0001f, costOfBullet);
			}

			public int BulletsMaxCap { get; }
			public float CostOfBullet { get; }
		}

		/// <summary>
		/// Holds the values captured when the state was created; the constructor keeps cost at
		/// least 0.0001 so the division in ApplyCapacity stays finite.
		/// </summary>
		private readonly struct FoamAmmoCapState
		{
			public FoamAmmoCapState(Player.PlayerAmmoStorage storage, uint toolCategory, int baseBulletsMaxCap, float baseCostOfBullet, float baseBulletsToRelConv)
			{
				Storage = storage;
				ToolCategory = toolCategory;
				BaseBulletsMaxCap = Mathf.Max(0, baseBulletsMaxCap);
				BaseCostOfBullet = Mathf.Max(0.0001f, baseCostOfBullet);
				BaseBulletsToRelConv = Mathf.Max(0f, baseBulletsToRelConv);
			}

			public Player.PlayerAmmoStorage Storage { get; }
			public uint ToolCategory { get; }
			public int BaseBulletsMaxCap { get; }
			public float BaseCostOfBullet { get; }
			public float BaseBulletsToRelConv { get; }
		}
	}
}
