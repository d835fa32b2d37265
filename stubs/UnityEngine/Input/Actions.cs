// Stand-in for Unity's engine (UnityEngine.InputSystem): input actions and maps, whose binding paths are resolved against the stand-in's devices. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>
    /// Reads its bindings each time it is asked: the bound control (or 1DAxis composite) actuated the most drives it,
    /// pressed at 0.5. Bindings resolve on every device of the path's layout, limited to the map's devices when set.
    /// </summary>
    public sealed class InputAction : IDisposable
    {
        internal readonly List<Binding> m_Bindings = new List<Binding>();
        bool m_Enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            // type is stored, but no read uses it, so every action reports its most actuated
            // binding; Unity does this for Value actions, while its PassThrough actions report the
            // control that changed last.
            this.type = type;
            if (binding != null) this.AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled => m_Enabled;
        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        public void Enable() => m_Enabled = true;
        public void Disable() => m_Enabled = false;
        public void Dispose() => m_Enabled = false;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled) return default;
            object value = Evaluate(false, out float magnitude);
            if (value == null || magnitude == 0f) return default;
            if (value is TValue v) return v;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{this}': its control gives '{value.GetType().Name}'.");
        }

        public bool IsPressed() => m_Enabled && Actuation(false) >= InputControl.PressPoint;
        public bool WasPressedThisFrame() => m_Enabled && Actuation(false) >= InputControl.PressPoint && Actuation(true) < InputControl.PressPoint;

        float Actuation(bool previous) { Evaluate(previous, out float m); return m; }

        object Evaluate(bool previous, out float magnitude)
        {
            var devices = actionMap?.devices != null ? (IReadOnlyList<InputDevice>)actionMap.devices : InputSystem.devices;
            object best = null;
            magnitude = 0f;
            foreach (var b in m_Bindings)
            {
                object v = b.Read(devices, previous, out float m);
                if (v != null && (best == null || m > magnitude)) { best = v; magnitude = m; }
            }
            return best;
        }

        internal void ThrowIfEnabled()
        {
            if (m_Enabled || (actionMap != null && actionMap.enabled))
                throw new InvalidOperationException($"Cannot change the bindings of action '{this}' while it is enabled.");
        }
    }

    public sealed class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        /// <summary>When set, the map's bindings only see these devices (an empty array: none).</summary>
        public InputDevice[] devices { get; set; }
        public bool enabled => m_Actions.Any(a => a.enabled);
        public override string ToString() => name;

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
        public void Dispose() => Disable();
    }

    public static class InputActionSetupExtensions
    {
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (map.enabled) throw new InvalidOperationException($"Cannot add action '{name}' to map '{map}' while it is enabled.");
            if (map.m_Actions.Any(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Cannot add action '{name}' to map '{map}': it already has one of that name.");
            var action = new InputAction(name, type) { actionMap = map };
            map.m_Actions.Add(action);
            if (binding != null) action.AddBinding(binding);
            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            action.ThrowIfEnabled();
            action.m_Bindings.Add(new PathBinding(path));
            return new BindingSyntax();
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.ThrowIfEnabled();
            // Only 1DAxis and Axis are accepted, and any other composite throws
            // NotSupportedException, while Unity also knows composites such as 2DVector and
            // ButtonWithOneModifier.
            if (!string.Equals(composite, "1DAxis", StringComparison.OrdinalIgnoreCase) && !string.Equals(composite, "Axis", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"The stand-in knows only the 1DAxis composite, not '{composite}'.");
            var c = new AxisComposite();
            action.m_Bindings.Add(c);
            return new CompositeSyntax(action, c);
        }

        /// <summary>
        /// This struct is empty, while Unity's BindingSyntax offers chained calls such as
        /// WithInteractions and WithProcessors.
        /// </summary>
        public struct BindingSyntax { }

        public struct CompositeSyntax
        {
            readonly InputAction m_Action;
            readonly AxisComposite m_Composite;
            internal CompositeSyntax(InputAction action, AxisComposite composite) { m_Action = action; m_Composite = composite; }

            public CompositeSyntax With(string name, string binding)
            {
                m_Action.ThrowIfEnabled();
                var part = new PathBinding(binding);
                if (string.Equals(name, "Negative", StringComparison.OrdinalIgnoreCase)) m_Composite.m_Negative.Add(part);
                else if (string.Equals(name, "Positive", StringComparison.OrdinalIgnoreCase)) m_Composite.m_Positive.Add(part);
                else throw new InvalidOperationException($"The 1DAxis composite has no part named '{name}'.");
                return this;
            }
        }
    }

    internal abstract class Binding
    {
        /// <summary>The binding's value (float or Vector2), null when it resolves to no control.</summary>
        internal abstract object Read(IReadOnlyList<InputDevice> devices, bool previous, out float magnitude);
    }

    /// <summary>"&lt;Layout&gt;/control/child": the control on every device whose type (or a base type) is named Layout.</summary>
    internal sealed class PathBinding : Binding
    {
        readonly string m_Layout, m_Control;

        internal PathBinding(string path)
        {
            path = path ?? "";
            int close = path.IndexOf('>');
            if (path.StartsWith("<") && close > 0 && close + 1 < path.Length && path[close + 1] == '/')
            {
                m_Layout = path.Substring(1, close - 1);
                m_Control = path.Substring(close + 2);
            }
            else m_Control = path;
        }

        bool Matches(InputDevice device)
        {
            for (var t = device.GetType(); t != typeof(object); t = t.BaseType)
                if (string.Equals(t.Name, m_Layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal override object Read(IReadOnlyList<InputDevice> devices, bool previous, out float magnitude)
        {
            object best = null;
            magnitude = 0f;
            // A path not of the form <Layout>/control resolves to no control in this stub, while
            // Unity also resolves other forms, such as paths that begin with '/' or '*'.
            if (m_Layout == null) return null;
            foreach (var device in devices)
            {
                if (!Matches(device)) continue;
                var control = device.Find(m_Control);
                if (control == null) continue;
                float m = control.Magnitude(previous);
                if (best == null || m > magnitude) { best = control.Read(previous); magnitude = m; }
            }
            return best;
        }
    }

    /// <summary>1DAxis: -1 while only Negative is pressed, +1 (the pressed part's value) while only Positive is, 0 otherwise.</summary>
    internal sealed class AxisComposite : Binding
    {
        internal readonly List<PathBinding> m_Negative = new List<PathBinding>(), m_Positive = new List<PathBinding>();

        static float Part(List<PathBinding> part, IReadOnlyList<InputDevice> devices, bool previous, out bool any)
        {
            float max = 0f;
            any = false;
            foreach (var b in part)
                if (b.Read(devices, previous, out float m) != null) { any = true; max = Math.Max(max, m); }
            return max;
        }

        internal override object Read(IReadOnlyList<InputDevice> devices, bool previous, out float magnitude)
        {
            float negative = Part(m_Negative, devices, previous, out bool anyNegative);
            float positive = Part(m_Positive, devices, previous, out bool anyPositive);
            magnitude = 0f;
            if (!anyNegative && !anyPositive) return null;
            bool n = negative >= InputControl.PressPoint, p = positive >= InputControl.PressPoint;
            float value = n == p ? 0f : p ? positive : -negative;
            magnitude = Math.Abs(value);
            return value;
        }
    }
}
