using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Norvetec.Core.Events
{
    /// <summary>Base of every event on the bus. SourcePlugin names the plugin category that raised it.</summary>
    public abstract class NorvetecEventBase
    {
        public string SourcePlugin { get; private set; }

        protected NorvetecEventBase(string sourcePlugin)
        {
            SourcePlugin = sourcePlugin;
        }
    }

    /// <summary>In-process publish/subscribe between the Norvetec plugins.</summary>
    public interface IEventBus
    {
        void Publish<T>(T evt) where T : NorvetecEventBase;
        void Subscribe<T>(Action<T> handler) where T : NorvetecEventBase;
    }

    /// <summary>
    /// Delivers an event synchronously, on the publisher's thread, to every handler subscribed to
    /// its exact runtime type. A publish with no subscriber does nothing; a handler that throws is
    /// logged and the remaining handlers still get the event.
    /// </summary>
    public class EventBus : IEventBus
    {
        private readonly ManualLogSource _log;
        private readonly Dictionary<Type, List<Action<NorvetecEventBase>>> _handlers =
            new Dictionary<Type, List<Action<NorvetecEventBase>>>();
        private readonly object _gate = new object();

        public EventBus(ManualLogSource log)
        {
            _log = log;
        }

        public void Subscribe<T>(Action<T> handler) where T : NorvetecEventBase
        {
            if (handler == null) throw new ArgumentNullException("handler");
            lock (_gate)
            {
                List<Action<NorvetecEventBase>> list;
                if (!_handlers.TryGetValue(typeof(T), out list))
                {
                    list = new List<Action<NorvetecEventBase>>();
                    _handlers[typeof(T)] = list;
                }
                list.Add(e => handler((T)e));
            }
        }

        public void Publish<T>(T evt) where T : NorvetecEventBase
        {
            if (evt == null) return;
            Type type = evt.GetType();
            Action<NorvetecEventBase>[] snapshot;
            // Handlers run outside the lock, so a handler may publish or subscribe in turn.
            lock (_gate)
            {
                List<Action<NorvetecEventBase>> list;
                snapshot = _handlers.TryGetValue(type, out list) ? list.ToArray() : new Action<NorvetecEventBase>[0];
            }

            if (_log != null && NorvetecCore.VerboseLogging != null && NorvetecCore.VerboseLogging.Value)
                _log.LogInfo("[Core] Event " + type.Name + " from " + evt.SourcePlugin + " to " + snapshot.Length + " handler(s).");

            foreach (Action<NorvetecEventBase> handler in snapshot)
            {
                try
                {
                    handler(evt);
                }
                catch (Exception ex)
                {
                    if (_log != null) _log.LogError("[Core] Handler for " + type.Name + " threw: " + ex);
                }
            }
        }
    }
}
