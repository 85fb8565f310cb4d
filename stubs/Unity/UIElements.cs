// Stand-in for UnityEngine.UIElements: a real element tree (names, parents, queries, panels,
// inline styles that read back, callbacks run by SendEvent, kept schedule items), with no layout
// engine and no renderer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IEventHandler { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public enum PickingMode { Position, Ignore }

    public enum UsageHints { None, GroupTransform }

    /// <summary>
    /// The root of an element tree; every element under its visualTree has this panel.
    /// </summary>
    public sealed class Panel
    {
        public Panel()
        {
            visualTree = new VisualElement { name = "root" };
            visualTree._ownPanel = this;
        }

        public VisualElement visualTree { get; }
    }

    public class VisualElement : IEventHandler
    {
        internal Panel _ownPanel;
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<(Type type, Action<EventBase> run, bool trickle)> _callbacks =
            new List<(Type, Action<EventBase>, bool)>();
        private readonly HashSet<int> _captured = new HashSet<int>();

        public VisualElement()
        {
            schedule = new Scheduler();
            resolvedStyle = new ResolvedStyle(style);
        }

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public IStyle style { get; } = new IStyle();
        public ResolvedStyle resolvedStyle { get; }
        public PickingMode pickingMode { get; set; }
        public UsageHints usageHints { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public IVisualElementScheduler schedule { get; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public Panel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top._ownPanel;
            }
        }

        // No layout engine: sizes are unknown (NaN) and bounds are empty.
        public Rect layout => new Rect(0f, 0f, float.NaN, float.NaN);
        public Rect worldBound => new Rect(0f, 0f, 0f, 0f);
        public Rect contentRect => new Rect(0f, 0f, 0f, 0f);

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void Clear()
        {
            foreach (var c in _children) c.parent = null;
            _children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        /// <summary>
        /// The first element of type T, this one or a descendant in tree order, whose name matches
        /// (any name when null).
        /// </summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T self && (name == null || this.name == name)) return self;
            foreach (var c in _children)
            {
                var hit = c.Q<T>(name);
                if (hit != null) return hit;
            }
            return null;
        }

        public VisualElement Q(string name = null) => Q<VisualElement>(name);

        // No style sheets here, so a class changes nothing.
        public void AddToClassList(string className) { }
        public void SetEnabled(bool value) => enabledSelf = value;
        public void MarkDirtyRepaint() { }
        /// <summary>
        /// With the empty content rect no point is ever inside, while Unity tests the point against
        /// the laid-out rect.
        /// </summary>
        public virtual bool ContainsPoint(Vector2 localPoint) => contentRect.Contains(localPoint);
        /// <summary>
        /// Both rects are empty, so the point comes back unchanged.
        /// </summary>
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.center + contentRect.center;
        public void CapturePointer(int pointerId) => _captured.Add(pointerId);
        public bool HasPointerCapture(int pointerId) => _captured.Contains(pointerId);
        public void ReleasePointer(int pointerId) => _captured.Remove(pointerId);

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            // Registering the same callback twice runs it twice here, while Unity keeps only one
            // registration.
            _callbacks.Add((typeof(TEventType), e => callback((TEventType)e), useTrickleDown == TrickleDown.TrickleDown));
        }

        /// <summary>
        /// Dispatches at once: trickle-down callbacks from the root to the target's parent, every
        /// callback of the target, then the bubbling ones up to the root, until propagation stops.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            e.target = this;
            var path = new List<VisualElement>();
            for (var v = this; v != null; v = v.parent) path.Add(v);
            for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) path[i].Invoke(e, i == 0 ? (bool?)null : true);
            for (int i = 1; i < path.Count && e.bubbles && !e.stopped; i++) path[i].Invoke(e, false);
        }

        private void Invoke(EventBase e, bool? trickle)
        {
            foreach (var cb in _callbacks.ToList())
                if (cb.type == e.GetType() && (trickle == null || cb.trickle == trickle)) cb.run(e);
        }

        /// <summary>
        /// Items keep their timing and their paused or active state. There is no frame loop here,
        /// so none of them runs.
        /// </summary>
        private sealed class Scheduler : IVisualElementScheduler
        {
            public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(timerUpdateEvent);
        }

        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            private readonly Action _action;
            public ScheduledItem(Action action) { _action = action; isActive = true; }
            public bool isActive { get; private set; }
            public long delayMs { get; private set; }
            public long intervalMs { get; private set; } = -1;
            public IVisualElementScheduledItem StartingIn(long delayMs) { this.delayMs = delayMs; return this; }
            public IVisualElementScheduledItem Every(long intervalMs) { this.intervalMs = intervalMs; return this; }
            public void Pause() => isActive = false;
            public void Resume() => isActive = true;
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        bool isActive { get; }
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public Button(Action clickEvent = null)
        {
            // Only a sent ClickEvent raises clicked, and pointer down and up events never do; in
            // Unity a press and release on the button does.
            clicked = clickEvent;
            // A disabled button ignores clicks.
            RegisterCallback<ClickEvent>(_ => { if (enabledSelf) clicked?.Invoke(); });
        }

        public event Action clicked;
    }

    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        internal bool stopped;
        internal virtual bool bubbles => true;
        public void StopPropagation() => stopped = true;
    }

    public class ClickEvent : EventBase { }

    public abstract class PointerEventBase : EventBase
    {
        public int button { get; set; }
        public Vector3 position { get; set; }
        public int pointerId { get; set; }
    }

    public class PointerDownEvent : PointerEventBase { }
    public class PointerMoveEvent : PointerEventBase { }
    public class PointerUpEvent : PointerEventBase { }
    public class PointerEnterEvent : PointerEventBase { internal override bool bubbles => false; }
    public class PointerLeaveEvent : PointerEventBase { internal override bool bubbles => false; }
    /// <summary>
    /// Nothing here sends it, as there is no layout; Unity sends it after layout changes an
    /// element's size or position.
    /// </summary>
    public class GeometryChangedEvent : EventBase { internal override bool bubbles => false; }

    public class WheelEvent : EventBase
    {
        public Vector3 delta { get; set; }
        public Vector2 mousePosition { get; set; }
    }
}
