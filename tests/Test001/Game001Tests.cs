// The jobs of 001_part (../shared/JOBS.md), on the scenes of its start, stepped frame by frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

/// <summary>
/// Each test runs on a new instance, so the scenes are registered and a fresh tree is started;
/// starting a tree also clears the static Input state.
/// </summary>
public class Game001Tests
{
	SceneTree tree;
	/// <summary>
	/// HashSet.Add is true only for a soldier not yet in the set, so FirstOrDefault in NextSoldier
	/// returns the first unseen soldier and records it.
	/// </summary>
	readonly HashSet<Node> seenSoldiers = new();

	public Game001Tests()
	{
		Scenes.Register();
		tree = Host.Start(Scenes.Main);
	}

	T Get<T>(string path) where T : class => tree.CurrentScene.GetNode<T>(path);

	SpawnerController Spawner => Get<SpawnerController>("BubbleSpawners/Spawner");

	List<SpawnerController> Spawners => Get<Node>("BubbleSpawners").GetChildren().Cast<SpawnerController>().ToList();

	List<PebbleProjectileController> Pebbles => tree.CurrentScene.GetChildren().OfType<PebbleProjectileController>().ToList();

	static List<BubbleController> Bubbles(Node spawner) => spawner.GetChildren().OfType<BubbleController>().ToList();

	/// <summary>
	/// Thirty frames into the first countdown, the left button is held for 6 frames, then one frame
	/// runs with it released.
	/// </summary>
	void SkipIntro()
	{
		tree.Run(0.5);
		Input.SetMouseButton(MouseButton.Left, true);
		tree.Run(0.1);
		Input.SetMouseButton(MouseButton.Left, false);
		tree.Step();
	}

	Node AddEnemy()
	{
		var enemy = new Node();
		enemy.AddToGroup("Enemies");
		tree.CurrentScene.AddChild(enemy);
		return enemy;
	}

	// Steps until the spawner has sent a soldier not seen before; null when none comes in time.
	SoldierController NextSoldier(SpawnerController spawner, double seconds)
	{
		// At most seconds * 60 frames, e.g. 660 steps for 11 s, with the spawner checked after
		// each one.
		for (int frame = 0; frame < seconds * 60; frame++)
		{
			tree.Step();
			var soldier = spawner.GetNode("Soldiers").GetChildren().OfType<SoldierController>().FirstOrDefault(seenSoldiers.Add);
			if (soldier != null)
			{
				return soldier;
			}
		}
		return null;
	}

	[Fact]
	public void IntroCountsDownHoldsThePlayerThenHides()
	{
		var countdown = Get<Label>("Canvas/Labels/StartCDLabel");
		// ui_left stays held throughout, so the player must stay at the origin until the intro
		// ends and move once it does.
		Input.ActionPress("ui_left");
		tree.Run(0.5);
		Assert.Equal("Game will start in 9 or click a button to start", countdown.Text);
		// After 10.5 s the countdown has moved on to its second wording, at 4.
		tree.Run(10);
		Assert.Equal("The game will start in 4", countdown.Text);
		Assert.True(GameController.Instance.IntroActive);
		Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
		Assert.Equal(Vector3.Zero, PlayerController.Instance.GlobalPosition);
		tree.Run(4.6);
		Assert.False(GameController.Instance.IntroActive);
		Assert.False(countdown.Visible);
		Assert.False(Get<Label>("Canvas/IntroLabel").Visible);
		Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
		Assert.True(PlayerController.Instance.GlobalPosition.X > 0);
	}

	[Fact]
	public void ClickDuringTheFirstCountdownStartsTheGame()
	{
		SkipIntro();
		Assert.False(GameController.Instance.IntroActive);
		Assert.False(Get<Label>("Canvas/Labels/StartCDLabel").Visible);
		Assert.Empty(Pebbles);

		// A new tree resets Input, so the button is up again; a click at 11 s, in the second
		// countdown, must not end the intro.
		tree = Host.Start(Scenes.Main);
		tree.Run(11);
		Input.SetMouseButton(MouseButton.Left, true);
		tree.Run(0.5);
		Assert.True(GameController.Instance.IntroActive);
	}

