using Godot;

public partial class PebbleProjectileController : RigidBody3D
{
	// Properties
	public Vector3 Direction;

	//Private
	private float DelayToDie = 5;
	private float CurrentTimeTillDie = 0;

	private bool IsMoving = false;

	// Constants
	public const float Speed = 20.0f;
	
	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		SetPhysicsProcess(false);		
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta)
	{
		CurrentTimeTillDie += (float)delta;

		// Freed about 5 seconds after entering the tree, whether or not the stone hit anything.
		if(CurrentTimeTillDie >= DelayToDie) 
		    QueueFree();
	}

	public override void _PhysicsProcess(double delta) {
		
	}

	public void Initialize(Vector3 direction) {
		// A unit direction gives 20 units per second.
		LinearVelocity = direction * Speed;
	}
}
