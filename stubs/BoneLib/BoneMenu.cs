// Stand-in for BoneLib's BoneMenu, the in-game menu mods add pages and controls to.
// Here the menu is a plain tree of pages holding elements; nothing is drawn. The host walks
// it (Page.Root, Find, Elements, ValueText) and acts on it like a player would: Press() a
// function, or set an element's Value, which runs the element's callback.
// Host handles (not part of the real API): FunctionElement.Press, Element.ValueText,
// Page.Find.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    public string ElementName { get; set; }
    public Color ElementColor { get; set; }

    /// <summary>Host handle: the value shown next to the name, or null when there is none.</summary>
    public virtual string ValueText => null;

    private protected Element(string name, Color color)
    {
        ElementName = name;
        ElementColor = color;
    }
}

public sealed class FunctionElement : Element
{
    private readonly Action callback;

    internal FunctionElement(string name, Color color, Action callback) : base(name, color) => this.callback = callback;

    /// <summary>Host handle: what selecting the button in the menu does.</summary>
    public void Press() => callback?.Invoke();
}

// A value element stores its start value directly, so creating it never runs its callback; only
// setting Value afterwards does.
public abstract class ValueElement<T> : Element
{
    private readonly Action<T> callback;
    private T value;

    private protected ValueElement(string name, Color color, T startValue, Action<T> callback) : base(name, color)
    {
        value = startValue;
        this.callback = callback;
    }

    public T Value
    {
        get => value;
        set { this.value = Limit(value); callback?.Invoke(this.value); }
    }

    private protected virtual T Limit(T candidate) => candidate;

    public override string ValueText => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
}

public sealed class BoolElement : ValueElement<bool>
{
    internal BoolElement(string name, Color color, bool startValue, Action<bool> callback) : base(name, color, startValue, callback) { }
}

public sealed class IntElement : ValueElement<int>
{
    public int Increment { get; }
    public int MinValue { get; }
    public int MaxValue { get; }

    internal IntElement(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
        : base(name, color, startValue, callback) { Increment = increment; MinValue = minValue; MaxValue = maxValue; }

    // Clamped by hand rather than Math.Clamp, which throws if a mod passes min > max.
    private protected override int Limit(int candidate) => Math.Max(MinValue, Math.Min(MaxValue, candidate));
}

public sealed class FloatElement : ValueElement<float>
{
    public float Increment { get; }
    public float MinValue { get; }
    public float MaxValue { get; }

    internal FloatElement(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
        : base(name, color, startValue, callback) { Increment = increment; MinValue = minValue; MaxValue = maxValue; }

    private protected override float Limit(float candidate) => Math.Max(MinValue, Math.Min(MaxValue, candidate));
}

public sealed class StringElement : ValueElement<string>
{
    internal StringElement(string name, Color color, string startValue, Action<string> callback) : base(name, color, startValue, callback) { }
}

public sealed class Page
{
    /// <summary>The top of the menu; mods hang their pages under it.</summary>
    public static Page Root { get; private set; } = NewRoot();

    public string Name { get; }
    public Color Color { get; }
    public Page Parent { get; }
    /// <summary>Controls in creation order.</summary>
    public List<Element> Elements { get; } = new();
    public List<Page> SubPages { get; } = new();

    private Page(string name, Color color, Page parent)
    {
        Name = name;
        Color = color;
        Parent = parent;
    }

    /// <summary>Returns the existing subpage with this name, so repeated setup does not duplicate it.</summary>
    public Page CreatePage(string name, Color color)
    {
        foreach (Page page in SubPages)
            if (page.Name == name) return page;
        var created = new Page(name, color, this);
        SubPages.Add(created);
        return created;
    }

    public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        => Add(new BoolElement(name, color, startValue, callback));

    public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
        => Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

    public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
        => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

    public FunctionElement CreateFunction(string name, Color color, Action callback)
        => Add(new FunctionElement(name, color, callback));

    public StringElement CreateString(string name, Color color, string startValue, Action<string> callback)
        => Add(new StringElement(name, color, startValue, callback));

    public void RemoveAll()
    {
        Elements.Clear();
        SubPages.Clear();
    }

    /// <summary>Host handle: resolves "A/B/C" through SubPages by name from this page; null if
    /// any part is missing. An empty path is this page.</summary>
    public Page Find(string path)
    {
        Page page = this;
        if (string.IsNullOrEmpty(path)) return page;
        foreach (string part in path.Split('/'))
        {
            Page next = null;
            foreach (Page sub in page.SubPages)
                if (sub.Name == part) { next = sub; break; }
            if (next == null) return null;
            page = next;
        }
        return page;
    }

    // Built from the constructor rather than Color.white, so this file needs only that much of Color.
    private static Page NewRoot() => new("Root", new Color(1f, 1f, 1f, 1f), null);

    private T Add<T>(T element) where T : Element
    {
        Elements.Add(element);
        return element;
    }
}
