using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Norvetec.Core.Networking
{
    /// <summary>
    /// Validates an incoming envelope, then hands it to whichever
    /// handler was registered for its category/type pair.
    /// EnvelopeTransport feeds received envelopes into this.
    /// </summary>
    public class MessageDispatcher : IMessageDispatcher
    {
        private readonly IMessageValidator _validator;
        private readonly ManualLogSource _log;

        private readonly Dictionary<string, Action<MessageEnvelope>> _handlers =
            new Dictionary<string, Action<MessageEnvelope>>();
        private readonly object _gate = new object();

        public MessageDispatcher(IMessageValidator validator, ManualLogSource log)
        {
            _validator = validator;
            _log = log;
        }

        private static string Key(string category, string messageType)
        {
            // Keys are joined with '/', so category "A/B" with type "C" and "A" with "B/C" would
            // collide; categories come from the fixed list.
            return category + "/" + messageType;
        }

        public void RegisterHandler(string category, string messageType, Action<MessageEnvelope> handler)
        {
            if (handler == null) throw new ArgumentNullException("handler");

            // Guards against a typo'd category constant at registration
            // time rather than silently never matching any envelope.
            if (Array.IndexOf(MessageValidator.KnownCategories, category) < 0)
                throw new ArgumentException("Unknown category '" + category
                    + "'. Add it to MessageValidator.KnownCategories first.");

            // Duplicate registration throws, so one plugin cannot silently replace another's
            // handler.
            lock (_gate)
            {
                string key = Key(category, messageType);
                if (_handlers.ContainsKey(key))
                    throw new InvalidOperationException("A handler is already registered for '" + key + "'.");
                _handlers[key] = handler;
            }
        }

        public void Dispatch(MessageEnvelope envelope)
        {
            // Validation runs on every dispatch, including locally dispatched server-side
            // envelopes, so the rate limit counts those too.
            ValidationResult result = _validator.Validate(envelope);
            if (result != ValidationResult.Ok)
            {
                // Reject-and-log - never crash a live session.
                if (_log != null)
                    _log.LogWarning("[Core] Rejected " + (envelope.Category ?? "?")
                        + "/" + (envelope.MessageType ?? "?")
                        + " from " + envelope.SenderId + ": " + result);
                return;
            }

            Action<MessageEnvelope> handler;
            // Only the lookup is locked; the handler runs outside the lock so a slow or re-entrant
            // handler cannot block registration or other dispatches.
            lock (_gate)
            {
                if (!_handlers.TryGetValue(Key(envelope.Category, envelope.MessageType), out handler))
                {
                    // Unknown message type is not a hostile/malformed
                    // message - the category may exist before every
                    // message type inside it is implemented.
                    if (_log != null)
                        _log.LogDebug("[Core] No handler for " + Key(envelope.Category, envelope.MessageType));
                    return;
                }
            }

            try
            {
                // Handler exceptions are logged and swallowed so one failing handler never ends
                // the receive path.
                handler(envelope);
            }
            catch (Exception ex)
            {
                if (_log != null)
                    _log.LogError("[Core] Handler threw for "
                        + Key(envelope.Category, envelope.MessageType) + ": " + ex);
            }
        }
    }
}
