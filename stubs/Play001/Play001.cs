// Start of 001_part on the stand-in Godot engine (stubs/Godot): the scenes that its scripts load,
// built in code with only the nodes that the scripts look up, and no art.
using Godot;

Scenes.Register();
Host.Run(Scenes.Main, System.Console.In);

public static class Scenes
{
	public const string Main = "res://Main.tscn";

	public static void Register()
	{
		PackedScene.Register(Main, () => new GameController { Name = "Main" }.With(
			new Node { Name = "BubbleSpawners" }.With(Spawner("Spawner", new(6, 0, -6)), Spawner("Spawner2", new(-6, 0, -6))),
			new CanvasLayer { Name = "Canvas" }.With(
				new Label { Name = "IntroLabel" },
				new Label { Name = "Labels" }.With(
					new Label { Name = "StartCDLabel" },
					new Label { Name = "Ending1CapturedLabel", Visible = false },
					new Label { Name = "Ending2VictoryLabel", Visible = false })),
			new PlayerController { Name = "Player" }.With(
				new Camera3D { Name = "Camera", Position = new(0, 1.5f, 0) }.With(
					new AnimationPlayer { Name = "SlingShot" },
					new Node3D { Name = "BulletSpawn", Position = new(0.2f, -0.2f, -0.5f) }),
				new Area3D { Name = "HitZone" }),
			new Node3D { Name = "Bubble", Position = new(0, 0, 20) }.With(new Area3D { Name = "BubbleArea" })));
		PackedScene.Register("res://Scenes/Bubble.tscn", () => new BubbleController { Name = "RealBubble" }.With(new Area3D { Name = "PopZone" }));
		PackedScene.Register("res://Scenes/Soldier.tscn", () =>
		{
			var soldier = new SoldierController { Name = "Soldier" }.With(
				new NavigationAgent3D { Name = "NavigationAgent3D" },
				new Area3D { Name = "PopZone" },
				new Area3D { Name = "HitBox" },
				new AnimationPlayer { Name = "AnimationPlayer" },
				new AudioStreamPlayer3D { Name = "AudioPlayer" });
			soldier.AddToGroup("Enemies");
			return soldier;
		});
		PackedScene.Register("res://Scenes/Pebble.tscn", () => new PebbleProjectileController { Name = "Pebble" });
		// An empty node; reaching it is how the tests see that an ending has finished.
		PackedScene.Register("res://Menu.tscn", () => new Node { Name = "Menu" });
	}

	// Its area is a clockwise square.
	static SpawnerController Spawner(string name, Vector3 position) => new SpawnerController { Name = name, Position = position }.With(
		new CollisionPolygon3D { Name = "AreaSize", Polygon = [new(-4, -4), new(-4, 4), new(4, 4), new(4, -4)] },
		new Node3D { Name = "BubbleSpawnPoint", Position = new(0, 2, 0) },
		new Node3D { Name = "SoldierSpawnPoint", Position = new(3, 0, 3) },
		new Node3D { Name = "Soldiers" });
}