	[Fact]
	public void SpawnerAreaWindingIsChecked()
	{
		Assert.Contains("Polygon points are ok! (Clockwise)", Printed.By(() => Host.Start(Scenes.Main)));
		// This is a second copy of the main scene that is not yet in a tree, so its polygon can be
		// reversed before the _Ready calls of a new tree check it.
		Node scene = GD.Load<PackedScene>(Scenes.Main).Instantiate();
		var area = scene.GetNode<CollisionPolygon3D>("BubbleSpawners/Spawner/AreaSize");
		area.Polygon = area.Polygon.Reverse().ToArray();
		Assert.Contains("Polygon points are not correct! (Counter-clockwise", Printed.By(() => new SceneTree(scene)));
	}

	[Fact]
	public void PlaceSpawnerQueuesUpToThreeBubblesOnEverySpawner()
	{
		// An argument of 5 still leaves three bubbles per spawner, and later calls with 0 and -2
		// add none.
		GameController.Instance.PlaceSpawner(5);
		tree.Step();
		Assert.All(Spawners, spawner => Assert.Equal(spawner.GetNode<Node3D>("BubbleSpawnPoint").GlobalPosition, Bubbles(spawner).Single().GlobalPosition));
		tree.Run(0.5);
		Assert.All(Spawners, spawner => Assert.Equal(3, Bubbles(spawner).Count));
		GameController.Instance.PlaceSpawner(0);
		GameController.Instance.PlaceSpawner(-2);
		tree.Run(0.5);
		Assert.All(Spawners, spawner => Assert.Equal(3, Bubbles(spawner).Count));
	}

	[Fact]
	public void BubbleGrowsFallsAndKeepsItsPlaceOnContact()
	{
		var floorPoint = Get<Node3D>("BubbleSpawners/Spawner2/BubbleSpawnPoint");
		// Spawner2's bubble now starts on the floor plane y = 0, while Spawner's bubble starts 2
		// above it.
		floorPoint.Position = Vector3.Zero;
		GameController.Instance.PlaceSpawner(1);
		tree.Step();
		var bubble = Bubbles(Spawner).Single();
		var grounded = Bubbles(Get<Node>("BubbleSpawners/Spawner2")).Single();
		Vector3 start = bubble.GlobalPosition, tilted = grounded.Rotation;

		tree.Step();
		// The airborne bubble's first step lies along (0, -5, 1): X is unchanged, it drops five
		// units for each unit of +Z, and +Z stays under 5/60.
		Vector3 step = bubble.GlobalPosition - start;
		Assert.Equal(0, step.X, 5);
		Assert.Equal(-5 * step.Z, step.Y, 0.0001f);
		Assert.InRange(step.Z, 0, 5 / 60f);
		Assert.Equal(floorPoint.GlobalPosition, grounded.GlobalPosition);
		Assert.NotEqual(tilted, grounded.Rotation);
		Assert.Equal(0, grounded.Rotation.X, 5);

		// Run rounds (0.5 - 1/60) * 60 to 29 frames, which makes 31 since the placement; the scale
		// has only reached 1.005.
		tree.Run(0.5 - 1 / 60.0);
		Assert.Equal(1.005f, bubble.Scale.X, 0.001f);
		// The next 36 frames, about 1.1 s in, bring it to about 2, and the 30 after those leave it
		// there.
		tree.Run(0.6);
		Vector3 grown = bubble.Scale;
		Assert.Equal(2, grown.X, 0.05f);
		tree.Run(0.5);
		Assert.Equal(grown, bubble.Scale);
		Assert.Equal(floorPoint.GlobalPosition, grounded.GlobalPosition);

		// Off the floor, it moves along the heading that its last contact drew
		Vector3 heading = new Vector3(0, -5, 1).Rotated(Vector3.Up, grounded.Rotation.Y).Normalized();
		grounded.GlobalPosition += Vector3.Up;
		start = grounded.GlobalPosition;
		tree.Step();
		step = (grounded.GlobalPosition - start).Normalized();
		Assert.Equal(heading.X, step.X, 3);
		Assert.Equal(heading.Z, step.Z, 3);
	}

