/*
 * Each physics frame the soldier checks whether a bullet overlaps its pop zone. If one does, it
 * reports its removal to the spawner and frees itself. It then steers along a navigation path
 * toward the player's current position and turns smoothly about the vertical axis. Initialize must
 * supply the spawner before any hit occurs, because a hit calls into it.
 */
using Godot;
using System;

public partial class SoldierController : CharacterBody3D
{
	[Export]
	public float Speed = 3.0f;
	[Export]
	public float RotationSpeed = 5.0f;

	private SpawnerController Controller;
	private NavigationAgent3D NavAgent;
	private Area3D PopZone;

	public void Initialize(SpawnerController controller)
	{
		Controller = controller;
	}

	public override void _Ready()
	{
		NavAgent = GetNode<NavigationAgent3D>("NavigationAgent3D");
		PopZone = GetNode<Area3D>("Area3D");

	}

	public override void _PhysicsProcess(double delta)
	{
		//Check if hit
		if (IsHit())
		{
			Controller.SubtractSoldier();
			QueueFree();
		}

		// The target is reset every frame so the path keeps following a moving player.
		SetCustomPatrolPoint(PlayerController.Instance.GlobalPosition);
		Vector3 nextPathPos = NavAgent.GetNextPathPosition();
		Vector3 targetDirection = (nextPathPos - GlobalTransform.Origin).Normalized();
		Velocity = targetDirection * Speed;

		RotateTowards(targetDirection, (float)delta);

		MoveAndSlide();
	}

	private bool IsHit()
	{
		Godot.Collections.Array<Node3D> hit_bodies = PopZone.GetOverlappingBodies();

		foreach (Node3D body in hit_bodies)
		{
			// A body counts as a hit only when its node name begins with Bullet, and the first
			// match ends the scan.
			if (body.Name.ToString().StartsWith("Bullet"))
			{
				return true;
			}
		}
		return false;
	}
	private void SetCustomPatrolPoint(Vector3 point)
	{
		NavAgent.TargetPosition = point;
	}

	private void RotateTowards(Vector3 targetDirection, float delta)
	{
		targetDirection.Y = 0; // Ensure no pitch or roll rotation
		targetDirection = targetDirection.Normalized();

		// Godot normalizes a zero vector to zero, so a target straight above or below fails this
		// check and leaves the heading unchanged.
		if (targetDirection.Length() > 0.01f)
		{
			Vector3 forward = -GlobalTransform.Basis.Z;
			forward.Y = 0; // Ensure no pitch or roll
			forward = forward.Normalized();

			float angle = Mathf.Acos(forward.Dot(targetDirection));

			if (angle > 0.01f) // Small angle threshold
			{
				// Determine rotation direction
				float rotationDirection = forward.Cross(targetDirection).Y > 0 ? 1 : -1;
				// Turning is capped per frame. With RotationSpeed 5 and delta 1/60 it turns at
				// most about 0.083 radians, so a 1 radian gap closes over roughly twelve frames.
				float maxRotation = Mathf.Min(angle, RotationSpeed * delta);

				// Apply the rotation
				Rotation = new Vector3(
					Rotation.X,
					Rotation.Y + maxRotation * rotationDirection,
					Rotation.Z
				);
			}
		}
	}
}
