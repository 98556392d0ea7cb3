// Stand-in for the Godot engine: the scene tree and its frame loop, scenes by res:// path, input,
// printing, and the host's window as commands on standard input and a text view.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute { }

	namespace Collections
	{
		public class Array<T> : List<T>
		{
			public Array(IEnumerable<T> items) : base(items) { }
		}
	}

	public class SceneTree : GodotObject
	{
		// 60 frames a second.
		public const double Delta = 1 / 60.0;

		public Node CurrentScene { get; private set; }
		public int Frames { get; private set; }
		public double Time => Frames * Delta;
		internal readonly List<Node> Doomed = new();
		readonly List<SceneTreeTimer> timers = new();
		string nextScene;

		public SceneTree(Node scene)
		{
			Input.Reset();
			SetScene(scene);
		}

		void SetScene(Node scene)
		{
			CurrentScene = scene;
			Changed();
			scene.Enter(this);
		}

		// Every node of the current scene in tree order, listed again after the tree changes.
		List<Node> allNodes;
		internal List<Node> Nodes() => allNodes ??= CurrentScene.Subtree();
		internal void Changed() => allNodes = null;

		public Collections.Array<Node> GetNodesInGroup(string group) => new(Nodes().Where(node => node.IsInGroup(group)));

		/// <summary>
		/// This stub returns nothing and only loads the path when the frame ends, unlike Godot,
		/// whose ChangeSceneToFile returns an Error code.
		/// </summary>
		public void ChangeSceneToFile(string path) => nextScene = path;

		public SceneTreeTimer CreateTimer(double timeSec)
		{
			var timer = new SceneTreeTimer { TimeLeft = timeSec };
			timers.Add(timer);
			return timer;
		}

		/// <summary>
		/// One frame: the physics step, the process step, then the timers that are due, the
		/// queued frees and a pending scene change. Nodes added during the frame wait for the next.
		/// </summary>
		public void Step()
		{
			List<Node> nodes = Nodes();
			// This stub runs exactly one physics step per frame, unlike Godot, which may run none
			// or several between two process frames.
			foreach (Node node in nodes.Where(node => node.Tree == this && node.PhysicsProcessing))
			{
				node._PhysicsProcess(Delta);
			}
			foreach (RigidBody3D body in nodes.OfType<RigidBody3D>().Where(body => body.Tree == this))
			{
				body.Integrate(Delta);
			}
			foreach (Node node in nodes.Where(node => node.Tree == this))
			{
				node._Process(Delta);
			}
			Frames++;
			foreach (SceneTreeTimer timer in timers.ToList())
			{
				timer.TimeLeft -= Delta;
				if (timer.TimeLeft <= 1e-9)
				{
					timers.Remove(timer);
					timer.Connections.FindAll(c => c.Signal == "timeout").ForEach(c => c.Callable.Call());
				}
			}
			Doomed.ForEach(node => node.Detach(true));
			Doomed.Clear();
			Input.EndFrame();
			if (nextScene != null)
			{
				CurrentScene.Detach(true);
				SetScene(GD.Load<PackedScene>(nextScene).Instantiate());
				nextScene = null;
			}
		}

		public void Run(double seconds)
		{
			for (int i = (int)Math.Round(seconds / Delta); i > 0; i--)
			{
				Step();
			}
		}
	}

	public class SceneTreeTimer : GodotObject
	{
		public double TimeLeft { get; set; }
	}

	public enum MouseButton { Left = 1, Right = 2 }

	public static class Input
	{
		public enum MouseModeEnum { Visible, Captured }

		/// <summary>
		/// This stub only stores the value, unlike Godot, whose setter also shows, hides or
		/// captures the system cursor.
		/// </summary>
		public static MouseModeEnum MouseMode { get; set; }

		static readonly HashSet<string> held = new(), justPressed = new();
		static readonly HashSet<MouseButton> buttons = new();
		static Vector2 mouseVelocity;

		public static void ActionPress(string action)
		{
			if (held.Add(action))
			{
				justPressed.Add(action);
			}
		}

		public static void ActionRelease(string action) => held.Remove(action);

		public static bool IsActionJustPressed(string action) => justPressed.Contains(action);

		// Held actions give 1; the vector is no longer than 1.
		public static Vector2 GetVector(string negativeX, string positiveX, string negativeY, string positiveY)
		{
			float x = (held.Contains(positiveX) ? 1 : 0) - (held.Contains(negativeX) ? 1 : 0);
			float y = (held.Contains(positiveY) ? 1 : 0) - (held.Contains(negativeY) ? 1 : 0);
			float length = MathF.Max(1, MathF.Sqrt(x * x + y * y));
			return new(x / length, y / length);
		}

		public static bool IsMouseButtonPressed(MouseButton button) => buttons.Contains(button);

		public static Vector2 GetLastMouseVelocity() => mouseVelocity;

		// What the mouse sends, in place of its events.
		public static void SetMouseButton(MouseButton button, bool pressed)
		{
			if (pressed)
			{
				buttons.Add(button);
			}
			else
			{
				buttons.Remove(button);
			}
		}

		public static void SetMouseVelocity(Vector2 velocity) => mouseVelocity = velocity;

		internal static void EndFrame() => justPressed.Clear();

		internal static void Reset()
		{
			held.Clear();
			justPressed.Clear();
			buttons.Clear();
			mouseVelocity = default;
			MouseMode = MouseModeEnum.Visible;
		}
	}

	public static class GD
	{
		static readonly Random random = new();

		public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
		public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
		public static float Randf() => random.NextSingle();
		public static double RandRange(double from, double to) => from + random.NextDouble() * (to - from);
		public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
	}

	public static class ResourceLoader
	{
		public static T Load<T>(string path) where T : class
		{
			if (PackedScene.Builders.ContainsKey(path))
			{
				return new PackedScene(path) as T;
			}
			GD.PrintErr($"Cannot open file '{path}'.");
			return null;
		}
	}

	/// <summary>A scene is built by code that a start registers under its res:// path.</summary>
	public class PackedScene : GodotObject
	{
		internal static readonly Dictionary<string, Func<Node>> Builders = new();
		readonly string path;

		internal PackedScene(string path) => this.path = path;

		public static void Register(string path, Func<Node> build) => Builders[path] = build;

		public Node Instantiate()
		{
			Node scene = Builders[path]();
			scene.SceneFilePath = path;
			return scene;
		}
	}

	/// <summary>The host program: reads commands from standard input and prints a text view.</summary>
	public static class Host
	{
		public static T With<T>(this T node, params Node[] children) where T : Node
		{
			foreach (Node child in children)
			{
				node.AddChild(child);
			}
			return node;
		}

		public static SceneTree Start(string mainScene) => new(GD.Load<PackedScene>(mainScene).Instantiate());

		// wait S | press ACTION | release ACTION | mouse left|right down|up | look DX DY
		public static void Run(string mainScene, TextReader input)
		{
			SceneTree tree = Start(mainScene);
			Console.Write(View(tree));
			for (string line; (line = input.ReadLine()) != null;)
			{
				switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				{
					case ["wait", var s] when double.TryParse(s, CultureInfo.InvariantCulture, out double seconds):
						tree.Run(seconds);
						Console.Write(View(tree));
						break;
					case ["press", var action]:
						Input.ActionPress(action);
						break;
					case ["release", var action]:
						Input.ActionRelease(action);
						break;
					case ["mouse", ("left" or "right") and var button, ("down" or "up") and var state]:
						Input.SetMouseButton(button == "left" ? MouseButton.Left : MouseButton.Right, state == "down");
						break;
					case ["look", var dx, var dy] when float.TryParse(dx, CultureInfo.InvariantCulture, out float x) && float.TryParse(dy, CultureInfo.InvariantCulture, out float y):
						Input.SetMouseVelocity(new(x, y));
						break;
					case []:
						break;
					default:
						Console.Error.WriteLine($"Cannot read \"{line}\"; try wait S, press A, release A, mouse left|right down|up or look DX DY.");
						break;
				}
			}
		}

		// The stand-in for the renderer.
		public static string View(SceneTree tree)
		{
			var view = new StringBuilder($"== {tree.Time:0.00} s, scene {tree.CurrentScene.Name}, mouse {Input.MouseMode}\n");
			foreach (Node node in tree.Nodes())
			{
				string line = node switch
				{
					Label { Visible: true } label => $"label {label.Name}: {label.Text}",
					PhysicsBody3D body => $"body {body.Name} at {body.GlobalPosition}, scale {body.Scale}",
					MeshInstance3D { Visible: true } mesh => $"mesh {mesh.Name}",
					AnimationPlayer { CurrentAnimation: not "" } player => $"animation {player.Name}: {player.CurrentAnimation}",
					_ => null,
				};
				if (line != null)
				{
					view.AppendLine(line);
				}
			}
			return view.ToString();
		}
	}
}
