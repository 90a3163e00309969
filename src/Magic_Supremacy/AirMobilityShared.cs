/*
 * Shared data for airborne mobility abilities. AirMobilityDef holds per-ability settings: mode,
 * required status effect, activation gates, resource costs, velocity and dash parameters, and
 * effect prefab names. AirMobilityState holds mutable per-character tracking kept between frames.
 * Neither type has behaviour of its own, so the meaning of each field rests with the code that
 * reads it.
 */
using System.CodeDom;
using BepInEx.Configuration;
using UnityEngine;

namespace Magic_Supremacy
{
    public enum AirMobilityMode
    {
        VerticalBoost,
        ForwardDashAir
    }

    public enum AirMobilityDirectionMode
    {
        LookDirection,
        MoveDirection,
        CharacterForward
    }

    /// <summary>
    /// Only a few fields have non-zero defaults: jump release is required, both airborne-time gates
    /// are 0.05, standing-still activation is allowed, and the dash wall buffer and minimum usable
    /// distance are preset.
    /// </summary>
    public sealed class AirMobilityDef
    {
        public string DefName = "";

        public AirMobilityMode Mode;
        public string RequiredSEName = "";

        public bool RequireJumpRelease = true;
        public float MinAirborneTimeBeforeRelease = 0.05f;
        public float MinAirborneTimeBeforeSecondJump = 0.05f;

        public AirMobilityDirectionMode DirectionMode;
        public bool AllowStandingStillActivation = true;
        public float MinimumHorizontalSpeedForActivation = 0.0f;
        public float MinimumMoveInputMagnitudeForActivation = 0.0f;

        public float StaminaCost;
        public float EitrCost;
        public float AdrenalineCost;

        public bool ZeroVerticalVelocityBeforeJump;
        public bool ResetNegativeVerticalVelocity = true;
        public bool OverrideVerticalVelocity;
        public float VerticalVelocity;
        public bool PreserveCurrentHorizontalVelocity = true;
        public float ForwardVelocity;

        public string JumpFxPrefabName = "";
        public string AttachedFxPrefabName = "";

        public float DashDistance;
        public float DashWallBuffer = 0.2f;
        public float DashMinimumUsableDistance = 0.75f;

        public float DashLockDuration;
        public bool DashFlattenVerticalVelocity;
        public bool DashKeepConstantHeight;
    }

    /// <summary>
    /// WasGrounded starts true, so a new instance begins as if the character was last seen on the
    /// ground with no second jump used.
    /// </summary>
    public sealed class AirMobilityState
    {
        public bool WasGrounded = true;
        public bool SecondJumpUsed;
        public bool JumpReleasedAfterTakeoff;
        public bool WasJumpHeldLastFrame;

        public bool AirMobilityArmed;
        public float AirborneTime;

        public float DashLockUntil;
        public Vector3 DashDirection = Vector3.zero;
        public float DashSpeed;
        public bool DashFlattenVerticalVelocity;
        public bool DashKeepConstantHeight;
        public float DashFlatY;
    }
}
