// The jobs of 002_part (../shared/JOBS.md), on the scenes of its start, stepped frame by frame.
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

/// <summary>
/// xUnit builds a new instance of this class for every fact, so the constructor gives each test its
/// own tree, started from the main scene at time zero. The tests assume 60 frames per second, as in
/// the `20 * 60` frame loop and the `3f / 60` soldier step.
/// </summary>
public class Game002Tests
{
	readonly SceneTree tree;

	public Game002Tests()
	{
		Scenes.Register();
		tree = Host.Start(Scenes.Main);
	}

	T Get<T>(string path) where T : class => tree.CurrentScene.GetNode<T>(path);

	/// <summary>
	/// Only direct children of the scene root are searched, matched by exact name, so nodes nested
	/// deeper are never found.
	/// </summary>
	List<T> InScene<T>(string name) where T : Node => tree.CurrentScene.GetChildren().OfType<T>().Where(node => node.Name == name).ToList();

	/// <summary>
	/// Pipes are matched by type alone, whatever their node names.
	/// </summary>
	List<SpawnerController> Pipes => tree.CurrentScene.GetChildren().OfType<SpawnerController>().ToList();

	List<SoldierController> Soldiers => InScene<SoldierController>("Soldier");

	/// <summary>
	/// Each pipe has one spawn marker for bubbles and one for soldiers. The tests find what a pipe
	/// spawned by its global position at these markers.
	/// </summary>
	static Vector3 BubblePoint(Node pipe) => pipe.GetNode<Node3D>("GreenPipe_BubbleSpawner/Spawnpoint").GlobalPosition;

	static Vector3 SoldierPoint(Node pipe) => pipe.GetNode<Node3D>("GreenPipe_SoldierSpawner/Spawnpoint").GlobalPosition;

	/// <summary>
	/// A bubble counts if it is within 0.01 of the point. `SingleOrDefault` gives null when there
	/// is none and throws if two share the point, so every lookup also checks that a pipe never
	/// holds two bubbles at once.
	/// </summary>
	BubbleController BubbleAt(Vector3 point) => InScene<BubbleController>("Bubble").SingleOrDefault(bubble => bubble.GlobalPosition.DistanceTo(point) < 0.01f);

	/// <summary>
	/// Adds a bare body at the root that the game reacts to only through its name, such as Bullet,
	/// Rock or Soldier.
	/// </summary>
	CharacterBody3D Place(string name, Vector3 position)
	{
		var body = new CharacterBody3D { Name = name, Position = position };
		tree.CurrentScene.AddChild(body);
		return body;
	}

	[Fact]
	public void IntroCountsDownThenPlacesTenPipesAtRandom()
	{
		var countdown = Get<Label>("CanvasLayer/StartCDLabel");
		tree.Run(0.5);
		Assert.Equal("Game starts in 9 seconds!", countdown.Text);
		// At 9.9 s there are still no pipes; 0.15 s later, at 10.05 s, the intro is hidden and ten
		// pipes exist.
		tree.Run(9.4);
		Assert.Empty(Pipes);
		Assert.False(Get<Label>("CanvasLayer/VictoryEndingLabel").Visible);
		tree.Run(0.15);
		Assert.False(countdown.Visible);
		Assert.False(Get<Label>("CanvasLayer/IntroLabel").Visible);
		Assert.Equal(10, Pipes.Count);
		Assert.All(Pipes, pipe =>
		{
			// Each pipe lies within ±87.5 on X and Z, flat on the ground and turned only about Y.
			Assert.InRange(pipe.Position.X, -87.5f, 87.5f);
			Assert.InRange(pipe.Position.Z, -87.5f, 87.5f);
			Assert.Equal(0, pipe.Position.Y);
			Assert.Equal(0, pipe.Rotation.X, 5);
			Assert.Equal(0, pipe.Rotation.Z, 5);
		});
		// More than one distinct yaw shows that rotations are chosen per pipe.
		Assert.True(Pipes.Select(pipe => pipe.Rotation.Y).Distinct().Count() > 1);
	}

	[Fact]
	public void EachPipeSpawnsTwoBubblesOneAtATimeThenStopsPiping()
	{
		// At 10.05 s every pipe already has a bubble on its bubble marker.
		tree.Run(10.05);
		Assert.All(Pipes, pipe => Assert.NotNull(BubbleAt(BubblePoint(pipe))));
		SpawnerController pipe = Pipes[0];
		Place("Bullet", BubblePoint(pipe));
		Place("Bullet", SoldierPoint(pipe));
		BubbleController first = BubbleAt(BubblePoint(pipe));
		// The first bubble is still present at 24.85 s and gone by 25.15 s, about 15 s after it
		// appeared, once it is fully grown under the resting bullet. A second bubble then takes
		// its place.
		tree.Run(14.8);
		Assert.Same(first, BubbleAt(BubblePoint(pipe)));
		tree.Run(0.3);
		Assert.False(GodotObject.IsInstanceValid(first));
		Assert.NotNull(BubbleAt(BubblePoint(pipe)));
		Assert.False(pipe.DonePipe());
		// The second bubble is gone by about 40.25 s, and only then does `DonePipe` turn true.
		tree.Run(15.1);
		Assert.Null(BubbleAt(BubblePoint(pipe)));
		Assert.True(pipe.DonePipe());
		// Twenty seconds of single frames, each checked, show that a done pipe spawns neither
		// bubbles nor soldiers.
		for (int frame = 0; frame < 20 * 60; frame++)
		{
			tree.Step();
			Assert.Null(BubbleAt(BubblePoint(pipe)));
			Assert.DoesNotContain(Soldiers, soldier => soldier.GlobalPosition.DistanceTo(SoldierPoint(pipe)) < 0.01f);
		}
	}

