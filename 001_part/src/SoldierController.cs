using Godot;

public partial class SoldierController : CharacterBody3D
{
	// Controller of the spawner
	SpawnerController Controller;

	// Navigation agent to control the soldier
	// as it moves around until captured or killed
	NavigationAgent3D NavAgent;

	// Pop zone area, to realize whenever the soldier captured
	// the bubble
	Area3D PopZone;

	// Movement flags
	[Export]
	public float Speed = 0.75f;
	/// <summary>
	/// Speed is used both as a per-frame move amount and, scaled by delta, as a position step.
	/// </summary>
	[Export]
	public float RotationSpeed = 25.0f;

	public void Initialize(SpawnerController controller)
	{
		Controller = controller;
	}

	public override void _Ready()
	{
		NavAgent = GetNode<NavigationAgent3D>("NavigationAgent3D");
		PopZone = GetNode<Area3D>("PopZone");
	}

	public override void _PhysicsProcess(double delta)
	{
		// Stop all movement after capturing bubble or after dying
		if (!NavAgent.IsTargetReached())
		{
			// The soldier moves the way it faces, along its local -Z axis.
			Vector3 motionDirection = -GlobalTransform.Basis.Z.Normalized();
			Vector3 targetSnappedDirection = (NavAgent.TargetPosition - GlobalPosition).Normalized();
			// Nearly aligned (dot > 0.95) snaps to the target; otherwise it turns at most
			// RotationSpeed degrees per frame.
			if (targetSnappedDirection.Dot(-Transform.Basis.Z) > 0.95f)
			{
				LookAt(NavAgent.TargetPosition, Vector3.Up);
			}
			else
			{
				RotateTowards(NavAgent.TargetPosition, RotationSpeed);
			}

			Velocity = motionDirection * Speed;
			var collider = MoveAndCollide(Velocity, false, 0.01f, true);
			if (collider!= null)
			{
				var normal = collider.GetNormal() * Speed;
				GD.Print(normal);
				Velocity -= normal;
				GD.Print(Velocity);
				GlobalPosition += Velocity * (float)delta;
			}
			else
			{
				GlobalPosition += Velocity * (float)delta;
				MoveAndCollide(new Vector3(0, -9.8f, 0) * (float)delta);
			}

			// Update target based on bubble position and validity
			// Sanity check as the bubble can be destructed (collides with floor)
			var bubble = Controller.GetNodeOrNull<Node3D>("RealBubble");
			// A missing RealBubble child or a disabled PopZone makes the soldier free itself this
			// frame.
			if (bubble != null && PopZone.Monitorable)
			{
				NavAgent.TargetPosition = bubble.GlobalPosition;
				// Touching the pop zone of the bubble it chases captures it
				if (PopZone.GetOverlappingAreas().Contains(bubble.GetNode<Area3D>("PopZone")))
				{
					((BubbleController)bubble).IsHit(null, this);
				}
			}
			else
			{
				// Get if it was hit before destroying
				if (!PopZone.Monitorable)
				{
					foreach (var area in GetTree().CurrentScene.GetNode("Bubble").GetNode<Area3D>("BubbleArea").GetOverlappingAreas())
					{
						if (area.Name == "SoldierCatch")
						{
							IsHit(null, null);
						}
					}
				}

				QueueFree();
			}
		}
		else
		{
			// Once the target has been reached, the facing still tracks TargetPosition.
			LookAt(NavAgent.TargetPosition, Vector3.Up);
		}
	}

	// Function to pick a random target position
	void SetCustomPatrolPoint()
	{
		// Randomly save patrol point around the spawner
		NavAgent.TargetPosition = new Vector3(
			Controller.GlobalPosition.X + (float)GD.RandRange(-5.5, 5.5),
			Controller.GlobalPosition.Y,
			Controller.GlobalPosition.Z + (float)GD.RandRange(-5.5, 5.5)
			);
	}

	void RotateTowards(Vector3 target, float speed)
	{
		// https://answers.godotengine.org/question/175943/looking-to-implement-rotatetoward-on-a-3d-object
		// Front = -basis.z;
		// Right = basis.x;
		// Up = basis.y;
		var dir = new Vector3(target.X, GlobalPosition.Y, target.Z) - GlobalPosition;
		// A target directly above or below gives a zero vector and no defined angle, so no
		// rotation happens.
		if (dir == Vector3.Zero)
		{
			return;
		}
		var rotAngle = Vector3.Forward.SignedAngleTo(dir,Vector3.Up);
		Rotation = new Vector3(
			0.0f,
			Mathf.RotateToward(
				Rotation.Y,
				rotAngle,
				Mathf.DegToRad(speed)
				),
			0.0f
		);
	}

	/// <summary>
	/// The same functionality as the bubble's is hit function
	/// </summary>
	void IsHit(PlayerController player, SoldierController soldier)
	{
		NavAgent.Velocity = Vector3.Zero;
		PopZone.Monitorable = false;
		GetNode<Area3D>("HitBox").QueueFree();
		Velocity = new Vector3(0.0f, 3, 0.0f) * 5;
		
		// PlaceSpawner ignores counts below 1, so this call queues no bubbles.
		GameController.Instance.PlaceSpawner(-2);
		var timer = GetTree().CreateTimer(4);
		// The 4s delay keeps the soldier alive long enough to show its upward launch before it is
		// freed.
		timer.Connect("timeout", new Callable(this, MethodName.QueueFree));
	}
}
