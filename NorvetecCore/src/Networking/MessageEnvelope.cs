/*
 * Declares the envelope that carries every Norvetec RPC message, the results a validator can
 * return for one, and the interfaces for checking envelopes and sending them to handlers
 * registered per category and message type.
 */
using System;
using Norvetec.Core.Identity;

namespace Norvetec.Core.Networking
{
    /// <summary>One message on the NorvetecEnvelope RPC (wire format in EnvelopeTransport).</summary>
    public class MessageEnvelope
    {
        public int ProtocolVersion { get; set; }
        public string Category { get; set; }
        public string MessageType { get; set; }
        /// <summary>On the server, replaced by the connection's identity on receipt.</summary>
        public StablePlayerId SenderId { get; set; }
        public ulong SequenceNumber { get; set; }
        public byte[] PayloadBytes { get; set; }
    }

    /// <summary>
    /// Every value except Ok names the single reason an envelope was rejected.
    /// </summary>
    public enum ValidationResult
    {
        Ok,
        WrongProtocolVersion,
        MalformedHeader,
        UnknownCategory,
        InvalidSender,
        PayloadTooLarge,
        RateLimited,
    }

    public interface IMessageValidator
    {
        ValidationResult Validate(MessageEnvelope envelope);
    }

    public interface IMessageDispatcher
    {
        void RegisterHandler(string category, string messageType, Action<MessageEnvelope> handler);
        void Dispatch(MessageEnvelope envelope);
    }
}