	[Fact]
	public void BubbleGrowsAndOnlyABulletPopsItOnceFullyGrown()
	{
		// Stepping one frame at a time times the bubble's age from the frame it first appears.
		while (Pipes.Count == 0 || BubbleAt(BubblePoint(Pipes[0])) == null)
		{
			tree.Step();
		}
		Vector3 point = BubblePoint(Pipes[0]);
		BubbleController bubble = BubbleAt(point);
		tree.Run(7.5);
		// At 7.5 s, halfway through growth, the scale is 2; fully grown at 15 s it is 3.
		Assert.Equal(2, bubble.Scale.X, 0.001f);
		CharacterBody3D bullet = Place("Bullet", point);
		// The bullet rests on the bubble from 7.5 s, yet the bubble survives to 14.9 s and is gone
		// by 15.1 s, so a bullet pops only a fully grown bubble.
		tree.Run(7.4);
		Assert.True(GodotObject.IsInstanceValid(bubble));
		tree.Run(0.2);
		Assert.False(GodotObject.IsInstanceValid(bubble));
		Assert.Equal(new Vector3(3, 3, 3), bubble.Scale);

		bullet.QueueFree();
		// A Rock on the next bubble leaves it alive and at full scale 15.2 s later.
		Place("Rock", point);
		tree.Step();
		bubble = BubbleAt(point);
		tree.Run(15.2);
		Assert.Equal(new Vector3(3, 3, 3), bubble.Scale);
		Assert.True(GodotObject.IsInstanceValid(bubble));
	}

	[Fact]
	public void PipesSendUpToFourSoldiersThatWalkToThePlayer()
	{
		tree.Run(10.05);
		while (Soldiers.Count == 0)
		{
			tree.Step();
		}
		// The first soldiers come at about 14 s, one on each pipe's soldier marker.
		Assert.InRange(tree.Time, 14, 14.1);
		Assert.All(Pipes, pipe => Assert.Contains(Soldiers, soldier => soldier.GlobalPosition.DistanceTo(SoldierPoint(pipe)) < 0.01f));
		SoldierController soldier = Soldiers[0];
		Vector3 start = soldier.GlobalPosition, heading = (PlayerController.Instance.GlobalPosition - start).Normalized();
		tree.Step();
		Vector3 step = soldier.GlobalPosition - start;
		// One frame moves a soldier 3/60 units toward the player, which is 3 units a second.
		// Within a second it also faces the player along its -Z.
		Assert.Equal(3f / 60, step.Length(), 0.0001f);
		Assert.True(step.Normalized().Dot(heading) > 0.999f);
		tree.Run(1);
		Assert.True((-soldier.GlobalBasis.Z).Dot(heading) > 0.999f);

		tree.Run(16);
		// By 31 s there are 40 soldiers, four for each of the ten pipes.
		Assert.Equal(40, Soldiers.Count);
		SoldierController far = Soldiers.MaxBy(s => s.GlobalPosition.DistanceTo(PlayerController.Instance.GlobalPosition));
		CharacterBody3D bullet = Place("Bullet", far.GlobalPosition);
		tree.Step();
		bullet.QueueFree();
		Assert.False(GodotObject.IsInstanceValid(far));
		Assert.Equal(40, Soldiers.Count);
	}

	// All of it before the first soldiers come, at 14 s, so that none can capture the player.
	[Fact]
	public void PlayerTurnsWithTheMouseAndMovesTheWayItFaces()
	{
		var player = PlayerController.Instance;
		var camera = Get<Camera3D>("Player/Camera3D");
		Input.ActionPress("ui_up");
		Input.SetMouseVelocity(new(1000, -180));
		// Input held during the intro does nothing: the player neither moves nor turns before 10
		// s.
		tree.Run(9.9);
		Assert.Equal(Vector3.Zero, player.GlobalPosition);
		Assert.Equal(Vector3.Zero, player.Rotation);
		Input.ActionRelease("ui_up");
		tree.Run(0.15);

		float yaw = player.Rotation.Y;
		tree.Step();
		// One frame at a horizontal mouse velocity of 1000 lowers the yaw by 5 degrees.
		Assert.Equal(yaw - 5 * Mathf.Pi / 180, player.Rotation.Y, 4);
		Input.SetMouseVelocity(new(0, -180));
		tree.Run(1.7);
		// Upward mouse motion raises the camera pitch until it stops at 89 degrees.
		Assert.Equal(89, camera.RotationDegrees.X, 3);
		Input.SetMouseVelocity(new(0, 0));

		Vector3 start = player.GlobalPosition, forward = player.Transform.Basis * new Vector3(0, 0, -1);
		Input.ActionPress("ui_up");
		tree.Run(1);
		Input.ActionRelease("ui_up");
		tree.Step();
		Vector3 moved = player.GlobalPosition - start;
		// A second of forward input moves the player about 5 units along its facing. Velocity is
		// zero on the frame after release.
		Assert.Equal(5, moved.Length(), 1);
		Assert.True(moved.Normalized().Dot(forward) > 0.999f);
		Assert.Equal(Vector3.Zero, player.Velocity);

		Input.ActionPress("ui_accept");
		tree.Run(0.2);
		// A jump reaches between 0.5 and 1 unit at 0.2 s and is back on the ground by 1 s.
		Assert.InRange(player.GlobalPosition.Y, 0.5f, 1);
		tree.Run(0.8);
		Assert.Equal(0, player.GlobalPosition.Y);
	}

