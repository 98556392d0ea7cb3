using Godot;

public partial class PebbleProjectileController : RigidBody3D
{
	/// <summary>
	/// Vector3 is a struct, so the null check in _PhysicsProcess always passes; only IsMoving gates
	/// the push.
	/// </summary>
	public Vector3 Direction;
	
	// Delay timer to kill the bullet
	float DelayToDie = 1;
	float CurrentTimeTillDie = 0.0f;

	public const float Speed = 20.0f;

	// Will indicate the bullet to start moving
	// to work around delayed interpolation
	// in origin when the bullet is instatiated
	bool IsMoving = true;

	public override void _Ready() {}

	/// <summary>
	/// The pebble frees itself after DelayToDie (1s), whether or not it hit anything.
	/// </summary>
	public override void _Process(double delta)
	{
		// Increase destruction timer
		CurrentTimeTillDie+=(float)delta;

		// Check if bullet should be destroyed
		if(CurrentTimeTillDie > DelayToDie)
		{
			QueueFree();
		}
	}

	public override void _PhysicsProcess(double delta)
	{		
		// Velocity is cleared each frame before the impulse, so the speed stays Direction * Speed
		// * delta instead of building up.
		if (Direction != null && IsMoving)
		{
			// Change velocity
			PhysicsMaterialOverride = new PhysicsMaterial();
			LinearVelocity = Vector3.Zero;
			ApplyImpulse(Direction * Speed * (float)delta);
		}
	}

	// Set bullet direction right after instatiation
	public void Initialize(Vector3 direction)
	{
		Direction = direction;
	}
}
