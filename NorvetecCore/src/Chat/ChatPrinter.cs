using System;
using System.Text;

namespace Norvetec.Core.Chat
{
    /// <summary>One line for the local chat window. Every part is optional except Body; a colour is "#RRGGBB".</summary>
    public class ChatMessage
    {
        public string Channel { get; set; }
        public string ChannelColorHex { get; set; }
        public string SenderTag { get; set; }
        public string SenderTagColorHex { get; set; }
        public string SenderName { get; set; }
        public string NameColorHex { get; set; }
        public string Body { get; set; }
        public string BodyColorHex { get; set; }
    }

    /// <summary>Prints a ChatMessage into the local game chat as "[Channel] [TAG] Name: Body" with rich-text colours.</summary>
    public static class ChatPrinter
    {
        public static void Print(ChatMessage message)
        {
            if (message == null) return;
            try
            {
                if (global::Chat.instance == null) return;
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(message.Channel))
                    sb.Append('[').Append(Colour(message.Channel, message.ChannelColorHex)).Append("] ");
                if (!string.IsNullOrEmpty(message.SenderTag))
                    sb.Append('[').Append(Colour(message.SenderTag, message.SenderTagColorHex)).Append("] ");
                if (!string.IsNullOrEmpty(message.SenderName))
                    sb.Append(Colour(message.SenderName, message.NameColorHex)).Append(": ");
                sb.Append(Colour(message.Body ?? string.Empty, message.BodyColorHex));
                global::Chat.instance.AddString(sb.ToString());
            }
            catch (Exception) { /* a chat line is non-critical */ }
        }

        // A colour that fails GuardedHex leaves the text plain rather than emitting a broken tag.
        private static string Colour(string text, string hex)
        {
            string colour = ChatPipeline.GuardedHex(hex);
            return colour == null ? text : "<color=" + colour + ">" + text + "</color>";
        }
    }

    public static class ChatPipeline
    {
        /// <summary>"#RRGGBB" (upper-case) for a valid colour, null for anything else.</summary>
        public static string GuardedHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            string trimmed = hex.Trim();
            if (trimmed.Length != 7 || trimmed[0] != '#') return null;
            for (int i = 1; i < 7; i++)
            {
                if (!Uri.IsHexDigit(trimmed[i])) return null;
            }
            return trimmed.ToUpperInvariant();
        }
    }
}
