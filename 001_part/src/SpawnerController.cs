using Godot;
using System;

public partial class SpawnerController : Node3D
{
	// Packed scene of bubble and soldier prefabs
	PackedScene Bubble;
	PackedScene Soldier;
	
	// Spawn point within the tree structure of the test scene 3D
	Node3D BubbleSpawnPoint;
	Node3D SoldierSpawnPoint;
	
	// Reference to the actual bubble used in the spawner
	Node3D RealBubble;

	// Flag to control whether or not to stop spawning bubbles
	// or soldiers
	bool DonespawningBubbles = false;
	bool DonespawningSoldiers = false;

	// Max and current spawn amounts
	int MaxBubbleSpawns = 3;
	int MaxSoldierSpawns = 3;
	int CurrentBubbleSpawn = 0;
	int CurrentSoldierSpawn = 0;

	// Soldier delay spawning timers
	float SoldierSpawnDelay = 10;
	float CurrentSoldierSpawnTime = 0;

	public override void _Ready()
	{
		// Sanity check to get scene to correctly instantiate the object somewhere
		Bubble = ResourceLoader.Load<PackedScene>("res://Scenes/Bubble.tscn");
		Soldier = ResourceLoader.Load<PackedScene>("res://Scenes/Soldier.tscn");

		// Get initial positional data
		BubbleSpawnPoint = GetNode<Node3D>("BubbleSpawnPoint");
		SoldierSpawnPoint = GetNode<Node3D>("SoldierSpawnPoint");
	}

	public override void _Process(double delta)
	{
		// Try spawning a bubble if not enough
		if(CurrentBubbleSpawn > 0)
		{
			SpawnBubble();
		}

		// Try spawning a soldier
		// if there are none alive
		if(CurrentSoldierSpawn < MaxSoldierSpawns)
		{
			SoldierSpawnCounter((float)delta);
		}
		else
		{
			DonespawningSoldiers = true;
		}
	}

	// Function to spawn bubbles (piping)
	void SpawnBubble()
	{
		var bubbleController = (BubbleController)Bubble.Instantiate();
		AddChild(bubbleController);
		bubbleController.Initialize(this);
		bubbleController.GlobalPosition = BubbleSpawnPoint.GlobalPosition;
		// Set rotation according to the bubble spawn point
		// Random X just for variety
		bubbleController.Rotation = new Vector3(
			(float)GD.RandRange(-5, 5),
			BubbleSpawnPoint.Rotation.Y,
			BubbleSpawnPoint.Rotation.Z
		);
		// SetNextBubble caps this count at MaxBubbleSpawns, so no more than that many bubbles
		// queue at once.
		CurrentBubbleSpawn--;
	}

	// Function to queue the next bubble, up to the maximum
	public void SetNextBubble()
	{
		if(CurrentBubbleSpawn < MaxBubbleSpawns)
		{
			CurrentBubbleSpawn++;
		}
	}

	// Function to reset variables and counters of a spawner
	// to make it start up again
	public void ResetBubbleSpawn()
	{
		// Handle bubble spawn operations
		DonespawningBubbles = false;
		
		CurrentBubbleSpawn = 0;
		// The first reset moves Max from 3 to 4 (2 soldiers); a second reset gives 5, which ends
		// piping with 1 soldier.
		MaxBubbleSpawns += 1;
		if(MaxBubbleSpawns == 3)
		{
			MaxSoldierSpawns = 1;
		}
		else if(MaxBubbleSpawns == 4)
		{
			MaxSoldierSpawns = 2;
		}
		else
		{
			// Can't spawn bubbles anymore, we reached the end of the game!
			DonespawningBubbles = true;
			MaxSoldierSpawns = 1;
		}

		// Decrease soldier spawn delay to make it progressively harder
		SoldierSpawnDelay -= 1;

		// Handle soldier spawn operations
		DonespawningSoldiers = false;
		CurrentSoldierSpawnTime = 0;
		CurrentSoldierSpawn = 0;
		var oldSoldiers = GetNode("Soldiers");
		// The old container is removed before it is freed, so the new node can take the name
		// "Soldiers" without a clash.
		RemoveChild(oldSoldiers);
		oldSoldiers.QueueFree();

		var spawnNode = new Node3D();
		spawnNode.Name = "Soldiers";
		AddChild(spawnNode);
	}

	// Function passed down to the soldier controller
	public void SubtractSoldier()
	{
		// Frees the dead soldier's slot, so one more can spawn
		CurrentSoldierSpawn -= 1;
	}

	// Counter soldier spawn helper function
	// Instantiates soldier particular soldier impulses
	public void SoldierSpawnCounter(float delta)
	{
		CurrentSoldierSpawnTime+=delta;
		if (CurrentSoldierSpawnTime > SoldierSpawnDelay)
		{
			var soldierController = (SoldierController)Soldier.Instantiate();
			soldierController.Initialize(this);
			GetNode<Node3D>("Soldiers").AddChild(soldierController);
			soldierController.GlobalPosition = SoldierSpawnPoint.GlobalPosition;
			soldierController.Rotation = new Vector3(
				soldierController.Rotation.X,
				(float)(-Math.PI/11 * CurrentSoldierSpawn),
				soldierController.Rotation.Z
			);

			CurrentSoldierSpawn++;
			CurrentSoldierSpawnTime = 0;
			DonespawningSoldiers = false;
		}
	}

	// Helper function to return done piping flag
	public bool DonePipe()
	{
		return DonespawningBubbles;
	}
}
