// Stand-in of the game's API (RimWorld): the casket, apparel, power and fuel comps and flecks, only
// the members that src/, example/ and the tests call. Thrown flecks are recorded in FleckMaker.Thrown.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class Building_Casket : Building
    {
        protected ThingOwner innerContainer = new ThingOwner();
        public Thing ContainedThing => innerContainer.things.FirstOrDefault();
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public virtual bool Accepts(Thing thing) => innerContainer.things.Count == 0;

        public virtual bool TryAcceptThing(Thing thing, bool allowSpecialEffects = true)
        {
            if (!Accepts(thing)) return false;
            if (thing.Spawned) thing.DeSpawn();
            return innerContainer.TryAdd(thing);
        }

        /// <summary>Spawns what it holds on the interaction cell.</summary>
        public virtual void EjectContents()
        {
            foreach (Thing thing in innerContainer.things.ToList())
            {
                innerContainer.things.Remove(thing);
                GenSpawn.Spawn(thing, InteractionCell, Map);
            }
        }
    }

    public class Apparel : Thing { }
    public class Pawn_ApparelTracker { public List<Apparel> WornApparel = new List<Apparel>(); }
    public class Pawn_DraftController { public bool Drafted; }

    public class CompProperties_Power : CompProperties { }
    public class CompPowerTrader : ThingComp { public bool PowerOn; }

    public class CompProperties_Refuelable : CompProperties
    {
        public float fuelCapacity;
        public CompProperties_Refuelable() { compClass = typeof(CompRefuelable); }
    }

    /// <summary>Burns nothing by itself: fuel drops only by what is consumed.</summary>
    public class CompRefuelable : ThingComp
    {
        public float Fuel { get; private set; }
        public void ConsumeFuel(float amount) => Fuel = Math.Max(0f, Fuel - amount);
        public void Refuel(float amount) => Fuel = Math.Min(Fuel + amount, ((CompProperties_Refuelable)props).fuelCapacity);
    }

    public static class FleckMaker
    {
        public static List<string> Thrown = new List<string>();
        public static void ThrowLightningGlow(Vector3 loc, Map map, float size) => Thrown.Add($"LightningGlow at {loc} size {size}");
        public static void ThrowMicroSparks(Vector3 loc, Map map) => Thrown.Add($"MicroSparks at {loc}");
    }

    public static class TexCommand { public static readonly Texture2D ForbidOpen = new Texture2D(); }
}