	[Fact]
	public void SpawnersSendSoldiersThenResetToTheNextRound()
	{
		// In the first round soldiers come at 10, 20 and 30 s, each within 0.1 s, and none follow
		// for 15 s.
		foreach (double time in new[] { 10.0, 20, 30 })
		{
			Assert.NotNull(NextSoldier(Spawner, 11));
			Assert.InRange(tree.Time, time, time + 0.1);
		}
		Assert.Null(NextSoldier(Spawner, 15));

		Node soldiers = Spawner.GetNode("Soldiers");
		Spawner.ResetBubbleSpawn();
		Assert.NotSame(soldiers, Spawner.GetNode("Soldiers"));
		Assert.Empty(Spawner.GetNode("Soldiers").GetChildren());
		Assert.False(Spawner.DonePipe());
		GameController.Instance.PlaceSpawner(9);
		tree.Run(0.5);
		Assert.Equal(4, Bubbles(Spawner).Count);
		// The reset came before the 0.5 s run, so this round is timed from tree.Time - 0.5: two
		// soldiers, 9 s apart, then none.
		double reset = tree.Time - 0.5;
		foreach (double delay in new[] { 9.0, 18 })
		{
			Assert.NotNull(NextSoldier(Spawner, 10));
			Assert.InRange(tree.Time - reset, delay, delay + 0.1);
		}
		Assert.Null(NextSoldier(Spawner, 12));

		// After a second reset a single soldier comes 8 s later; across the rounds that makes 3, 2
		// and 1 soldiers, spaced 10, 9 and 8 s.
		Spawner.ResetBubbleSpawn();
		Assert.True(Spawner.DonePipe());
		reset = tree.Time;
		Assert.NotNull(NextSoldier(Spawner, 9));
		Assert.InRange(tree.Time - reset, 8, 8.1);
		Assert.Null(NextSoldier(Spawner, 10));
	}

	[Fact]
	public void SoldierCapturesTheBubbleItChasesOrFreesItselfWithoutOne()
	{
		GameController.Instance.PlaceSpawner(1);
		SoldierController soldier = NextSoldier(Spawner, 11);
		// All bubbles are named RealBubble and GetNodeOrNull takes the first match; here the
		// spawner holds just one.
		var bubble = Spawner.GetNode<BubbleController>("RealBubble");
		Assert.True(soldier.GlobalPosition.DistanceTo(bubble.GlobalPosition) > 2);
		tree.Run(0.5);
		Assert.False(bubble.GetNode<Area3D>("PopZone").Monitorable);
		Assert.Equal("Flying", soldier.GetNode<AnimationPlayer>("AnimationPlayer").CurrentAnimation);
		Assert.True(soldier.GetNode<AudioStreamPlayer3D>("AudioPlayer").Playing);
		tree.Run(0.8);
		Assert.False(GodotObject.IsInstanceValid(bubble));

		// With no bubble left, the next soldier is freed within one more frame.
		SoldierController alone = NextSoldier(Spawner, 11);
		tree.Step();
		Assert.False(GodotObject.IsInstanceValid(alone));
	}

	[Fact]
	public void PlayerMovesJumpsFromTheFloorAndStops()
	{
		SkipIntro();
		var player = PlayerController.Instance;
		Input.ActionPress("ui_left");
		Input.ActionPress("ui_up");
		tree.Run(1);
		// GetVector scales the diagonal to length 1, so each axis gets 1/√2 of the speed: 5/√2 ≈
		// 3.54 after one second.
		Assert.Equal(5 / MathF.Sqrt(2), player.GlobalPosition.X, 1);
		Assert.Equal(-5 / MathF.Sqrt(2), player.GlobalPosition.Z, 1);
		Input.ActionRelease("ui_left");
		Input.ActionRelease("ui_up");
		tree.Run(0.5);
		Assert.Equal(0, player.Velocity.X, 2);

		Input.ActionPress("ui_accept");
		tree.Run(0.2);
		float rising = player.Velocity.Y;
		Assert.InRange(rising, 0, 4.5f);
		// Releasing and pressing in the same frame makes ui_accept just pressed again in mid-air;
		// the upward velocity must still drop, so there is no second jump.
		Input.ActionRelease("ui_accept");
		Input.ActionPress("ui_accept");
		tree.Step();
		Assert.True(player.Velocity.Y < rising);
		tree.Run(1);
		Assert.Equal(0, player.GlobalPosition.Y);
	}

