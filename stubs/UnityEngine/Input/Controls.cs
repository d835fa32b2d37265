// Stand-in for Unity's engine (UnityEngine.InputSystem): input controls, whose values the stand-in player or a test sets and each frame latches. Written from the game's calls; not Unity's code.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A control of a device. A value set between two frames is seen by the game from the start of the next frame.</summary>
    public abstract class InputControl
    {
        internal const float PressPoint = 0.5f;

        internal InputControl(InputDevice device, InputControl parent, string name)
        {
            this.device = device;
            this.parent = parent;
            this.name = name;
            device.Register(this);
        }

        public string name { get; }
        public InputDevice device { get; }
        public InputControl parent { get; }
        internal string RelativePath => parent == null ? name : parent.RelativePath + "/" + name;
        public string path => "/" + device.name + "/" + RelativePath;
        public override string ToString() => path;

        internal abstract object Read(bool previous);
        internal abstract float Magnitude(bool previous);
        internal abstract void Set(float value);
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(InputDevice device, InputControl parent, string name) : base(device, parent, name) { }
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Pending, m_Value, m_Previous;

        internal AxisControl(InputDevice device, InputControl parent, string name) : base(device, parent, name) { }

        public override float ReadValue() => m_Value;
        internal override object Read(bool previous) => previous ? m_Previous : m_Value;
        internal override float Magnitude(bool previous) => Math.Abs(previous ? m_Previous : m_Value);

        internal override void Set(float value)
        {
            if (parent is Vector2Control vector) vector.SetPart(this, value);
            else SetPending(value);
        }

        internal virtual void SetPending(float value) => m_Pending = value;
        internal virtual void Latch() { m_Previous = m_Value; m_Value = m_Pending; }
        internal virtual void Clear() => m_Pending = m_Value = m_Previous = 0f;
    }

    /// <summary>Pressed at 0.5 and above. A press that is set and released between two frames is still pressed for one frame.</summary>
    public class ButtonControl : AxisControl
    {
        bool m_DownSinceLatch;
        float m_DownValue;

        internal ButtonControl(InputDevice device, InputControl parent, string name) : base(device, parent, name) { }

        public bool wasPressedThisFrame => m_Value >= PressPoint && m_Previous < PressPoint;

        internal override void SetPending(float value)
        {
            m_Pending = value;
            if (value >= PressPoint) { m_DownSinceLatch = true; m_DownValue = value; }
        }

        internal override void Latch()
        {
            m_Previous = m_Value;
            m_Value = m_DownSinceLatch && m_Pending < PressPoint && m_Previous < PressPoint ? m_DownValue : m_Pending;
            m_DownSinceLatch = false;
        }

        internal override void Clear() { base.Clear(); m_DownSinceLatch = false; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, string name) : base(device, null, name) { }
    }

    /// <summary>Its x and y, and the up/down/left/right buttons of sticks and d-pads, are kept in step when any of them is set.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal ButtonControl m_Up, m_Down, m_Left, m_Right;

        internal Vector2Control(InputDevice device, InputControl parent, string name, bool directions) : base(device, parent, name)
        {
            x = new AxisControl(device, this, "x");
            y = new AxisControl(device, this, "y");
            if (!directions) return;
            m_Up = new ButtonControl(device, this, "up");
            m_Down = new ButtonControl(device, this, "down");
            m_Left = new ButtonControl(device, this, "left");
            m_Right = new ButtonControl(device, this, "right");
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        Vector2 Value(bool previous) => previous ? new Vector2(x.m_Previous, y.m_Previous) : ReadValue();
        internal override object Read(bool previous) => Value(previous);
        internal override float Magnitude(bool previous) => Value(previous).magnitude;

        internal override void Set(float value) =>
            throw new ArgumentException($"{path} is a two-axis control: set it as a vector, or set its x, y, up, down, left or right.");

        internal void SetPending(Vector2 v)
        {
            x.SetPending(v.x);
            y.SetPending(v.y);
            if (m_Up == null) return;
            m_Up.SetPending(Math.Max(0f, v.y));
            m_Down.SetPending(Math.Max(0f, -v.y));
            m_Left.SetPending(Math.Max(0f, -v.x));
            m_Right.SetPending(Math.Max(0f, v.x));
        }

        internal void SetPart(AxisControl part, float value)
        {
            var v = new Vector2(x.m_Pending, y.m_Pending);
            if (part == x) v.x = value;
            else if (part == y) v.y = value;
            else if (part == m_Up) v.y = value > 0f ? value : Math.Min(v.y, 0f);
            else if (part == m_Down) v.y = value > 0f ? -value : Math.Max(v.y, 0f);
            else if (part == m_Left) v.x = value > 0f ? -value : Math.Max(v.x, 0f);
            else if (part == m_Right) v.x = value > 0f ? value : Math.Min(v.x, 0f);
            SetPending(v);
        }
    }

    public class StickControl : Vector2Control
    {
        internal StickControl(InputDevice device, string name) : base(device, null, name, true) { }
        public ButtonControl up => m_Up;
        public ButtonControl down => m_Down;
        public ButtonControl left => m_Left;
        public ButtonControl right => m_Right;
    }

    public class DpadControl : Vector2Control
    {
        internal DpadControl(InputDevice device, string name) : base(device, null, name, true) { }
        public ButtonControl up => m_Up;
        public ButtonControl down => m_Down;
        public ButtonControl left => m_Left;
        public ButtonControl right => m_Right;
    }
}