	[Fact]
	public void SlingshotLoadsThenFiresOneBulletForward()
	{
		tree.Run(10.05);
		MeshInstance3D normal = Get<MeshInstance3D>("Player/Camera3D/Weapon/String_Normal");
		MeshInstance3D loading = Get<MeshInstance3D>("Player/Camera3D/Weapon/String_Loading");
		MeshInstance3D loaded = Get<MeshInstance3D>("Player/Camera3D/Weapon/String_Loaded");
		Input.SetMouseButton(MouseButton.Right, true);
		// Holding the right button shows the loading string; releasing it early returns to normal
		// without firing.
		tree.Run(0.6);
		Assert.True(loading.Visible);
		Assert.False(normal.Visible);
		Input.SetMouseButton(MouseButton.Right, false);
		tree.Step();
		Assert.True(normal.Visible);
		Assert.False(loading.Visible);

		Input.SetMouseButton(MouseButton.Right, true);
		tree.Run(1.1);
		Assert.True(loaded.Visible);
		// After 1.1 s held the string shows loaded. The left button alone fires nothing; the
		// bullet leaves only on the right button's release.
		Input.SetMouseButton(MouseButton.Left, true);
		tree.Step();
		Assert.Empty(InScene<PebbleProjectileController>("Bullet"));
		Input.SetMouseButton(MouseButton.Right, false);
		tree.Step();
		var bullet = InScene<PebbleProjectileController>("Bullet").Single();
		var spawn = Get<Node3D>("Player/Camera3D/BulletSpawn");
		Assert.Equal(spawn.GlobalPosition, bullet.GlobalPosition);
		// The bullet starts at `BulletSpawn` moving at 20 along the spawn's -Z, since adding Z
		// times 20 cancels its velocity.
		Assert.True((bullet.LinearVelocity + spawn.GlobalBasis.Z * 20).Length() < 0.001f);
		tree.Run(1);
		Assert.Single(InScene<PebbleProjectileController>("Bullet"));
		Assert.True(normal.Visible);
		// The bullet outlives 1 s and is removed by about 5.1 s.
		tree.Run(4.1);
		Assert.Empty(InScene<PebbleProjectileController>("Bullet"));
	}

	[Fact]
	public void ASoldierTouchingThePlayerCapturesItOnce()
	{
		tree.Run(10.05);
		var player = PlayerController.Instance;
		var captured = Get<Label>("CanvasLayer/CapturedEndingLabel");
		// A Rock at the player's position does not capture it.
		Place("Rock", player.GlobalPosition);
		tree.Step();
		Assert.False(captured.Visible);
		Place("Soldier", player.GlobalPosition + new Vector3(0.3f, 0, 0));
		Input.ActionPress("ui_up");
		// `Printed.By` returns the text printed while the run is going on.
		string printed = Printed.By(() => tree.Run(1));
		Assert.True(captured.Visible);
		Assert.Equal("0", printed.Trim());
		// Z stays within 0.1 of the start although forward is held, so once captured the player
		// stops moving.
		Assert.InRange(player.GlobalPosition.Z, -0.1f, 0);
	}

	[Fact]
	public void VictoryOnceEveryPipeIsDone()
	{
		tree.Run(10.05);
		foreach (SpawnerController pipe in Pipes)
		{
			Place("Bullet", BubblePoint(pipe));
			Place("Bullet", SoldierPoint(pipe));
		}
		var victory = Get<Label>("CanvasLayer/VictoryEndingLabel");
		// With bullets on both markers of every pipe, victory is still hidden at 35.05 s and shown
		// by 45.05 s.
		tree.Run(25);
		Assert.False(victory.Visible);
		string printed = Printed.By(() => tree.Run(10));
		Assert.True(victory.Visible);
		Assert.Equal("1", printed.Trim());
	}

	[Fact]
	public void AllSoldiersAreDeadOnlyWithNoSoldierInTheScene()
	{
		// True before any soldier exists and false at 14.1 s, once the first soldiers are in.
		Assert.True(GameController.Instance.AllSoldiersAreDead());
		tree.Run(14.1);
		Assert.False(GameController.Instance.AllSoldiersAreDead());
	}
}
