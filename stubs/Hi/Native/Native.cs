// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Native;

/// <summary>A 2D vector of ints (a pixel position).</summary>
public struct Vec2i : IEquatable<Vec2i>
{
    /// <summary>The components.</summary>
    public int x, y;

    /// <summary>Creates a vector.</summary>
    public Vec2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    /// <inheritdoc/>
    public readonly bool Equals(Vec2i o) => x == o.x && y == o.y;
    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Vec2i o && Equals(o);
    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(x, y);
    /// <inheritdoc/>
    public override readonly string ToString() => $"({x}, {y})";
}

/// <summary>Which mouse button does what when a drag moves the view.</summary>
public struct mouse_button_table__transform_view_by_mouse_drag_t
{
    /// <summary>The button whose drag rotates the view.</summary>
    public int LEFT_BUTTON;
    /// <summary>The button whose drag pans the view.</summary>
    public int RIGHT_BUTTON;
}

/// <summary>Which key does what when a key press moves the view (keys by their names).</summary>
public struct key_table__transform_view_by_key_pressing_t
{
    /// <summary>The key of the home view.</summary>
    public string HOME;
    /// <summary>The key that zooms in.</summary>
    public string PAGE_UP;
    /// <summary>The key that zooms out.</summary>
    public string PAGE_DOWN;
    /// <summary>The key of the front view.</summary>
    public string F1;
    /// <summary>The key of the right view.</summary>
    public string F2;
    /// <summary>The key of the top view.</summary>
    public string F3;
    /// <summary>The key of the isometric view.</summary>
    public string F4;
    /// <summary>The key that, held, makes the arrows pan instead of rotate.</summary>
    public string SHIFT;
    /// <summary>The key that turns (or pans) left.</summary>
    public string ARROW_LEFT;
    /// <summary>The key that turns (or pans) right.</summary>
    public string ARROW_RIGHT;
    /// <summary>The key that turns (or pans) down.</summary>
    public string ARROW_DOWN;
    /// <summary>The key that turns (or pans) up.</summary>
    public string ARROW_UP;
}
