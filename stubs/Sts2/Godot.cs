// Stand-in for the Godot engine: the node tree, the main loop and the few value types the mod and
// the stand-in game use. Nothing is drawn; a frame only calls _Process on every node in the tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }
}

public class Node
{
    public string Name { get; set; } = "";

    internal readonly List<Node> Children = new();

    internal Node Parent { get; private set; }

    public void AddChild(Node node)
    {
        node.Parent = this;
        Children.Add(node);
        node._Ready();
    }

    // An absolute path starts at the root window ("/root/..."), a relative one at this node.
    public T GetNode<T>(string path) where T : Node
    {
        Node node = this;
        if (path.StartsWith("/"))
        {
            while (node.Parent != null) node = node.Parent;
            path = path.Substring(1 + node.Name.Length);
        }
        foreach (string name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            node = node.Children.First(c => c.Name == name);
        return (T)node;
    }

    public virtual void _Ready() {}

    public virtual void _Process(double delta) {}

    public virtual void _Draw() {}

    internal void ProcessTree(double delta)
    {
        _Process(delta);
        foreach (Node child in Children.ToList()) child.ProcessTree(delta);
    }
}

public class Node2D : Node
{
    public Vector2 GlobalPosition { get; set; }

    public Vector2 Scale { get; set; } = new Vector2(1, 1);
}

public class Window : Node {}

public class SceneTree
{
    public Window Root { get; } = new Window { Name = "root" };

    // The engine's frame: every node in the tree gets _Process once.
    public void RunFrame(double delta) => Root.ProcessTree(delta);
}

public static class Engine
{
    private static readonly SceneTree mainLoop = new();

    public static SceneTree GetMainLoop() => mainLoop;
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
}
