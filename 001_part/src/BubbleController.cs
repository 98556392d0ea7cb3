using Godot;
using System;

public partial class BubbleController : CharacterBody3D
{
	// Reference to the spawner, who controls the bubbles
	SpawnerController Controller;

	// The area where the bubble either pops
	// or gets captured by a soldier
	Area3D PopZone;

	// The initial scale
	Vector3 InitialScale = new Vector3(.01f, .01f, .01f);
	// The time in seconds that the bubble will take to finish scaling
	float ScaleDuration = 1;
	// Current time spent scaling
	float ScaleTimer = 0;
	// Flag for when bubble finished the start-up scaling
	bool TargetScale = false;
	// Movement speed of the bubble
	float MoveSpeed;
	// Flag that the inital scaling is complete
	bool ScalingComplete = false;

	/// <summary>
	/// Passes the spawner that instantiated this bubble; the spawner calls it right after AddChild,
	/// so it runs after _Ready.
	/// </summary>
	public void Initialize(SpawnerController controller)
	{
		Controller = controller;
	}

	public override void _Ready()
	{
		// PopZone.Monitorable doubles as the captured flag that _PhysicsProcess checks each frame.
		PopZone = GetNode<Area3D>("PopZone");
		Scale = InitialScale;
		// Randomize speed
		MoveSpeed = MoveSpeed + (GD.Randf() * 5);
	}

	public override void _PhysicsProcess(double delta)
	{
		// Sanity check when the bubble was already captured
		if (!PopZone.Monitorable)
		{
			// Once monitoring is switched off, the bubble stays still until IsHit's timer frees it.
			return;
		}

		// Get collider; the motion is turned to the bubble's heading
		var collider = MoveAndCollide(new Vector3(0, -5, 1).Rotated(Vector3.Up, Rotation.Y) * MoveSpeed * (float)delta);
		// Only on contact is the heading redrawn, to Forward turned about Up by pi divided by a
		// random value in [-6, 6].
		if (collider != null)
		{
			// Get bubble position
			Vector3 position = GlobalPosition;
			// Get collider normal
			Vector3 normal = collider.GetNormal();

			// Create rotatin vector away from wall
			Vector3 rotationVector = -new Vector3(normal.X, 0, normal.Z);
			// Set initial rotation vector
			rotationVector = Vector3.Forward;
			// Rotate collider normal
			rotationVector = rotationVector.Rotated(Vector3.Up, (float)(Math.PI / GD.RandRange(-6.0, 6.0)));
			// Set bubble position
			GlobalPosition = position;
			// Set bubble rotation
			LookAt(position + rotationVector, Vector3.Up);
		}

		// Initial scale process (only once)
		if (!ScalingComplete && ScaleTimer < ScaleDuration)
		{
			// Scale grows linearly from 0.01 toward 2 over ScaleDuration; with the default of 1
			// second, at 0.5s it is about 1.005.
			ScaleTimer += (float)delta;

			var interpolatedValue = Mathf.Lerp(
				InitialScale.X,
				TargetScale ? 1f : 2.0f,
				ScaleTimer / ScaleDuration
			);

			// ScalingComplete stops any further scaling, so the final frame's value, which may
			// overshoot slightly when delta is large, stays as the size.
			if (ScaleTimer >= ScaleDuration)
			{
				// End scaling process
				ScalingComplete = true;
			}

			Scale = new Vector3(
				interpolatedValue,
				interpolatedValue,
				interpolatedValue
			);
		}
	}

	// Function invoked by the soldier who touched the bubble
	public void IsHit(PlayerController player, SoldierController soldier)
	{
		// Disable the popZone area to protect the bubble from being hit twice
		// by accident (by soldier or player)
		PopZone.Monitorable = false;
		// Show the soldier they captured it
		soldier.GetNode<AnimationPlayer>("AnimationPlayer").Play("Flying");
		// Play soldier sound
		soldier.GetNode<AudioStreamPlayer3D>("AudioPlayer").Play();
		// The wait is to correctly time the soldier animation
		soldier.GetTree().CreateTimer(.8f).Connect("timeout", new Callable(this, MethodName.QueueFree));
	}
}
