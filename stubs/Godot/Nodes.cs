// Stand-in for the Godot engine: the node classes that the game's scripts call, with plain
// physics (the floor is the plane y = 0) and no rendering.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
	public class GodotObject
	{
		internal bool Freed;
		internal readonly List<(string Signal, Callable Callable)> Connections = new();

		public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

		public void Connect(string signal, Callable callable) => Connections.Add((signal, callable));
	}

	public readonly struct Callable
	{
		readonly GodotObject target;
		readonly string method;
		readonly Action action;

		public Callable(GodotObject target, string method) { this.target = target; this.method = method; }

		Callable(Action action) : this(null, null) => this.action = action;

		public static Callable From(Action action) => new(action);

		// A call to a freed object is dropped; a delegate is always called.
		internal void Call()
		{
			if (action != null)
			{
				action();
			}
			else if (GodotObject.IsInstanceValid(target))
			{
				// This stub reaches only a public method without parameters, unlike Godot's
				// Callable, which can also call methods that take arguments.
				target.GetType().GetMethod(method, Type.EmptyTypes).Invoke(target, null);
			}
		}
	}

	public partial class Node : GodotObject
	{
		public class MethodName
		{
			public static readonly string QueueFree = "QueueFree";
		}

		public string Name { get; set; } = "";
		public string SceneFilePath { get; set; } = "";

		Node parent;
		readonly List<Node> children = new();
		readonly HashSet<string> groups = new();
		internal SceneTree Tree;
		internal bool PhysicsProcessing = true;

		public virtual void _Ready() { }
		public virtual void _Process(double delta) { }
		public virtual void _PhysicsProcess(double delta) { }

		public SceneTree GetTree() => Tree;
		public Node GetParent() => parent;
		public Collections.Array<Node> GetChildren() => new(children);
		public void SetPhysicsProcess(bool enable) => PhysicsProcessing = enable;
		public void AddToGroup(string group) => groups.Add(group);
		internal bool IsInGroup(string group) => groups.Contains(group);

		public void AddChild(Node node)
		{
			// This stub checks neither an existing parent nor a sibling's name, unlike Godot,
			// which refuses the first and renames the second.
			node.parent = this;
			children.Add(node);
			if (Tree != null)
			{
				Tree.Changed();
				node.Enter(Tree);
			}
		}

		// Children are ready before their parent.
		internal void Enter(SceneTree tree)
		{
			Tree = tree;
			foreach (Node child in children.ToList())
			{
				child.Enter(tree);
			}
			_Ready();
		}

		public void RemoveChild(Node node) => node.Detach(false);

		internal void Detach(bool free)
		{
			Tree?.Changed();
			parent?.children.Remove(this);
			parent = null;
			foreach (Node node in Subtree())
			{
				node.Tree = null;
				node.Freed |= free;
			}
		}

		// A node in the tree goes at the end of the frame, any other at once.
		public void QueueFree()
		{
			// Godot defers the free even for a node outside the tree.
			if (Tree != null)
			{
				Tree.Doomed.Add(this);
			}
			else
			{
				Detach(true);
			}
		}

		// This node and all below it, in tree order.
		internal List<Node> Subtree(List<Node> nodes = null)
		{
			nodes ??= new();
			nodes.Add(this);
			children.ForEach(child => child.Subtree(nodes));
			return nodes;
		}

		public Node GetNode(string path) => GetNode<Node>(path);

		public T GetNode<T>(string path) where T : class
		{
			T node = GetNodeOrNull<T>(path);
			if (node == null)
			{
				GD.PrintErr($"Node not found: \"{path}\" (relative to \"{Name}\").");
			}
			return node;
		}

		public T GetNodeOrNull<T>(string path) where T : class
		{
			Node node = this;
			// This stub follows only child names split by '/', unlike Godot paths, which also take
			// '..', absolute paths and '%' unique names.
			foreach (string name in path.Split('/'))
			{
				node = node?.children.Find(child => child.Name == name);
			}
			return node as T;
		}
	}

	public partial class Node3D : Node
	{
		public Vector3 Position { get; set; }
		public Vector3 Rotation { get; set; }
		public Vector3 Scale { get; set; } = new(1, 1, 1);
		public bool Visible { get; set; } = true;

		public Vector3 RotationDegrees
		{
			get => Rotation * (180 / Mathf.Pi);
			set => Rotation = value * (Mathf.Pi / 180);
		}

		public Transform3D Transform => new(Basis.FromEuler(Rotation).Scaled(Scale), Position);

		Transform3D ParentTransform => GetParent() is Node3D parent ? parent.GlobalTransform : new(Basis.Identity, Vector3.Zero);

		public Transform3D GlobalTransform
		{
			get => ParentTransform * Transform;
			set
			{
				Transform3D local = ParentTransform.Inverse() * value;
				Position = local.Origin;
				Rotation = local.Basis.GetEuler();
				Scale = local.Basis.Scale;
			}
		}

		public Basis GlobalBasis => GlobalTransform.Basis;

		public Vector3 GlobalPosition
		{
			get => ParentTransform * Position;
			set => Position = ParentTransform.Inverse() * value;
		}

		public Vector3 GlobalRotation
		{
			set => Rotation = (ParentTransform.Basis.Inverse() * Basis.FromEuler(value)).GetEuler();
		}

		// Turns -Z toward the target, Y kept up.
		public void LookAt(Vector3 target, Vector3 up)
		{
			// This stub does not read the up argument and leaves roll at 0, unlike Godot, which
			// builds the basis around up.
			Vector3 d = target - GlobalPosition;
			GlobalRotation = new(MathF.Atan2(d.Y, MathF.Sqrt(d.X * d.X + d.Z * d.Z)), MathF.Atan2(-d.X, -d.Z), 0);
		}

		public void RotateX(float angle) => Rotate(new(1, 0, 0), angle);
		public void RotateY(float angle) => Rotate(Vector3.Up, angle);

		// About an axis of the parent's space.
		void Rotate(Vector3 axis, float angle)
		{
			Basis b = Basis.FromEuler(Rotation);
			Rotation = new Basis(b.X.Rotated(axis, angle), b.Y.Rotated(axis, angle), b.Z.Rotated(axis, angle)).GetEuler();
		}
	}

	public partial class Camera3D : Node3D { }

	public partial class MeshInstance3D : Node3D { }

	public partial class CollisionPolygon3D : Node3D
	{
		public Vector2[] Polygon { get; set; } = [];
	}

	public partial class PhysicsBody3D : Node3D
	{
		/// <summary>
		/// This stub gives a fixed value, unlike Godot, which takes gravity from the project
		/// settings and gravity areas.
		/// </summary>
		public Vector3 GetGravity() => new(0, -9.8f, 0);

		// Moves by the motion; where that meets the floor it stops on it and reports the contact.
		public KinematicCollision3D MoveAndCollide(Vector3 motion, bool testOnly = false, float safeMargin = 0.001f, bool recoveryAsCollision = false)
		{
			Vector3 from = GlobalPosition, to = from + motion;
			if (to.Y >= 0)
			{
				GlobalPosition = to;
				return null;
			}
			Land(from.Y > 0 ? from + motion * (from.Y / -motion.Y) : from);
			return new KinematicCollision3D();
		}

		// Moves to the point, held on the floor where it would go below; true when it ends on it.
		internal bool Land(Vector3 to)
		{
			GlobalPosition = new(to.X, MathF.Max(to.Y, 0), to.Z);
			return to.Y <= 0;
		}
	}

	public class KinematicCollision3D : GodotObject
	{
		public Vector3 GetNormal() => Vector3.Up;
	}

	public partial class CharacterBody3D : PhysicsBody3D
	{
		public Vector3 Velocity { get; set; }
		bool onFloor;

		public bool IsOnFloor() => onFloor;

		public bool MoveAndSlide()
		{
			onFloor = Land(GlobalPosition + Velocity * (float)SceneTree.Delta);
			if (onFloor)
			{
				Velocity = new(Velocity.X, 0, Velocity.Z);
			}
			return onFloor;
		}
	}

	public class PhysicsMaterial : GodotObject { }

	public partial class RigidBody3D : PhysicsBody3D
	{
		public Vector3 LinearVelocity { get; set; }
		public PhysicsMaterial PhysicsMaterialOverride { get; set; }

		// The mass is 1.
		public void ApplyImpulse(Vector3 impulse) => LinearVelocity += impulse;

		// Moves under gravity and rests on the floor.
		internal void Integrate(double delta)
		{
			// This stub never reads PhysicsMaterialOverride, so there is no bounce or friction,
			// and landing zeroes the sideways velocity too.
			LinearVelocity += GetGravity() * (float)delta;
			if (Land(GlobalPosition + LinearVelocity * (float)delta))
			{
				LinearVelocity = Vector3.Zero;
			}
		}
	}

	/// <summary>A sphere: it sees the bodies inside it and the monitorable areas that meet it.</summary>
	public partial class Area3D : Node3D
	{
		public bool Monitorable { get; set; } = true;
		// The sphere's radius; a scene may set it.
		public float Radius { get; set; } = 0.5f;

		public Collections.Array<Node3D> GetOverlappingBodies()
		{
			Vector3 center = GlobalPosition;
			return new(Tree.Nodes().OfType<PhysicsBody3D>().Where(body => body.GlobalPosition.DistanceTo(center) < Radius));
		}

		public Collections.Array<Area3D> GetOverlappingAreas()
		{
			Vector3 center = GlobalPosition;
			return new(Tree.Nodes().OfType<Area3D>().Where(area => area != this && area.Monitorable && area.GlobalPosition.DistanceTo(center) < Radius + area.Radius));
		}

		public bool HasOverlappingAreas() => GetOverlappingAreas().Count > 0;
	}

	/// <summary>A straight path to the target.</summary>
	public partial class NavigationAgent3D : Node
	{
		public Vector3 TargetPosition { get; set; }
		public Vector3 Velocity { get; set; }

		public Vector3 GetNextPathPosition() => TargetPosition;
		public bool IsTargetReached() => ((Node3D)GetParent()).GlobalPosition.DistanceTo(TargetPosition) < 1;
	}

	public partial class AnimationPlayer : Node
	{
		public string CurrentAnimation { get; set; } = "";

		public void Play(string name) => CurrentAnimation = name;
	}

	public partial class AudioStreamPlayer3D : Node3D
	{
		public bool Playing { get; set; }

		public void Play() => Playing = true;
	}

	public partial class CanvasLayer : Node { }

	public partial class Control : Node
	{
		[Flags]
		public enum SizeFlags { Fill = 1, ExpandFill = 3 }

		public bool Visible { get; set; } = true;
		public SizeFlags SizeFlagsVertical { get; set; }
	}

	public partial class Label : Control
	{
		public string Text { get; set; } = "";
	}
}
