/*
 * Spawns bubbles one at a time from one pipe and, on a timer, soldiers from another, passing
 * itself to each through Initialize. It tracks how many soldiers are alive through
 * SubtractSoldier. Soldiers spawn only until bubble spawning finishes. DonePipe reports the pipe
 * finished once bubbles are done and no soldiers remain.
 */
using Godot;

public partial class SpawnerController : Node3D
{
	private PackedScene Bubble;
	private PackedScene Soldier;
	private Node3D BubbleSpawnPoint;
	private Node3D SoldierSpawnPoint;
	private CharacterBody3D RealBubble;
	private bool DonespawningBubbles = false;
	private bool DonespawningSoldiers = false;
	private int MaxBubbleSpawns = 2;
	private int MaxSoldierSpawns = 4;
	private int CurrentBubbleSpawn = 0;
	private int CurrentSoldierSpawn = 0;
	private float SoldierSpawnDelay = 4f;
	private float CurrentSoldierSpawnTime = 0f;

	public override void _Ready()
	{
		Bubble = GD.Load<PackedScene>("res://bubble.tscn");
		Soldier = GD.Load<PackedScene>("res://bubble_soldier.tscn");

		BubbleSpawnPoint = GetNode<Node3D>("GreenPipe_BubbleSpawner").GetNode<Node3D>("Spawnpoint");
		SoldierSpawnPoint = GetNode<Node3D>("GreenPipe_SoldierSpawner").GetNode<Node3D>("Spawnpoint");
	}

	public override void _Process(double delta)
	{
		// A new bubble is requested only after ResetBubbleSpawn has cleared the current one.
		if (RealBubble == null && DonespawningBubbles == false)
		{
			SetNextBubble();
		}

		SoldierSpawnCounter((float)delta);
    }

	private void SpawnBubble()
	{
		CharacterBody3D bubble = (CharacterBody3D)Bubble.Instantiate();
		bubble.Position = BubbleSpawnPoint.GlobalPosition;
		GetTree().CurrentScene.AddChild(bubble);
		RealBubble = bubble;
        BubbleController bubbleController = bubble as BubbleController;
        bubbleController.Initialize(this);
		bubble.Name = "Bubble";
    }

	public void SetNextBubble()
	{
		// With MaxBubbleSpawns at 2, the first two requests spawn bubbles. The third comes after
		// the second bubble is reset and only marks spawning as done.
		if (CurrentBubbleSpawn >= MaxBubbleSpawns)
		{
				DonespawningBubbles = true;
			return;
		}

		CurrentBubbleSpawn += 1;
		SpawnBubble();
	}

	public void ResetBubbleSpawn()
	{
		RealBubble = null;
    }

	public void SubtractSoldier()
	{
		CurrentSoldierSpawn -= 1;
	}

	public void SoldierSpawnCounter(float delta)
	{
		
		CurrentSoldierSpawnTime += delta;

		// The timer is not reset while spawning is blocked, so once four seconds have passed, a
		// soldier appears on the first frame a slot frees up.
		if (CurrentSoldierSpawnTime < SoldierSpawnDelay)
			return;

		if (CurrentSoldierSpawn >= MaxSoldierSpawns)
		{
			return;
		}

		if(DonespawningBubbles == true)
		{
			return;
		}

		Node3D soldier = (Node3D)Soldier.Instantiate();
		soldier.Position = SoldierSpawnPoint.GlobalPosition;
		GetTree().CurrentScene.AddChild(soldier);
		CurrentSoldierSpawnTime = 0f;
		CurrentSoldierSpawn += 1;
        SoldierController soldierController = soldier as SoldierController;
        soldierController.Initialize(this);
		soldier.Name = "Soldier";
    }

    public bool DonePipe()
    {
        // This is true only when every spawned soldier has been subtracted.
        return CurrentSoldierSpawn == 0 && DonespawningBubbles == true;
    }
}
