// Start of 002_part on the stand-in Godot engine (stubs/Godot): the scenes that its scripts load,
// built in code with only the nodes that the scripts look up, and no art.
using Godot;

Scenes.Register();
Host.Run(Scenes.Main, System.Console.In);

public static class Scenes
{
	public const string Main = "res://main.tscn";

	public static void Register()
	{
		PackedScene.Register(Main, () => new GameController { Name = "Main" }.With(
			new CanvasLayer { Name = "CanvasLayer" }.With(
				new Label { Name = "IntroLabel" },
				new Label { Name = "StartCDLabel" },
				new Label { Name = "CapturedEndingLabel", Visible = false },
				new Label { Name = "VictoryEndingLabel", Visible = false }),
			new PlayerController { Name = "Player" }.With(
				new Camera3D { Name = "Camera3D", Position = new(0, 1.5f, 0) }.With(
					new Node3D { Name = "Weapon" }.With(
						new MeshInstance3D { Name = "String_Normal" },
						new MeshInstance3D { Name = "String_Loading", Visible = false },
						new MeshInstance3D { Name = "String_Loaded", Visible = false }),
					new Node3D { Name = "BulletSpawn", Position = new(0.2f, -0.2f, -0.5f) }),
				new Area3D { Name = "Area3D" })));
		PackedScene.Register("res://spawner_pipe.tscn", () => new SpawnerController { Name = "SpawnerPipe" }.With(
			new Node3D { Name = "GreenPipe_BubbleSpawner" }.With(new Node3D { Name = "Spawnpoint", Position = new(0, 2, 0) }),
			new Node3D { Name = "GreenPipe_SoldierSpawner", Position = new(2, 0, 0) }.With(new Node3D { Name = "Spawnpoint" })));
		PackedScene.Register("res://bubble.tscn", () => new BubbleController { Name = "Bubble" }.With(new Area3D { Name = "Area3D" }));
		PackedScene.Register("res://bubble_soldier.tscn", () => new SoldierController { Name = "Soldier" }.With(
			new NavigationAgent3D { Name = "NavigationAgent3D" },
			new Area3D { Name = "Area3D" }));
		PackedScene.Register("res://bullet.tscn", () => new PebbleProjectileController { Name = "Bullet" });
	}
}
