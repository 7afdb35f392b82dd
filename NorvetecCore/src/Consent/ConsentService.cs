using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core.Identity;

namespace Norvetec.Core.Consent
{
    /// <summary>How a Respond call ended.</summary>
    public enum ConsentStatus
    {
        Accepted,
        Declined,
        Expired,
    }

    /// <summary>A two-party offer waiting for the target's answer.</summary>
    public interface IConsentRequest
    {
        string RequestId { get; }
        string Kind { get; }
        StablePlayerId ProposerId { get; }
        StablePlayerId TargetId { get; }
        /// <summary>The proposer's own object, handed back as given (never serialised).</summary>
        object Payload { get; }
        DateTime CreatedAtUtc { get; }
        DateTime ExpiresAtUtc { get; }
    }

    public interface IConsentService
    {
        IConsentRequest Propose(string kind, StablePlayerId proposer, StablePlayerId target, object payload, TimeSpan ttl);
        IEnumerable<IConsentRequest> GetPending(StablePlayerId player);
        ConsentStatus Respond(string requestId, StablePlayerId responder, bool accept);
        void Cancel(string requestId, StablePlayerId proposer);
    }

    /// <summary>
    /// Pending offers in memory only, so they are lost to a restart. An offer leaves the service
    /// when it is answered, cancelled or found expired.
    /// </summary>
    public class ConsentService : IConsentService
    {
        private sealed class ConsentRequest : IConsentRequest
        {
            public string RequestId { get; set; }
            public string Kind { get; set; }
            public StablePlayerId ProposerId { get; set; }
            public StablePlayerId TargetId { get; set; }
            public object Payload { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }

        private readonly Dictionary<string, ConsentRequest> _requests = new Dictionary<string, ConsentRequest>();
        private readonly object _gate = new object();

        /// <summary>Throws InvalidOperationException for an offer to oneself or a duplicate of a pending one.</summary>
        public IConsentRequest Propose(string kind, StablePlayerId proposer, StablePlayerId target, object payload, TimeSpan ttl)
        {
            if (string.IsNullOrEmpty(kind)) throw new ArgumentException("kind required");
            if (!proposer.IsValid || !target.IsValid) throw new ArgumentException("Both players need a valid id.");
            if (ttl <= TimeSpan.Zero) throw new ArgumentException("ttl must be positive");
            if (proposer == target) throw new InvalidOperationException("You cannot make an offer to yourself.");

            DateTime now = DateTime.UtcNow;
            lock (_gate)
            {
                DropExpired(now);
                if (_requests.Values.Any(r => r.Kind == kind && r.ProposerId == proposer && r.TargetId == target))
                    throw new InvalidOperationException("You already have a pending " + kind + " offer to that player.");

                var request = new ConsentRequest
                {
                    RequestId = Guid.NewGuid().ToString("N"),
                    Kind = kind,
                    ProposerId = proposer,
                    TargetId = target,
                    Payload = payload,
                    CreatedAtUtc = now,
                    ExpiresAtUtc = now + ttl,
                };
                _requests[request.RequestId] = request;
                return request;
            }
        }

        /// <summary>Unexpired offers in which the player is either the proposer or the target, oldest first.</summary>
        public IEnumerable<IConsentRequest> GetPending(StablePlayerId player)
        {
            if (!player.IsValid) return new List<IConsentRequest>();
            lock (_gate)
            {
                DropExpired(DateTime.UtcNow);
                return _requests.Values
                    .Where(r => r.ProposerId == player || r.TargetId == player)
                    .OrderBy(r => r.CreatedAtUtc)
                    .Cast<IConsentRequest>()
                    .ToList();
            }
        }

        /// <summary>
        /// Settles the offer as Accepted or Declined, or returns Expired once its time has passed.
        /// Throws InvalidOperationException for an unknown or already settled offer and
        /// UnauthorizedAccessException when the responder is not the target.
        /// </summary>
        public ConsentStatus Respond(string requestId, StablePlayerId responder, bool accept)
        {
            lock (_gate)
            {
                ConsentRequest request = Find(requestId);
                if (request.TargetId != responder) throw new UnauthorizedAccessException("Only the recipient can answer this offer.");
                _requests.Remove(request.RequestId);
                if (DateTime.UtcNow >= request.ExpiresAtUtc) return ConsentStatus.Expired;
                return accept ? ConsentStatus.Accepted : ConsentStatus.Declined;
            }
        }

        /// <summary>Withdraws a pending offer; only its proposer may do so.</summary>
        public void Cancel(string requestId, StablePlayerId proposer)
        {
            lock (_gate)
            {
                ConsentRequest request = Find(requestId);
                if (request.ProposerId != proposer) throw new UnauthorizedAccessException("Only the proposer can withdraw this offer.");
                _requests.Remove(request.RequestId);
            }
        }

        private ConsentRequest Find(string requestId)
        {
            ConsentRequest request;
            if (!_requests.TryGetValue(requestId ?? string.Empty, out request))
                throw new InvalidOperationException("No such pending offer.");
            return request;
        }

        private void DropExpired(DateTime now)
        {
            foreach (string id in _requests.Values.Where(r => now >= r.ExpiresAtUtc).Select(r => r.RequestId).ToList())
                _requests.Remove(id);
        }
    }
}
