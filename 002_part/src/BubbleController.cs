using Godot;
using System;

public partial class BubbleController : CharacterBody3D
{
    SpawnerController Controller;
    Area3D PopZone;

    // Scale and movement parameters
    [Export] private float ScaleDuration = 15.0f;  // Time to reach target scale
    [Export] private Vector3 TargetScale = new Vector3(3.0f, 3.0f, 3.0f);  // Fixed target scale
    [Export] private float MoveSpeed = 2f;

    private Vector3 InitialScale;
    private float ScaleTimer = 0.0f;
    private bool ScalingComplete = false;

    public void Initialize(SpawnerController controller)
    {
        Controller = controller;
    }

    public override void _Ready()
    {
        PopZone = GetNode<Area3D>("Area3D");

        InitialScale = new Vector3(1, 1, 1);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Scale the bubble over time
        if (!ScalingComplete)
        {
            ScaleTimer += (float)delta;
            // Progress reaches 1 after ScaleDuration seconds; with the default 15 s, after 7.5 s
            // the scale is halfway from 1 to 3, i.e. 2 on each axis.
            float progress = Mathf.Clamp(ScaleTimer / ScaleDuration, 0f, 1f); // Ensure it's between 0 and 1
            Scale = InitialScale.Lerp(TargetScale, progress);

            if (progress >= 1.0f)
            {
                ScalingComplete = true;
            }
        }
        

        // Check if hit by checking overlapping bodies
        if (IsHit() && ScalingComplete)
        {
            // The controller is told before the node is freed so it can spawn again; Initialize
            // must have been called first or this call has no target.
            Controller.ResetBubbleSpawn();
            QueueFree();
        }
    }

    private bool IsHit()
    {
        Godot.Collections.Array<Node3D> overlappingBodies = PopZone.GetOverlappingBodies();

        // Check if any of the overlapping bodies is a bullet
        foreach (Node3D body in overlappingBodies)
            if (body.Name.ToString().StartsWith("Bullet")) return true;

        return false;
    }
}
