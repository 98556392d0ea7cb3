using Godot;
using System;
using System.Linq;

public partial class GameController : Node
{
	// Singleton of the game controller, to access it from everywhere
	public static GameController Instance;

	// Flags for controling game state
	public bool IntroActive = true;
	/// <summary>
	/// Set by the first ending, so that ShowEnding acts only once.
	/// </summary>
	public bool IsGameOver = false;

	// Total number of points (bubbles collected)
	public int Points = 0;

	// First spawner and its area, used to validate the polygon points
	Node Spawner;
	/// <summary>
	/// Read only in _Ready, to check the winding of the first spawner's polygon.
	/// </summary>
	CollisionPolygon3D AreaSize;

	// Canvas layer and labels to display data to the player
	public CanvasLayer Canvas;
	public Label IntroLabel;
	public Label StartCDLabel;
	public Label CapturedEndingLabel;
	public Label VictoryEndingLabel;

	// Intro delay before the game starts
	float StartDelay = 15;
	float CurrentDelayTime = 0;

	/// <summary>
	/// Instance is set first so other nodes' _Ready or process calls can reach the controller.
	/// </summary>
	public override void _Ready()
	{
		Instance = this;

		// Get first spawner node
		Spawner = GetNode("BubbleSpawners").GetNode("Spawner");

		Canvas = GetNode<CanvasLayer>("Canvas");

		// Run invalid test on the polygon points to warn in case they are wrong
		AreaSize = Spawner.GetNode<CollisionPolygon3D>("AreaSize");
		// This only logs the result; a counter-clockwise polygon does not stop the game from
		// starting.
		var result = Geometry2D.IsPolygonClockwise(AreaSize.Polygon);
		if (result)
		{
			GD.Print("Polygon points are ok! (Clockwise)");
		}
		else
		{
			GD.PrintErr("Polygon points are not correct! (Counter-clockwise");
		}

		// Show initial messege
		IntroLabel = Canvas.GetNode<Label>("IntroLabel");
		IntroLabel.Text = "Entering a mysterious cave, the mother has seen a group of invaders approaching. At her disposal are her soldiers, who will pipe the area with bubbles.\n";
		IntroLabel.Text += "She must take care of those bubbles before the soldiers of the invaders arrive!";

		// Gather the other labels 
		StartCDLabel = Canvas.GetNode<Label>("Labels").GetNode<Label>("StartCDLabel");
		CapturedEndingLabel = Canvas.GetNode<Label>("Labels").GetNode<Label>("Ending1CapturedLabel");
		VictoryEndingLabel = Canvas.GetNode<Label>("Labels").GetNode<Label>("Ending2VictoryLabel");
	}

	/// <summary>
	/// The intro lasts StartDelay seconds (15). The first countdown reaches zero at 15 / 1.5 = 10s,
	/// then a second one counts the last 5s.
	/// </summary>
	public override void _Process(double delta)
	{
		// Handle intro label
		if (IntroActive)
		{
			// Handle messages becoming invisble after a delay
			if (CurrentDelayTime < StartDelay)
			{
				CurrentDelayTime += (float)delta;
				if (CurrentDelayTime < StartDelay / 1.5f)
				{
					// The (int) cast truncates, so the label shows 9 at 0.5s in and 0 just before
					// the 10s mark.
					StartCDLabel.Text = $"Game will start in {(int)((StartDelay / 1.5f) - CurrentDelayTime)} or click a button to start";
					StartCDLabel.SizeFlagsVertical = Control.SizeFlags.Fill | Control.SizeFlags.ExpandFill;
					// A click ends the intro as if its time had run out
					if (Input.IsMouseButtonPressed(MouseButton.Left))
					{
						CurrentDelayTime = StartDelay;
					}
				}
				else
				{
					StartCDLabel.Text = "The game will start in " + (int)(StartDelay - CurrentDelayTime);
				}
			}
			else
			{
				// Set delay timer to start countdown
				IntroActive = false;
				// Once IntroActive turns false, PlayerController stops forcing the mouse to be
				// visible and gameplay input begins.
				IntroLabel.Visible = false;
				StartCDLabel.Visible = false;
			}
		}
	}

	// Function that changes the current spawn amount
	// This allows the mother to instruct the soldiers to
	// pipe x amount of bubbles
	public void PlaceSpawner(int amount)
	{
		// Every child of BubbleSpawners is cast to SpawnerController, so a child of any other type
		// throws here.
		var spawners = GetNode("BubbleSpawners").GetChildren();
		foreach (var spawner in spawners)
		{
			var s = (SpawnerController)spawner;
			// A zero or negative amount leaves the loop without running, so PlaceSpawner(-2)
			// queues nothing.
			for (int i = 0; i < amount; i++)
			{
				s.SetNextBubble();
			}
		}
	}

	// Function that checks if all spawners (soldiers)
	// have finished spawning bubbles (piping)
	public bool SpawnersFinished()
	{
		var spawners = GetNode("BubbleSpawners").GetChildren();
		foreach (var spawner in spawners)
		{
			// An empty BubbleSpawners returns true, so the game counts as finished.
			if (!((SpawnerController)spawner).DonePipe())
			{
				return false;
			}
		}
		return true;
	}

	// Function that checks if all soldiers
	// spawned from each pipe are dead
	public bool AllSoldiersAreDead()
	{
		// With no spawner children the loop is skipped and the result is true even while enemies
		// remain.
		var spawners = GetNode("BubbleSpawners").GetChildren();
		var soldiers = GetTree().GetNodesInGroup("Enemies");
		foreach (var spawner in spawners)
		{
			var s = (SpawnerController)spawner;

			// Any soldier still in the group is alive
			if (soldiers.Count() > 0)
			{
				return false;
			}

			// If we're still spawning, we have soldiers alive!
			if (!s.DonePipe())
			{
				return false;
			}
		}

		return true;
	}

	// Function that handles the end of the game
	public void ShowEnding(int ending)
	{
		// The victory check calls this every frame until the scene changes
		if (IsGameOver)
		{
			return;
		}
		IsGameOver = true;

		// Any ending other than 1 or 2 reloads the current scene.
		var scenePath = GetTree().CurrentScene.SceneFilePath;

		// Pick menu scene and show relevant labels
		if (ending == 1)
		{
			scenePath = "res://Menu.tscn";
			CapturedEndingLabel.Visible = true;
		}
		else if (ending == 2)
		{
			scenePath = "res://Menu.tscn";
			VictoryEndingLabel.Visible = true;
		}

		// Load menu scene once the ending label has shown for 3 seconds; a reload has none to show
		GetTree().CreateTimer(ending == 1 || ending == 2 ? 3 : 0).Connect("timeout", Callable.From(() => GetTree().ChangeSceneToFile(scenePath)));
	}
}
