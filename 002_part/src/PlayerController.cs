/*
 * Runs a first-person player that looks with the mouse, walks, jumps and charges and fires a
 * slingshot. The physics tick rotates the body and camera and moves the body, while the frame tick
 * checks for death, advances the charge timer and spawns pebbles. Charging and firing share
 * CurrentLoadingTime, Loading and IsLoaded, and SetSlingshotState swaps which string mesh shows.
 * Both ticks stop while GameController.Instance.IntroActive is set or after death, and _Ready must
 * run first because it fills the static Instance and the node references.
 */
using Godot;
using System;

public partial class PlayerController : CharacterBody3D
{
	//Instance
	public static PlayerController Instance;

	// Properties
	public const float Speed = 5.0f;
	public const float JumpVelocity = 4.5f;
	public float MouseSensitivity = 0.005f;
	private Camera3D Camera;
	public float PebbleSpeed = 1f;
	public Vector3 Direction;
	private float MaxLoadTime = 1f;
	private float MinLoadingTime = 0.5f;
	private float CurrentLoadingTime = 0;
	private bool Loading = false;
	private bool IsLoaded = false;
	private bool IsDead = false;
	private Node3D String_Normal;
	private Node3D String_Loading;
	private Node3D String_Loaded;
	private Area3D HitZone;

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		Instance = this;
		Camera = GetNode<Camera3D>("Camera3D");

		String_Normal = Camera.GetNode<Node3D>("Weapon").GetNode<MeshInstance3D>("String_Normal");
		String_Loading = Camera.GetNode<Node3D>("Weapon").GetNode<MeshInstance3D>("String_Loading");
		String_Loaded = Camera.GetNode<Node3D>("Weapon").GetNode<MeshInstance3D>("String_Loaded");

		Input.MouseMode = Input.MouseModeEnum.Captured;

		HitZone = GetNode<Area3D>("Area3D");
	}

	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta) {

		// IsDead is set at once so ShowEnding(0) runs only on the first frame a soldier overlaps.
		if(IsHit() && !IsDead) {
			IsDead = true;
			GameController.Instance.ShowEnding(0);
		}

		if(GameController.Instance.IntroActive || IsDead) return;

		if(Input.IsMouseButtonPressed(MouseButton.Right) && !IsLoaded) {
			Loading = true;

			CurrentLoadingTime += (float)delta;

			// Holding right button at 60 fps, the loading string shows from 0.5 s; exactly 1.0 s
			// still takes this branch, and only a frame past 1.0 s shows the loaded string and
			// sets IsLoaded, which stops further charging.
			if(CurrentLoadingTime >= MinLoadingTime && CurrentLoadingTime <= MaxLoadTime) {
				SetSlingshotState(1);
			} else if(CurrentLoadingTime >= MaxLoadTime) {
				SetSlingshotState(2);
				IsLoaded = true;
			}
		} else Loading = false;

		// Letting go before full charge drops the charge and restores the normal string; a full
		// charge survives because IsLoaded skips this, until a shot clears IsLoaded.
		if(!Loading && !IsLoaded && CurrentLoadingTime > 0) {
			CurrentLoadingTime = 0;
			SetSlingshotState(0);
		}

		// The right button must be released, so the shot comes after the charge button is let go.
		if(Input.IsMouseButtonPressed(MouseButton.Left) && IsLoaded && !Input.IsMouseButtonPressed(MouseButton.Right)) {
			SpawnBullet();
			IsLoaded = false;
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		if(GameController.Instance.IntroActive || IsDead) return;

		Vector3 velocity = Velocity;

		HandleMouseLook();

		// Add the gravity.
		if (!IsOnFloor())
		{
			velocity += GetGravity() * (float)delta;
		}

		// Handle Jump.
		if (Input.IsActionJustPressed("ui_accept") && IsOnFloor())
			velocity.Y = JumpVelocity;

		// Get the input direction and handle the movement/deceleration.
		// As good practice, you should replace UI actions with custom gameplay actions.
		Vector2 inputDir = Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
		// Multiplying by the body's basis turns input into the facing set by the yaw in
		// HandleMouseLook.
		Direction = (Transform.Basis * new Vector3(inputDir.X, 0, inputDir.Y)).Normalized();
		if (Direction != Vector3.Zero)
		{
			velocity.X = Direction.X * Speed;
			velocity.Z = Direction.Z * Speed;
		}
		else
		{
			// With a step of Speed, horizontal speed reaches zero in one tick when no direction is
			// held.
			velocity.X = Mathf.MoveToward(Velocity.X, 0, Speed);
			velocity.Z = Mathf.MoveToward(Velocity.Z, 0, Speed);
		}

		Velocity = velocity;
		MoveAndSlide();
	}

	private void SpawnBullet() {
		PackedScene bullet = GD.Load<PackedScene>("res://bullet.tscn");
		RigidBody3D bulletInstance = (RigidBody3D)bullet.Instantiate();
		GetTree().CurrentScene.AddChild(bulletInstance);
		PebbleProjectileController controller = bulletInstance as PebbleProjectileController;

		bulletInstance.GlobalTransform = Camera.GetNode<Node3D>("BulletSpawn").GlobalTransform;

		// Godot's forward is negative Z, hence the flip.
		Vector3 forwardDirection = Camera.GetNode<Node3D>("BulletSpawn").GlobalTransform.Basis.Z.Normalized();
		forwardDirection *= -1;
		controller.Initialize(forwardDirection);

		bulletInstance.Name = "Bullet";
	}

	private void HandleMouseLook() {
		Vector2 MouseMotion = Input.GetLastMouseVelocity();
		// Sensitivity times mouse speed is taken as degrees and turned into radians: 500 px/s
		// gives 2.5 degrees.
		RotateY(-MouseMotion.X * MouseSensitivity * (Mathf.Pi / 180));
		Camera.RotateX(-MouseMotion.Y * MouseSensitivity * (Mathf.Pi / 180));

		// Pitch is held within 89 degrees so the camera cannot pass straight up or down.
		Camera.RotationDegrees = new Vector3(Mathf.Clamp(Camera.RotationDegrees.X, -89, 89), Camera.RotationDegrees.Y, Camera.RotationDegrees.Z);
	}

	private void SetSlingshotState(int state) {
		String_Normal.Visible = false;
		String_Loading.Visible = false;
		String_Loaded.Visible = false;

		// Any value other than 1 or 2 shows the normal string.
		if(state == 0) {
			String_Normal.Visible = true;
		} else if(state == 1) {
			String_Loading.Visible = true;
		} else if(state == 2) {
			String_Loaded.Visible = true;
		} else {
			String_Normal.Visible = true;
		}
	}

	private bool IsHit() {
		Godot.Collections.Array<Node3D> overlappingBodies = HitZone.GetOverlappingBodies();

		// Enemies are recognised only by a node name starting with "Soldier".
		foreach (Node3D body in overlappingBodies) {
			if (body.Name.ToString().StartsWith("Soldier")) 
				return true;
		}

		return false;
	}
}
