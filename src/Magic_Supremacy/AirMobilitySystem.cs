/*
 * Gives a player a second, in-air jump whose kind depends on which status effect the player has: a
 * vertical boost or a level horizontal dash. Per-player state lives in a weak table keyed by
 * Player. The FixedUpdate patch advances grounded and airborne tracking and any running dash lock
 * on each physics step. The SetControls patch spots a fresh jump press while airborne, calls
 * TryUseAirMobility, then records whether jump is held. Takeoff arms the state, the first jump
 * must then be released and a minimum airborne time must pass, and landing disarms everything and
 * clears any dash lock.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy
{
    /// <summary>
    /// All members are static and keep per-player data only in the States table. The update and use
    /// entry points return early for players whose network view is not owned locally.
    /// </summary>
    public static class AirMobilitySystem
    {
        private static void Log(bool gate, string message)
        {
        }

        private static void LogThrottled(bool gate, string key, float intervalSeconds, string message)
        {
        }

        /// <summary>
        /// Creates the state lazily on first request, seeding WasGrounded from the current ground
        /// contact so the first UpdateGroundedState call does not see a takeoff or landing that
        /// never happened. Returns null only for a null player.
        /// </summary>
        public static AirMobilityState GetState(Player player)
        {
            if (player == null)
            {
                LogThrottled(false, "state.player_null", 2f, "GetState skipped => player is null");
                return null;
            }

            if (!States.TryGetValue(player, out AirMobilityState state))
            {
                state = new AirMobilityState
                {
                    WasGrounded = player.IsOnGround()
                };

                States.Add(player, state);

                Log(true,
                    $"State created | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"WasGrounded={state.WasGrounded}");
            }

            return state;
        }

        /// <summary>
        /// Reads the player's private m_body field by name through Harmony's Traverse reflection
        /// helper; GetMoveDir and GetEye below follow the same pattern for m_moveDir and m_eye.
        /// </summary>
        private static Rigidbody GetBody(Player player)
        {
            if (player == null)
                return null;

            return Traverse.Create(player)
                .Field("m_body")
                .GetValue<Rigidbody>();
        }

        private static Vector3 GetMoveDir(Player player)
        {
            if (player == null)
                return Vector3.zero;

            return Traverse.Create(player)
                .Field("m_moveDir")
                .GetValue<Vector3>();
        }

        private static Transform GetEye(Player player)
        {
            if (player == null)
                return null;

            return Traverse.Create(player)
                .Field("m_eye")
                .GetValue<Transform>();
        }

        /// <summary>
        /// Measures speed across the ground only: the vertical part is zeroed before taking the
        /// magnitude, so falling fast does not count toward activation thresholds. Example: a
        /// velocity of (3, -10, 4) gives 5.
        /// </summary>
        private static float GetHorizontalSpeed(Player player)
        {
            Rigidbody body = GetBody(player);
            if (body == null)
                return 0f;

            Vector3 v = body.linearVelocity;
            v.y = 0f;
            return v.magnitude;
        }

        /// <summary>
        /// Planar length of the movement input, compared against
        /// MinimumMoveInputMagnitudeForActivation. With no input it is 0.
        /// </summary>
        private static float GetMoveInputMagnitude(Player player)
        {
            Vector3 moveDir = GetMoveDir(player);
            moveDir.y = 0f;
            return moveDir.magnitude;
        }

        /// <summary>
        /// Returns the first entry of Defs, in list order, whose RequiredSEName is an active status
        /// effect on the player, so list order decides priority when several effects are present.
        /// Null entries and entries with a blank effect name are skipped. A null result means no
        /// air mobility is available.
        /// </summary>
        public static AirMobilityDef GetActiveDef(Player player)
        {
            if (player == null)
                return null;

            for (int i = 0; i < Defs.Count; i++)
            {
                AirMobilityDef def = Defs[i];
                if (def == null)
                    continue;

                if (string.IsNullOrWhiteSpace(def.RequiredSEName))
                    continue;

                if (HasRequiredSE(player, def.RequiredSEName))
                {
                    return def;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up status effects by the stable hash of the name, not by the string. Returns false
        /// for a blank name or a player without an SEMan.
        /// </summary>
        private static bool HasRequiredSE(Player player, string seName)
        {
            if (player == null || string.IsNullOrWhiteSpace(seName))
                return false;

            SEMan seman = player.GetSEMan();
            if (seman == null)
                return false;

            int hash = seName.GetStableHashCode();
            return seman.HaveStatusEffect(hash);
        }

        /// <summary>
        /// Treats any cost that is zero or negative as met without checking that pool. Stamina and
        /// eitr use the player's own Have checks, while adrenaline is compared directly with the
        /// current amount. With Stormcaller's costs, only the eitr cost of 20 is actually checked.
        /// Expects a non-null player and def.
        /// </summary>
        private static bool HaveResources(Player player, AirMobilityDef def)
        {
            bool stamOk = def.StaminaCost <= 0f || player.HaveStamina(def.StaminaCost);
            bool eitrOk = def.EitrCost <= 0f || player.HaveEitr(def.EitrCost);
            bool adrOk = def.AdrenalineCost <= 0f || player.GetAdrenaline() >= def.AdrenalineCost;

            bool result = stamOk && eitrOk && adrOk;

            Log(true,
                $"HaveResources | " +
                $"player='{SafePlayerName(player)}' | " +
                $"def='{def.DefName}' | " +
                $"staminaNeed={def.StaminaCost:0.##} ok={stamOk} current={player.GetStamina():0.##} | " +
                $"eitrNeed={def.EitrCost:0.##} ok={eitrOk} current={player.GetEitr():0.##} | " +
                $"adrenalineNeed={def.AdrenalineCost:0.##} ok={adrOk} current={player.GetAdrenaline():0.##} | " +
                $"result={result}");

            return result;
        }

        /// <summary>
        /// Spends the same costs HaveResources checked, skipping any that are zero or negative;
        /// adrenaline is removed by adding the negated cost. Its only caller runs it after the
        /// chosen mode reports that it was applied.
        /// </summary>
        private static void ConsumeResources(Player player, AirMobilityDef def)
        {
            if (def.StaminaCost > 0f)
                player.UseStamina(def.StaminaCost);

            if (def.EitrCost > 0f)
                player.UseEitr(def.EitrCost);

            if (def.AdrenalineCost > 0f)
                player.AddAdrenaline(-def.AdrenalineCost);

            Log(true,
                $"ConsumeResources | " +
                $"player='{SafePlayerName(player)}' | " +
                $"def='{def.DefName}' | " +
                $"stamina-={def.StaminaCost:0.##} | " +
                $"eitr-={def.EitrCost:0.##} | " +
                $"adrenaline-={def.AdrenalineCost:0.##}");
        }

        /// <summary>
        /// Gives feedback for an activation refused for lack of resources: flashes the HUD stamina
        /// bar when the stamina cost is positive and cannot be paid. Other pools get no flash here,
        /// and nothing happens without a HUD instance.
        /// </summary>
        private static void FlashEmptyResources(Player player, AirMobilityDef def)
        {
            if (Hud.instance == null)
                return;

            if (def.StaminaCost > 0f && !player.HaveStamina(def.StaminaCost))
                Hud.instance.StaminaBarEmptyFlash();
        }

        /// <summary>
        /// Runs on each physics step from the FixedUpdate patch and detects edges by comparing
        /// current ground contact with WasGrounded. A landing disarms the cycle and clears the
        /// per-jump flags and any dash lock. A takeoff arms air mobility and restarts AirborneTime.
        /// WasGrounded is written last so the next step compares against this one.
        /// </summary>
        public static void UpdateGroundedState(Player player)
        {
            if (player == null)
                return;

            if (!IsLocalOwner(player))
                return;

            AirMobilityState state = GetState(player);
            bool grounded = player.IsOnGround();

            // The timer is advanced before the edge handling, so on the takeoff step it is still
            // reset to zero below. With a 0.02 s step it reaches 0.06, passing a 0.05 threshold,
            // on the third airborne step after the takeoff step.
            if (!grounded)
                state.AirborneTime += Time.fixedDeltaTime;

            // Landing edge. Clearing the dash lock here ends a dash on touchdown, so the
            // UpdateDashLock call that follows in the same step finds no lock.
            if (grounded && !state.WasGrounded)
            {
                state.SecondJumpUsed = false;
                state.JumpReleasedAfterTakeoff = false;
                state.AirMobilityArmed = false;
                state.AirborneTime = 0f;
                ClearDashLock(state);

                Log(true,
                    $"Landing reset | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"SecondJumpUsed=false | " +
                    $"JumpReleasedAfterTakeoff=false | " +
                    $"AirMobilityArmed=false | " +
                    $"DashLock cleared");
            }

            // Takeoff edge. Any change to airborne arms the system, whether caused by a jump or by
            // walking off a ledge. The use and release flags are cleared so nothing carries over
            // from the previous cycle.
            if (!grounded && state.WasGrounded)
            {
                state.SecondJumpUsed = false;
                state.JumpReleasedAfterTakeoff = false;
                state.AirMobilityArmed = true;
                state.AirborneTime = 0f;

                Log(true,
                    $"Takeoff detected | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"airborne cycle started | " +
                    $"AirMobilityArmed=true");
            }

            state.WasGrounded = grounded;
        }
        /// <summary>
        /// Called from the SetControls patch after any activation attempt. It marks the first jump
        /// as released once several conditions all hold: the player is airborne and armed, jump is
        /// not held, and the player has been in the air at least MinAirborneTimeBeforeRelease. That
        /// minimum comes from the active def, clamped to non-negative, or is 0.05 s when no def is
        /// active. The flag is set once per cycle, and only UpdateGroundedState clears it.
        /// </summary>
        public static void UpdateJumpHoldState(Player player, bool jumpHeld)
        {
            if (player == null)
                return;

            if (!IsLocalOwner(player))
                return;

            AirMobilityState state = GetState(player);
            AirMobilityDef activeDef = GetActiveDef(player);

            float minReleaseTime = 0.05f;
            if (activeDef != null)
            {
                minReleaseTime = Mathf.Max(0f, activeDef.MinAirborneTimeBeforeRelease);
            }

            if (!player.IsOnGround()
                && state.AirMobilityArmed
                && state.AirborneTime >= minReleaseTime
                && !jumpHeld
                && !state.JumpReleasedAfterTakeoff)
            {
                state.JumpReleasedAfterTakeoff = true;

                Log(true,
                    $"Jump release registered in air | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"airborneTime={state.AirborneTime:0.###}");
            }

            // Saved on every call because the SetControls patch reads it to tell a new press from
            // a held button.
            state.WasJumpHeldLastFrame = jumpHeld;
        }

        /// <summary>
        /// While a dash lock is active, this re-imposes the stored horizontal dash velocity on
        /// every physics step, keeping the dash at a constant speed. The lock ends when
        /// DashLockUntil passes or the player lands, dies, teleports, swims or attaches. A
        /// DashLockUntil of zero or less means no lock is running.
        /// </summary>
        public static void UpdateDashLock(Player player)
        {
            if (player == null || !IsLocalOwner(player))
                return;

            AirMobilityState state = GetState(player);
            if (state == null || state.DashLockUntil <= 0f)
                return;

            // Expiry naturale
            if (Time.time >= state.DashLockUntil)
            {
                ClearDashLock(state);

                Log(true,
                    $"Dash lock expired | " +
                    $"player='{SafePlayerName(player)}'");
                return;
            }

            // Interruzioni immediate
            if (player.IsOnGround()
                || player.IsDead()
                || player.IsTeleporting()
                || player.IsSwimming()
                || player.IsAttached())
            {
                ClearDashLock(state);

                Log(true,
                    $"Dash lock interrupted | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"onGround={player.IsOnGround()} " +
                    $"dead={player.IsDead()} " +
                    $"teleporting={player.IsTeleporting()} " +
                    $"swimming={player.IsSwimming()} " +
                    $"attached={player.IsAttached()}");
                return;
            }

            Rigidbody body = GetBody(player);
            if (body == null)
                return;

            // Starts from the current velocity so the vertical part survives unless flattening is
            // requested. The x and z components are then replaced rather than added to.
            Vector3 v = body.linearVelocity;

            // Forza SOLO asse orizzontale
            v.x = state.DashDirection.x * state.DashSpeed;
            v.z = state.DashDirection.z * state.DashSpeed;

            // Se richiesto, elimina anche eventuale movimento verticale residuo
            if (state.DashFlattenVerticalVelocity)
            {
                v.y = 0f;
            }

            body.linearVelocity = v;

            // Mantiene altezza costante
            if (state.DashKeepConstantHeight)
            {
                // Pins the transform's height to the y recorded at setup so the dash travels
                // level. This writes the transform position directly, not the body.
                Vector3 pos = player.transform.position;
                pos.y = state.DashFlatY;
                player.transform.position = pos;
            }
        }

        /// <summary>
        /// Stores a timed horizontal dash in the player's state for UpdateDashLock to enforce.
        /// Nothing is stored when DashLockDuration is zero or negative, in which case the initial
        /// velocity from ApplyForwardDashAir acts alone.
        /// </summary>
        private static void SetupDashLock(Player player, AirMobilityDef def, Vector3 direction, float actualDashDistance, Vector3 resultingVelocity)
        {
            if (player == null || def == null)
                return;

            // Nessun lock se disabilitato
            if (def.DashLockDuration <= 0f)
                return;

            AirMobilityState state = GetState(player);
            if (state == null)
                return;

            Vector3 flatDir = direction;
            flatDir.y = 0f;
            // A near-zero direction is left unnormalized, which makes the enforced horizontal
            // velocity roughly zero.
            if (flatDir.sqrMagnitude > 0.0001f)
            {
                flatDir.Normalize();
            }

            // Speed is chosen so the lock covers the collision-checked distance in exactly its
            // duration. With Stormcaller, 11 / 0.15 gives about 73.3 units/s; if a wall limits the
            // distance to 4.75, the speed becomes about 31.7. With no usable distance, it falls
            // back to the horizontal speed of the velocity just applied.
            float dashSpeed;
            if (actualDashDistance > 0f && def.DashLockDuration > 0f)
            {
                dashSpeed = actualDashDistance / def.DashLockDuration;
            }
            else
            {
                dashSpeed = new Vector3(resultingVelocity.x, 0f, resultingVelocity.z).magnitude;
            }

            // The end time is based on Time.time, which UpdateDashLock compares against. DashFlatY
            // captures the starting height for DashKeepConstantHeight.
            state.DashLockUntil = Time.time + def.DashLockDuration;
            state.DashDirection = flatDir;
            state.DashSpeed = dashSpeed;
            state.DashFlattenVerticalVelocity = def.DashFlattenVerticalVelocity;
            state.DashKeepConstantHeight = def.DashKeepConstantHeight;
            state.DashFlatY = player.transform.position.y;

            Log(true,
                $"Dash lock setup | " +
                $"player='{SafePlayerName(player)}' | " +
                $"def='{def.DefName}' | " +
                $"duration={def.DashLockDuration:0.###} | " +
                $"safeDistance={actualDashDistance:0.##} | " +
                $"direction={state.DashDirection} | " +
                $"speed={state.DashSpeed:0.##} | " +
                $"flatY={state.DashFlatY:0.##} | " +
                $"flattenY={state.DashFlattenVerticalVelocity} | " +
                $"keepHeight={state.DashKeepConstantHeight}");
        }

        /// <summary>
        /// Zeroes every dash field; UpdateDashLock treats a DashLockUntil of zero as no lock. Does
        /// nothing for a null state.
        /// </summary>
        private static void ClearDashLock(AirMobilityState state)
        {
            if (state == null)
                return;

            state.DashLockUntil = 0f;
            state.DashDirection = Vector3.zero;
            state.DashSpeed = 0f;
            state.DashFlattenVerticalVelocity = false;
            state.DashKeepConstantHeight = false;
            state.DashFlatY = 0f;
        }

        /// <summary>
        /// Checks run in order: eligibility, then resources, then the mode itself. SecondJumpUsed
        /// is set and the resources spent only when the mode reports success, so a dash refused
        /// for wall proximity leaves the second jump available and costs nothing.
        /// </summary>
        public static bool TryUseAirMobility(Player player, bool jumpPressedThisFrame)
        {
            // Requires a locally owned player and an actual press this frame; otherwise it returns
            // false without touching any state.
            if (player == null || !IsLocalOwner(player) || !jumpPressedThisFrame)
                return false;

            AirMobilityDef def = GetActiveDef(player);
            if (def == null)
                return false;

            AirMobilityState state = GetState(player);

            if (!CanUseAirMobility(player, def, state, out string reason))
            {
                Log(true,
                    $"Second jump denied | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"def='{def.DefName}' | " +
                    $"reason={reason}");
                return false;
            }

            if (!HaveResources(player, def))
            {
                FlashEmptyResources(player, def);

                Log(true,
                    $"Second jump denied | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"def='{def.DefName}' | " +
                    $"reason=NotEnoughResources");
                return false;
            }

            bool applied = false;

            // A mode not handled here leaves applied false, so nothing is spent. VerticalBoost
            // counts as applied once its call returns and gets its effects spawned here.
            // ForwardDashAir returns its own success and spawns its effects itself, only when it
            // succeeds.
            switch (def.Mode)
            {
                case AirMobilityMode.VerticalBoost:
                    ApplyVerticalBoost(player, def);
                    SpawnFx(player, def.JumpFxPrefabName);
                    SpawnAttachedFx(player, def.AttachedFxPrefabName);
                    applied = true;
                    break;

                case AirMobilityMode.ForwardDashAir:
                    applied = ApplyForwardDashAir(player, def);
                    break;
            }

            if (applied)
            {
                ConsumeResources(player, def);
                // Setting this after a success limits the ability to one use per airborne cycle,
                // until a landing resets it.
                state.SecondJumpUsed = true;

                Log(true,
                    $"Second jump SUCCESS | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"def='{def.DefName}' | " +
                    $"mode={def.Mode}");
            }

            return applied;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets reason and returns false, so the
        /// logged reason names only the earliest blocking condition. Player-condition checks (dead,
        /// teleporting, swimming, attached, in bed, cutscene, emote or dodge, knocked back,
        /// staggering, encumbered, unable to move) come first. The cycle checks follow: not
        /// grounded, armed, not yet used, enough airborne time, jump released if required, then the
        /// speed and input thresholds.
        /// </summary>
        private static bool CanUseAirMobility(Player player, AirMobilityDef def, AirMobilityState state, out string reason)
        {
            reason = "Unknown";

            if (player == null)
            {
                reason = "PlayerNull";
                return false;
            }

            if (def == null)
            {
                reason = "DefNull";
                return false;
            }

            if (state == null)
            {
                reason = "StateNull";
                return false;
            }

            if (player.IsDead())
            {
                reason = "IsDead";
                return false;
            }

            if (player.IsTeleporting())
            {
                reason = "IsTeleporting";
                return false;
            }

            if (player.IsSwimming())
            {
                reason = "IsSwimming";
                return false;
            }

            if (player.IsAttached())
            {
                reason = "IsAttached";
                return false;
            }

            if (player.InBed())
            {
                reason = "InBed";
                return false;
            }

            if (player.InCutscene())
            {
                reason = "InCutscene";
                return false;
            }

            if (player.InEmote())
            {
                reason = "InEmote";
                return false;
            }

            if (player.InDodge())
            {
                reason = "InDodge";
                return false;
            }

            if (player.IsKnockedBack())
            {
                reason = "IsKnockedBack";
                return false;
            }

            if (player.IsStaggering())
            {
                reason = "IsStaggering";
                return false;
            }

            if (player.IsEncumbered())
            {
                reason = "IsEncumbered";
                return false;
            }

            if (!player.CanMove())
            {
                reason = "CanMoveFalse";
                return false;
            }

            if (player.IsOnGround())
            {
                reason = "IsOnGround";
                return false;
            }

            if (!state.AirMobilityArmed)
            {
                reason = "AirMobilityNotArmed";
                return false;
            }

            if (state.SecondJumpUsed)
            {
                reason = "SecondJumpAlreadyUsed";
                return false;
            }

            // A negative minimum is clamped to zero. With Windcaller's 0.05, the check fails until
            // AirborneTime reaches 0.05.
            if (state.AirborneTime < Mathf.Max(0f, def.MinAirborneTimeBeforeSecondJump))
            {
                reason = "AirborneTooShort";
                return false;
            }

            if (def.RequireJumpRelease && !state.JumpReleasedAfterTakeoff)
            {
                reason = "JumpNotReleasedAfterTakeoff";
                return false;
            }

            float horizontalSpeed = GetHorizontalSpeed(player);
            float moveInputMagnitude = GetMoveInputMagnitude(player);

            // The first speed check applies only when standing activation is disallowed; the
            // second applies whenever the threshold is positive, so a positive minimum speed is
            // required either way. Stormcaller needs 3.5 units/s across the ground and at least
            // 0.15 of move input. Windcaller has both thresholds at zero, so neither check blocks
            // it.
            if (!def.AllowStandingStillActivation && horizontalSpeed < def.MinimumHorizontalSpeedForActivation)
            {
                reason = "BelowMinimumHorizontalSpeed";
                return false;
            }

            if (def.MinimumHorizontalSpeedForActivation > 0f && horizontalSpeed < def.MinimumHorizontalSpeedForActivation)
            {
                reason = "BelowMinimumHorizontalSpeed";
                return false;
            }

            if (def.MinimumMoveInputMagnitudeForActivation > 0f && moveInputMagnitude < def.MinimumMoveInputMagnitudeForActivation)
            {
                reason = "BelowMinimumMoveInput";
                return false;
            }

            reason = "Allowed";
            return true;
        }

        /// <summary>
        /// Sets vertical velocity in one of two ways: to exactly VerticalVelocity when overriding,
        /// or to the current value plus VerticalVelocity. Without the override, the current value
        /// is first zeroed, or floored at zero when falling, as configured. It then adds or sets a
        /// planar push of ForwardVelocity along the chosen direction. With Windcaller, falling at y
        /// = -6 becomes y = 14, and 2.5 units/s along the look heading is added to the existing
        /// horizontal velocity.
        /// </summary>
        private static void ApplyVerticalBoost(Player player, AirMobilityDef def)
        {
            Rigidbody body = GetBody(player);
            if (body == null)
            {
                LogThrottled(false, "movement.vertical.body_null." + SafePlayerName(player), 2f,
                    $"ApplyVerticalBoost aborted => body null | player='{SafePlayerName(player)}' | def='{def.DefName}'");
                return;
            }

            Vector3 before = body.linearVelocity;
            Vector3 after = before;

            if (def.OverrideVerticalVelocity)
            {
                after.y = def.VerticalVelocity;
            }
            else
            {
                if (def.ZeroVerticalVelocityBeforeJump)
                {
                    after.y = 0f;
                }
                else if (def.ResetNegativeVerticalVelocity && after.y < 0f)
                {
                    after.y = 0f;
                }

                after.y += def.VerticalVelocity;
            }

            Vector3 planarDir = GetDesiredPlanarDirection(player, def);

            // Skipped when the direction is near zero or ForwardVelocity is about zero. In that
            // case horizontal motion stays untouched, even when PreserveCurrentHorizontalVelocity
            // is false.
            if (planarDir.sqrMagnitude > 0.0001f && Mathf.Abs(def.ForwardVelocity) > 0.001f)
            {
                if (def.PreserveCurrentHorizontalVelocity)
                {
                    after += planarDir * def.ForwardVelocity;
                }
                else
                {
                    after.x = planarDir.x * def.ForwardVelocity;
                    after.z = planarDir.z * def.ForwardVelocity;
                }
            }

            body.linearVelocity = after;

            Log(true,
                $"ApplyVerticalBoost | " +
                $"player='{SafePlayerName(player)}' | " +
                $"def='{def.DefName}' | " +
                $"before={before} | after={after} | " +
                $"vertical={def.VerticalVelocity:0.##} | forward={def.ForwardVelocity:0.##} | overrideVertical={def.OverrideVerticalVelocity}");
        }

        /// <summary>
        /// Returns false with nothing changed when there is no body, or when the collision probe
        /// leaves less than DashMinimumUsableDistance. TryUseAirMobility then spends nothing and
        /// keeps the second jump. On success it sets an initial velocity, starts the dash lock and
        /// spawns the effects.
        /// </summary>
        private static bool ApplyForwardDashAir(Player player, AirMobilityDef def)
        {
            Rigidbody body = GetBody(player);
            if (body == null)
            {
                LogThrottled(false, "movement.dash.body_null." + SafePlayerName(player), 2f,
                    $"ApplyForwardDashAir aborted => body null | player='{SafePlayerName(player)}' | def='{def.DefName}'");
                return false;
            }

            // Falls back to the flattened character forward when the chosen direction is near
            // zero.
            Vector3 direction = GetDesiredPlanarDirection(player, def);
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = player.transform.forward;
                direction.y = 0f;
                direction.Normalize();
            }

            float desiredDistance = Mathf.Max(0f, def.DashDistance);
            float safeDistance = GetSafeDashDistance(player, direction, desiredDistance, def.DashWallBuffer);

            // With Stormcaller, a wall hit at 1.1 units minus the 0.25 buffer leaves 0.85, which
            // is below the 1.0 minimum, so the dash is refused.
            if (safeDistance < def.DashMinimumUsableDistance)
            {
                Log(true,
                    $"Dash denied by wall proximity | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"def='{def.DefName}' | " +
                    $"desiredDistance={desiredDistance:0.##} | " +
                    $"safeDistance={safeDistance:0.##} | " +
                    $"minUsable={def.DashMinimumUsableDistance:0.##}");
                return false;
            }

            Vector3 before = body.linearVelocity;
            Vector3 after = before;

            if (def.ZeroVerticalVelocityBeforeJump)
            {
                after.y = 0f;
            }
            else if (def.ResetNegativeVerticalVelocity && after.y < 0f)
            {
                after.y = 0f;
            }

            // Uses the same distance-over-duration speed as SetupDashLock, so the first step
            // matches the locked speed. ForwardVelocity is used only when the lock duration or the
            // distance is zero.
            float usedForwardVelocity = def.ForwardVelocity;
            if (safeDistance > 0f && def.DashLockDuration > 0f)
            {
                usedForwardVelocity = safeDistance / def.DashLockDuration;
            }

            Vector3 dashVelocity = direction * usedForwardVelocity;

            if (def.PreserveCurrentHorizontalVelocity)
            {
                after.x += dashVelocity.x;
                after.z += dashVelocity.z;
            }
            else
            {
                after.x = dashVelocity.x;
                after.z = dashVelocity.z;
            }

            // Added after the vertical reset above, so with ZeroVerticalVelocityBeforeJump the
            // result is exactly VerticalVelocity, which is zero for Stormcaller.
            after.y += def.VerticalVelocity;

            body.linearVelocity = after;

            // Receives the final velocity, which SetupDashLock uses as its speed when safeDistance
            // is zero.
            SetupDashLock(player, def, direction, safeDistance, after);

            SpawnFx(player, def.JumpFxPrefabName);
            SpawnAttachedFx(player, def.AttachedFxPrefabName);

            Log(true,
                $"ApplyForwardDashAir | " +
                $"player='{SafePlayerName(player)}' | " +
                $"def='{def.DefName}' | " +
                $"dir={direction} | " +
                $"before={before} | after={after} | " +
                $"desiredDistance={desiredDistance:0.##} | safeDistance={safeDistance:0.##} | horizontalSpeed={usedForwardVelocity:0.##}");

            return true;
        }

        /// <summary>
        /// Returns a horizontal unit vector, or a near-zero vector when the source direction has no
        /// planar part. LookDirection uses m_eye's forward when present, otherwise the character's
        /// forward, with pitch dropped by zeroing y. MoveDirection uses the movement input and
        /// falls back to the character's forward when there is none. Every other mode uses the
        /// character's forward.
        /// </summary>
        private static Vector3 GetDesiredPlanarDirection(Player player, AirMobilityDef def)
        {
            if (player == null)
                return Vector3.zero;

            Vector3 dir = Vector3.zero;

            switch (def.DirectionMode)
            {
                case AirMobilityDirectionMode.LookDirection:
                {
                    Transform eye = GetEye(player);
                    dir = eye != null ? eye.forward : player.transform.forward;
                    break;
                }

                case AirMobilityDirectionMode.MoveDirection:
                {
                    dir = GetMoveDir(player);
                    if (dir.sqrMagnitude < 0.0001f)
                        dir = player.transform.forward;
                    break;
                }

                case AirMobilityDirectionMode.CharacterForward:
                default:
                    dir = player.transform.forward;
                    break;
            }

            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
                dir.Normalize();

            return dir;
        }
        /// <summary>
        /// Sweeps the player's capsule along the dash direction for up to desiredDistance. It
        /// returns the distance to the first solid hit minus wallBuffer, never below zero, or the
        /// full distance when nothing is hit. Without a capsule collider it also returns the full
        /// desired distance.
        /// </summary>
        private static float GetSafeDashDistance(Player player, Vector3 direction, float desiredDistance, float wallBuffer)
        {
            if (player == null || desiredDistance <= 0f)
                return 0f;

            CapsuleCollider cap = player.GetCollider();
            if (cap == null)
            {
                LogThrottled(false, "dash.safe.no_capsule." + SafePlayerName(player), 2f,
                    $"GetSafeDashDistance => no capsule | player='{SafePlayerName(player)}' | fallbackDistance={desiredDistance:0.##}");
                return desiredDistance;
            }

            Transform t = player.transform;
            // The radius is scaled by the larger horizontal scale and cut to 95%, making the swept
            // shape slightly thinner than the collider. The height is kept at least one diameter
            // so the two end spheres never cross.
            float radius = cap.radius * Mathf.Max(t.lossyScale.x, t.lossyScale.z) * 0.95f;
            float totalHeight = Mathf.Max(cap.height * t.lossyScale.y, radius * 2f);

            Vector3 center = t.position + (t.rotation * Vector3.Scale(cap.center, t.lossyScale));
            // Offset from center to each end-sphere center. For example, radius 0.5 at scale 1
            // gives 0.475, and height 1.8 gives 0.9 − 0.475 = 0.425 above and below.
            Vector3 offset = Vector3.up * ((totalHeight * 0.5f) - radius);

            Vector3 p1 = center + offset;
            Vector3 p2 = center - offset;

            // Only these named layers can block the dash; the cast below ignores trigger
            // colliders.
            int mask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "terrain",
                "vehicle"
            );

            if (Physics.CapsuleCast(p1, p2, radius, direction, out RaycastHit hit, desiredDistance, mask, QueryTriggerInteraction.Ignore))
            {
                // A hit at 5.0 with a 0.25 buffer gives 4.75, and a hit inside the buffer gives 0.
                // A negative buffer counts as zero.
                float safe = Mathf.Max(0f, hit.distance - Mathf.Max(0f, wallBuffer));

                Log(true,
                    $"Dash collision probe hit | " +
                    $"player='{SafePlayerName(player)}' | " +
                    $"hit='{hit.collider.name}' | " +
                    $"rawHitDistance={hit.distance:0.##} | " +
                    $"safeDistance={safe:0.##} | " +
                    $"desiredDistance={desiredDistance:0.##}");

                return safe;
            }

            return desiredDistance;
        }

        /// <summary>
        /// Leaves a world-space effect at the player's current position and rotation; it does not
        /// follow the player. Blank or unknown prefab names are skipped.
        /// </summary>
        private static void SpawnFx(Player player, string prefabName)
        {
            if (player == null)
                return;

            SpawnFxAtPosition(prefabName, player.transform.position, player.transform.rotation);
        }

        /// <summary>
        /// Instantiates the effect and parents it to the player with its local position and
        /// rotation reset, so it moves with the player.
        /// </summary>
        private static void SpawnAttachedFx(Player player, string prefabName)
        {
            if (player == null || string.IsNullOrWhiteSpace(prefabName))
                return;

            GameObject prefab = GetFxPrefab(prefabName);
            if (prefab == null)
            {
                LogThrottled(false, "fx.attached.not_found." + prefabName, 2f,
                    "Attached FX prefab not found: " + prefabName);
                return;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(prefab, player.transform.position, player.transform.rotation);
            spawned.transform.SetParent(player.transform, false);
            spawned.transform.localPosition = Vector3.zero;
            spawned.transform.localRotation = Quaternion.identity;

            Log(true,
                $"Attached FX spawned | " +
                $"prefab='{prefabName}' | player='{SafePlayerName(player)}'");
        }

        private static void SpawnFxAtPosition(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return;

            GameObject prefab = GetFxPrefab(prefabName);
            if (prefab == null)
            {
                LogThrottled(false, "fx.not_found." + prefabName, 2f,
                    "FX prefab not found: " + prefabName);
                return;
            }

            UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        /// <summary>
        /// Looks the name up first among the network scene prefabs, then among item prefabs.
        /// Returns null when neither has it or neither instance exists.
        /// </summary>
        private static GameObject GetFxPrefab(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                return null;

            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null)
                    return prefab;
            }

            if (ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab != null)
                    return prefab;
            }

            return null;
        }

        /// <summary>
        /// True only when the player's network view exists, is valid and is owned here.
        /// </summary>
        private static bool IsLocalOwner(Player player)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
                return false;

            return player.m_nview.IsOwner();
        }

        /// <summary>
        /// Gives a name for log lines and never throws. Returns "null" for a null player, and
        /// "unknown" for an empty name or any exception.
        /// </summary>
        private static string SafePlayerName(Player player)
        {
            if (player == null)
                return "null";

            try
            {
                string n = player.GetPlayerName();
                return string.IsNullOrEmpty(n) ? "unknown" : n;
            }
            catch
            {
                return "unknown";
            }
        }

        private static readonly Dictionary<string, float> LogThrottle = new Dictionary<string, float>();

        /// <summary>
        /// Ordered list scanned by GetActiveDef, where the first matching status effect wins.
        /// Windcaller is a stamina-paid vertical boost along the look heading. Stormcaller is an
        /// eitr-paid, level, collision-limited dash along the character's forward.
        /// </summary>
        public static readonly List<AirMobilityDef> Defs = new List<AirMobilityDef>
        {
            new AirMobilityDef
            {
                DefName = "Windcaller",
                RequiredSEName = "SE_WindcallerArmor_DO",
                Mode = AirMobilityMode.VerticalBoost,
                DirectionMode = AirMobilityDirectionMode.LookDirection,

                StaminaCost = 15f,
                EitrCost = 0f,
                AdrenalineCost = 0f,

                JumpFxPrefabName = "fx_windcaller_jump_start_DO",
                AttachedFxPrefabName = "",

                RequireJumpRelease = true,

                MinAirborneTimeBeforeRelease = 0.05f,
                MinAirborneTimeBeforeSecondJump = 0.05f,

                AllowStandingStillActivation = true,
                MinimumHorizontalSpeedForActivation = 0f,
                MinimumMoveInputMagnitudeForActivation = 0.0f,

                ResetNegativeVerticalVelocity = true,
                ZeroVerticalVelocityBeforeJump = false,

                PreserveCurrentHorizontalVelocity = true,

                OverrideVerticalVelocity = true,
                VerticalVelocity = 14f,

                ForwardVelocity = 2.5f
            },

            new AirMobilityDef
            {
                DefName = "Stormcaller",
                RequiredSEName = "SE_StormcallerArmor_DO",
                Mode = AirMobilityMode.ForwardDashAir,
                DirectionMode = AirMobilityDirectionMode.CharacterForward,

                StaminaCost = 0f,
                EitrCost = 20f,
                AdrenalineCost = 0f,

                JumpFxPrefabName = "",
                AttachedFxPrefabName = "fx_stormcaller_jump_horizontal_attach_DO",

                RequireJumpRelease = true,

                MinAirborneTimeBeforeRelease = 0.05f,
                MinAirborneTimeBeforeSecondJump = 0.05f,

                AllowStandingStillActivation = false,
                MinimumHorizontalSpeedForActivation = 3.5f,
                MinimumMoveInputMagnitudeForActivation = 0.15f,

                ResetNegativeVerticalVelocity = true,
                ZeroVerticalVelocityBeforeJump = true,

                PreserveCurrentHorizontalVelocity = false,

                OverrideVerticalVelocity = false,
                VerticalVelocity = 0f,

                ForwardVelocity = 30f,

                DashDistance = 11.0f,
                DashLockDuration = 0.15f,
                DashFlattenVerticalVelocity = true,
                DashKeepConstantHeight = true,
                DashWallBuffer = 0.25f,
                DashMinimumUsableDistance = 1.0f
            }
        };

        private static class DevLog
        {
            public const bool Enabled = false;
            public const bool Core = true;
            public const bool Movement = true;
            public const bool Resource = true;
            public const bool Verbose = false;
        }

        /// <summary>
        /// Per-player state keyed weakly: an entry does not keep its Player alive and disappears
        /// once that Player is collected, so departed players need no cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, AirMobilityState> States =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Player, AirMobilityState>();
    }
}
