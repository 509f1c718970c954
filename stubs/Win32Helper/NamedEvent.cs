// Stand-in for the maker's wrapper of a Windows named event (CreateEvent/SetEvent/WaitForSingleObject).
// Events of one name are one event in this process; an event ends when its last holder closes it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLRAZO.Platform.Win32Helper
{
    public class NamedEvent
    {
        private class SharedEvent
        {
            public EventWaitHandle WaitHandle;
            public IntPtr Handle;
            public int Holders;
        }

        /// <summary>
        /// Events are shared by name only inside this process, unlike Windows named events, which
        /// other processes can open by the same name.
        /// </summary>
        private static readonly Dictionary<string, SharedEvent> _byName = new Dictionary<string, SharedEvent>();
        private static readonly Dictionary<IntPtr, SharedEvent> _byHandle = new Dictionary<IntPtr, SharedEvent>();

        private readonly string _name;
        private readonly bool _manualReset;
        private SharedEvent _event;

        public NamedEvent(string name, bool manualReset)
        {
            _name = name;
            _manualReset = manualReset;
            Open();
        }

        private void Open()
        {
            lock (_byName)
            {
                SharedEvent shared;
                if (!_byName.TryGetValue(_name, out shared))
                {
                    shared = new SharedEvent
                    {
                        WaitHandle = new EventWaitHandle(false, _manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset),
                        Handle = Win32Methods.NewHandle(null)
                    };
                    _byName.Add(_name, shared);
                    _byHandle.Add(shared.Handle, shared);
                }
                shared.Holders++;
                _event = shared;
            }
        }

        /// <summary>
        /// Signals the event whose handle was handed to the driver.
        /// </summary>
        internal static bool Set(IntPtr handle)
        {
            SharedEvent shared;
            lock (_byName)
            {
                _byHandle.TryGetValue(handle, out shared);
            }
            return shared != null && shared.WaitHandle.Set();
        }

        public bool Set()
        {
            if (_event == null)
            {
                Open();
            }
            return _event.WaitHandle.Set();
        }

        public bool Reset()
        {
            var shared = _event;
            return shared != null && shared.WaitHandle.Reset();
        }

        public bool Wait(int milliseconds)
        {
            var shared = _event;
            return shared != null && shared.WaitHandle.WaitOne(milliseconds);
        }

        public bool Pulse()
        {
            return Set() && Reset();
        }

        public IntPtr GetEventHandle()
        {
            var shared = _event;
            return shared == null ? IntPtr.Zero : shared.Handle;
        }

        public void Close()
        {
            lock (_byName)
            {
                if (_event != null && --_event.Holders == 0)
                {
                    _byName.Remove(_name);
                    _byHandle.Remove(_event.Handle);
                }
                _event = null;
            }
        }
    }
}
