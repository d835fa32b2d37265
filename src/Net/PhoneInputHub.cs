using System;
using System.Collections.Generic;

namespace MIBENIX.Net
{
    /// <summary>One phone's latest input. The tap counters only grow; a change is a press.</summary>
    public struct PhoneState
    {
        public float steer;      // -1..1
        public float throttle;   // 0..1
        public float brake;      // 0..1
        public bool drift;
        public bool boost;
        public int powerupTaps;
        public int resetTaps;
        public int cameraTaps;
    }

    /// <summary>
    /// The phones' input, written by the server's threads and read by the game on the main
    /// thread. Slots follow the order the phones connected in: slot 0 is phone 1.
    /// </summary>
    public static class PhoneInputHub
    {
        // A phone that has sent nothing for this long (screen locked, tab closed) has left.
        const long TimeoutMs = 3000;

        class Phone { public string id; public PhoneState state; public long seen; }

        static readonly List<Phone> _phones = new List<Phone>();

        public static int ConnectedCount
        {
            get { lock (_phones) { Prune(); return _phones.Count; } }
        }

        public static bool TryGet(int slot, out PhoneState s)
        {
            lock (_phones)
            {
                Prune();
                bool ok = slot >= 0 && slot < _phones.Count;
                s = ok ? _phones[slot].state : default;
                return ok;
            }
        }

        /// <summary>Stores a phone's input and returns its slot; a new phone takes the next one.</summary>
        internal static int Receive(string id, PhoneState s)
        {
            lock (_phones)
            {
                Prune();
                int slot = _phones.FindIndex(p => p.id == id);
                if (slot < 0) { slot = _phones.Count; _phones.Add(new Phone { id = id }); }
                _phones[slot].state = s;
                _phones[slot].seen = Environment.TickCount64;
                return slot;
            }
        }

        internal static void Clear()
        {
            lock (_phones) _phones.Clear();
        }

        // The phones behind a dropped one move up a slot, so slots 0..ConnectedCount-1 are
        // always filled.
        static void Prune() => _phones.RemoveAll(p => Environment.TickCount64 - p.seen > TimeoutMs);
    }
}