	[Fact]
	public void AnAreaTouchingTheHitZoneEndsTheGame()
	{
		SkipIntro();
		var captured = Get<Label>("Canvas/Labels/Ending1CapturedLabel");
		// Both areas have radius 0.5 and meet when their centres are under 1 apart; the hit zone
		// stays with the player at the origin, so 1.5 misses and 0.5 hits.
		var area = new Area3D { Position = new(1.5f, 0, 0) };
		tree.CurrentScene.AddChild(area);
		tree.Step();
		Assert.Equal("Main", tree.CurrentScene.Name);
		area.Position = new(0.5f, 0, 0);
		tree.Step();
		Assert.True(captured.Visible);
		tree.Run(2.9);
		Assert.Equal("Main", tree.CurrentScene.Name);
		tree.Run(0.1);
		Assert.Equal("Menu", tree.CurrentScene.Name);
	}

	[Fact]
	public void VictoryOnceEverySpawnerIsDoneAndNoEnemyIsLeft()
	{
		SkipIntro();
		var victory = Get<Label>("Canvas/Labels/Ending2VictoryLabel");
		// After two resets every spawner is done, as DonePipe shows in the soldier test; the enemy
		// added to Enemies holds back victory until its queued free runs.
		Spawners.ForEach(spawner => spawner.ResetBubbleSpawn());
		tree.Step();
		Node enemy = AddEnemy();
		Spawners.ForEach(spawner => spawner.ResetBubbleSpawn());
		tree.Step();
		Assert.Equal("Main", tree.CurrentScene.Name);
		enemy.QueueFree();
		tree.Run(0.1);
		Assert.True(victory.Visible);
		tree.Run(3);
		Assert.Equal("Menu", tree.CurrentScene.Name);
	}

	[Fact]
	public void MenuKeyFreesTheEnemiesAndTakesTheFirstEnding()
	{
		Node enemy = AddEnemy();
		Input.ActionPress("ui_menu");
		// Without SkipIntro, ui_menu works during the intro, and one step is enough because queued
		// frees run at the end of the frame.
		tree.Step();
		Assert.False(GodotObject.IsInstanceValid(enemy));
		Assert.True(GameController.Instance.CapturedEndingLabel.Visible);
		tree.Run(3);
		Assert.Equal("Menu", tree.CurrentScene.Name);
	}

	[Fact]
	public void EachLeftClickFiresOnePebbleAlongTheCamera()
	{
		SkipIntro();
		Vector3 spawn = Get<Node3D>("Player/Camera/BulletSpawn").GlobalPosition;
		Vector3 forward = -Get<Node3D>("Player/Camera").GlobalBasis.Z;
		Input.SetMouseButton(MouseButton.Left, true);
		tree.Step();
		var pebble = Pebbles.Single();
		Assert.Equal(spawn - new Vector3(0, 0.1f, 0), pebble.GlobalPosition);
		tree.Run(0.5);
		Assert.Single(Pebbles);
		Vector3 moved = pebble.GlobalPosition - spawn;
		// Only the horizontal motion is compared; a dot product of 0.99 allows about 8 degrees off
		// the camera's forward -Z.
		Assert.True(new Vector3(moved.X, 0, moved.Z).Normalized().Dot(forward) > 0.99f);

		Input.SetMouseButton(MouseButton.Left, false);
		tree.Run(0.6);
		Assert.Empty(Pebbles);
		Input.SetMouseButton(MouseButton.Left, true);
		tree.Step();
		Assert.Single(Pebbles);
	}

	[Fact]
	public void AnyOtherEndingReloadsTheScene()
	{
		Node scene = tree.CurrentScene;
		GameController.Instance.ShowEnding(3);
		tree.Step();
		// The result is a new root from the same path, because Instantiate sets SceneFilePath.
		Assert.NotSame(scene, tree.CurrentScene);
		Assert.Equal(Scenes.Main, tree.CurrentScene.SceneFilePath);
	}
}
