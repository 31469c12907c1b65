using System;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Carries a chat message that has just been added to its conversation.
    /// </summary>
    public class ChatMessageEventArgs : EventArgs
    {
        private readonly ChatMessage message;

        public ChatMessageEventArgs(ChatMessage msg)
        {
            this.message = msg;
        }

        public ChatMessage Message
        {
            get { return message; }
        }
    }
}
