/*
 * Runs the game in three stages: an intro countdown, then ten spawner scenes placed at random,
 * then the victory screen once every spawner reports it is done. Other scripts can reach it
 * through the static Instance, which is set in _Ready. IntroActive and IsGameOver gate each stage,
 * so the spawners are placed once and an ending is shown once.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class GameController : Node
{
    public static GameController Instance;
    public bool IntroActive = true;
    public bool IsGameOver = false;
    public int Points = 0;

    private PackedScene Spawner;
    private List<SpawnerController> Controllers = new List<SpawnerController>();

    [Export] private Vector3 AreaSize = new Vector3(175,175,175);

    public CanvasLayer Canvas;
    public Label IntroLabel;
    public Label StartCDLabel;
    public Label CapturedEndingLabel;
    public Label VictoryEndingLabel;

    private float StartDelay = 10.0f;
    private float CurrentDelayTime = 0;

    public override void _Ready()
	{
        Instance = this;

        Spawner = GD.Load<PackedScene>("res://spawner_pipe.tscn");

        Canvas = GetNode<CanvasLayer>("CanvasLayer");
        IntroLabel = Canvas.GetNode<Label>("IntroLabel");
        StartCDLabel = Canvas.GetNode<Label>("StartCDLabel");
        CapturedEndingLabel = Canvas.GetNode<Label>("CapturedEndingLabel");
        VictoryEndingLabel = Canvas.GetNode<Label>("VictoryEndingLabel");
    }

    public override void _Process(double delta)
    {
        if (IntroActive)
        {
            CurrentDelayTime += (float)delta;
            // The remaining time is truncated, so after 2.7 seconds 10 - 2.7 = 7.3 shows as 7.
            StartCDLabel.Text = "Game starts in " + ((int)(StartDelay - CurrentDelayTime)).ToString() + " seconds!";
        }
        
        // Clearing IntroActive here makes this branch, and so the spawner placement, run only
        // once.
        if (CurrentDelayTime >= StartDelay && IntroActive)
        {
            IntroActive = false;
            IntroLabel.Visible = false;
            StartCDLabel.Visible = false;

            PlaceSpawner(10);
        }
        // The spawners are added earlier in the same frame, so the list is not empty when this
        // check first runs. IsGameOver stops the ending from being shown again on later frames.
        if (SpawnersFinished() && !IsGameOver && !IntroActive) ShowEnding(1);
    }
    
    public void PlaceSpawner(int amount)
    {
        for (int i = 0; i < amount; i++)
        {
            Random random = new Random();
            // Each coordinate is a random value in [-1, 1) times half the area size. With 175 this
            // gives x and z between -87.5 and 87.5, with y fixed at 0.
            Vector3 NewPos = new Vector3((float)(random.NextDouble() * 2 - 1) * AreaSize.X / 2, 0, (float)(random.NextDouble() * 2 - 1) * AreaSize.Z / 2);
            float Randrot = (float)(random.NextDouble() * Math.PI * 2);

            Node3D spawner = (Node3D)Spawner.Instantiate();

            GetTree().CurrentScene.AddChild(spawner);
            spawner.GlobalPosition = NewPos;
            spawner.GlobalRotation = new Vector3(0, Randrot, 0);

            Controllers.Add(spawner as SpawnerController);
        }
    }

    public bool SpawnersFinished()
    {
        foreach (var controller in Controllers) if (!controller.DonePipe()) return false;
        return true;
    }

    public bool AllSoldiersAreDead()
    {
        var s = GetTree().CurrentScene.GetNode<Node3D>("Soldier");
        return s == null;
    }

    public void ShowEnding(int ending)
    {
        GD.Print(ending);
        if (ending == 0)
        {
            CapturedEndingLabel.Visible = true;
        }
        else if (ending == 1)
        {
            VictoryEndingLabel.Visible = true;
        }

        IsGameOver = true;
    }
}
