// Stand-in for the game (Assembly-CSharp): the player's controller (movement by mode, gravity, sail and fly ticks, move targets), written from how src/ calls it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct CommandState
{
    public Vector3 test;
    public Vector3 target;
}

// On a planet the player moves in the planet's frame (transform.localPosition, velocity); in space by uPosition and uVelocity.
public class PlayerController : MonoBehaviour
{
    public const float dt = 1f / 60f;
    public const float flySpeed = 20f;
    public const float gravity = 9.8f;

    public Player player;
    public PlayerAction_Build actionBuild;
    public PlayerMove_Sail actionSail;
    public PlayerMove_Fly actionFly;
    public CommandState cmd;
    public Vector3 velocity;
    public Vector3 velocityOnLanding;
    public Vector3 localGravity;
    public VectorLF3 universalGravity;
    public EMovementState movementStateInFrame;

    private bool hasMoveTarget;
    private VectorLF3 moveTarget;
    private PlanetData framePlanet;

    public PlayerController()
    {
        actionBuild = new PlayerAction_Build(this);
        actionSail = new PlayerMove_Sail(this);
        actionFly = new PlayerMove_Fly(this);
    }

    public void SetMoveTarget(VectorLF3 uTarget, EMovementState mode)
    {
        moveTarget = uTarget;
        hasMoveTarget = true;
        player.movementState = mode;
    }

    public void ClearMoveTarget() { hasMoveTarget = false; }

    public void GameTick(long time)
    {
        movementStateInFrame = player.movementState;
        PlanetData planet = GameMain.localPlanet;
        bool onPlanet = planet != null && player.movementState != EMovementState.Sail;
        if (onPlanet && planet != framePlanet)
        {
            Vector3 local = Maths.QInvRotateLF(planet.runtimeRotation, player.uPosition - planet.uPosition);
            player.transform.localPosition = local;
            velocity = Maths.QInvRotateLF(planet.runtimeRotation, player.uVelocity - planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, local));
        }
        framePlanet = onPlanet ? planet : null;

        if (onPlanet) SteerOnPlanet(planet);
        else SteerInSpace();
        ApplyGravity();
        if (player.movementState == EMovementState.Sail) actionSail.GameTick(time);
        else if (player.movementState == EMovementState.Fly) actionFly.GameTick(time);

        if (!GameMain.data.disableController)
        {
            if (onPlanet) MoveOnPlanet(planet);
            else player.uPosition = player.uPosition + player.uVelocity * dt;
        }
        actionBuild.GameTick(time);
    }

    // Walk and fly head along the ground toward the target; without one, walking stops.
    private void SteerOnPlanet(PlanetData planet)
    {
        Vector3 local = player.transform.localPosition;
        Vector3 up = local.normalized;
        Vector3 vertical = up * Vector3.Dot(velocity, up);
        if (!hasMoveTarget)
        {
            if (player.movementState == EMovementState.Walk) velocity = vertical;
            return;
        }
        Vector3 target = Maths.QInvRotateLF(planet.runtimeRotation, moveTarget - planet.uPosition);
        Vector3 ahead = Vector3.ProjectOnPlane(target - local, up);
        float speed = player.movementState == EMovementState.Fly ? flySpeed : player.mecha.walkSpeed;
        if (ahead.magnitude <= speed * dt)
        {
            player.transform.localPosition = local + ahead;
            velocity = vertical;
            hasMoveTarget = false;
            return;
        }
        velocity = ahead.normalized * speed + vertical;
    }

    private void SteerInSpace()
    {
        if (!hasMoveTarget) return;
        VectorLF3 delta = moveTarget - player.uPosition;
        double distance = delta.magnitude;
        double speed = player.movementState == EMovementState.Sail ? player.mecha.maxSailSpeed : player.movementState == EMovementState.Fly ? flySpeed : player.mecha.walkSpeed;
        if (distance <= speed * dt)
        {
            player.uPosition = moveTarget;
            player.uVelocity = VectorLF3.zero;
            hasMoveTarget = false;
            return;
        }
        player.uVelocity = delta * (speed / distance);
    }

    // Integrates the planet-frame motion; the ground stops the fall.
    private void MoveOnPlanet(PlanetData planet)
    {
        Vector3 local = player.transform.localPosition + velocity * dt;
        float ground = GroundHeight(planet, local);
        if (local.magnitude < ground)
        {
            Vector3 up = local.normalized;
            local = up * ground;
            float inward = Vector3.Dot(velocity, up);
            if (inward < 0f) velocity -= up * inward;
        }
        player.transform.localPosition = local;
        player.uPosition = planet.uPosition + Maths.QRotateLF(planet.runtimeRotation, (VectorLF3)local);
        player.uVelocity = planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, local) + Maths.QRotateLF(planet.runtimeRotation, (VectorLF3)velocity);
    }

    public static float GroundHeight(PlanetData planet, Vector3 local)
    {
        return planet.data != null ? planet.data.QueryModifiedHeight(local) : planet.realRadius;
    }

    // Gravity toward the local planet's centre.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyGravity()
    {
        PlanetData planet = GameMain.data.localPlanet;
        if (planet == null)
        {
            localGravity = Vector3.zero;
            universalGravity = VectorLF3.zero;
            return;
        }
        Vector3 local = Maths.QInvRotateLF(planet.runtimeRotation, player.uPosition - planet.uPosition);
        localGravity = -local.normalized * gravity;
        universalGravity = Maths.QRotateLF(GameMain.data.relativeRot, (VectorLF3)localGravity);
        if (!player.sailing && !GameMain.data.disableController && player.isAlive)
            AddLocalForce(localGravity);
    }

    public void AddLocalForce(Vector3 force)
    {
        velocity += force * dt;
    }
}

// Sailing: the speed stays within the sail limit unless warping.
public class PlayerMove_Sail
{
    public PlayerController controller;

    public PlayerMove_Sail(PlayerController controller) { this.controller = controller; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long timei)
    {
        Player player = controller.player;
        double speed = player.uVelocity.magnitude;
        if (!player.warping && speed > player.mecha.maxSailSpeed)
            player.uVelocity = player.uVelocity * (player.mecha.maxSailSpeed / speed);
    }
}

// Flying: the vertical speed steers toward targetAltitude above the ground.
public class PlayerMove_Fly
{
    public PlayerController controller;
    public float targetAltitude = 50f;

    public PlayerMove_Fly(PlayerController controller) { this.controller = controller; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long timei)
    {
        PlanetData planet = GameMain.localPlanet;
        if (planet == null) return;
        Vector3 local = controller.player.transform.localPosition;
        Vector3 up = local.normalized;
        float altitude = local.magnitude - PlayerController.GroundHeight(planet, local);
        float climb = Mathf.Clamp((targetAltitude - altitude) * 2f, -10f, 10f);
        controller.velocity += up * (climb - Vector3.Dot(controller.velocity, up));
    }
}
