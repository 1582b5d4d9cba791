// Stand-in for BoneLib, the game's modding library: the local player, pop-up notifications (printed
// to the console) and BoneMenu, a real page tree whose elements keep their name, colour, value,
// range and callback. Only the members that GhostBuster and the stand-in host call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        /// <summary>The local player's head; the host places it.</summary>
        public static Transform Head { get; set; }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
    }

    /// <summary>No headset to pop up in: each notification is printed.</summary>
    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            Console.WriteLine("[notification " + notification.Type + "] " + notification.Title + ": " + notification.Message);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }

        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }

        public void OnElementSelected() => _callback?.Invoke();
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public void SetValue(bool value) { Value = value; _callback?.Invoke(value); }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, Color color, float increment, float value, float min, float max, Action<float> callback)
            : base(name, color)
        {
            Increment = increment;
            Value = value;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public float Value { get; private set; }

        /// <summary>Kept within the element's range.</summary>
        public void SetValue(float value)
        {
            Value = Mathf.Clamp(value, MinValue, MaxValue);
            _callback?.Invoke(Value);
        }
    }

    /// <summary>An entry that opens a sub-page.</summary>
    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }

        public Page LinkedPage { get; }
    }

    public sealed class Page
    {
        private readonly List<Element> _elements = new List<Element>();

        private Page(string name, Color color, int maxElements, Page parent)
        {
            Name = name;
            Color = color;
            MaxElements = maxElements;
            Parent = parent;
        }

        public static Page Root { get; } = new Page("BoneMenu", Color.white, 0, null);

        public string Name { get; }
        public Color Color { get; }
        public int MaxElements { get; }
        public Page Parent { get; }
        public IReadOnlyList<Element> Elements => _elements;

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name, color, maxElements, this);
            if (createLink) _elements.Add(new PageLinkElement(p));
            return p;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float increment, float startValue, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, increment, startValue, min, max, callback));

        public void RemoveAll() => _elements.Clear();

        private T Add<T>(T e) where T : Element { _elements.Add(e); return e; }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; } = Page.Root;

        public static void OpenPage(Page page) => CurrentPage = page;
    }
}
