/*
 * Holds one colonist in a powered casket and repairs their worn apparel a few hit points at a
 * time, paying for each point with stored plasteel fuel. A use job or the manual float-menu order
 * calls TryStartMendingCycle with a step count, and that call loads the pawn through
 * TryAcceptThing. From then on, Tick counts powered ticks. On each interval it tops up
 * repairPointsStored by burning plasteel one unit at a time, spends up to RepairPointsPerCycle
 * points on hit points and uses up one step. Every end condition goes through FinishMendingCycle,
 * which resets the counters, stops the effecter and ejects the pawn.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse;
using Verse.Sound;
using Verse.AI;

namespace LANDALIO.MendingPot
{
    public class Building_MendingPot : Building_Casket, IThingHolderWithDrawnPawn
    {
        /// <summary>
        /// Shared by every pot and created on first use by BackgroundMat.
        /// </summary>
        private static Material backgroundMat;
        /// <summary>
        /// Subtracted from the draw altitude so the background plane renders behind the pot
        /// graphic.
        /// </summary>
        private const float BackgroundRectYOff = 0.07317074f;
        /// <summary>
        /// Lowers the held pawn's altitude relative to the pot in the same way.
        /// </summary>
        private const float PawnYOff = 0.03658537f;

        /// <summary>
        /// Read by WorkGiver_UseMendingPot to decide whether the pot is offered for automatic use.
        /// It is flipped by the gizmo and saved with a default of true.
        /// </summary>
        public bool autoUseOnTattered = true;

        private int repairTickCounter;
        /// <summary>
        /// Repair intervals left in the current cycle, taken from the job's count. Zero means no
        /// cycle is running.
        /// </summary>
        private int repairStepsRemaining;
        /// <summary>
        /// Points already bought with plasteel but not yet spent. They carry over between cycles
        /// and through saves, because only the points actually used are subtracted.
        /// </summary>
        private float repairPointsStored;
        /// <summary>
        /// Not saved. MaintainMendingEffects spawns it again on the next tick with an occupant.
        /// </summary>
        private Effecter operatingEffecter;

        public Pawn Occupant => ContainedThing as Pawn;
        public bool HasOccupant => Occupant != null;
        public float HeldPawnDrawPos_Y => DrawPos.y - PawnYOff;
        public float HeldPawnBodyAngle => Rotation.Opposite.AsAngle;
        public PawnPosture HeldPawnPosture => PawnPosture.LayingOnGroundFaceUp;

        private static Material BackgroundMat
        {
            get
            {
                if (backgroundMat == null)
                    backgroundMat = SolidColorMaterials.NewSolidColorMaterial(new Color(0.082f, 0.078f, 0.063f), ShaderDatabase.SolidColorBehind);
                return backgroundMat;
            }
        }

        public IntVec3 UserCell => InteractionCell;

        /// <summary>
        /// A pot without a CompPowerTrader counts as usable at all times.
        /// </summary>
        public bool IsUsableNow
        {
            get
            {
                var power = this.GetComp<CompPowerTrader>();
                return power == null || power.PowerOn;
            }
        }

        public override bool Accepts(Thing thing)
        {
            // An empty pot accepts only pawns, so it never holds more than one occupant.
            return thing is Pawn && !HasOccupant;
        }

        public override bool TryAcceptThing(Thing thing, bool allowSpecialEffects = true)
        {
            if (!Accepts(thing)) return false;

            // Map and position are captured first because the thing no longer reports a map once
            // it is despawned.
            var previousMap = thing.Map;
            var previousPosition = thing.Position;
            // The pawn leaves the map before it goes into the inner container.
            if (thing.Spawned)
                thing.DeSpawn(DestroyMode.Vanish);
            bool accepted = GetDirectlyHeldThings().TryAdd(thing, canMergeWithExistingStacks: true);
            // If the container refuses the pawn, it is spawned again where it stood so it is not
            // left off the map.
            if (!accepted && previousMap != null && previousPosition.IsValid)
                GenSpawn.Spawn(thing, previousPosition, previousMap);

            MendingPotUtility.DebugLog(
                $"try accept thing={thing.LabelShort} accepted={accepted} spawned={thing.Spawned} occupant={Occupant?.LabelShort ?? "none"}");
            return accepted;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Saves that lack this key load with auto use turned on.
            Scribe_Values.Look(ref autoUseOnTattered, "autoUseOnTattered", true);
            Scribe_Values.Look(ref repairTickCounter, "repairTickCounter");
            Scribe_Values.Look(ref repairStepsRemaining, "repairStepsRemaining");
            Scribe_Values.Look(ref repairPointsStored, "repairPointsStored");
        }

        protected override void Tick()
        {
            base.Tick();

            Pawn pawn = Occupant;
            if (pawn == null)
            {
                EndOperatingEffecter();
                return;
            }

            // Effects run before the power check, so an unpowered pot with an occupant still shows
            // them while repair is paused.
            MaintainMendingEffects();

            // Without power the tick counter stops advancing and the pawn stays inside.
            if (!IsUsableNow) return;

            // This check comes before any fuel is spent, so a pawn with nothing left to mend is
            // ejected without burning plasteel.
            if (MendingPotUtility.AllApparelFullyMended(pawn) || repairStepsRemaining <= 0)
            {
                FinishMendingCycle();
                return;
            }

            // Repair happens once every RepairIntervalTicks (120) powered ticks. Unpowered ticks
            // do not count toward it.
            repairTickCounter++;
            if (repairTickCounter < MendingPotUtility.RepairIntervalTicks) return;
            repairTickCounter = 0;

            // If fuel cannot cover a full cycle's worth of points, the cycle ends and the pawn is
            // ejected.
            if (!EnsureRepairPoints(MendingPotUtility.RepairPointsPerCycle))
            {
                FinishMendingCycle();
                return;
            }

            // Example: with 7.0 points stored and 5 per cycle, 5 points are offered. If only 3 hit
            // points remain to mend, 3 are used and 4.0 stays stored.
            int availableRepairPoints = Mathf.Min(Mathf.FloorToInt(repairPointsStored), MendingPotUtility.RepairPointsPerCycle);
            int repaired = MendingPotUtility.RepairWornApparelWithRepairPoints(pawn, availableRepairPoints);
            if (repaired <= 0)
            {
                FinishMendingCycle();
                return;
            }

            // The stored points drop by the hit points actually restored, which are one point
            // each.
            repairPointsStored -= repaired;
            // Each interval uses one step, however many points it spent.
            repairStepsRemaining--;
            MendingPotUtility.DebugLog(
                $"repair tick pawn={pawn.LabelShort} repairedHp={repaired} repairPointsUsed={repaired} repairPointsStored={repairPointsStored:0.##} remainingSteps={repairStepsRemaining} storedPlasteel={MendingPotUtility.StoredPlasteel(this)}");

            // Checking again here ejects the pawn on the same tick that repair completes, rather
            // than one interval later.
            if (MendingPotUtility.AllApparelFullyMended(pawn) || repairStepsRemaining <= 0)
                FinishMendingCycle();
        }

        /// <summary>
        /// Burns whole plasteel units until the stored points reach the requirement. Example: 2
        /// stored, 5 required and 5 per plasteel burns one unit, leaving 7. If fuel runs out
        /// partway, it returns false, and the points from units already burned stay stored.
        /// </summary>
        private bool EnsureRepairPoints(int requiredRepairPoints)
        {
            while (repairPointsStored < requiredRepairPoints)
            {
                if (!MendingPotUtility.TryConsumeStoredPlasteel(this, 1)) return false;
                repairPointsStored += MendingPotUtility.RepairPointsPerPlasteel;
            }
            return true;
        }

        public bool TryStartMendingCycle(Pawn pawn, int repairSteps)
        {
            if (pawn == null || HasOccupant || repairSteps <= 0) return false;
            if (!IsUsableNow) return false;

            // Counters are set before the pawn goes in, so the first Tick with an occupant already
            // sees the steps.
            repairTickCounter = 0;
            repairStepsRemaining = repairSteps;
            // The pawn is given the pot's facing before it is loaded.
            pawn.Rotation = Rotation;

            bool accepted = TryAcceptThing(pawn);

            MendingPotUtility.DebugLog(
                $"cycle start pawn={pawn.LabelShort} pot={Position} steps={repairStepsRemaining} storedPlasteel={MendingPotUtility.StoredPlasteel(this)} repairPointsStored={repairPointsStored:0.##} accepted={accepted} pawnSpawned={pawn.Spawned} hasOccupant={HasOccupant}");

            // A failed load clears the step count so the empty pot keeps no stale cycle.
            if (!accepted)
            {
                repairTickCounter = 0;
                repairStepsRemaining = 0;
            }

            return accepted;
        }

        /// <summary>
        /// Logs first so the record shows the steps that were left before they are cleared.
        /// </summary>
        private void FinishMendingCycle()
        {
            MendingPotUtility.DebugLog(
                $"cycle finish pawn={Occupant?.LabelShort ?? "none"} pot={Position} remainingSteps={repairStepsRemaining} storedPlasteel={MendingPotUtility.StoredPlasteel(this)} repairPointsStored={repairPointsStored:0.##}");

            repairTickCounter = 0;
            repairStepsRemaining = 0;
            EndOperatingEffecter();
            EjectContents();
        }

        /// <summary>
        /// Resets the counters and the effecter here as well, so any ejection, not only
        /// FinishMendingCycle, leaves the pot idle.
        /// </summary>
        public override void EjectContents()
        {
            repairTickCounter = 0;
            repairStepsRemaining = 0;
            EndOperatingEffecter();
            base.EjectContents();
        }

        /// <summary>
        /// Uses the named effecter def when it exists. Otherwise it throws flecks at the pot.
        /// </summary>
        private void MaintainMendingEffects()
        {
            if (Map == null) return;

            // GetNamedSilentFail returns null instead of logging an error when the def is absent,
            // which selects the fleck fallback below.
            EffecterDef effecterDef = DefDatabase<EffecterDef>.GetNamedSilentFail("BiosculpterPod_Operating");
            if (effecterDef != null)
            {
                if (operatingEffecter == null)
                {
                    operatingEffecter = effecterDef.Spawn();
                    operatingEffecter.Trigger(this, new TargetInfo(InteractionCell, Map));
                }
                operatingEffecter.EffectTick(this, new TargetInfo(InteractionCell, Map));
                return;
            }

            // Flecks go at overhead-mote altitude, shifted slightly toward negative z.
            Vector3 fleckPos = DrawPos;
            fleckPos.y = AltitudeLayer.MoteOverhead.AltitudeFor();
            fleckPos.z -= 0.12f;
            // IsHashIntervalTick offsets the timing by the thing's hash, so separate pots do not
            // flash in step. The glow comes every 45 ticks and the sparks every 120.
            if (this.IsHashIntervalTick(45))
                FleckMaker.ThrowLightningGlow(fleckPos, Map, 1.15f);
            if (this.IsHashIntervalTick(120))
            {
                Vector3 sparkPos = fleckPos;
                sparkPos.x += Rand.Range(-0.35f, 0.35f);
                sparkPos.z += Rand.Range(-0.55f, 0.45f);
                FleckMaker.ThrowMicroSparks(sparkPos, Map);
            }
        }

        private void EndOperatingEffecter()
        {
            if (operatingEffecter == null) return;
            operatingEffecter.Cleanup();
            operatingEffecter = null;
        }

        /// <summary>
        /// Draws a dark plane under the pot graphic, then the occupant bobbing above it.
        /// </summary>
        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            base.DrawAt(drawLoc, flip);

            Rot4 rotation = Rotation;
            // The background plane is 80% of the pot's draw size in x and z.
            Vector3 vector = new Vector3(def.graphicData.drawSize.x * 0.8f, 1f, def.graphicData.drawSize.y * 0.8f);
            Vector3 position = DrawPos;
            position.y -= BackgroundRectYOff;
            Graphics.DrawMesh(MeshPool.plane10, Matrix4x4.TRS(position, rotation.AsQuat, vector), BackgroundMat, 0);

            Pawn pawn = Occupant;
            if (pawn != null)
            {
                // The bob phase comes from game ticks plus the remaining steps, so the phase
                // shifts each time a step is used.
                Vector3 pawnPos = DrawPos + FloatingOffset(repairStepsRemaining + Find.TickManager.TicksGame);
                if (rotation == Rot4.East || rotation == Rot4.West)
                    pawnPos.z += 0.2f;
                pawn.Drawer.renderer.RenderPawnAt(pawnPos);
            }
        }

        /// <summary>
        /// progress runs from 0 to 1 over every 500 ticks, and the offset is sin(pi·progress)² ×
        /// 0.04. That gives 0 at 0 and 500 ticks and a peak of 0.04 at tick 250.
        /// </summary>
        private static Vector3 FloatingOffset(float tickOffset)
        {
            float progress = tickOffset % 500f / 500f;
            float value = Mathf.Sin(3.1415927f * progress);
            return new Vector3(0f, 0f, value * value * 0.04f);
        }

        /// <summary>
        /// Uses CanUsePot with requireTattered false, so any damaged apparel qualifies for the
        /// manual order. If the check fails, it shows a disabled option with the reason attached.
        /// </summary>
        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            foreach (var option in base.GetFloatMenuOptions(selPawn))
                yield return option;

            string failReason;
            // failReason is null when the pawn and pot are not on the same map.
            bool canUse = MendingPotUtility.CanUsePot(selPawn, this, false, out failReason);
            if (!canUse)
            {
                yield return new FloatMenuOption(
                    "LANDALIO_MP_UseFloatMenu".Translate() + ": " + failReason, null);
                yield break;
            }

            yield return new FloatMenuOption("LANDALIO_MP_UseFloatMenu".Translate(), delegate
            {
                Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("LANDALIO_MP_UseMendingPot"), this);
                // The step count is fixed when the order is given. The job driver later passes it
                // to TryStartMendingCycle.
                job.count = MendingPotUtility.CalculateRepairSteps(selPawn);
                if (selPawn.Drafted && selPawn.drafter != null)
                {
                    MendingPotUtility.DebugLog("manual use undrafting pawn=" + selPawn.LabelShort);
                    selPawn.drafter.Drafted = false;
                }
                MendingPotUtility.DebugLog(
                    $"manual use ordered pawn={selPawn.LabelShort} pot={Position} userCell={UserCell} jobCount={job.count} storedPlasteel={MendingPotUtility.StoredPlasteel(this)} drafted={selPawn.Drafted}");
                selPawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
            });
        }

        public override string GetInspectString()
        {
            string baseString = base.GetInspectString();
            string mendingInfo = "LANDALIO_MP_Inspect".Translate(
                MendingPotUtility.RepairPointsPerPlasteel.ToString(),
                MendingPotUtility.RepairPointsPerCycle.ToString(),
                repairPointsStored.ToString("0.#"),
                MendingPotUtility.TatteredThreshold.ToStringPercent());

            if (HasOccupant)
                mendingInfo += "\n" + "LANDALIO_MP_InspectOccupied".Translate(Occupant.LabelShort, repairStepsRemaining);

            // A leading newline is avoided when the base inspect string is empty.
            return string.IsNullOrEmpty(baseString) ? mendingInfo : baseString + "\n" + mendingInfo;
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
                yield return gizmo;

            // Toggles autoUseOnTattered and shows its current state.
            yield return new Command_Toggle
            {
                toggleAction = delegate
                {
                    autoUseOnTattered = !autoUseOnTattered;
                },
                icon = TexCommand.ForbidOpen,
                defaultLabel = "LANDALIO_MP_AutoExecuteGizmo".Translate(),
                defaultDesc = "LANDALIO_MP_AutoExecuteGizmoDesc".Translate(),
                isActive = (() => autoUseOnTattered)
            };
        }
    }
}
