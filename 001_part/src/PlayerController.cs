using Godot;
using System;

public partial class PlayerController : CharacterBody3D
{
	// Singleton of the player controller
	public static PlayerController Instance;

	// Directional speed of the player
	public const float Speed = 5.0f;
	/// <summary>
	/// Used as the upward velocity for a jump, set only while the player is on the floor.
	/// </summary>
	public const float JumpVelocity = 4.5f;

	// Mouse sensitivity for rotation control
	public float MouseSensitivity;
	Camera3D Camera { get; set; }

	// Speed magnitude of pebble
	public float PebbleSpeed;
	public Vector3 Direction;

	// Slingshot state managemet
	string String_Normal { get; set; }
	string String_Loading { get; set; }
	string String_Loaded { get; set; }

	// Slingshot state timings
	float MaxLoadTime { get; set; }
	float MinLoadingTime { get; set; }
	float CurrentLoadingTime { get; set; }
	bool Loading { get; set; }
	bool IsLoaded { get; set; }

	// Hitzone to check whether soldier shot at player
	Area3D HitZone;
	
	// Player state management for cases where the player respawns
	// Menu scene change or reload is too slow to call
	bool IsDead = false;

	// Whether the left button was held on the last frame, so holding it fires only once
	bool LeftPressed = false;

	/// <summary>
	/// Instance is set first so the static reference is valid for any other node that reads it.
	/// </summary>
	public override void _Ready()
	{
		Instance = this;

		// Mouse sensitivity in radians
		MouseSensitivity = 0.001f;
		// Get initial rotation
		RotationDegrees = new Vector3(0, -10, 0);
		// Get camera node
		Camera = GetNode<Camera3D>("Camera");
		// Set speed of the pebble projectile
		PebbleSpeed = 20.0f;
		// Set initial direction
		Direction = new Vector3(0, 5, 0);

		// Slingshot state
		String_Normal = "Sling_Normal";
		String_Loading = "Sling_Loading";
		String_Loaded = "Sling_Loaded";

		SetSlingshotState(String_Normal);

		// MaxLoadTime and MinLoadingTime are set here, but nothing in this class reads them
		// afterwards.
		MaxLoadTime = 5.0f;
		MinLoadingTime = 2.0f;

		CurrentLoadingTime = 0.0f;

		Loading = false;
		IsLoaded = false;

		HitZone = GetNode<Area3D>("HitZone");

		Camera.GetNode<AnimationPlayer>("SlingShot").Play(String_Normal);
	}

	public override void _Process(double delta)
	{
		// The menu key removes every enemy and takes the capture ending (1).
		if (Input.IsActionJustPressed("ui_menu"))
		{
			foreach (var element in GetTree().CurrentScene.GetTree().GetNodesInGroup("Enemies"))
			{
				element.QueueFree();
			}
			GameController.Instance.ShowEnding(1);
		}

		// Each left click fires one pebble once the intro is over, while the player is alive
		bool leftPressed = Input.IsMouseButtonPressed(MouseButton.Left);
		if (leftPressed && !LeftPressed && !GameController.Instance.IntroActive && !IsDead)
		{
			SpawnBullet();
		}
		LeftPressed = leftPressed;
	}

	public override void _PhysicsProcess(double delta)
	{
		// During the intro, or after death, the cursor is released and all movement and win or
		// loss checks are skipped.
		if (GameController.Instance.IntroActive || IsDead)
		{
			if (Input.MouseMode != Input.MouseModeEnum.Visible)
			{
				Input.MouseMode = Input.MouseModeEnum.Visible;
			}
			return;
		}

		// Mouse look
		HandleMouseLook();

		Vector3 velocity = Velocity;

		// Apply gravity
		if (!IsOnFloor())
		{
			velocity += GetGravity() * (float)delta;
		}

		// Handle jump
		if (Input.IsActionJustPressed("ui_accept") && IsOnFloor())
		{
			velocity.Y = JumpVelocity;
		}

		// Get the input direction
		Vector2 inputDir = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
		// Convert 2D input direction to 3D
		Vector3 direction = new Vector3(-inputDir.X, 0, inputDir.Y);

		// Apply movement or un-apply it when landing
		if (direction != Vector3.Zero)
		{
			velocity.X = direction.X * Speed;
			velocity.Z = direction.Z * Speed;
		}
		else
		{

			// Apply friction so the player can smoothly come to a stop
			float friction = 20.0f;
			// A weight of 20 * delta is about 0.33 at 60 fps, so horizontal speed falls by a third
			// each frame; at delta >= 0.05 it reaches zero in one step.
			velocity.X = Mathf.Lerp(velocity.X, 0, friction * (float)delta);
			velocity.Z = Mathf.Lerp(velocity.Z, 0, friction * (float)delta);
		}

		// Prompt player the game is over if it collides with enemy area, 
		if (HitZone.HasOverlappingAreas())
		{
			// Any overlapping area counts as a hit, regardless of what kind of area it is.
			IsHit();
		}

		// Check if there are enough pipes at least done
		if (GameController.Instance.SpawnersFinished())
		{
			// Check if there are any enemies still in play
			if (GameController.Instance.AllSoldiersAreDead())
			{
				// If not, the player won
				GameController.Instance.ShowEnding(2);
			}
		}

		// Update player velocity
		Velocity = velocity;
		// Move player
		MoveAndSlide();
	}

	// Ends the game when the player was hit
	void IsHit()
	{
		IsDead = true;
		GameController.Instance.ShowEnding(1);
	}

	// Function to spawn pebbles when clicking left button
	void SpawnBullet()
	{
		// Sanity check to get scene to correctly instantiate the object somewhere
		PackedScene scene = ResourceLoader.Load<PackedScene>("res://Scenes/Pebble.tscn");

		Node instance = scene.Instantiate();

		// Particular case but allow bullets to spawn
		if (instance is PebbleProjectileController bullet)
		{
			// Position is set before AddChild; the bullet spawns 0.1 below the BulletSpawn node.
			bullet.GlobalPosition = GetNode<Node3D>("Camera/BulletSpawn").GlobalPosition;
			bullet.GlobalPosition -= new Vector3(0, .1f, 0);
			// Camera forward is -Basis.Z, scaled by 0.1; the pebble's Speed and delta scale it
			// again.
			bullet.Initialize(Camera.GlobalBasis.Z * -.1f);
			// Add the bullet to the scene so it becomes independent
			// of the player
			GetTree().CurrentScene.AddChild(bullet);
		}
	}

	// Captures the mouse while the player is looking around
	void HandleMouseLook()
	{
		if (Input.MouseMode == Input.MouseModeEnum.Visible)
		{
			Input.MouseMode = Input.MouseModeEnum.Captured;
		}

		Input.MouseMode = Input.MouseModeEnum.Captured;
	}

	void SetSlingshotState(string state)
	{
		Camera.GetNode<AnimationPlayer>("SlingShot").Play(state);
	}
}
